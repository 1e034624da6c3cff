/*
 * Supplies a factory for a ProjectScope that records an unresolved result with its reason and host
 * flags.
 */
namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    internal readonly partial struct ProjectScope
    {
        /// <summary>
        /// Passes false and null as the first two constructor arguments; dispatcherUnavailable is
        /// false unless given.
        /// </summary>
        public static ProjectScope Unresolved(string reason, bool daemonHost, bool dispatcherUnavailable = false)
            => new(false, null, reason, daemonHost, dispatcherUnavailable);
    }
}

/*
 * Rebuilds the advertised capability snapshot from a fresh dependency report inside one locked
 * Update call. It then invokes the caller's republish action after the lock is released and
 * Changed has already fired.
 */
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>Recomputes the advertised capabilities from a fresh dependency report and republishes them.</summary>
public static class CapabilityReadvertiser
{
    public static void Apply(AdvertisedCapabilities source, Action republish, NodeDependencyReport fresh,
        IReadOnlyList<string> fullSet, string? overrideNote = null, Func<string, string>? reasonTransition = null)
    {
        source.Update(current =>
        {
            // The recompute is given the currently advertised capabilities as well as the full
            // set, so its result can depend on what was advertised before this call.
            var (capabilities, note) = NodeDependencyProbe.RecomputeOnReadvertise(fresh, current.Capabilities, fullSet);
            var reason = reasonTransition?.Invoke(current.TeamPipelineReason) ?? current.TeamPipelineReason;
            // A non-null overrideNote replaces the recomputed note, a null reasonTransition keeps
            // the current reason, and the fresh report always becomes the stored dependencies.
            return new AdvertisedCapabilities.Snapshot(capabilities, overrideNote ?? note, fresh, reason);
        });
        republish();
    }
}

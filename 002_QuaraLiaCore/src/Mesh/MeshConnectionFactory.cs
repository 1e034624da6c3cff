using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Resolves the correct ISharedHeadlessConnection for a given process target.
/// Used by PluginChatHub to interact with both local and remote Sirs through
/// a single interface surface.
/// </summary>
public sealed class MeshConnectionFactory
{
    /// <summary>
    /// Both dependencies are required and are checked in the constructor, so Create can use them
    /// without null checks.
    /// </summary>
    private readonly ISharedHeadlessConnection _loopback;
    private readonly IMeshClientChannel _channel;

    /// <summary>Initialize the factory with loopback and mesh connections.</summary>
    public MeshConnectionFactory(ISharedHeadlessConnection loopback, IMeshClientChannel channel)
    {
        _loopback = loopback   ?? throw new ArgumentNullException(nameof(loopback));
        _channel  = channel    ?? throw new ArgumentNullException(nameof(channel));
    }

    /// <summary>
    /// Returns an ISharedHeadlessConnection bound to the given machine, or the local
    /// connection if the machine id is empty or matches the local machine.
    /// </summary>
    public ISharedHeadlessConnection? Create(string? machineId)
    {
        // A null or empty id, or an ordinal (case-sensitive) match with the local machine id, goes
        // to the shared loopback connection.
        if (string.IsNullOrEmpty(machineId) || string.Equals(machineId, _channel.LocalMachineId, StringComparison.Ordinal))
        {
            return _loopback; // local — use the local connection
        }

        // Every remote call builds a new wrapper over the same channel. Callers get no cached
        // instance per machine.
        return new MeshSharedHeadlessConnection(machineId, _channel);
    }
}

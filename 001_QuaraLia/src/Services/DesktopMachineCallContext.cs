/*
 * Adapts the desktop services to IMachineCallContext: machine list, self identity, link state and
 * remote commands are read from or forwarded to the mesh client, while local command dispatch goes
 * to the pipe API server.
 */
using System.Text.Json;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

internal sealed class DesktopMachineCallContext : IMachineCallContext
{
    private readonly MeshClientService _mesh;
    private readonly PipeApiServer _pipe;

    public DesktopMachineCallContext(MeshClientService mesh, PipeApiServer pipe)
    {
        _mesh = mesh;
        _pipe = pipe;
    }

    public IReadOnlyList<MeshMachineInfo> Machines => _mesh.Machines;
    public string? SelfMachineId => _mesh.SelfMachineId;

    public (string, string)? TryReadSelfIdentity() => _mesh.TryReadSelfIdentity();

    /// <summary>
    /// Pairs the mesh status enum name, lowercased, with the mesh client's last error.
    /// </summary>
    public (string State, string? LastError) LinkState =>
        (_mesh.Status.ToString().ToLowerInvariant(), _mesh.LastError);

    /// <summary>
    /// Passes the timeout and cancellation token through unchanged to the mesh client.
    /// </summary>
    public Task<MeshResultFrame> SendCommandAsync(string method, string machineId, object? @params, TimeSpan timeout, CancellationToken ct)
        => _mesh.SendCommandAsync(method, machineId, @params, timeout, ct);

    public Task<object?> DispatchLocalAsync(string method, JsonElement? @params, CancellationToken ct)
        => _pipe.DispatchLocalCommandAsync(method, @params);
}

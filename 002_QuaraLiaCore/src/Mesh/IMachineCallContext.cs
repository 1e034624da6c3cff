using System.Text.Json;

namespace QuaraLia.Core.Mesh;

public interface IMachineCallContext
{
    IReadOnlyList<MeshMachineInfo> Machines { get; }

    string? SelfMachineId { get; }

    (string MachineId, string Name)? TryReadSelfIdentity();

    (string State, string? LastError) LinkState { get; }

    Task<MeshResultFrame?> SendCommandAsync(string? method, string machineId, object? @params, TimeSpan timeout, CancellationToken ct);

    Task<object?> DispatchLocalAsync(string? method, JsonElement? @params, CancellationToken ct);
}

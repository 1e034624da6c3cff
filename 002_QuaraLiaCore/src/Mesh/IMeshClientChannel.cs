namespace QuaraLia.Core.Mesh;

public interface IMeshClientChannel
{
    IReadOnlyList<MeshMachineInfo> Machines { get; }

    Task<MeshResultFrame?> SendCommandAsync(string? method, string machineId, object? @params, TimeSpan timeout, CancellationToken ct);

    event Action<MeshEventFrame>? EventReceived;

    string? LocalMachineId { get; }

    RelayLinkStatus LinkStatus { get; }

    event Action<RelayLinkStatus>? LinkStatusChanged;

    event Action? MachinesChanged;
}

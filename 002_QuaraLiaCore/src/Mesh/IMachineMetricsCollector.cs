namespace QuaraLia.Core.Mesh;

public interface IMachineMetricsCollector
{
    Task<MachineMetricsSnapshot?> CollectAsync(string diskPath, CancellationToken ct);
}

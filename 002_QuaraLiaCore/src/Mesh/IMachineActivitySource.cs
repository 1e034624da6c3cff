namespace QuaraLia.Core.Mesh;

public interface IMachineActivitySource
{
    Task<MachineActivitySnapshot?> CollectAsync(CancellationToken ct);
}

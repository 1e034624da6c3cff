using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

public interface IMachineUpdater
{
    Task<MachineUpdateResult?> CheckAndUpdateAsync(CancellationToken ct);
}

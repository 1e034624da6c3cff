namespace QuaraLia.Core.Services;

/// <summary>The chat store's weight by file class (see <see cref="StoreHygieneService.Analyze"/>).</summary>
public sealed class StoreAccountingReport
{
    public StoreClassStat LiveMonolith { get; init; } = new(0, 0);
    public StoreClassStat LiveSegmentedDir { get; init; } = new(0, 0);
    public StoreClassStat SidecarIndex { get; init; } = new(0, 0);
    public StoreClassStat BackupGeneration { get; init; } = new(0, 0);
    public StoreClassStat MigratedRemnant { get; init; } = new(0, 0);
    public StoreClassStat OrphanTemp { get; init; } = new(0, 0);
    public StoreClassStat OwnerOneOff { get; init; } = new(0, 0);
    public StoreClassStat Unknown { get; init; } = new(0, 0);
    public StoreClassStat GrandTotal { get; init; } = new(0, 0);
}

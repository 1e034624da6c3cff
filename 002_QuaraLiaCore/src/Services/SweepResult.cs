namespace QuaraLia.Core.Services;

/// <summary>What a remnant sweep deleted (or would delete, when not applied) and skipped.</summary>
public sealed class SweepResult
{
    public List<string> Deleted { get; init; } = new();
    public List<string> Skipped { get; init; } = new();
    public long ReclaimedBytes { get; init; }
    public bool Applied { get; init; }
}

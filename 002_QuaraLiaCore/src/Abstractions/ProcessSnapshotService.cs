namespace QuaraLia.Core.Abstractions;

/// <summary>
/// One entry in a <see cref="ProcessSnapshot"/>. Kept a pure data shape (no Process handle) so logic
/// working on it stays unit-testable on synthetic lists.
/// </summary>
public record ProcessSnapshotEntry
{
    public required int Pid { get; init; }
    public required int ParentPid { get; init; }
    public required string ProcessName { get; init; }
    public string? ImagePath { get; init; }
    public DateTime? StartTimeUtc { get; init; }
    /// <summary>
    /// Defaults to zero when not set, so zero does not prove the process used no CPU.
    /// </summary>
    public TimeSpan TotalProcessorTime { get; init; }

    /// <summary>True when the process is classified as an MSBuild node host.</summary>
    public bool IsMsBuildNode { get; init; }
}

/// <summary>A full system process table plus the set of PIDs alive at snapshot time.</summary>
public record ProcessSnapshot
{
    /// <summary>
    /// Entries and LivePids are set independently. Nothing here requires every entry's Pid to
    /// appear in LivePids.
    /// </summary>
    public required IReadOnlyList<ProcessSnapshotEntry> Entries { get; init; }

    /// <summary>Every PID alive in the snapshot.</summary>
    public required IReadOnlySet<int> LivePids { get; init; }
}

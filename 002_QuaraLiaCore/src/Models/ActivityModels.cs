namespace QuaraLia.Core.Models;

/// <summary>
/// One active passive-kind entry.
/// </summary>
public readonly record struct ActivityEntry(
    ProjectActivityKind Kind,
    string Label,
    DateTime? StartedAtUtc,
    string? ProjectPath,
    string? ChatId,
    string? Role,
    string? FeatureId);

/// <summary>
/// One project's bucket of activity entries; buckets are ordered by the project's first
/// appearance in the input stream.
/// </summary>
public sealed record ProjectActivityGroup(
    string ProjectPath,
    string ProjectLabel,
    IReadOnlyList<ActivityEntry> Entries)
{
    /// <summary>Number of active entries in this bucket.</summary>
    public int ActiveCount => Entries.Count;
}

/// <summary>
/// Wire payload for the activity list.
/// </summary>
public sealed record ActivityListResult(
    string Scope,
    IReadOnlyList<ProjectActivityGroup> Projects,
    int TotalActive)
{
    /// <summary>Constant scope tag for the local store.</summary>
    public const string LocalScope = "local-machine";
}

namespace QuaraLia.Core.Services;

/// <summary>
/// Result of the dependency-cascade pass: the deps the pass evicted out of needs_plan,
/// and the deps it left in place because their slug was actively in progress.
/// </summary>
public readonly record struct DependencyCascadeResult(
    IReadOnlyList<string> Evicted,
    IReadOnlyList<string> SkippedInProgress);

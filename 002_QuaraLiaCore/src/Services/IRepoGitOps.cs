namespace QuaraLia.Core.Services;

/// <summary>
/// Git operations the unit-16 <see cref="IRepoCommitRunner"/> needs. Backed by the shared
/// static <see cref="GitHelper"/> by default (callers can swap in a fake for tests).
/// </summary>
public interface IRepoGitOps
{
    /// <summary>
    /// Returns a count that the runner can use to stop when nothing was staged.
    /// </summary>
    Task<int> StageAllAsync(string workingDir, CancellationToken ct);
    Task<string> GetStagedDiffAsync(string workingDir, CancellationToken ct);
    /// <summary>
    /// Committed can be false without an exception; Output carries git's text for display.
    /// </summary>
    Task<(bool Committed, string Output)> CommitAsync(string workingDir, string fullMessage, CancellationToken ct);
    /// <summary>
    /// On failure Output is the text a caller classifies into a PushFailureKind.
    /// </summary>
    Task<(bool Success, string Output)> PushAsync(string workingDir, string branch, CancellationToken ct);
}

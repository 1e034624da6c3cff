namespace QuaraLia.Core.Services;

/// <summary>
/// Seam for commit-message generation. The production impl pipes the staged diff to the
/// headless CLI process; tests supply a fake.
/// </summary>
public interface ICommitMessageGenerator
{
    /// <summary>
    /// Returns one concise conventional-commit subject (e.g. "feat: add login"). Must not throw:
    /// implementations return <c>""</c> on any CLI failure so the caller falls back to its own
    /// deterministic "Update: N files changed" message rather than aborting the commit.
    /// </summary>
    Task<string> GenerateAsync(string workingDir, string stagedDiff, CancellationToken ct);
}

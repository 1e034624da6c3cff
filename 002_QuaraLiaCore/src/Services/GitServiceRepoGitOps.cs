/*
 * Adapts a GitService to IRepoGitOps by forwarding each operation to the matching GitService call,
 * and passes commit warnings to an optional callback.
 */
namespace QuaraLia.Core.Services;

public sealed class GitServiceRepoGitOps : IRepoGitOps
{
    private readonly GitService _git;
    private readonly Action<string>? _onWarning;

    public GitServiceRepoGitOps(GitService git, Action<string>? onWarning = null)
    {
        _git = git;
        _onWarning = onWarning;
    }

    public Task<int> StageAllAsync(string workingDir, CancellationToken ct) => _git.StageAllAsync(workingDir);

    public Task<string> GetStagedDiffAsync(string workingDir, CancellationToken ct) => _git.GetStagedDiffAsync(workingDir);

    /// <summary>
    /// Commit warnings go to the callback given at construction, which may be null.
    /// </summary>
    public Task<(bool Committed, string Output)> CommitAsync(string workingDir, string fullMessage, CancellationToken ct) =>
        _git.CommitAllStagedAsync(workingDir, fullMessage, _onWarning);

    /// <summary>
    /// A null or empty branch uses the push overload that takes no branch.
    /// </summary>
    public Task<(bool Success, string Output)> PushAsync(string workingDir, string branch, CancellationToken ct) =>
        string.IsNullOrEmpty(branch) ? _git.PushAsync(workingDir) : _git.PushAsync(workingDir, branch);
}

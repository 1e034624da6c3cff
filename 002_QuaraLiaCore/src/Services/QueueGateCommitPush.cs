using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Services;

/// <summary>
/// The real auto commit &amp; push path used by the queue gate runner. Builds an automated commit
/// for the pending work under the project path and pushes it (shared by <c>CommitPush</c> and
/// <c>Deploy</c> gates). It awaits the push to completion, which for a gate simply holds the
/// runner worker.
/// </summary>
public sealed class QueueGateCommitPush : IQueueGateCommitPush
{
    private readonly GitService _git;
    private readonly LlmRoleRouter _router;
    private readonly string _scratchPath;
    private readonly Action<string>? _log;
    private readonly Func<string, string, CancellationToken, Task<string>>? _claudeOneShot;
    private readonly int _unattendedPushMaxDirtyFiles;

    public QueueGateCommitPush(
        GitService git,
        LlmRoleRouter router,
        string scratchPath,
        Action<string>? log = null,
        Func<string, string, CancellationToken, Task<string>>? claudeOneShot = null,
        int unattendedPushMaxDirtyFiles = 20)
    {
        _git = git;
        _router = router;
        _scratchPath = scratchPath;
        _log = log;
        _claudeOneShot = claudeOneShot;
        // A cap of zero or less switches off the guard's file-count rule. The repository and
        // measurability rules still apply.
        _unattendedPushMaxDirtyFiles = unattendedPushMaxDirtyFiles;
    }

    /// <summary>
    /// Resolves which repositories the sweep would commit, MEASURES the pending change set across
    /// them, and pushes only when the set is safe to push unattended (RC-QC: an unattended gate must
    /// not sweep an unbounded or wrongly-scoped set). The measurement uses the same
    /// <see cref="GitAggregate.ResolveCandidateRoots"/> roots and the same
    /// <see cref="GitAggregate.FilterTouchedRoots"/> projection, and hands the statuses and dirty
    /// paths read here to <see cref="AutoCommitPushRunner.RunProjectAsync"/>, so the guard judges
    /// exactly the set the sweep acts on.
    /// </summary>
    public async Task<(bool Ok, string Detail)> RunAsync(string projectPath, string title, CancellationToken ct)
    {
        // With no explicit roots passed, the candidates come only from the project path and the
        // scratch path.
        var roots = GitAggregate.ResolveCandidateRoots(Array.Empty<string>(), projectPath, _scratchPath);

        // Read every resolved repository's state once, up front: the scratch filter needs the whole
        // root set and the dirty gate is per root — one status read serves both.
        var statuses = new Dictionary<string, (string? Branch, int Ahead, int Behind)>(StringComparer.OrdinalIgnoreCase);
        // Status reads run one at a time and do not take ct. Roots that differ only in case share
        // one entry, and the last read wins.
        foreach (var root in roots)
            statuses[root] = await _git.GetStatusAsync(root);

        // The exact set the sweep acts on — same projection the runner's dirty gate applies, so the
        // guard judges the identical candidate list.
        var repos = GitAggregate.FilterTouchedRoots(
            Array.Empty<string>(), projectPath,
            root => statuses.TryGetValue(root, out var st) ? st : default,
            _scratchPath);

        // Measure the pending change set under each repository. An unmeasurable repository (the
        // dirty-file read refuses to answer) is represented as null: the guard refuses it
        // explicitly rather than reading a failed measurement as "nothing to push".
        var measured = new List<(string Repository, IReadOnlyList<string>? DirtyPaths)>(repos.Count);
        // This map is keyed by root path for the runner, while the guard sees display names. Both
        // are filled in the same loop, so they always cover the same repositories.
        var dirtyByRoot = new Dictionary<string, IReadOnlyList<string>?>(StringComparer.OrdinalIgnoreCase);
        foreach (var repo in repos)
        {
            // A null result is kept in the map as well. A refusal returns before the runner could
            // see it.
            var paths = await _git.GetDirtyFilePathsAsync(repo.RootPath);
            dirtyByRoot[repo.RootPath] = paths;
            measured.Add((repo.DisplayName, paths));
        }

        var (refuse, message) = QueueGatePushGuard.Evaluate(measured, _unattendedPushMaxDirtyFiles);
        // A refusal returns before anything is committed, leaving the working trees exactly as
        // they were measured.
        if (refuse)
        {
            _log?.Invoke(message);
            return (false, message);
        }

        var outcome = await AutoCommitPushRunner.RunProjectAsync(
            projectPath, _git, _router, _scratchPath, ct,
            _log, title, _claudeOneShot,
            statuses, dirtyByRoot);

        // Success only when every repository committed and pushed without an error or push failure.
        bool ok = outcome.Results.All(r => r.Error == null && !r.PushFailure.HasValue);
        // The commit hash is appended whenever one exists, even when ok is false, so a partial
        // success still names what was pushed.
        string? hash = AutoCommitPushRunner.SelectCommitHash(outcome, projectPath);
        if (hash != null)
        {
            _log?.Invoke($"Auto commit & push: pushed {hash} for gate on {projectPath}");
            return (ok, outcome.Summary + $" (commit {hash})");
        }

        return (ok, outcome.Summary);
    }
}

/*
 * Commits and pushes the git repositories that a backlog feature or a whole project touched, and
 * holds back any repo whose working tree has changes outside the feature's changed files or cannot
 * be measured. RunFeatureAsync and RunProjectAsync first read status and dirty files from
 * GitService, then build a RepoCommitRunner and pass lookup lambdas over those cached readings
 * into RunCoreAsync. RunCoreAsync filters the touched roots and splits them into swept and
 * withheld repos. It sends only the swept repos through MultiRepoCommitOrchestrator and appends
 * the withheld results after them. SelectCommitHash later picks a single commit hash out of the
 * resulting outcome.
 */
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public static class AutoCommitPushRunner
{
    /// <summary>
    /// Error text for a repo whose dirty-file probe returned null. A repo held back for foreign
    /// files gets FormatWithheldError instead, which carries a count.
    /// </summary>
    private const string UnmeasuredError =
        "WITHHELD — this repo's working tree could not be measured (no dirty-file reading), so nothing was committed.";

    /// <summary>
    /// Unions the feature's phase changed files and delegates without a typed message factory, so
    /// TypedMessage is null on every request. If dirtyFilesProbe is omitted, no ownership check
    /// runs and every touched repo is committed.
    /// </summary>
    public static Task<AutoCommitPushOutcome> RunAsync(
        BacklogFeature feature,
        IRepoCommitRunner runner,
        Func<string, (string Branch, int UnpushedCount, int ModifiedCount)> statusProbe,
        string scratchPath,
        CancellationToken ct,
        Func<string, IReadOnlyList<string>?>? dirtyFilesProbe = null,
        Action<string>? log = null)
        => RunCoreAsync(UnionChangedFiles(feature), feature.ProjectPath, runner, statusProbe, scratchPath, ct, dirtyFilesProbe, log);

    private static async Task<AutoCommitPushOutcome> RunCoreAsync(
        IReadOnlyList<string> changedFiles,
        string? projectPath,
        IRepoCommitRunner runner,
        Func<string, (string Branch, int UnpushedCount, int ModifiedCount)> statusProbe,
        string scratchPath,
        CancellationToken ct,
        Func<string, IReadOnlyList<string>?>? dirtyFilesProbe = null,
        Action<string>? log = null,
        Func<TouchedRepo, string?>? typedMessageFactory = null)
    {
        // With no touched roots the method returns at once with a fixed summary and never calls
        // the orchestrator.
        var touched = GitAggregate.FilterTouchedRoots(changedFiles, projectPath, statusProbe, scratchPath);
        if (touched.Count == 0)
            return new AutoCommitPushOutcome(Array.Empty<RepoCommitResult>(), "No repositories with pending work.");

        var swept = new List<TouchedRepo>(touched.Count);
        var withheld = new List<RepoCommitResult>();
        // Withholding only happens when a dirty-file probe is supplied. Otherwise the else branch
        // sweeps the whole touched set.
        if (dirtyFilesProbe is not null)
        {
            foreach (var repo in touched)
            {
                // A null reading means the tree could not be measured, and the repo is withheld.
                // An empty list is a measured clean tree: it is swept and logged as push-only.
                var dirty = dirtyFilesProbe(repo.RootPath);
                if (dirty is null)
                {
                    log?.Invoke(FormatUnmeasuredLine(repo.DisplayName));
                    withheld.Add(new RepoCommitResult
                    {
                        DisplayName = repo.DisplayName,
                        Staged = false,
                        Committed = false,
                        Pushed = false,
                        Error = UnmeasuredError
                    });
                    continue;
                }

                // The repo is withheld if any dirty path falls outside the feature's owned files,
                // even when other dirty files are owned. For example, owned {src/a.cs} and dirty
                // {src/a.cs, notes.txt} give foreign [notes.txt], so nothing is staged for that
                // repo.
                var owned = OwnedRelativeSet(repo.RootPath, changedFiles);
                var foreign = ForeignDirtyPaths(dirty, owned);
                if (foreign.Count > 0)
                {
                    log?.Invoke(FormatWithheldLine(repo.DisplayName, foreign));
                    withheld.Add(
                        new RepoCommitResult
                        {
                            DisplayName = repo.DisplayName,
                            Staged = false,
                            Committed = false,
                            Pushed = false,
                            Error = FormatWithheldError(foreign)
                        });
                    continue;
                }

                log?.Invoke(FormatSweepLine(repo.DisplayName, dirty));
                swept.Add(repo);
            }
        }
        else
        {
            swept.AddRange(touched);
        }

        // HasUnpushedCommits comes from the status probe, so a repo with no dirty files but
        // unpushed commits still gets a request. PushBranch is left null.
        var requests = swept.Select(r => new RepoCommitRequest
        {
            DisplayName = r.DisplayName,
            WorkingDirectory = r.RootPath,
            TypedMessage = typedMessageFactory?.Invoke(r),
            PushBranch = null,
            HasUnpushedCommits = r.UnpushedCount > 0,
            Origin = CommitOrigin.TeamAuto
        }).ToList();

        // The orchestrator is skipped entirely when every touched repo was withheld.
        var swept_results = requests.Count == 0
            ? (IReadOnlyList<RepoCommitResult>)Array.Empty<RepoCommitResult>()
            : await MultiRepoCommitOrchestrator.RunAllAsync(requests, runner, ct);

        // Swept results come first and withheld ones after. The summary is built over both, so
        // withheld repos still show up in it.
        var results = swept_results.Concat(withheld).ToList();
        return new AutoCommitPushOutcome(results, MultiRepoCommitOrchestrator.BuildSummary(results));
    }

    /// <summary>
    /// Status and dirty files are read one root at a time, for every candidate root, before any
    /// commit runs. The probes handed to RunAsync are therefore lookups over this snapshot. A root
    /// missing from the dirty map reads as null, so it is withheld as unmeasured.
    /// </summary>
    public static async Task<AutoCommitPushOutcome> RunFeatureAsync(
        BacklogFeature feature,
        GitService gitService,
        LlmRoleRouter router,
        string scratchPath,
        CancellationToken ct,
        Action<string>? log = null,
        Func<string, string, CancellationToken, Task<string?>>? claudeOneShot = null,
        CommitMessageActivityTracker? commitMsgTracker = null)
    {
        var changedFiles = UnionChangedFiles(feature);
        var roots = GitAggregate.ResolveCandidateRoots(changedFiles, feature.ProjectPath, scratchPath);
        var statuses = new Dictionary<string, (string Branch, int UnpushedCount, int ModifiedCount)>(StringComparer.OrdinalIgnoreCase);
        var dirtyFiles = new Dictionary<string, IReadOnlyList<string>?>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            statuses[root] = await gitService.GetStatusAsync(root);
            dirtyFiles[root] = await gitService.GetDirtyFilePathsAsync(root);
        }

        // The feature's one-line title becomes the base title the commit message generator works
        // from.
        var baseTitle = TeamTaskLimits.OneLineTitle(feature);
        var runner = new RepoCommitRunner(
            new GitServiceRepoGitOps(gitService, log),
            new RouterCommitMessageGenerator(router, baseTitle, claudeOneShot, commitMsgTracker));
        // A root with no recorded status falls back to a null branch and zero counts.
        return await RunAsync(feature, runner,
            root => statuses.TryGetValue(root, out var s) ? s : (Branch: null, UnpushedCount: 0, ModifiedCount: 0),
            scratchPath, ct, root => dirtyFiles.TryGetValue(root, out var d) ? d : null, log);
    }

    /// <summary>
    /// Resolves the commit hash this feature's team commit produced. Null when no repo
    /// among the outcome reports a successful commit.
    /// </summary>
    public static string? SelectFeatureCommitHash(AutoCommitPushOutcome? outcome, BacklogFeature? feature)
        => SelectCommitHash(outcome, feature?.ProjectPath);

    /// <summary>
    /// Core resolver over just the two facts it reads — the outcome and the
    /// project path — seam for a unit test.
    /// </summary>
    public static string? SelectCommitHash(AutoCommitPushOutcome? outcome, string? projectPath)
    {
        var results = outcome?.Results;
        if (results is null || results.Count == 0) return null;

        // A committed result whose DisplayName matches the project path's last segment, ignoring
        // case, is preferred over any earlier committed result. For example, "C:\work\App\" gives
        // "App", which matches a result named "app".
        var projectSegment = LastPathSegment(projectPath);
        // A null or blank project path yields an empty segment, which skips the name match and
        // goes straight to the first committed result.
        if (projectSegment.Length > 0)
        {
            var projectMatch = results.FirstOrDefault(r =>
                r.Committed
                && r.CommitHash is not null
                && string.Equals(r.DisplayName, projectSegment, StringComparison.OrdinalIgnoreCase));
            if (projectMatch is not null) return projectMatch.CommitHash;
        }

        // Fallback — no committed repo matches the project path's last segment by display name.
        return results.FirstOrDefault(r => r.Committed && r.CommitHash is not null)?.CommitHash;
    }

    /// <summary>
    /// Trailing separators are trimmed first, so "a/b/" gives "b". A path with no separator comes
    /// back whole, and a path made only of separators becomes "".
    /// </summary>
    private static string LastPathSegment(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var trimmed = path.TrimEnd('/', '\\');
        var idx = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        return idx < 0 ? trimmed : trimmed[(idx + 1)..];
    }

    /// <summary>
    /// Commits and pushes every repository with pending work under the project, not only
    /// a feature's changed files. The <paramref name="title"/> override names the commit;
    /// without it the commit is titled "Queue gate commit".
    /// </summary>
    /// <param name="measuredStatuses">
    /// Optional measured per-repo git status map. When supplied, it replaces the direct
    /// <c>GitService.GetStatusAsync</c> probe; null → each candidate root is probed directly.
    /// </param>
    /// <param name="measuredDirtyFiles">
    /// Optional measured per-repo dirty-file map. Null → each touched repo's dirty files are
    /// read directly. A sweep disclosure line is logged per touched repo before the requests
    /// are built; a repo without a reading is reported as unreadable.
    /// </param>
    public static async Task<AutoCommitPushOutcome> RunProjectAsync(
        string projectPath,
        GitService gitService,
        LlmRoleRouter router,
        string scratchPath,
        CancellationToken ct,
        Action<string>? log = null,
        string? title = null,
        Func<string, string, CancellationToken, Task<string?>>? claudeOneShot = null,
        IReadOnlyDictionary<string, (string Branch, int UnpushedCount, int ModifiedCount)>? measuredStatuses = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>?>? measuredDirtyFiles = null,
        CommitMessageActivityTracker? commitMsgTracker = null)
    {
        // The whole project is committed (changedFiles = none), not only a feature's own files.
        var changedFiles = Array.Empty<string>();
        // This is either the caller's measured map, used as given, or a fresh probe of every
        // candidate root.
        IReadOnlyDictionary<string, (string Branch, int UnpushedCount, int ModifiedCount)> statuses;
        if (measuredStatuses is not null)
        {
            statuses = measuredStatuses;
        }
        else
        {
            var probed = new Dictionary<string, (string Branch, int UnpushedCount, int ModifiedCount)>(StringComparer.OrdinalIgnoreCase);
            // Because changedFiles is empty, candidate roots are resolved from the project path
            // and scratch path alone.
            foreach (var root in GitAggregate.ResolveCandidateRoots(changedFiles, projectPath, scratchPath))
                probed[root] = await gitService.GetStatusAsync(root);
            statuses = probed;
        }
        var touchedForSweep = GitAggregate.FilterTouchedRoots(changedFiles, projectPath,
            root => statuses.TryGetValue(root, out var s) ? s : (Branch: null, UnpushedCount: 0, ModifiedCount: 0), scratchPath);
        // The dirty-file map feeds both the sweep disclosure below and the commit
        // message built per touched repo.
        var dirtyMap = new Dictionary<string, IReadOnlyList<string>?>(StringComparer.OrdinalIgnoreCase);
        // Dirty files are read only for touched repos. With a measured map, a touched root the map
        // lacks reads as null.
        foreach (var repo in touchedForSweep)
        {
            dirtyMap[repo.RootPath] = measuredDirtyFiles is not null
                ? (measuredDirtyFiles.TryGetValue(repo.RootPath, out var d) ? d : null)
                : await gitService.GetDirtyFilePathsAsync(repo.RootPath);
        }
        // A null reading here is only logged as unreadable. The repo is still committed, because
        // RunCoreAsync gets no dirty-file probe on this path.
        if (log is not null)
        {
            foreach (var repo in touchedForSweep)
            {
                log(dirtyMap.TryGetValue(repo.RootPath, out var dirty) && dirty is not null
                    ? FormatSweepLine(repo.DisplayName, dirty)
                    : FormatUnreadableSweepLine(repo.DisplayName));
            }
        }
        // A null or whitespace title falls back to "Queue gate commit".
        var baseTitle = string.IsNullOrWhiteSpace(title) ? "Queue gate commit" : title!;
        // Each request's TypedMessage is built from that repo's dirty list, which may be null,
        // through SweepDisclosure.
        var typedMessageFactory = (TouchedRepo r) => SweepDisclosure.BuildGateSweepMessage(
            dirtyMap.TryGetValue(r.RootPath, out var files) ? files : null);
        var runner = new RepoCommitRunner(
            new GitServiceRepoGitOps(gitService, log),
            new RouterCommitMessageGenerator(router, baseTitle, claudeOneShot, commitMsgTracker));
        // No dirty-file probe and no log are passed in, so RunCoreAsync sweeps every touched repo.
        // The sweep lines for this path are the ones already logged above.
        return await RunCoreAsync(changedFiles, projectPath, runner, root => statuses.TryGetValue(root, out var s) ? s : (Branch: null, UnpushedCount: 0, ModifiedCount: 0), scratchPath, ct, typedMessageFactory: typedMessageFactory);
    }

    /// <summary>
    /// The narrow, pre-stage <c>git add -A</c> sweep disclosure for one repo — the
    /// whole dirty working tree it will stage, named and bounded. Empty tree → push-only.
    /// </summary>
    private static string FormatSweepLine(string displayName, IReadOnlyList<string> files)
    {
        // An empty dirty list still produces a request, so the repo is staged with nothing and
        // only pushed.
        if (files.Count == 0)
            return $"Auto commit & push [{displayName}]: staging 0 files (push-only).";
        return $"Auto commit & push [{displayName}]: staging {files.Count} file(s): {SweepDisclosure.FormatCappedFileList(files)}";
    }

    /// <summary>
    /// The working tree could not be read, so the sweep is unknown, not absent.
    /// </summary>
    private static string FormatUnreadableSweepLine(string displayName)
        => $"Auto commit & push [{displayName}]: the working tree could not be read (git status failed), so the files git add -A will sweep are UNKNOWN.";

    /// <summary>
    /// The log line names the foreign paths through FormatCappedFileList, while the result's Error
    /// carries only their count.
    /// </summary>
    private static string FormatWithheldLine(string displayName, IReadOnlyList<string> foreignPaths)
        => $"Auto commit & push [{displayName}]: WITHHELD — {foreignPaths.Count} dirty file(s) outside " +
           $"this feature's changed set: {SweepDisclosure.FormatCappedFileList(foreignPaths)}. " +
           "Nothing was staged, committed or pushed for this repo.";

    private static string FormatWithheldError(IReadOnlyList<string> foreignPaths)
        => $"WITHHELD — {foreignPaths.Count} dirty file(s) outside the feature's changed set (foreign work not committed).";

    private static string FormatUnmeasuredLine(string displayName)
        => $"Auto commit & push [{displayName}]: WITHHELD — the working tree could not be measured " +
           "(the dirty-file probe had no reading for this repo). Nothing was staged, committed or pushed.";

    /// <summary>
    /// Keys from owned files and from git output must normalize the same way for ForeignDirtyPaths
    /// to match them.
    /// </summary>
    private static string NormalizeRelPath(string p)
    {
        // Trims whitespace and quotes, turns backslashes into slashes and strips slashes at both
        // ends. For example, " \"Src\\A.cs\" " becomes "Src/A.cs".
        var n = p.Trim().Trim('"').Replace('\\', '/').Trim('/');
        // Case is folded only on Windows and macOS, so "Src/A.cs" and "src/a.cs" are the same key
        // there but different on other systems.
        return (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) ? n.ToLowerInvariant() : n;
    }

    /// <summary>
    /// The set uses ordinal comparison because any case folding already happened in
    /// NormalizeRelPath.
    /// </summary>
    private static HashSet<string> OwnedRelativeSet(string root, IReadOnlyList<string> ownedFiles)
    {
        var owned = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in ownedFiles)
        {
            if (string.IsNullOrEmpty(raw)) continue;
            string rel;
            // A rooted path is made relative to this repo. It is skipped if GetRelativePath
            // throws, if it is the root itself, or if it lies outside the root, which shows as a
            // ".." prefix. A relative path is taken as already relative to the repo root.
            if (Path.IsPathRooted(raw))
            {
                try { rel = Path.GetRelativePath(root, raw); }
                catch { continue; }
                if (string.IsNullOrEmpty(rel) || rel == ".") continue;
                if (rel.StartsWith("..", StringComparison.Ordinal)) continue;
            }
            else
            {
                rel = raw;
            }
            owned.Add(NormalizeRelPath(rel));
        }
        return owned;
    }

    /// <summary>
    /// Returns the dirty paths that no owned key covers, each listed once. An empty result lets the
    /// repo be swept.
    /// </summary>
    private static List<string> ForeignDirtyPaths(IReadOnlyList<string> dirtyPaths, HashSet<string> owned)
    {
        var foreign = new List<string>();
        // Dedupe on the normalized key so a doubly-listed path counts once; the
        // returned entry keeps the path's original spelling.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dirty in dirtyPaths)
        {
            // Blank entries are ignored and never make a repo foreign.
            if (string.IsNullOrWhiteSpace(dirty)) continue;
            // git status --porcelain rename lines carry " -> " between two paths;
            // each side is checked on its own.
            var parsed = dirty.Contains(" -> ", StringComparison.Ordinal)
                ? dirty.Split(" -> ", StringSplitOptions.None)
                : new[] { dirty };
            // For a rename entry both the old and new path must be owned. If either side is
            // foreign, the repo is withheld.
            foreach (var part in parsed)
            {
                var normalized = NormalizeRelPath(part);
                // A part that normalizes to empty, such as "/", is ignored rather than counted as
                // foreign.
                if (normalized.Length == 0 || owned.Contains(normalized)) continue;
                // The first spelling seen for a key is kept, trimmed of whitespace and quotes, so
                // log lines show paths as git printed them.
                if (seen.Add(normalized)) foreign.Add(part.Trim().Trim('"'));
            }
        }
        return foreign;
    }

    // Union of the changed files recorded on the feature's phases, case-insensitively distinct.
    internal static List<string> UnionChangedFiles(BacklogFeature feature)
        => (feature.Phases ?? []).SelectMany(p => p.ChangedFiles ?? [])
            .Where(f => !string.IsNullOrEmpty(f))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}

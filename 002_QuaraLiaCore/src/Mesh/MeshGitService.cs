/*
 * Serves three mesh router methods on a peer machine that check or transfer a git working copy at
 * an absolute path. Each handler reads its parameters from the command's JSON and rejects bad or
 * UNC paths before touching the filesystem. It then either gathers git facts into a PreflightFacts
 * record under a millisecond budget, or runs a clone or a fetch-and-rebase raced against a longer
 * budget. GatherFactsAsync is the shared core: preflight returns its facts directly, sync uses its
 * verdict as a gate, and BuildTransferAsync reuses it to read the post-state after a transfer. A
 * static set of active clone targets, shared by every instance, lets only one clone into a given
 * normalized target run at a time in this process.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using QuaraLia.Core;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Read-only readiness preflight and repository transfer for cross-machine work handoff.
///
/// Registers <c>project.preflight</c> on a mesh peer. Given an absolute <c>projectPath</c>, it reads that
/// machine's git status, upstream and conflict state, plus a fetch-backed <c>incomingCount</c>.
/// <c>project.clone</c> clones a repository into an empty or not-yet-existing path on that machine, and
/// <c>project.sync</c> fetches and rebases onto upstream once a readiness check built from the same facts
/// reports the repository as <c>Ready</c> or <c>Stale</c>.
/// </summary>
public sealed class MeshGitService : IDisposable
{
    /// <summary>
    /// TryGetClientBudget compares against these names ordinal-ignore-case, so any casing of the
    /// method name gets the longer client budget.
    /// </summary>
    public const string ProjectCloneMethod = "project.clone";
    public const string ProjectSyncMethod = "project.sync";

    /// <summary>
    /// Client-side ask timeouts for the long-running transfer methods, longer than the peer's own
    /// clone and sync budgets so the reply is not abandoned while the peer is still working.
    /// </summary>
    public static readonly TimeSpan ProjectCloneClientBudget = TimeSpan.FromMinutes(20);
    /// <summary>
    /// With the constructor defaults the peer budgets are 900_000 ms (15 min) for clone and 420_000
    /// ms (7 min) for sync, so these leave 5 and 8 minutes of slack. A peer built with larger
    /// budgets than these would outlast the client's wait.
    /// </summary>
    public static readonly TimeSpan ProjectSyncClientBudget = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Targets with a clone currently running on this machine; static so the guard is shared by every
    /// instance of this service.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _activeCloneTargets
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every fact a preflight or post-transfer read can report; null means the value was not read,
    /// either because an earlier step stopped the gather or because the caller built unread facts.
    /// Verdict is computed from the other fields by ComputeVerdict, and BudgetHit is true only when
    /// the gather returned early on a cancelled token.
    /// </summary>
    private readonly record struct PreflightFacts(
        bool Exists,
        bool? IsGitRepo,
        string? Branch,
        string? Upstream,
        int? DirtyCount,
        int? UnpushedCount,
        int? IncomingCount,
        bool? Conflicted,
        bool? RebaseInProgress,
        string? Fetch,
        PreflightVerdict Verdict,
        bool BudgetHit);

    /// <summary>
    /// All git queries and commands go through this instance; a fresh GitService is created when
    /// the constructor gets null.
    /// </summary>
    private readonly GitService _git;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// Budget for every fact-gather: the preflight itself, the readiness check in sync and each
    /// post-state read in BuildTransferAsync. With the default 90_000 ms, FormatBudget reports it
    /// as "90s".
    /// </summary>
    private readonly int _budgetMs;
    /// <summary>
    /// Raced against the clone in HandleClone; losing the race yields BudgetExceeded while the
    /// clone keeps running.
    /// </summary>
    private readonly int _cloneBudgetMs;
    /// <summary>
    /// Raced against SyncCoreAsync in HandleSync, in the same way as the clone budget.
    /// </summary>
    private readonly int _syncBudgetMs;

    /// <summary>
    /// The client ask-timeout for a method that runs longer than the default one, if any.
    /// </summary>
    public static bool TryGetClientBudget(string method, out TimeSpan budget)
    {
        // Only the two transfer methods have a longer budget; preflight and every other name fall
        // through to the false return.
        if (string.Equals(method, ProjectCloneMethod, StringComparison.OrdinalIgnoreCase))
        {
            budget = ProjectCloneClientBudget;
            return true;
        }

        if (string.Equals(method, ProjectSyncMethod, StringComparison.OrdinalIgnoreCase))
        {
            budget = ProjectSyncClientBudget;
            return true;
        }

        // On false the out value is a zero TimeSpan and carries no meaning.
        budget = default;
        return false;
    }

    /// <summary>
    /// Budgets are stored as given, with no range check. They feed CancellationTokenSource and
    /// Task.Delay, which treat -1 as infinite and reject any other negative value.
    /// </summary>
    public MeshGitService(GitService? git = null, Func<DateTime>? clock = null, int budgetMs = 90_000, int cloneBudgetMs = 900_000, int syncBudgetMs = 420_000)
    {
        _git = git ?? new GitService();
        _clock = clock ?? (() => DateTime.UtcNow);
        _budgetMs = budgetMs;
        _cloneBudgetMs = cloneBudgetMs;
        _syncBudgetMs = syncBudgetMs;
    }

    /// <summary>
    /// The preflight name is passed as a literal here, while the two transfer names use the public
    /// constants.
    /// </summary>
    public void Register(MeshRouter router)
    {
        router.Register("project.preflight", HandlePreflight);
        router.Register(ProjectCloneMethod, HandleClone);
        router.Register(ProjectSyncMethod, HandleSync);
    }

    /// <summary>
    /// True for both <c>\\server\share</c> and <c>\\?\UNC\server\share</c>. Checked before any
    /// <c>Directory</c> call on a caller-supplied path.
    /// </summary>
    private static bool IsUncPath(string path)
        => OperatingSystem.IsWindows() && path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]);

    /// <summary>
    /// Both slash kinds count, so "//server/share" is treated as UNC the same as the backslash
    /// form.
    /// </summary>
    private static bool IsSeparator(char c) => c == '\\' || c == '/';

    /// <summary>
    /// The normalized result is discarded; only whether Path.GetFullPath throws matters, for
    /// example on a path containing a NUL character.
    /// </summary>
    private static bool IsNormalizable(string path)
    {
        try
        {
            Path.GetFullPath(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike clone and sync, preflight applies only the absolute-path and UNC checks, with no
    /// normalizability or protected-directory check before it reads the path.
    /// </summary>
    private async Task<object?> HandlePreflight(MeshCommandFrame command, MeshConnectionContext _)
    {
        var projectPath = OptionalString(command.Params, "projectPath");

        // Rejects relative forms such as "repo", and on Windows also drive-relative "C:repo" and
        // root-relative "\repo", none of which are fully qualified.
        if (string.IsNullOrWhiteSpace(projectPath) || !Path.IsPathFullyQualified(projectPath))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                "project.preflight requires an absolute 'projectPath'.");
        }

        if (IsUncPath(projectPath))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                "project.preflight 'projectPath' must not be a UNC path.");
        }

        // The token is only polled between git calls inside GatherFactsAsync and is not passed
        // into them. A single slow call can therefore run past the budget, and the gather stops at
        // the next check.
        using var cts = new CancellationTokenSource(_budgetMs);

        var f = await GatherFactsAsync(projectPath, cts.Token);

        // A budget hit always carries the Unknown verdict, so the timeout text replaces the
        // verdict summary. For example, a 90_000 ms budget produces "preflight exceeded its 90s
        // budget".
        var summary = f.BudgetHit
            ? $"preflight exceeded its {FormatBudget(_budgetMs)} budget — could not determine readiness."
            : Summarize(f.Verdict, f.DirtyCount, f.IncomingCount);

        return BuildPreflight(projectPath, f, summary);
    }

    /// <summary>
    /// Reads facts in a fixed order: existence, repo check, status, upstream, conflicts, rebase and
    /// merge state, optional fetch, then incoming count. Missing paths and non-repositories return
    /// at once with Conflicted and RebaseInProgress set to false and the git fields null. Callers
    /// pass doFetch false to avoid contacting the remote, which leaves both fetch and incomingCount
    /// null.
    /// </summary>
    private async Task<PreflightFacts> GatherFactsAsync(string projectPath, CancellationToken token, bool doFetch = true)
    {
        string? branch = null;
        string? upstream = null;
        int? dirtyCount = null;
        int? unpushedCount = null;
        int? incomingCount = null;
        bool? conflicted = null;
        bool? rebaseInProgress = null;
        string? fetch = null;
        var isGitRepo = false;

        // A plain file also counts as existing, so a file path reaches the repository check and is
        // reported as NotARepo rather than Missing, provided that check returns false for it.
        var exists = Directory.Exists(projectPath) || File.Exists(projectPath);

        if (!exists)
        {
            conflicted = false;
            rebaseInProgress = false;
            return new PreflightFacts(false, isGitRepo, branch, upstream,
                                       dirtyCount, unpushedCount, incomingCount, conflicted, rebaseInProgress,
                                       fetch, ComputeVerdict(exists, isGitRepo, false, false, null, null, false), false);
        }

        // No token check precedes this first git call, so even an already-expired budget still
        // runs it.
        isGitRepo = await _git.IsGitRepositoryAsync(projectPath);

        if (!isGitRepo)
        {
            conflicted = false;
            rebaseInProgress = false;
            return new PreflightFacts(exists, isGitRepo, branch, upstream,
                                       dirtyCount, unpushedCount, incomingCount, conflicted, rebaseInProgress,
                                       fetch, ComputeVerdict(exists, isGitRepo, false, false, null, null, false), false);
        }

        // Each check returns whatever has been collected so far with BudgetHit set, and the
        // verdict is Unknown regardless of those partial fields.
        if (token.IsCancellationRequested)
        {
            return BudgetedFacts();
        }

        (branch, dirtyCount, unpushedCount, _) = await _git.GetStatusDetailedAsync(projectPath);

        if (token.IsCancellationRequested)
        {
            return BudgetedFacts();
        }

        // A null upstream leaves incomingCount null further down, which ComputeVerdict treats as
        // Ready rather than Stale.
        upstream = await _git.GetUpstreamAsync(projectPath);

        if (token.IsCancellationRequested)
        {
            return BudgetedFacts();
        }

        var conflictedFiles = await _git.GetConflictedFilesAsync(projectPath);

        if (token.IsCancellationRequested)
        {
            return BudgetedFacts();
        }

        rebaseInProgress = await _git.IsRebaseInProgressAsync(projectPath);

        if (token.IsCancellationRequested)
        {
            return BudgetedFacts();
        }

        // Merge state is read separately from the conflicted-file list, so a merge with every
        // conflict already staged still counts as conflicted.
        var mergeInProgress = await _git.IsConflictResolutionInProgressAsync(projectPath);

        if (token.IsCancellationRequested)
        {
            return BudgetedFacts();
        }

        // Conflicted folds conflicted files and an in-progress merge together, while rebase stays
        // a separate field; ComputeVerdict treats either flag the same way.
        conflicted = conflictedFiles.Count > 0 || mergeInProgress;

        // A failed or throwing fetch is recorded as "failed:<reason>" and does not fail the
        // gather; the remaining facts are still reported.
        if (doFetch)
        {
            try
            {
                var (fetchSucceeded, fetchMessage) = await _git.FetchAsync(projectPath, withTags: true);
                fetch = fetchSucceeded ? "ok" : $"failed:{ShortReason(fetchMessage)}";
            }
            catch (Exception ex)
            {
                fetch = $"failed:{ShortReason(ex.Message)}";
            }

            if (token.IsCancellationRequested)
            {
                return BudgetedFacts();
            }
        }

        // The incoming count is read only after a successful fetch with a known upstream. For
        // example, a clean repo whose fetch failed keeps incomingCount null and is reported Ready,
        // with its fetch field showing the failure.
        if (fetch == "ok" && upstream is not null)
        {
            incomingCount = await _git.TryGetIncomingCommitsCountAsync(projectPath);
        }

        // Null conflict flags cannot reach here, since both were assigned above; the fallbacks
        // only matter in BudgetedFacts.
        var verdict = ComputeVerdict(exists, isGitRepo, conflicted ?? false, rebaseInProgress ?? false, dirtyCount, incomingCount, false);

        return new PreflightFacts(exists, isGitRepo, branch, upstream,
                                   dirtyCount, unpushedCount, incomingCount, conflicted, rebaseInProgress,
                                   fetch, verdict, false);

        // The local function captures the method's variables, so it reports the values assigned up
        // to the point where the token was found cancelled.
        PreflightFacts BudgetedFacts()
        {
            var budgetedVerdict = ComputeVerdict(exists, isGitRepo, conflicted ?? false, rebaseInProgress ?? false, dirtyCount, incomingCount, true);

            return new PreflightFacts(exists, isGitRepo, branch, upstream,
                                       dirtyCount, unpushedCount, incomingCount, conflicted, rebaseInProgress,
                                       fetch, budgetedVerdict, true);
        }
    }

    /// <summary>
    /// The anonymous type's property names form the reply's fields, and the verdict is sent as its
    /// enum name.
    /// </summary>
    private static object BuildPreflight(string projectPath, PreflightFacts f, string summary)
    {
        return new
        {
            projectPath,
            exists = f.Exists,
            isGitRepo = f.IsGitRepo,
            branch = f.Branch,
            upstream = f.Upstream,
            dirtyCount = f.DirtyCount,
            unpushedCount = f.UnpushedCount,
            incomingCount = f.IncomingCount,
            conflicted = f.Conflicted,
            rebaseInProgress = f.RebaseInProgress,
            fetch = f.Fetch,
            verdict = f.Verdict.ToString(),
            summary
        };
    }

    /// <summary>
    /// Deliberately no containment parameter: the transfer methods target an absolute path anywhere
    /// on that machine, by design (clone into a not-yet-existing target). The only refusals are the UNC
    /// checks, protected system directories, links, and a handful of cheap argument checks.
    /// </summary>
    private async Task<object?> HandleClone(MeshCommandFrame command, MeshConnectionContext _)
    {
        var targetPath = OptionalString(command.Params, "targetPath");
        var remoteUrl = OptionalString(command.Params, "remoteUrl");
        var branch = OptionalString(command.Params, "branch");

        if (string.IsNullOrWhiteSpace(targetPath) || !Path.IsPathFullyQualified(targetPath))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectCloneMethod} requires an absolute 'targetPath'.");
        }

        if (IsUncPath(targetPath))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectCloneMethod} 'targetPath' must not be a UNC path.");
        }

        if (string.IsNullOrWhiteSpace(remoteUrl))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectCloneMethod} requires a non-blank 'remoteUrl'.");
        }

        // A URL beginning with '-' would be taken by git as a command-line option rather than a
        // repository location.
        if (remoteUrl.StartsWith('-'))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectCloneMethod} 'remoteUrl' must not start with '-'.");
        }

        // Runs before the policy check so IsDeniedTarget only sees paths that Path.GetFullPath
        // accepts.
        if (!IsNormalizable(targetPath))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectCloneMethod} 'targetPath' is not a valid filesystem path.");
        }

        // The resolved form is checked for UNC again below, because the earlier check only saw the
        // path as written.
        if (QuaraLia.Core.Infrastructure.ProjectPathPolicy.IsDeniedTarget(targetPath, out var resolved))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectCloneMethod} refuses '{targetPath}': it resolves under a protected system directory.");
        }

        if (IsUncPath(resolved))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectCloneMethod} 'targetPath' must not be a UNC path (it resolves to one).");
        }

        // The post-state read here skips the fetch, so a refusal never contacts the remote.
        if (System.IO.File.Exists(targetPath))
        {
            return await BuildTransferAsync(targetPath, TransferOutcome.TargetNotEmpty,
                "Target path already exists as a file; refusing to clone (nothing was deleted).", doFetch: false);
        }

        bool targetHasContent;
        var unreadTarget = false;

        try
        {
            // Any() stops at the first entry, so a large directory is not enumerated in full.
            targetHasContent = Directory.Exists(targetPath) && Directory.EnumerateFileSystemEntries(targetPath).Any();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"{ProjectCloneMethod} could not read target '{targetPath}': {ex.GetType().Name}: {ex.Message}");
            // An unreadable target is treated as having content, so the clone is refused rather
            // than risked.
            targetHasContent = true;
            unreadTarget = true;
        }

        if (unreadTarget)
        {
            // UnreadTargetFacts is used instead of a post-state read, because GatherFactsAsync
            // would touch the same unreadable path.
            return BuildTransfer(targetPath, TransferOutcome.TargetNotEmpty, UnreadTargetFacts(),
                "Could not read the target directory on that machine; refusing to clone (nothing was deleted).");
        }

        if (targetHasContent)
        {
            return await BuildTransferAsync(targetPath, TransferOutcome.TargetNotEmpty,
                "Target directory already has content; refusing to clone (nothing was deleted).", doFetch: false);
        }

        // Target emptiness is checked non-atomically above, so two concurrent clones into the same
        // empty target could otherwise both pass that check.
        string cloneKey;
        try
        {
            // Normalizing and trimming gives "C:\work\repo\" and "C:\work\repo" one key, and the
            // dictionary's case-insensitive comparer merges differing case too. The raw fallback
            // only applies if GetFullPath throws here after passing IsNormalizable.
            cloneKey = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetPath));
        }
        catch (Exception)
        {
            cloneKey = Path.TrimEndingDirectorySeparator(targetPath);
        }

        // TryAdd fails when another clone already holds this key, so the second request gets
        // TargetNotEmpty without any filesystem change.
        if (!_activeCloneTargets.TryAdd(cloneKey, 0))
        {
            return BuildTransfer(targetPath, TransferOutcome.TargetNotEmpty,
                UnreadFacts(targetPath, budgetHit: false),
                "A clone into this target is already running on that machine; refusing to start a second one (nothing was deleted) — retry once it finishes.");
        }

        // The finally block releases the key on every exit after this point, including the
        // INVALID_PARAMS throws for the scratch path.
        try
        {
            // Trimming first makes "C:\work\repo\" yield "C:\work" rather than "C:\work\repo". A
            // root such as "C:\" has no parent and ends in Failed.
            var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(targetPath));

            if (string.IsNullOrEmpty(parent))
            {
                return await BuildTransferAsync(targetPath, TransferOutcome.Failed,
                    "Could not determine the parent directory of the target path on this machine.");
            }

            // The scratch directory sits beside the target, so the final Directory.Move is a
            // rename within one parent directory. The "N" format gives 32 hex digits, so
            // concurrent clones never share a scratch name.
            var scratchPath = Path.Combine(parent, $".quaralia-clone-scratch-{Guid.NewGuid():N}");

            // Defense in depth: IsDeniedTarget already ran on targetPath, but not on this sibling,
            // so check it explicitly too.
            if (QuaraLia.Core.Infrastructure.ProjectPathPolicy.IsDeniedTarget(scratchPath, out var resolvedScratch))
            {
                throw new MeshErrorException("INVALID_PARAMS",
                    $"{ProjectCloneMethod} refuses the scratch sibling of '{targetPath}': it resolves under a protected system directory.");
            }

            if (IsUncPath(resolvedScratch))
            {
                throw new MeshErrorException("INVALID_PARAMS",
                    $"{ProjectCloneMethod} scratch path must not be a UNC path (it resolves to one).");
            }

            // CreateDirectory also creates any missing ancestors; this only happens after both
            // scratch checks have passed.
            if (!Directory.Exists(parent))
            {
                try
                {
                    Directory.CreateDirectory(parent);
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("MESH", $"{ProjectCloneMethod} could not create parent of '{targetPath}': {ex.Message}");

                    return await BuildTransferAsync(targetPath, TransferOutcome.Failed,
                        "Could not create the parent directory of the target path on this machine.");
                }
            }

            // Races the clone against _cloneBudgetMs; the clone keeps running in the background if it
            // loses the race.
            using var budgetCts = new CancellationTokenSource();
            // The clone writes into scratch, never into the target, so the target stays untouched
            // until the rename.
            var cloneTask = _git.CloneAsync(scratchPath, remoteUrl, branch);
            // budgetCts lets the delay be cancelled once the clone wins, so the timer does not
            // linger for the full budget.
            var budgetTask = Task.Delay(_cloneBudgetMs, budgetCts.Token);

            if (await Task.WhenAny(cloneTask, budgetTask) == budgetTask)
            {
                Observe(cloneTask, ProjectCloneMethod);

                // The loser keeps writing into scratchPath after this reply ships — never delete it
                // while that task runs.
                SweepScratchWhenWriterExits(cloneTask, scratchPath);

                return BuildTransfer(targetPath, TransferOutcome.BudgetExceeded, UnreadFacts(targetPath),
                    $"clone exceeded its {FormatBudget(_cloneBudgetMs)} budget before completing; it is still running, so no post-state was read.");
            }

            // The clone has finished here, so the delay is no longer needed.
            budgetCts.Cancel();
            (int exitCode, string output, string error) cloneResult;

            try
            {
                // CloneAsync may throw instead of returning an exit code; both paths delete the
                // scratch directory before replying.
                cloneResult = await cloneTask;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("MESH", $"{ProjectCloneMethod} threw for '{targetPath}': {ex.GetType().Name}: {ShortReason(ex.Message)}");
                TryDeleteScratch(scratchPath);

                return BuildTransfer(targetPath, TransferOutcome.Failed, UnreadFacts(targetPath, budgetHit: false),
                    CloneFailureSummary(TransferOutcome.Failed));
            }

            var (cloneExitCode, _, cloneError) = cloneResult;

            // A nonzero exit is classified from stderr. For example, stderr containing "Repository
            // not found" gives RemoteNotFound and the summary "Remote repository was not found at
            // that URL."
            if (cloneExitCode != 0)
            {
                var cloneOutcome = ClassifyCloneStderr(cloneError);
                TryDeleteScratch(scratchPath);

                return await BuildTransferAsync(targetPath, cloneOutcome, CloneFailureSummary(cloneOutcome));
            }

            // Records whether the empty target directory was removed, so every later failure
            // message can say exactly what was deleted.
            var clearedEmptyTarget = false;

            try
            {
                if (Directory.Exists(targetPath))
                {
                    // Race window: something wrote into the target while the clone ran.
                    if (Directory.EnumerateFileSystemEntries(targetPath).Any())
                    {
                        TryDeleteScratch(scratchPath);

                        return await BuildTransferAsync(targetPath, TransferOutcome.TargetNotEmpty,
                            "The target was created on that machine while the clone ran; nothing was deleted.", doFetch: false);
                    }

                    // A directory link is refused here because deleting it and renaming onto its
                    // path would replace the link itself.
                    var targetInfo = new DirectoryInfo(targetPath);

                    if ((targetInfo.Attributes & FileAttributes.ReparsePoint) != 0 || targetInfo.LinkTarget is not null)
                    {
                        TryDeleteScratch(scratchPath);

                        return await BuildTransferAsync(targetPath, TransferOutcome.TargetNotEmpty,
                            "Target is a directory link on that machine; refusing to replace it (nothing was deleted).", doFetch: false);
                    }

                    // The non-recursive delete throws if anything appeared since the emptiness
                    // check, and the outer catch then reports the target as created during the
                    // clone.
                    Directory.Delete(targetPath);
                    clearedEmptyTarget = true;
                }

                try
                {
                    // Move fails if the target exists again by now; that failure gets the single
                    // retry below and then falls through to the outer catch.
                    Directory.Move(scratchPath, targetPath);
                }
                catch (Exception moveEx) when (moveEx is IOException or UnauthorizedAccessException)
                {
                    // One short retry for a transient IO or access error on the rename.
                    await Task.Delay(50);
                    // A second failure propagates to the outer catch, which deletes the scratch
                    // directory and re-reads the target.
                    Directory.Move(scratchPath, targetPath);
                }
            }
            catch (Exception ex)
            {
                // The scratch directory is removed first, and the target is then re-read to choose
                // between TargetNotEmpty and Failed.
                CoreDiagnostics.Log("MESH", $"{ProjectCloneMethod} could not place the cloned repo at '{targetPath}': {ex.GetType().Name}: {ShortReason(ex.Message)}");
                TryDeleteScratch(scratchPath);

                var targetUnreadAfterPlace = false;
                bool postCloneContent;

                try
                {
                    postCloneContent = Directory.Exists(targetPath) && Directory.EnumerateFileSystemEntries(targetPath).Any();
                }
                catch (Exception placeEx)
                {
                    CoreDiagnostics.Log("MESH", $"{ProjectCloneMethod} could not re-read target '{targetPath}' after a failed promote: {placeEx.GetType().Name}: {placeEx.Message}");
                    // As in the first emptiness check, an unreadable target is treated as having
                    // content.
                    postCloneContent = true;
                    targetUnreadAfterPlace = true;
                }

                if (targetUnreadAfterPlace)
                {
                    return BuildTransfer(targetPath, TransferOutcome.TargetNotEmpty, UnreadTargetFacts(),
                        $"Cloned into scratch but could not place it at the target on that machine, and the target could not be read afterwards{DeletionClause(clearedEmptyTarget)}");
                }

                if (postCloneContent)
                {
                    return await BuildTransferAsync(targetPath, TransferOutcome.TargetNotEmpty,
                        $"The target was created on that machine while the clone ran{DeletionClause(clearedEmptyTarget)}", doFetch: false);
                }

                return await BuildTransferAsync(targetPath, TransferOutcome.Failed,
                    $"Cloned into scratch but could not place it at the target on that machine{DeletionClause(clearedEmptyTarget)}");
            }

            // Only this path reads a full post-state with a fetch, so a successful reply carries
            // the new repo's branch, upstream and verdict.
            return await BuildTransferAsync(targetPath, TransferOutcome.Cloned, "Repository cloned.");
        }
        finally
        {
            _activeCloneTargets.TryRemove(cloneKey, out var _);
        }
    }

    /// <summary>
    /// Uses the same argument and path checks as clone, then gates on this machine's readiness. It
    /// then fetches and rebases under the sync budget and finishes with a post-state read.
    /// </summary>
    private async Task<object?> HandleSync(MeshCommandFrame command, MeshConnectionContext _)
    {
        var projectPath = OptionalString(command.Params, "projectPath");

        if (string.IsNullOrWhiteSpace(projectPath) || !Path.IsPathFullyQualified(projectPath))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectSyncMethod} requires an absolute 'projectPath'.");
        }

        // Same UNC guard as HandlePreflight above — must precede the Directory calls
        // GatherFactsAsync makes below.
        if (IsUncPath(projectPath))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectSyncMethod} 'projectPath' must not be a UNC path.");
        }

        if (!IsNormalizable(projectPath))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectSyncMethod} 'projectPath' is not a valid filesystem path.");
        }

        if (QuaraLia.Core.Infrastructure.ProjectPathPolicy.IsDeniedTarget(projectPath, out var resolved))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectSyncMethod} refuses '{projectPath}': it resolves under a protected system directory.");
        }

        if (IsUncPath(resolved))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"{ProjectSyncMethod} 'projectPath' must not be a UNC path (it resolves to one).");
        }

        // Readiness of THIS machine, using the same fact-gather project.preflight uses.
        using (var preCts = new CancellationTokenSource(_budgetMs))
        {
            // This gather runs a fetch, and the sync later fetches again; the readiness verdict
            // therefore reflects the remote as of this first fetch.
            PreflightFacts preFacts;

            try
            {
                preFacts = await GatherFactsAsync(projectPath, preCts.Token);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("MESH", $"{ProjectSyncMethod} readiness check threw for '{projectPath}': {ex.GetType().Name}: {ShortReason(ex.Message)}");

                return BuildTransfer(projectPath, TransferOutcome.Failed, UnreadFacts(projectPath, budgetHit: false),
                    "The readiness check failed on that machine; nothing was fetched or rebased.");
            }

            // Only Ready and Stale proceed. For example, a repo with three uncommitted changes is
            // Dirty and gets Refused with the commit-or-stash summary. A budget hit reports
            // BudgetExceeded instead of a refusal.
            if (preFacts.Verdict is not (PreflightVerdict.Ready or PreflightVerdict.Stale))
            {
                return preFacts.BudgetHit
                    ? BuildTransfer(projectPath, TransferOutcome.BudgetExceeded, preFacts,
                        $"readiness check exceeded its {FormatBudget(_budgetMs)} budget; nothing was fetched or rebased — retry once the link settles.")
                    : BuildTransfer(projectPath, TransferOutcome.Refused, preFacts,
                        RefusedSummary(preFacts.Verdict));
            }
        }

        // Races the sync against _syncBudgetMs, mirroring HandleClone.
        using var budgetCts = new CancellationTokenSource();
        // SyncCoreAsync turns every exception into a Failed result, so awaiting it below does not
        // throw.
        var syncTask = SyncCoreAsync(projectPath);
        var budgetTask = Task.Delay(_syncBudgetMs, budgetCts.Token);

        if (await Task.WhenAny(syncTask, budgetTask) == budgetTask)
        {
            Observe(syncTask, ProjectSyncMethod);

            return BuildTransfer(projectPath, TransferOutcome.BudgetExceeded, UnreadFacts(projectPath),
                $"sync exceeded its {FormatBudget(_syncBudgetMs)} budget before completing; it is still running, so no post-state was read — retry once it settles.");
        }

        budgetCts.Cancel();

        // The task has completed here, so this await only unwraps the result.
        var (outcome, summary) = await syncTask;

        // The post-state read fetches again, so the reply's facts reflect the repository after the
        // rebase.
        return await BuildTransferAsync(projectPath, outcome, summary);
    }

    /// <summary>
    /// Wraps SyncGitAsync so any exception becomes Failed with the generic summary; the detail goes
    /// only to the diagnostics log.
    /// </summary>
    private async Task<(TransferOutcome outcome, string summary)> SyncCoreAsync(string projectPath)
    {
        try
        {
            return await SyncGitAsync(projectPath);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"{ProjectSyncMethod} threw for '{projectPath}': {ex.GetType().Name}: {ShortReason(ex.Message)}");
            return (TransferOutcome.Failed, CloneFailureSummary(TransferOutcome.Failed));
        }
    }

    /// <summary>
    /// Fetches, re-reads the dirty count, then rebases onto upstream. The dirty re-check covers
    /// edits made between the readiness check and this point, since the rebase itself is not
    /// preceded by a stash.
    /// </summary>
    private async Task<(TransferOutcome outcome, string summary)> SyncGitAsync(string projectPath)
    {
        var (fetchSucceeded, fetchMessage) = await _git.FetchAsync(projectPath, withTags: true);

        if (!fetchSucceeded)
        {
            // A fetch failure stops the sync before the status read and the rebase.
            var fetchOutcome = ClassifySyncError(fetchMessage);
            return (fetchOutcome, CloneFailureSummary(fetchOutcome));
        }

        (_, var dirtyNow, _, _) = await _git.GetStatusDetailedAsync(projectPath);

        // A null count means status could not be read; both cases refuse rather than rebase over
        // unknown local state.
        if (dirtyNow is null or > 0)
        {
            return (TransferOutcome.Refused,
                dirtyNow is null
                    ? "Git status became unreadable before the rebase; refusing to rebase."
                    : "Uncommitted changes appeared after the readiness check; refusing to rebase (nothing was stashed).");
        }

        var (pullSuccess, stoppedOnConflict, pullError) = await _git.PullRebaseAsync(projectPath, true);

        if (pullSuccess)
        {
            return (TransferOutcome.Synced, "Fetched and rebased onto upstream.");
        }

        // A conflict leaves the repo mid-rebase, and the message tells the user to finish or abort
        // it on that machine.
        if (stoppedOnConflict)
        {
            return (TransferOutcome.Failed,
                "Rebase stopped on a conflict; this machine is mid-rebase — resolve it there or run 'git rebase --abort'.");
        }

        // Matched by substring on the error text, case-insensitively, so it depends on that exact
        // wording.
        if (pullError.Contains("Pull already in progress", StringComparison.OrdinalIgnoreCase))
        {
            return (TransferOutcome.Failed,
                "Another pull is already running for this repository on that machine; retry once it finishes.");
        }

        var pullOutcome = ClassifySyncError(pullError);
        return (pullOutcome, CloneFailureSummary(pullOutcome));
    }

    /// <summary>
    /// Keeps only the outcomes that make sense for sync. For example, TargetNotEmpty from the
    /// shared stderr classifier becomes plain Failed here.
    /// </summary>
    private static TransferOutcome ClassifySyncError(string message)
    {
        var outcome = ClassifyCloneStderr(message);

        return outcome is TransferOutcome.AuthOrHostKeyFailure
            or TransferOutcome.RemoteNotFound
            or TransferOutcome.BudgetExceeded
            ? outcome
            : TransferOutcome.Failed;
    }

    /// <summary>
    /// The continuation runs only if the task faults, so the fault is logged and observed.
    /// CancellationToken.None keeps the continuation from ever being cancelled.
    /// </summary>
    private static void Observe(Task task, string what)
    {
        task.ContinueWith(
            t => CoreDiagnostics.Log("MESH", $"{what} faulted after its budget was exceeded: {ShortReason(t.Exception?.GetBaseException().Message)}"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Sweeps the clone's scratch directory only once the (not-awaited) clone task has finished
    /// writing into it, whatever its outcome.
    /// </summary>
    private static void SweepScratchWhenWriterExits(Task cloneTask, string scratchPath)
    {
        // TaskContinuationOptions.None runs the sweep after any completion, whether success, fault
        // or cancellation.
        cloneTask.ContinueWith(
            _ => TryDeleteScratch(scratchPath),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    /// <summary>
    /// The text starts with "; " so it continues the sentence it is appended to.
    /// </summary>
    private static string DeletionClause(bool clearedEmptyTarget)
        => clearedEmptyTarget
            ? "; the empty directory that stood there was removed to make room for the rename, and nothing else was deleted."
            : "; nothing was deleted.";

    /// <summary>
    /// Best-effort removal of a scratch directory: clears ReadOnly on each file first, since read-only
    /// git object files make a plain recursive delete fail, then tries twice.
    /// </summary>
    private static void TryDeleteScratch(string scratchPath)
    {
        // A missing directory counts as success. The first failure waits 50 ms and retries, and
        // the second is logged rather than thrown.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                if (!Directory.Exists(scratchPath))
                {
                    return;
                }

                ClearReadOnlyRecursive(scratchPath);
                Directory.Delete(scratchPath, recursive: true);

                return;
            }
            catch (Exception ex)
            {
                if (attempt == 0)
                {
                    Thread.Sleep(50);
                    continue;
                }

                CoreDiagnostics.Log("MESH", $"{ProjectCloneMethod} could not remove scratch '{scratchPath}': {ex.GetType().Name}: {ex.Message}");
                return;
            }
        }
    }

    /// <summary>
    /// Errors on single files and on the enumeration itself are swallowed, so the recursive delete
    /// always runs afterwards.
    /// </summary>
    private static void ClearReadOnlyRecursive(string root)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var attrs = File.GetAttributes(file);

                    if ((attrs & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
                    }
                }
                catch (Exception)
                {
                    // Best-effort only — the recursive delete still runs and surfaces whatever remains stubborn.
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Post-state read, bounded by the same budget as preflight's own fact-gather. A failure of this
    /// read is logged and reported as unread facts rather than failing the transfer.
    /// </summary>
    private async Task<object?> BuildTransferAsync(string path, TransferOutcome outcome, string summary, bool doFetch = true)
    {
        // Each post-state read gets its own fresh budget, separate from any budget spent by the
        // transfer itself.
        using var cts = new CancellationTokenSource(_budgetMs);

        PreflightFacts f;

        try
        {
            f = await GatherFactsAsync(path, cts.Token, doFetch);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"post-state fact-gather threw for '{path}': {ex.GetType().Name}: {ShortReason(ex.Message)}");
            f = UnreadFacts(path, budgetHit: false);
        }

        if (f.BudgetHit)
        {
            // For example, with the default budget this appends "The post-state read exceeded its
            // 90s budget".
            summary += $" The post-state read exceeded its {FormatBudget(_budgetMs)} budget, so the verdict below is 'we did not look', not a reading of the repository.";
        }

        return BuildTransfer(path, outcome, f, summary);
    }

    /// <summary>Post-state unknown: only whether the path exists is read.</summary>
    private static PreflightFacts UnreadFacts(string path, bool budgetHit = true)
    {
        // Only existence is read from the filesystem. budgetHit defaults to true for the
        // budget-exceeded callers, and every other caller passes false.
        var exists = Directory.Exists(path) || File.Exists(path);

        return new PreflightFacts(
            Exists: exists,
            IsGitRepo: null,
            Branch: null,
            Upstream: null,
            DirtyCount: null,
            UnpushedCount: null,
            IncomingCount: null,
            Conflicted: null,
            RebaseInProgress: null,
            Fetch: null,
            Verdict: PreflightVerdict.Unknown,
            BudgetHit: budgetHit);
    }

    /// <summary>
    /// No filesystem call is made here, since the target has just failed to read. BudgetHit is
    /// false, so no timeout is implied.
    /// </summary>
    private static PreflightFacts UnreadTargetFacts()
    {
        // The target exists but its contents could not be read.
        return new PreflightFacts(
            Exists: true,
            IsGitRepo: null,
            Branch: null,
            Upstream: null,
            DirtyCount: null,
            UnpushedCount: null,
            IncomingCount: null,
            Conflicted: null,
            RebaseInProgress: null,
            Fetch: null,
            Verdict: PreflightVerdict.Unknown,
            BudgetHit: false);
    }

    /// <summary>
    /// Carries the same fact fields as the preflight reply, plus the outcome name, and uses the key
    /// "path" instead of "projectPath".
    /// </summary>
    private static object BuildTransfer(string path, TransferOutcome outcome, PreflightFacts f, string summary)
    {
        return new
        {
            path,
            outcome = outcome.ToString(),
            verdict = f.Verdict.ToString(),
            summary,
            exists = f.Exists,
            isGitRepo = f.IsGitRepo,
            branch = f.Branch,
            upstream = f.Upstream,
            dirtyCount = f.DirtyCount,
            unpushedCount = f.UnpushedCount,
            incomingCount = f.IncomingCount,
            conflicted = f.Conflicted,
            rebaseInProgress = f.RebaseInProgress,
            fetch = f.Fetch
        };
    }

    /// <summary>
    /// Used for both clone and sync failures. Any outcome not listed, including Failed, gets the
    /// generic text.
    /// </summary>
    private static string CloneFailureSummary(TransferOutcome outcome)
    {
        return outcome switch
        {
            TransferOutcome.AuthOrHostKeyFailure => "Authentication or host-key verification failed; check credentials / known_hosts.",
            TransferOutcome.RemoteNotFound => "Remote repository was not found at that URL.",
            TransferOutcome.TargetNotEmpty => "Target directory already has content; refusing to clone (nothing was deleted).",
            TransferOutcome.BudgetExceeded => "Git exceeded its own time limit before completing; the link or the repository is slow — retry.",
            _ => "Git operation failed."
        };
    }

    /// <summary>
    /// For example, 900_000 gives "15min", 90_000 gives "90s" because it is not a whole number of
    /// minutes, and 500 gives "500ms". Integer division truncates, so 1500 gives "1s".
    /// </summary>
    internal static string FormatBudget(int budgetMs)
        => budgetMs >= 60_000 && budgetMs % 60_000 == 0 ? $"{budgetMs / 60_000}min"
        : budgetMs >= 1000 ? $"{budgetMs / 1000}s"
        : $"{budgetMs}ms";

    /// <summary>
    /// Ready and Stale never reach this method because the sync gate lets them through; Unknown
    /// falls to the default text.
    /// </summary>
    private static string RefusedSummary(PreflightVerdict verdict) => verdict switch
    {
        PreflightVerdict.Dirty => "Uncommitted changes present; refusing to rebase (commit or stash first).",
        PreflightVerdict.Conflicted => "Merge/rebase in progress or conflicted files present; resolve first.",
        PreflightVerdict.NotARepo => "Directory exists but is not a git repository.",
        PreflightVerdict.Missing => "Path does not exist on this machine.",
        _ => "Readiness could not be determined; refusing to sync."
    };

    /// <summary>
    /// Checks run in precedence order: budget, existence, repo, conflict or rebase, dirty,
    /// incoming. For example, conflicted with 2 dirty files gives Conflicted. Zero dirty and 5
    /// incoming gives Stale, and zero dirty with a null incoming count gives Ready.
    /// </summary>
    public static PreflightVerdict ComputeVerdict(
        bool exists,
        bool isRepo,
        bool conflicted,
        bool rebaseInProgress,
        int? dirtyCount,
        int? incomingCount,
        bool budgetExceeded)
    {
        if (budgetExceeded)
        {
            return PreflightVerdict.Unknown;
        }

        if (!exists)
        {
            return PreflightVerdict.Missing;
        }

        if (!isRepo)
        {
            return PreflightVerdict.NotARepo;
        }

        if (conflicted || rebaseInProgress)
        {
            return PreflightVerdict.Conflicted;
        }

        if (dirtyCount is null)
        {
            return PreflightVerdict.Unknown;
        }

        if (dirtyCount > 0)
        {
            return PreflightVerdict.Dirty;
        }

        if (incomingCount is null)
        {
            return PreflightVerdict.Ready;
        }

        if (incomingCount > 0)
        {
            return PreflightVerdict.Stale;
        }

        return PreflightVerdict.Ready;
    }

    /// <summary>
    /// The first matching group wins, in the order timeout, auth, not found, not empty. Null or
    /// unmatched stderr gives Failed. For example, "fatal: Authentication failed" maps to
    /// AuthOrHostKeyFailure.
    /// </summary>
    public static TransferOutcome ClassifyCloneStderr(string? stderr)
    {
        var output = stderr ?? "";

        if (output.Contains("Git command timed out after", StringComparison.OrdinalIgnoreCase))
        {
            return TransferOutcome.BudgetExceeded;
        }

        if (output.Contains("Permission denied (publickey", StringComparison.OrdinalIgnoreCase)
            || output.Contains("Host key verification failed", StringComparison.OrdinalIgnoreCase)
            || output.Contains("could not read Username", StringComparison.OrdinalIgnoreCase)
            || output.Contains("Authentication failed", StringComparison.OrdinalIgnoreCase)
            || output.Contains("returned error: 401", StringComparison.OrdinalIgnoreCase)
            || output.Contains("returned error: 403", StringComparison.OrdinalIgnoreCase)
            || output.Contains("HTTP Basic: Access denied", StringComparison.OrdinalIgnoreCase))
        {
            return TransferOutcome.AuthOrHostKeyFailure;
        }

        if (output.Contains("Repository not found", StringComparison.OrdinalIgnoreCase)
            || output.Contains("does not appear to be a git repository", StringComparison.OrdinalIgnoreCase)
            || output.Contains("returned error: 404", StringComparison.OrdinalIgnoreCase))
        {
            return TransferOutcome.RemoteNotFound;
        }

        if (output.Contains("already exists and is not an empty directory", StringComparison.OrdinalIgnoreCase))
        {
            return TransferOutcome.TargetNotEmpty;
        }

        return TransferOutcome.Failed;
    }

    /// <summary>
    /// Counts shown in the text fall back to 0 when null; a Dirty or Stale verdict implies the
    /// count was read.
    /// </summary>
    private static string Summarize(PreflightVerdict verdict, int? dirtyCount, int? incomingCount) => verdict switch
    {
        PreflightVerdict.Ready => "Up to date and clean; ready for work.",
        PreflightVerdict.Dirty => $"{dirtyCount ?? 0} uncommitted change(s); commit or stash before working.",
        PreflightVerdict.Stale => $"{incomingCount ?? 0} incoming commit(s); pull before working.",
        PreflightVerdict.Conflicted => "Merge/rebase in progress or conflicted files present; resolve first.",
        PreflightVerdict.Missing => "Path does not exist on this machine.",
        PreflightVerdict.NotARepo => "Directory exists but is not a git repository.",
        _ => "Git status could not be read — could not determine readiness."
    };

    /// <summary>
    /// Short one-line reason for a <c>fetch:failed:&lt;reason&gt;</c> string: line breaks flattened,
    /// URL credentials redacted, capped at 120 chars.
    /// </summary>
    private static string ShortReason(string? message)
    {
        // Null, empty or whitespace-only messages all become "unknown".
        if (string.IsNullOrWhiteSpace(message))
        {
            return "unknown";
        }

        // Line breaks become spaces before redaction, so credentials are redacted from one
        // flattened line; the ! asserts the redacted result is non-null.
        var flattened = GitService.RedactUrlCredentials(message
                                                        .Replace("\r", " ")
                                                        .Replace("\n", " ")
                                                        .Trim())!;

        // Cuts at 120 characters, or at 119 if character 119 is a high surrogate, so a surrogate
        // pair is never split. For example, a 200-character message keeps its first 120.
        return flattened.Length <= 120 ? flattened : flattened[..(char.IsHighSurrogate(flattened[119]) ? 119 : 120)];
    }

    /// <summary>
    /// Returns null when params are absent, not an object, lack the property, or hold a non-string.
    /// For example, "targetPath": 5 reads as null and triggers the missing-path error.
    /// </summary>
    private static string? OptionalString(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }

        return null;
    }

    /// <summary>
    /// Dispose does nothing, and the static clone-target set is unaffected by it.
    /// </summary>
    public void Dispose()
    {
    }
}

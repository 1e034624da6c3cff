using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Default resource-leak scanner budget. The depth cap bounds recursion
/// depth; the node budget bounds the total number of directories visited
/// across the whole walk; the wall-clock budget bounds elapsed real time.
///
/// The node cap is the real guard: a degenerate reparse (junction) cycle
/// — re-entering a node at depth dozens of levels each of which fans out
/// into thousands of copies — one path exploded into essentially unbounded
/// nodes before any depth cap fired, exhausting memory and taking the whole
/// app down. Capping node visits makes memory, log volume, and found-data
/// size all bounded by construction. 20,000 total visits is orders of
/// magnitude above any real project tree of ours.
/// </summary>
public record ResourceLeakWalkBudget
{
    public int DepthCap { get; init; } = 20;
    /// <summary>
    /// Counts every subdirectory entry enumerated, so it bounds enumeration work and not only the
    /// directories queued.
    /// </summary>
    public int NodeBudget { get; init; } = 20000;
    public TimeSpan WallClock { get; init; } = TimeSpan.FromMilliseconds(3000);
    public ResourceLeakWalkBudget() {}
}

public static class ResourceLeakWatchdogConstants
{
    public static readonly TimeSpan TimerInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Shared by every service built without a budget. Its properties are init-only, so this
    /// instance cannot be altered after construction.
    /// </summary>
    public static readonly ResourceLeakWalkBudget DefaultBudget = new();
}

/// <summary>
/// Pure policy for the scanner's per-entry decisions, extracted so they can be
/// unit-tested without real filesystem access. Platform reparse traversal must
/// be blocked at EVERY level — kernel reparse points are not subject to
/// ordinary directory security descriptors, and a symlinked/junctioned Program
/// Files (a live WSA bridge) survived user-mode access restrictions at depth 3.
/// </summary>
internal static class WalkEntryPolicy
{
    private static readonly HashSet<string> SkippedNames =
        new(StringComparer.OrdinalIgnoreCase) { ".git", "node_modules" };

    internal static bool IsSkippedName(string name) => SkippedNames.Contains(name);

    /// <summary>
    /// True only when the entry is a genuine link/reparse point (junction,
    /// symlink) — i.e. it carries a LinkTarget. Probes the child itself
    /// (open-only-reparse semantics), so an unreadable child reads as a
    /// link to be skipped. Deliberately narrower than DirectoryInfo.IsReparsePoint,
    /// which is true for every AppExecLink child the shell enumerates
    /// (observed in production: 73/73 even under C:\WINDOWS\System32), and
    /// 20,000 skipped AppExecLink repeats drowned the genuine
    /// C:\WINDOWS junction -> self cycle into a whole-window budget abort.
    /// </summary>
    internal static bool IsGenuineLink(string childPath)
    {
        try
        {
            return new DirectoryInfo(childPath).LinkTarget != null;
        }
        catch
        {
            return true; // unreadable child: skip safely
        }
    }

    /// <summary>
    /// The name test runs first, so .git and node_modules are never probed for a link target.
    /// </summary>
    internal static bool ShouldSkip(string childPath, string name)
        => IsSkippedName(name) || IsGenuineLink(childPath);
}

/// <summary>
/// Walks a project directory tree (avoiding <c>node_modules</c>, reparse
/// points / directory junctions, and <c>.git</c>) bounded by a depth cap,
/// a total node budget, and a wall-clock budget, and surfaces resource-leak
/// findings via the detectors in <see cref="BuildTreeSignatureDetector"/> —
/// plus an incomplete-scan flag when any budget is hit or the walk can't
/// complete (depth cap, node budget, time budget, or an exception mid-walk).
/// </summary>
public sealed class ResourceLeakWalker
{
    /// <summary>
    /// 256 * 1024 = 262,144 bytes. A .gitignore of exactly that size is still parsed; one byte more
    /// and no exemptions apply.
    /// </summary>
    private const long GitignoreSizeCapBytes = 256 * 1024;
    private static readonly IReadOnlySet<string> EmptyExempt =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private readonly Func<DateTime> _now;

    public ResourceLeakWalker(Func<DateTime>? now = null)
    {
        _now = now ?? (() => DateTime.UtcNow);
    }

    public ProjectScanResult Scan(string projectRoot, ResourceLeakWalkBudget budget)
    {
        // The deadline is fixed once per project, and the .gitignore read that follows counts
        // against it.
        var deadline = _now() + budget.WallClock;
        // Trailing separators are trimmed first so that a root like C:\src\app\ names the project
        // "app" rather than an empty string.
        var projectName = Path.GetFileName(
            projectRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var findings = new List<ResourceLeakFinding>();
        var exempt = BuildGitignoreExemptions(projectRoot);

        // Breadth-first walk over directories.
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((projectRoot, 0));
        // The root is seeded by its resolved path so that a link leading back to it is rejected as
        // already seen. Paths that cannot be resolved are tracked as given, and comparison ignores
        // case.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Win32Path.GetFinalPath(projectRoot) ?? projectRoot
        };

        int nodes = 0;
        int visited = 0;             // directories actually examined
        bool hitDepthCap = false;

        while (queue.Count > 0)
        {
            // The deadline is checked here and again per child entry, so a large directory listing
            // is also cut off mid-enumeration.
            if (_now() >= deadline)
                return Incomplete(findings, ScanIncompleteReason.TimeBudget, visited);

            var (dir, depth) = queue.Dequeue();
            visited++;

            // Detectors run before the depth check, so directories at the cap are still examined.
            // The first finding ends the walk as Complete even if the depth cap was hit earlier,
            // so the walk reports at most one finding per project.
            var finding = RunDetectors(projectRoot, projectName, dir, exempt);
            if (finding != null)
            {
                findings.Add(finding);
                return Complete(findings, visited);
            }

            // A directory at the cap sets the flag whether or not it has subdirectories, so a tree
            // exactly DepthCap levels deep reports DepthCap.
            if (depth >= budget.DepthCap)
            {
                hitDepthCap = true;
                continue;
            }

            IEnumerable<string> subdirs;
            try
            {
                subdirs = Directory.EnumerateDirectories(dir);
            }
            catch
            {
                // A directory that cannot be listed is skipped, and this alone does not mark the
                // scan incomplete.
                continue;
            }

            foreach (var sub in subdirs)
            {
                // Incremented before any skip test, so entries later skipped as names, links or
                // already-seen paths still count. Example: with the default budget, the 20,001st
                // entry enumerated across the whole walk ends it as NodeBudget.
                nodes++;
                if (nodes > budget.NodeBudget)
                    return Incomplete(findings, ScanIncompleteReason.NodeBudget, visited);

                if (_now() >= deadline)
                    return Incomplete(findings, ScanIncompleteReason.TimeBudget, visited);

                try
                {
                    var name = Path.GetFileName(sub);
                    // Links are rejected before their path is resolved, so only plain directories
                    // reach the resolved-path check below.
                    if (WalkEntryPolicy.ShouldSkip(sub, name))
                        continue;

                    // Reparse-safe cycle detection: a junction/symlink back to
                    // an ancestor resolves (through every intermediate level)
                    // to the same physical path, so tracking resolved paths
                    // breaks cycles the name-level skip cannot see.
                    var resolved = Win32Path.GetFinalPath(sub) ?? sub;
                    if (!seenPaths.Add(resolved))
                        continue;

                    queue.Enqueue((sub, depth + 1));
                }
                catch
                {
                    // Skip junctions / unreachable subdirs.
                }
            }
        }

        // DepthCap is reported only when no finding, node budget or time budget ended the walk
        // first.
        return hitDepthCap
            ? Incomplete(findings, ScanIncompleteReason.DepthCap, visited)
            : Complete(findings, visited);
    }

    /// <summary>
    /// The first non-null detector result wins, so RepeatedSegment takes precedence over
    /// ExcessiveDepth, and both take precedence over NonStandardBuildOutput.
    /// </summary>
    private static ResourceLeakFinding? RunDetectors(string projectRoot, string projectName, string dir, IReadOnlySet<string> exempt) =>
        BuildTreeSignatureDetector.RepeatedSegment(projectRoot, projectName, dir)
        ?? BuildTreeSignatureDetector.ExcessiveDepth(projectRoot, projectName, dir)
        ?? BuildTreeSignatureDetector.NonStandardBuildOutput(projectRoot, projectName, dir, exempt);

    private static IReadOnlySet<string> BuildGitignoreExemptions(string projectRoot)
    {
        try
        {
            var gitignorePath = Path.Combine(projectRoot, ".gitignore");
            var info = new FileInfo(gitignorePath);
            if (!info.Exists || info.Length > GitignoreSizeCapBytes)
                return EmptyExempt;
            return BuildTreeSignatureDetector.ParseGitignoreExemptions(File.ReadAllLines(gitignorePath));
        }
        catch
        {
            // Any read or parse error degrades to no exemptions instead of failing the project's
            // scan.
            return EmptyExempt;
        }
    }

    private static ProjectScanResult Complete(
        List<ResourceLeakFinding> findings,
        int visitedCount) => new()
    {
        Findings = findings,
        ScanIncomplete = false,
        ScanIncompleteReason = ScanIncompleteReason.None,
        VisitedDirectoryCount = visitedCount,
    };

    private static ProjectScanResult Incomplete(
        List<ResourceLeakFinding> findings,
        ScanIncompleteReason reason,
        int visitedCount) => new()
    {
        Findings = findings,
        ScanIncomplete = true,
        ScanIncompleteReason = reason,
        VisitedDirectoryCount = visitedCount,
    };
}

/// <summary>
/// Runs the resource-leak sweep on a 5-minute timer in a background
/// <c>Task.Run</c>, marshals results back to the UI dispatcher, and
/// exposes the current findings. Overlapping ticks are suppressed; the
/// timer swallows exceptions so it never faults its scheduler.
/// </summary>
public sealed class ResourceLeakWatchdogService
{
    private readonly IUiDispatcher _ui;
    private readonly IPeriodicTimer _timer;
    private readonly Func<IReadOnlyList<ProjectInfo>> _projects;
    private readonly IProcessSnapshotProvider _snapshotProvider;
    private readonly Func<DateTime> _clock;
    private readonly ResourceLeakWalker _walker;
    private readonly ResourceLeakWalkBudget _budget;
    private readonly OrphanProcessDetector _orphanDetector = new();
    /// <summary>
    /// 0 means idle and 1 means a scan is in flight; it changes only through Interlocked.
    /// </summary>
    private int _scanning;

    // Log an incomplete project scan only when its state changes, so a
    // permanently-incomplete subtree cannot flood the diagnostic log with
    // one identical line per tick. Written only on the background scan
    // thread; replaced by a fresh dictionary each scan, no lock needed.
    private Dictionary<string, string> _lastLoggedIncomplete =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaced wholesale and never mutated, so a reader on any thread sees one complete list.
    /// </summary>
    private volatile IReadOnlyList<ResourceLeakFinding> _currentFindings =
        Array.Empty<ResourceLeakFinding>();
    private volatile IReadOnlyList<ResourceLeakIncompleteScan> _incompleteScans =
        Array.Empty<ResourceLeakIncompleteScan>();

    /// <summary>
    /// Enabled until Configure or SetEnabled says otherwise.
    /// </summary>
    public bool IsEnabled { get; private set; } = true;

    public ResourceLeakWatchdogService(
        IUiDispatcher ui,
        IPeriodicTimerFactory timerFactory,
        Func<IReadOnlyList<ProjectInfo>> projects,
        IProcessSnapshotProvider snapshotProvider,
        Func<DateTime>? clock = null,
        ResourceLeakWalkBudget? budget = null)
    {
        _ui = ui;
        _projects = projects;
        _snapshotProvider = snapshotProvider;
        _clock = clock ?? (() => DateTime.UtcNow);
        _budget = budget ?? ResourceLeakWatchdogConstants.DefaultBudget;
        _walker = new ResourceLeakWalker(_clock);
        _timer = timerFactory.Create(ResourceLeakWatchdogConstants.TimerInterval);
        _timer.Tick += OnTimerTick;
    }

    public event Action? OnFindingsUpdated;

    public IReadOnlyList<ResourceLeakFinding> CurrentFindings => _currentFindings;

    /// <summary>Projects whose scan could not complete (budget hit or walk error).</summary>
    public IReadOnlyList<ResourceLeakIncompleteScan> IncompleteScans => _incompleteScans;

    /// <summary>True when at least one project's scan could not complete.</summary>
    public bool AnyScanIncomplete { get; private set; }

    public void Configure(AppSettings settings) =>
        IsEnabled = settings.ResourceLeakWatchdogEnabled;

    public void Start()
    {
        if (IsEnabled) _timer.Start();
    }

    public void Stop() => _timer.Stop();

    public void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
        if (enabled)
        {
            _timer.Start();
            // Scans at once instead of waiting up to one timer interval. The task is not awaited;
            // its errors are logged inside ScanNowAsync.
            _ = ScanNowAsync();
        }
        else
        {
            _timer.Stop();
            _currentFindings = Array.Empty<ResourceLeakFinding>();
            _incompleteScans = Array.Empty<ResourceLeakIncompleteScan>();
            AnyScanIncomplete = false;
            OnFindingsUpdated?.Invoke();
        }
    }

    public async Task ScanNowAsync()
    {
        if (!IsEnabled) return;
        // A call made while a scan runs returns at once instead of queuing, so a manual scan
        // during a timer scan is dropped.
        if (Interlocked.CompareExchange(ref _scanning, 1, 0) != 0) return;
        try
        {
            var (findings, anyIncomplete, incomplete) =
                await Task.Run(PerformScan);
            await _ui.InvokeAsync(() =>
            {
                // A scan already in flight when the user disables should
                // not repopulate the menu — SetEnabled cleared it for a reason.
                if (!IsEnabled) return;
                _currentFindings = findings;
                _incompleteScans = incomplete;
                AnyScanIncomplete = anyIncomplete;
                OnFindingsUpdated?.Invoke();
            });
        }
        catch (Exception ex)
        {
            // Logged, not rethrown, because callers discard the task and nothing else would
            // observe the exception.
            CoreDiagnostics.Log("RESLEAK_SCAN_ERROR", ex.Message);
        }
        finally
        {
            // Released in finally so that a failed scan does not block every later tick.
            Interlocked.Exchange(ref _scanning, 0);
        }
    }

    private void OnTimerTick()
    {
        try
        {
            if (!IsEnabled) return;
            // Fire-and-forget; overlap is suppressed inside ScanNowAsync.
            _ = ScanNowAsync();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("RESLEAK_TICK_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Records the project's current scan state and logs only when it has
    /// changed since the last periodic scan. Writes to the fresh dictionary
    /// built on the background scan thread — no lock needed.
    /// </summary>
    private void LogIncompleteOnChange(
        Dictionary<string, string> states,
        string root,
        string state,
        string message)
    {
        // Recorded even when the log line is suppressed, so the next scan compares against the
        // current state.
        states[root] = state;
        if (_lastLoggedIncomplete.TryGetValue(root, out var last)
            && string.Equals(last, state, StringComparison.Ordinal))
        {
            return;
        }
        CoreDiagnostics.Log("RESLEAK_INCOMPLETE", message);
    }

    private (IReadOnlyList<ResourceLeakFinding> Findings, bool AnyIncomplete,
        IReadOnlyList<ResourceLeakIncompleteScan> Incomplete) PerformScan()
    {
        var list = new List<ResourceLeakFinding>();
        var incomplete = new List<ResourceLeakIncompleteScan>();
        var anyIncomplete = false;
        var incompleteStates =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var project in _projects())
        {
            var root = project?.Path;
            // Projects with no path are skipped without counting as incomplete.
            if (string.IsNullOrWhiteSpace(root)) continue;
            try
            {
                var result = _walker.Scan(root, _budget);
                list.AddRange(result.Findings);

                if (result.ScanIncomplete)
                {
                    anyIncomplete = true;
                    incomplete.Add(new ResourceLeakIncompleteScan
                    {
                        ProjectPath = root,
                        Failed = false,
                        Reason = result.ScanIncompleteReason,
                        VisitedDirectoryCount = result.VisitedDirectoryCount,
                    });
                    // The state key leaves out the visited count, so a count that varies between
                    // scans does not log the same budget reason again.
                    LogIncompleteOnChange(incompleteStates, root,
                        $"budget={result.ScanIncompleteReason}",
                        $"{root}: budget={result.ScanIncompleteReason} visited={result.VisitedDirectoryCount}");
                }
            }
            catch (Exception ex)
            {
                anyIncomplete = true;
                incomplete.Add(new ResourceLeakIncompleteScan
                {
                    ProjectPath = root,
                    Failed = true,
                    VisitedDirectoryCount = 0,
                    FailureMessage = ex.Message,
                });
                // The exception message is part of the state, so a different error for the same
                // project logs again.
                LogIncompleteOnChange(incompleteStates, root, "failed:" + ex.Message,
                    $"{root}: failed: {ex.Message} visited=0");
                // Written on every failing scan, independent of the change-only record above.
                CoreDiagnostics.Log("RESLEAK_PROJECT_SCAN_ERROR", $"{root}: {ex.Message}");
            }
        }

        // Swap in the states this scan observed; keys for projects no longer
        // registered drop out, so the record stays bounded across adds/removes.
        _lastLoggedIncomplete = incompleteStates;

        try
        {
            var snapshot = _snapshotProvider.Capture();
            list.AddRange(_orphanDetector.Detect(snapshot, _clock()));
        }
        catch (Exception ex)
        {
            // This sets AnyScanIncomplete without adding an IncompleteScans entry, so the flag can
            // be true while that list is empty. Project findings gathered so far are still
            // returned.
            anyIncomplete = true;
            CoreDiagnostics.Log("RESLEAK_PROCESS_SCAN_ERROR", ex.Message);
        }

        // One sweep summary so discovery-then-hang incidents can be diagnosed:
        // which signal (orphan vs nested node_modules) was actually producing
        // findings close to any suspected event window in the log.
        try
        {
            // Signals outside these four cases count only toward the total.
            int outputs = 0, repeats = 0, depth = 0, orphans = 0;
            foreach (var f in list)
            {
                switch (f.Signal)
                {
                    case ResourceLeakSignal.NonStandardBuildOutput: outputs++; break;
                    case ResourceLeakSignal.RepeatedPathSegment: repeats++; break;
                    case ResourceLeakSignal.ExcessiveDepth: depth++; break;
                    case ResourceLeakSignal.OrphanedProcess: orphans++; break;
                }
            }
            CoreDiagnostics.Log("RESLEAK_SWEEP",
                $"total={list.Count} NonStandardBuildOutput={outputs} " +
                $"RepeatedPathSegment={repeats} ExcessiveDepth={depth} " +
                $"OrphanedProcess={orphans} incomplete={anyIncomplete}");
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("RESLEAK_SWEEP_LOG_ERROR", ex.Message);
        }

        return (list, anyIncomplete, incomplete);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Owns the parallel cap, a registry of per-project OrchestratorWorkers (all sharing the ONE backlog),
/// the focused worker, and the control/dispatch fan-out. The host wires dependencies through the
/// properties below; each is forwarded to every worker.
/// </summary>
public class TeamOrchestratorService : IDisposable, QuaraLia.Core.Abstractions.ITeamPhaseEventSource, ITeamOrchestrationSource
{
    // ---- shared components ----
    private readonly BacklogService _backlogService;
    private readonly GitService _gitService;

    private const string DispatchCat = "ORCHESTRATOR_DISPATCH";
    /// <summary>Diagnostic flag: when true, sweep ticks and dispatch decisions emit verbose lines via
    /// CoreDiagnostics with a stable "sweep tick #N …" / "decision: …" shape. When false (default)
    /// these paths stay silent.</summary>
    public static bool VerboseDispatchDiagnostics = false;

    /// <summary>Monotonic per-instance sweep-tick ordinal. Stamped only under the
    /// VerboseDispatchDiagnostics flag.</summary>
    private int _sweepTickSeq;

    /// <summary>
    /// Interlocked guard, 1 while an auto-refill pass runs.
    /// </summary>
    private int _autoRefillPassActive;

    /// <summary>Guards TrySpendReservedBudgetOnParkedWork onto one thread at a time.</summary>
    private int _reservedBudgetChooserActive;

    /// <summary>One grant per quota measurement: flips true once a grant spends; a new usage
    /// measurement allows the next grant.</summary>
    private bool _reservedBudgetGrantIssued;
    private DateTime? _reservedBudgetGrantMeasuredAtUtc;

    /// <summary>Usage measurement at which _reservedBudgetNoWorkFeatureIds was last reset; the set is
    /// cleared whenever a new measurement lands.</summary>
    private DateTime? _reservedBudgetNoWorkMeasuredAtUtc;

    /// <summary>
    /// Auto-refill holds every project once weekly utilization reaches this percentage.
    /// </summary>
    private const int AutoRefillWeeklyCeilingPct = 90;
    private const string AutoRefillGateKey = "autorefill";

    /// <summary>How often a project that is sweep-ready but not executing gets a
    /// "stalled-but-ready" diagnostic line. One line per project per interval, not per sweep
    /// tick — see HeartbeatStalledReadyProjects.</summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);

    private readonly OrchestratorWorker _primary;          // serial mode + the focused worker
    private string _focusedProject;                        // last configured path (focus)
    private string _focusedKey;                            // normalized key of the focused project
    private bool _primaryDetached;                         // focus switched away from a project still working
    private string _detachedKey;                           // normalized key of that still-running project

    private string _claudeExePath;
    private AppSettings _settings;
    private TeamNotesService _teamNotesService;
    private LlmRoleRouter _llmRouter;
    private Func<string, string, CancellationToken, Task<string>> _claudeOneShot;
    private CommitMessageActivityTracker _commitMsgTracker;
    private TokenUsageStatsService _tokenStats;
    private ILimitGovernor _limitGovernor;
    private QuaraLia.Core.Abstractions.ILimitGovernor _limitStateGovernor;
    private ModelFailoverService _modelFailover;
    private Func<string, string, string, AuditKind, QuaraLia.Core.Abstractions.ICliChatBackend> _cliBackendFactory;
    private Func<string, string, Task> _deployChatLauncher;
    private QuaraLia.Core.Abstractions.IAccountResetStore _accountResetStore;
    private Func<string> _activeEmailProvider;
    private LimitResetTrigger _limitResetTrigger;
    private Func<QuaraLia.Core.Mesh.FleetBudgetView> _fleetBudgetProvider;

    // ---- orchestration state ----
    private OrchestratorState _globalControl;
    private LastControlAction? _lastControlAction;
    private OrchestratorState _lastAggregate;
    /// <summary>
    /// Together with a Stopped _globalControl, a value above zero is the explicit-stop latch that
    /// holds automatic starts, sweeps and restores.
    /// </summary>
    private int _stopGen;
    private volatile bool _disposed;
    private int _initialized;
    private System.Timers.Timer _sweepDebounceTimer;
    private System.Timers.Timer _sweepSafetyTimer;
    private const int SweepDebounceMs = 750;
    private const int SweepSafetyMs = 60000;
    private System.Timers.Timer _connectivityMonitor;
    private int _connectivityCheckPending;
    private const int ConnectivityMonitorMs = 45000;
    private volatile bool _connectivityMonitorArmed;
    private int _consecutiveOfflineProbes;
    private const int OfflineProbeFailThreshold = 2;
    private volatile bool _offline;
    /// <summary>
    /// Pooled connections are recycled every 10 minutes, so this long-lived shared client picks up
    /// DNS changes. The 5 s timeout keeps each probe well inside the 45 s tick.
    /// </summary>
    private static readonly HttpClient s_connectivityHttpClient =
        new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) }) { Timeout = TimeSpan.FromSeconds(5) };

    // ---- test hooks ----
    internal Action<OrchestratorWorker> TestWorkerInit;
    internal Func<Task<bool>> TestInternetOverride;
    internal const int TestOfflineProbeFailThreshold = 2;
    internal Action<string> TestBeforePublishPrimaryKey;
    internal Func<DateTime> TestUtcNow;
    internal TimeSpan? TestHeartbeatIntervalOverride;

    private readonly object _lock = new object();

    /// <summary>
    /// Last logged reason per dispatch-edge key. A new key always logs; a repeat only logs when the
    /// reason changes (or under VerboseDispatchDiagnostics).
    /// </summary>
    private readonly Dictionary<string, string> _lastDispatchReason = new Dictionary<string, string>();
    /// <summary>Per-project stall-heartbeat bookkeeping: sweep ticks since the last heartbeat at which
    /// the project was still sweep-ready but not executing, when the current run of those ticks
    /// started, and when the last heartbeat was logged. HeartbeatStalledReadyProjects prunes keys that
    /// are no longer stalled candidates. Access only under <see cref="_lock"/>.</summary>
    private readonly Dictionary<string, (int ticks, DateTime since, DateTime? lastHeartbeatAt)> _heartbeatState =
        new Dictionary<string, (int ticks, DateTime since, DateTime? lastHeartbeatAt)>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Key→worker registry. A focus-switched primary owns its OLD key's worker until that run parks.</summary>
    private readonly Dictionary<string, OrchestratorWorker> _workers =
        new Dictionary<string, OrchestratorWorker>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys holding a cap slot: projects whose worker is running or in any paused state.
    /// </summary>
    private readonly HashSet<string> _running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // key → (projectPath, deferredAt) of projects deferred by the parallel cap; drained oldest first.
    private readonly Dictionary<string, (string projectPath, DateTime deferredAt)> _waiting =
        new Dictionary<string, (string projectPath, DateTime deferredAt)>(StringComparer.OrdinalIgnoreCase);
    // Refcounted slot reservations: each start path takes one reference and releases it in finally.
    private readonly Dictionary<string, int> _starting = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    // key → (projectPath, resume time) of limit-pause restores deferred by the parallel cap.
    private readonly Dictionary<string, (string projectPath, DateTime deferredAt)> _deferredLimitPauses =
        new Dictionary<string, (string projectPath, DateTime deferredAt)>(StringComparer.OrdinalIgnoreCase);
    // Refcounted keys of limit-pause restores in progress; starts and nudges hold off such projects.
    private readonly Dictionary<string, int> _restoringLimitPauses =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _projectStopped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // normalized keys of explicitly-stopped projects
    /// <summary>
    /// Normalized keys of workers whose inherited creation-time pause is still being applied. While a key
    /// is present, HandleWorkerStateChanged leaves the occupancy and stopped sets alone for it.
    /// </summary>
    private readonly HashSet<string> _birthPausing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // key→path of the projects the user set to auto-refill when their backlog empties (NormKey key). Access under _lock.
    private readonly Dictionary<string, string> _autoRefill = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Feature ids whose reserved-budget grant found no spendable unit under the current usage
    /// measurement; skipped until the measurement changes. Access only under the chooser guard.</summary>
    private readonly HashSet<string> _reservedBudgetNoWorkFeatureIds = new HashSet<string>(StringComparer.Ordinal);
    // last log line per key→path (NormKey) for a repeated auto-refill error; an exact consecutive message repeat is logged once. Access under _lock.
    private readonly Dictionary<string, string> _lastAutoRefillError = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Normalized project path → last "auto-refill skipped" message emitted for it. Used to suppress
    // the identical message repeating every sweep tick (60 s safety timer + debounce) when a
    // project sits eligible-but-blocked; the log only re-emits when the message changes.
    private readonly Dictionary<string, string> _lastAutoRefillSkip = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Per-worker latest health snapshot, union'd into OnHealthSnapshot. Under its own lock.
    private readonly Dictionary<OrchestratorWorker, IReadOnlyList<SessionHealthInfo>> _workerHealth =
        new Dictionary<OrchestratorWorker, IReadOnlyList<SessionHealthInfo>>();
    private readonly object _healthLock = new object();
    private bool _resumedAllOnce;
    private readonly HashSet<string> _orphanWarnedFeatureIds = new HashSet<string>();

    /// <summary>
    /// The <see cref="Task"/> gathered by the most recent <see cref="Resume"/> call — lets tests observe
    /// completion of the per-worker resume tasks. Initialized to a completed task so awaiting it before
    /// any <see cref="Resume"/> call is a no-op.
    /// </summary>
    internal Task TestLastResumeCompletion { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Candidates collected by the most recent reserved-budget release chooser run; null until the
    /// chooser first gets that far.
    /// </summary>
    internal IReadOnlyList<ReleaseCandidate> TestLastReservedBudgetCandidates { get; private set; }

    /// <summary>
    /// The candidate <see cref="SelectiveReleasePolicy.SelectOne"/> picked from
    /// <see cref="TestLastReservedBudgetCandidates"/> in the most recent chooser run.
    /// </summary>
    internal ReleaseCandidate? TestLastReservedBudgetWinner { get; private set; }

    public SettingsService SettingsService { get; set; }
    public Func<string, bool> CanStartPhaseGlobally { get; set; }
    public QuaraLia.Core.Abstractions.IUsageReadModel UsageReadModel { get; set; }

    internal void TestTickConnectivity() => ConnectivityTickAsync().GetAwaiter().GetResult();
    internal bool TestOffline => _offline;
    internal bool TestIsUserPaused => IsUserPaused;
    internal IReadOnlyDictionary<string, OrchestratorWorker> TestWorkers { get { lock (_lock) return new Dictionary<string, OrchestratorWorker>(_workers); } }
    internal int TestRunningCount { get { lock (_lock) return _running.Count; } }
    internal int TestWaitingCount { get { lock (_lock) return _waiting.Count; } }
    internal int TestProjectStoppedCount { get { lock (_lock) return _projectStopped.Count; } }
    internal bool TestIsProjectStopped(string projectPath) {
        if (string.IsNullOrEmpty(projectPath)) return false;
        lock (_lock) return _projectStopped.Contains(NormKey(projectPath));
    }
    internal int TestDeferredLimitPauseCount { get { lock (_lock) return _deferredLimitPauses.Count; } }
    internal OrchestratorWorker TestPrimary => _primary;
    internal bool TestPrimaryDetached { get { lock (_lock) return _primaryDetached; } }
    internal void TestDeliverWorkerStateChanged(OrchestratorWorker w) => HandleWorkerStateChanged(w);
    private DateTime UtcNow() => TestUtcNow?.Invoke() ?? DateTime.UtcNow;
    private TimeSpan HeartbeatIntervalEffective => TestHeartbeatIntervalOverride ?? HeartbeatInterval;
    internal (int ticks, DateTime since, DateTime? lastHeartbeatAt)? TestHeartbeatState(string projectPath) {
        lock (_lock) return _heartbeatState.TryGetValue(NormKey(projectPath), out var s) ? s : null;
    }
    internal DateTime? TestWaitingSinceUtc(string projectPath) {
        lock (_lock) return _waiting.TryGetValue(NormKey(projectPath), out var w) ? w.deferredAt : null;
    }
    internal string TestLastDispatchReason(string key) {
        lock (_lock) return _lastDispatchReason.TryGetValue(key, out var r) ? r : null;
    }
    internal string TestNormKey(string path) => NormKey(path);

    public TeamOrchestratorService(BacklogService backlogService, GitService gitService) {
        _backlogService = backlogService;
        _gitService = gitService;
        _primary = NewWorker();
    }

    public event Action<string, string, string> OnChangelogGenerated;
    public event Action<string> OnLog;
    public event Action<OrchestratorState> OnStateChanged;
    public event Action<string, string> OnPhaseStarted;
    public event Action<string, string, PhaseStatus> OnPhaseCompleted;
    public event Action<string> OnDevTextDelta;
    public event Action<string> OnReviewTextDelta;
    public event Action<string> OnError;
    public event Action OnDevTextBlockStart;
    public event Action<string> OnDevThinkingDelta;
    public event Action<string, string, string> OnDevToolUseStarted;
    public event Action<string, string, string> OnDevToolResult;
    public event Action OnDevCompleted;
    public event Action<string> OnDevError;
    public event Action OnReviewCompleted;
    public event Action<string> OnReviewError;
    public event Action<IReadOnlyList<SessionHealthInfo>> OnHealthSnapshot;
    public event Action<string> OnActiveTaskChanged;
    public event Action<string, string> OnActiveTaskChangedV2;
    public event Action<string, string> OnDevTextDeltaV2;
    public event Action<string, string> OnReviewTextDeltaV2;
    public event Action<string> OnDevTextBlockStartV2;
    public event Action<string, string> OnDevThinkingDeltaV2;
    public event Action<string, string, string, string> OnDevToolUseStartedV2;
    public event Action<string, string, string, string> OnDevToolResultV2;
    public event Action<string> OnDevCompletedV2;
    public event Action<string, string> OnDevErrorV2;
    public event Action<string> OnReviewCompletedV2;
    public event Action<string, string> OnReviewErrorV2;
    public event Action<string, TeamStepStarted> OnPhaseStepStartedV2;
    public event Action<bool> OnSoftPauseRequested;
    public event Action OnAuthenticationError;
    public event Action<string, string> OnDevQuestionTimedOut;

    private OrchestratorWorker NewWorker() {
        var w = new OrchestratorWorker(_backlogService, _gitService) {
            TeamNotesService = _teamNotesService,
            LlmRouter = _llmRouter,
            ClaudeOneShot = _claudeOneShot,
            CommitMessageTracker = _commitMsgTracker,
            TokenStats = _tokenStats,
            LimitGovernor = _limitGovernor,
            LimitStateGovernor = _limitStateGovernor,
            ModelFailover = _modelFailover,
            CliBackendFactory = _cliBackendFactory,
            DeployChatLauncher = _deployChatLauncher,
            AccountResetStore = _accountResetStore,
            ActiveEmailProvider = _activeEmailProvider,
            LimitResetTrigger = _limitResetTrigger,
            FleetBudgetProvider = _fleetBudgetProvider,
        };
        // The test hook runs before wiring, and an override it already set on the worker is kept.
        TestWorkerInit?.Invoke(w);
        // A worker created after Initialize inherits the suppressed internet probe.
        w.SuppressInternetHealthProbe = _connectivityMonitorArmed;
        if (TestInternetOverride != null && w.TestInternetOverride == null) w.TestInternetOverride = TestInternetOverride;
        WireWorker(w);
        return w;
    }

    private void WireWorker(OrchestratorWorker w) {
        w.OnChangelogGenerated += (f, p, c) => OnChangelogGenerated?.Invoke(f, p, c);
        w.OnLog += m => OnLog?.Invoke(m);
        w.OnStateChanged += _ => HandleWorkerStateChanged(w);
        w.OnPhaseStarted += (f, p) => OnPhaseStarted?.Invoke(f, p);
        // V2 events add the worker's project path, or "" when it has none, so subscribers can tell
        // projects apart.
        w.OnPhaseStepStarted += s => OnPhaseStepStartedV2?.Invoke(w.ConfiguredWorkingDirectory ?? "", s);
        w.OnPhaseCompleted += (f, p, s) => OnPhaseCompleted?.Invoke(f, p, s);
        w.OnDevTextDelta += t => { OnDevTextDelta?.Invoke(t); OnDevTextDeltaV2?.Invoke(w.ConfiguredWorkingDirectory ?? "", t); };
        w.OnReviewTextDelta += t => { OnReviewTextDelta?.Invoke(t); OnReviewTextDeltaV2?.Invoke(w.ConfiguredWorkingDirectory ?? "", t); };
        w.OnError += e => OnError?.Invoke(e);
        w.OnDevTextBlockStart += () => { OnDevTextBlockStart?.Invoke(); OnDevTextBlockStartV2?.Invoke(w.ConfiguredWorkingDirectory ?? ""); };
        w.OnDevThinkingDelta += t => { OnDevThinkingDelta?.Invoke(t); OnDevThinkingDeltaV2?.Invoke(w.ConfiguredWorkingDirectory ?? "", t); };
        w.OnDevToolUseStarted += (n, id, i) => { OnDevToolUseStarted?.Invoke(n, id, i); OnDevToolUseStartedV2?.Invoke(w.ConfiguredWorkingDirectory ?? "", n, id, i); };
        w.OnDevToolResult += (n, id, c) => { OnDevToolResult?.Invoke(n, id, c); OnDevToolResultV2?.Invoke(w.ConfiguredWorkingDirectory ?? "", n, id, c); };
        w.OnDevCompleted += () => { OnDevCompleted?.Invoke(); OnDevCompletedV2?.Invoke(w.ConfiguredWorkingDirectory ?? ""); };
        w.OnDevError += e => { OnDevError?.Invoke(e); OnDevErrorV2?.Invoke(w.ConfiguredWorkingDirectory ?? "", e); };
        w.OnReviewCompleted += () => { OnReviewCompleted?.Invoke(); OnReviewCompletedV2?.Invoke(w.ConfiguredWorkingDirectory ?? ""); };
        w.OnReviewError += e => { OnReviewError?.Invoke(e); OnReviewErrorV2?.Invoke(w.ConfiguredWorkingDirectory ?? "", e); };
        w.OnHealthSnapshot += items => HandleWorkerHealthSnapshot(w, items);
        w.OnActiveTaskChanged += f => { OnActiveTaskChanged?.Invoke(f); OnActiveTaskChangedV2?.Invoke(w.ConfiguredWorkingDirectory ?? "", f); };
        w.OnSoftPauseRequested += v => OnSoftPauseRequested?.Invoke(v);
        w.OnAuthenticationError += () => OnAuthenticationError?.Invoke();
        w.OnDevQuestionTimedOut += (f, m) => OnDevQuestionTimedOut?.Invoke(f, m);
        w.OnParkedNeedsSweep += project => HandleParkedNeedsSweep(project);
        w.ShouldYieldSlotAtFeatureBoundary = ShouldYieldSlotForWaiting;
        w.IsFeatureLiveElsewhere = fid => IsFeatureLiveElsewhereExcept(w, fid);
        w.IsAnyWorkLiveInProject = path => IsAnyWorkLiveInProjectExcept(w, path);
        // For a worker, the team counts as frozen while the user pause holds or after an explicit
        // Stop.
        w.IsTeamGloballyFrozen = () => {
            lock (_lock) return _globalControl is OrchestratorState.SoftPaused or OrchestratorState.HardPaused
                                || (_globalControl == OrchestratorState.Stopped && _stopGen > 0);
        };
    }

    private bool IsFeatureLiveElsewhereExcept(OrchestratorWorker self, string featureId) {
        foreach (var w in WorkerSnapshot()) {
            if (w == self) continue;
            // Read lock-free, so a worker busy under its own lock does not block this check.
            var active = w.ActiveFeatureIdLockFree;
            if (active != null && string.Equals(active, featureId, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private bool IsAnyWorkLiveInProjectExcept(OrchestratorWorker self, string projectPath) {
        if (string.IsNullOrEmpty(projectPath)) return false;
        string key = NormKey(projectPath);
        OrchestratorWorker w;
        // Only the worker registered for that project's key is asked.
        lock (_lock) { if (!_workers.TryGetValue(key, out w)) return false; }
        if (w == self) return false;
        return w.ActiveFeatureIdLockFree != null;
    }

    /// <summary>
    /// Asked by a running worker at a feature boundary: when the cap is full and a waiting project has
    /// queued work, the worker re-queues itself behind the waiters and yields its slot.
    /// </summary>
    private bool ShouldYieldSlotForWaiting(string projectPath) {
        if (string.IsNullOrEmpty(projectPath)) return false;
        string key = NormKey(projectPath);
        lock (_lock) {
            if (_waiting.Count == 0) return false;
            if (!_running.Contains(key)) return false;
            // Occupancy counts a reservation once even if the project also runs. Example: running
            // {A, B} with reservations for B and C occupies 3 slots.
            if (OccupiedSlotsLocked() < Cap) return false;
            // The yielding project and everything running or reserved are excluded. Only a waiting
            // project with queued work justifies giving the slot up.
            var exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { projectPath };
            exclude.UnionWith(_running);
            exclude.UnionWith(_starting.Keys);
            var waitingPaths = _waiting.Values.Select(v => v.projectPath).ToList();
            if (_backlogService.GetNextQueuedProject(exclude, waitingPaths) == null) return false;
            // The yielder re-enters _waiting with the current time, which puts it behind every
            // project already waiting.
            _waiting[key] = (projectPath, UtcNow());
            CoreDiagnostics.Log(DispatchCat, $"slot yield: releaser {projectPath} released its cap slot at a feature boundary; {_waiting.Count - 1} other waiter(s) contending");
            return true;
        }
    }

    private void HandleParkedNeedsSweep(string project) {
        if (_disposed) return;
        // Sweep failures are swallowed so the worker that raised the event is not affected.
        try { SweepBacklogForWork(false); } catch { }
    }

    private void RaiseLog(string msg) => OnLog?.Invoke(msg);

    private void HandleWorkerHealthSnapshot(OrchestratorWorker w, IReadOnlyList<SessionHealthInfo> items) {
        List<SessionHealthInfo> all;
        lock (_healthLock) {
            // An empty snapshot removes the worker's rows. The union is rebuilt under _healthLock
            // and raised outside it.
            if (items.Count == 0) _workerHealth.Remove(w); else _workerHealth[w] = items;
            all = _workerHealth.Values.SelectMany(x => x).ToList();
        }
        OnHealthSnapshot?.Invoke(all);
    }

    private void ClearWorkerHealth(OrchestratorWorker w) {
        List<SessionHealthInfo> all;
        lock (_healthLock) {
            // No event is raised when the worker had no rows.
            if (!_workerHealth.Remove(w)) return;
            all = _workerHealth.Values.SelectMany(x => x).ToList();
        }
        OnHealthSnapshot?.Invoke(all);
    }

    private static string NormKey(string path) {
        // Every keyed set compares these keys case-insensitively. Forward slashes become
        // backslashes and trailing separators are trimmed, so "…\app\" and "…\APP" share one key.
        // A path that GetFullPath rejects is used unchanged.
        try { return Path.GetFullPath(path).Replace('/', '\\').TrimEnd('\\', '/'); }
        catch { return path; }
    }

    private static string WaitStrandReason(string projectPath) =>
        "waiting project has startable work but is being skipped — parked worker awaiting drain wake, project " + projectPath;

    public Func<string> ActiveEmailProvider {
        get => _activeEmailProvider;
        set { _activeEmailProvider = value; ApplyHooks(); }
    }

    public LimitResetTrigger LimitResetTrigger {
        get { return _limitResetTrigger; }
        set { _limitResetTrigger = value; ApplyHooks(); }
    }

    private void ApplyHooks() {
        // Imperative property assignments — any subset may be null.
        foreach (var w in WorkerSnapshot()) {
            w.TeamNotesService = _teamNotesService;
            w.LlmRouter = _llmRouter;
            w.ClaudeOneShot = _claudeOneShot;
            w.CommitMessageTracker = _commitMsgTracker;
            w.TokenStats = _tokenStats;
            w.LimitGovernor = _limitGovernor;
            w.LimitStateGovernor = _limitStateGovernor;
            w.ModelFailover = _modelFailover;
            w.CliBackendFactory = _cliBackendFactory;
            w.DeployChatLauncher = _deployChatLauncher;
            w.AccountResetStore = _accountResetStore;
            w.ActiveEmailProvider = _activeEmailProvider;
            w.LimitResetTrigger = _limitResetTrigger;
            w.FleetBudgetProvider = _fleetBudgetProvider;
        }
    }

    /// <summary>
    /// Wires the onboarding deploy-chat launcher: an async launcher that opens the deploy chat and
    /// awaits the turn. This service holds it and forwards it to every worker.
    /// </summary>
    public void SetDeployChatLauncher(Func<string, string, Task> launcher) {
        _deployChatLauncher = launcher;
        ApplyHooks();
    }

    /// <summary>
    /// Forwards the active-account-switched event to every worker so each one recomputes its CLI
    /// executable/home from the new active account immediately.
    /// </summary>
    public void NotifyAccountSwitched() {
        foreach (var w in WorkerSnapshot()) w.OnActiveAccountSwitched();
    }

    /// <summary>The working directory the focused worker is configured for. Null when none focused.</summary>
    public string ConfiguredWorkingDirectory => FocusedWorker?.ConfiguredWorkingDirectory;

    public TestQueueService TestQueue => (FocusedWorker ?? _primary).TestQueue;
    public int MaxReviewRetries => (FocusedWorker ?? _primary).MaxReviewRetries;

    // ---- aggregate state (views over the worker registry) ----

    public OrchestratorState State {
        get {
            List<OrchestratorWorker> ws;
            OrchestratorState globalState;
            lock (_lock) {
                ws = _workers.Values.Distinct().ToList();
                globalState = _globalControl;
            }
            var states = ws.Select(w => w.State).ToList();
            // The shared _primary may be detached or not yet registered under a key — count it unless Stopped.
            if (!ws.Contains(_primary)) { var pst = _primary.State; if (pst != OrchestratorState.Stopped) states.Add(pst); }
            // When there are no worker states to aggregate, the team-wide intent is reported
            // instead.
            if (states.Count == 0) return globalState;
            return ComputeAggregate(states);
        }
    }

    /// <summary>
    /// Aggregate state over per-project worker states: Running dominates; an offline hold leads the
    /// remaining live states; uniform SoftPaused/PausedForLimit keep their state; a mix of paused states
    /// resolves to HardPaused; otherwise any WaitingForWork wins, and what is left resolves to HardPaused.
    /// </summary>
    private static OrchestratorState ComputeAggregate(List<OrchestratorState> states) {
        // Examples: [Running, HardPaused] gives Running; [SoftPaused, PausedForLimit] gives
        // HardPaused; [SoftPaused, WaitingForWork] gives WaitingForWork; [Stopped, Stopped] gives
        // Stopped.
        if (states.Any(s => s == OrchestratorState.Running)) return OrchestratorState.Running;
        var live = states.Where(s => s != OrchestratorState.Stopped).ToList();
        if (live.Count == 0) return OrchestratorState.Stopped;
        // Highest-priority outage wins when any live worker has one: connectivity itself is the
        // recovery cause, so its pill must lead even over a co-occurring usage-limit pause.
        if (live.Any(s => s == OrchestratorState.PausedForOffline)) return OrchestratorState.PausedForOffline;
        if (live.All(s => s == OrchestratorState.SoftPaused)) return OrchestratorState.SoftPaused;
        if (live.All(s => s == OrchestratorState.PausedForLimit)) return OrchestratorState.PausedForLimit;
        if (live.All(s => s is OrchestratorState.SoftPaused or OrchestratorState.HardPaused or OrchestratorState.PausedForLimit)) {
            return OrchestratorState.HardPaused;
        }
        if (live.Any(s => s == OrchestratorState.WaitingForWork)) return OrchestratorState.WaitingForWork;
        return OrchestratorState.HardPaused;
    }


    public bool IsRunning => State == OrchestratorState.Running;
    public bool IsPaused {
        get { var s = State; return s == OrchestratorState.SoftPaused || s == OrchestratorState.HardPaused || s == OrchestratorState.PausedForLimit || s == OrchestratorState.PausedForOffline; }
    }
    /// <summary>
    /// Whether the USER explicitly paused the team — as opposed to the orchestrator pausing it
    /// automatically on a usage limit (PausedForLimit) or on a connection outage (PausedForOffline).
    /// Reads the team-wide _globalControl intent; per-project pauses don't count.
    /// </summary>
    public bool IsUserPaused { get { lock (_lock) return _globalControl is OrchestratorState.SoftPaused or OrchestratorState.HardPaused; } }

    /// <summary>
    /// Snapshot of the stop generation counter, incremented by <see cref="Stop"/>. Start paths capture
    /// it and drop their work when it changes underneath them. Never reset.
    /// </summary>
    internal int StopGeneration { get { lock (_lock) return _stopGen; } }

    /// <summary>
    /// Composite diagnostics snapshot: the aggregate state, the stop generation, the user-pause bit,
    /// and a per-worker breakdown with the worker's timers mapped to plain bools.
    /// </summary>
    internal readonly record struct WorkerFreezeInfo(string ProjectPath, OrchestratorState State, bool LimitResumeTimerArmed, bool LimitRetryTimerArmed, bool TransportRetryTimerArmed, bool InternetRetryTimerArmed);
    internal (OrchestratorState ControlState, int StopGeneration, bool IsUserPaused, List<WorkerFreezeInfo> Workers) GetFreezeDiagnostics() {
        var workers = WorkerSnapshot().Select(w => new WorkerFreezeInfo(
            w.ConfiguredWorkingDirectory, w.State, w.IsLimitResumeTimerArmed, w.IsLimitRetryTimerArmed,
            w.IsTransportRetryTimerArmed, w.IsInternetRetryTimerArmed)).ToList();
        return (State, StopGeneration, IsUserPaused, workers);
    }


    public bool IsSoftPauseRequested => WorkerSnapshot().Any(w => w.IsSoftPauseRequested);

    public bool HasActiveSession => WorkerSnapshot().Any(w => w.HasActiveSession);

    /// <summary>
    /// Whether any worker is paused because the provider's usage LIMIT was hit and the team
    /// auto-resumes when the window resets.
    /// </summary>
    public bool IsAnyWorkerPausedForLimit => WorkerSnapshot().Any(w => w.IsPausedForLimit);

    public bool IsSoftPausePendingWhileRunning {
        get {
            var runningStates = WorkerSnapshot().Select(w => (state: w.State, pending: w.IsSoftPauseRequested)).Where(x => x.state == OrchestratorState.Running).ToList();
            // False when no worker is running.
            return runningStates.Count > 0 && runningStates.All(x => x.pending);
        }
    }

    public bool AutoStartTeamTasks {
        get => (FocusedWorker ?? _primary).AutoStartTeamTasks;
        set { foreach (var w in WorkerSnapshot()) w.AutoStartTeamTasks = value; }
    }

    /// <summary>
    /// When true, the start, resume, nudge and sweep entry points do nothing.
    /// </summary>
    public bool HostingSuppressed { get; set; } = false;
    /// <summary>
    /// Host-supplied oracle: "is there an open tab bound to this project path?" Side-effect-free.
    /// Null means no project is treated as tabless.
    /// </summary>
    public Func<string, bool> HasOpenTabForProject { get; set; } = null;
    private bool IsProjectTabless(string projectPath) {
        if (string.IsNullOrEmpty(projectPath)) return false;
        // Tab absence is the default automation condition, but an explicit Stop is a sticky user request
        // not to start the project again.  Only an explicit start/resume clears it.
        bool stopped; lock (_lock) stopped = _projectStopped.Contains(NormKey(projectPath));
        if (stopped) return false;
        var q = HasOpenTabForProject; if (q == null) return false;
        // A throwing oracle counts as "has a tab", so no exemption is granted on error.
        try { return !q(projectPath); } catch { return false; }
    }
    private bool IsTablessExempt(string projectPath) => !string.IsNullOrEmpty(projectPath) && IsProjectTabless(projectPath);

    // ---- focused-worker forwards ----

    public string GetActiveFeatureId() => FocusedWorker?.GetActiveFeatureId();

    /// <summary>Per-worker (state, featureId) for the client-server state surface.</summary>
    public List<(OrchestratorState State, string FeatureId)> GetWorkerActivity()
        => WorkerSnapshot().Select(w => (w.State, w.GetActiveFeatureId())).ToList();

    /// <summary>
    /// Lock-free mirror of <see cref="GetWorkerActivity"/> for callers that must not block on a
    /// worker's lock.
    /// </summary>
    public List<(OrchestratorState State, string FeatureId)> GetWorkerActivityLockFree()
        => WorkerSnapshot().Select(w => (w.StateLockFree, w.ActiveFeatureIdLockFree)).ToList();

    /// <summary>Queued-feature count for the team status line. Pure backlog query.</summary>
    public int GetQueuedCount() => _backlogService.GetFeatures().Count(f => f.Status == FeatureStatus.Queued && !f.IsEpic);

    /// <summary>Focused worker's session phase + response flags, for enriching OnHealthSnapshot items.</summary>
    public (OrchestratorState State, bool SessionRunning, bool Paused, bool SoftPausePending, string FeatureId, SessionPhase Phase, string ProjectPath) GetSessionSnapshot()
        => (FocusedWorker ?? _primary).GetSessionSnapshot();

    /// <summary>
    /// Per-worker (State, SessionRunning, Paused for the limit, SoftPausePending, active FeatureId,
    /// Phase, the worker's ProjectPath) snapshot for every project worker, including the focused one.
    /// </summary>
    public List<(string State, bool SessionRunning, bool Paused, bool SoftPausePending, string FeatureId, string Phase, string ProjectPath)>
        GetAllSessionSnapshots()
        => WorkerSnapshot().Select(w => {
            var s = w.GetSessionSnapshot();
            return (s.State.ToString(), s.SessionRunning, s.Paused, s.SoftPausePending, s.FeatureId, s.Phase.ToString(), s.ProjectPath);
        }).ToList();

    /// <summary>
    /// Reads the WouldStartOnNewWork signal from the worker whose configured project path normalizes
    /// equal to <paramref name="projectPath"/>, or null when no worker is bound to that project.
    /// </summary>
    public bool? WouldProjectAutoStart(string projectPath) {
        if (string.IsNullOrEmpty(projectPath)) return null;
        string key = NormKey(projectPath);
        // Matched by each worker's configured directory rather than by registry key.
        var w = WorkerSnapshot().FirstOrDefault(x => { var p = x.ConfiguredWorkingDirectory; return p is { Length: > 0 } && NormKey(p) == key; });
        return w?.WouldStartOnNewWork(false);
    }

    /// <summary>Focused worker's live changed-file set.</summary>
    public List<string> GetActiveSessionChangedFiles() => (FocusedWorker ?? _primary).GetActiveSessionChangedFiles();

    /// <summary>
    /// Focused worker's ACTIVE session response text, step and phase.
    /// </summary>
    public (string text, string step, SessionPhase phase) GetActiveSessionText() => (FocusedWorker ?? _primary).GetActiveSessionText();

    // ---- state fan-out: the orchestration pump ----

    private void HandleWorkerStateChanged(OrchestratorWorker w) {
        if (_disposed) return;
        var ws = w.State;
        string proj = w.ConfiguredWorkingDirectory;
        // Persistence runs for every transition, including those of a worker whose inherited pause
        // is still being applied.
        PersistProject(proj, ws);
        PersistLimitPause(w, proj);
        // A parked worker's health rows are stale; drop them so the snapshot clears immediately.
        if (ws is OrchestratorState.Stopped or OrchestratorState.WaitingForWork) ClearWorkerHealth(w);
        bool removed = false;
        if (!string.IsNullOrEmpty(proj)) {
            var key = NormKey(proj);
            bool startedLive = false;
            lock (_lock) {
                // While the inherited creation-time pause is being applied, the worker reports a
                // paused state. Skipping it here keeps that pause from taking a cap slot or
                // clearing the project's explicit stop.
                if (!_birthPausing.Contains(key)) {
                    // Explicit stop is durable: a Stopped/HardPaused callback never clears it.
                    if (ws is not (OrchestratorState.Stopped or OrchestratorState.HardPaused)) _projectStopped.Remove(key);
                    // Every state in this list keeps or takes a slot; any other state releases it.
                    // A PausedForLimit project therefore keeps blocking the cap until it resumes
                    // or stops.
                    if (ws is OrchestratorState.Running or OrchestratorState.SoftPaused or OrchestratorState.HardPaused
                        or OrchestratorState.PausedForLimit or OrchestratorState.PausedForOffline) {
                        _running.Add(key);
                        _waiting.Remove(key);
                        startedLive = true;
                    } else if (_running.Remove(key)) removed = true;
                }
            }
            if (startedLive) ClearDispatchEdge("waitstrand:" + key);
            if (removed) {
                // A REMOVED project is no longer "already stranded" — the next genuine
                // dispatch refusal for it must log again rather than being suppressed as a repeat.
                ClearDispatchEdge("startedby:" + key);
                ClearDispatchEdge("tabless:" + key);
            }
        }
        // The detached primary's old project has parked: release its registration.
        if (w == _primary && ws is OrchestratorState.Stopped or OrchestratorState.WaitingForWork) {
            lock (_lock) {
                if (_primaryDetached) {
                    // Dropping the old key also drops its slot and waiting entry, since no worker
                    // serves that project any more.
                    if (_detachedKey != null) { _workers.Remove(_detachedKey); _running.Remove(_detachedKey); _waiting.Remove(_detachedKey); }
                    _primaryDetached = false; _detachedKey = null;
                }
            }
        }
        // PER-PROJECT event FIRST, then the aggregate.
        try { OnProjectStateChanged?.Invoke(proj, ws); } catch (Exception ex) { try { RaiseLog($"Per-project state subscriber threw for '{proj}' ({ws}): {ex.Message}"); } catch {} }
        RaiseAggregateStateChanged();
        // A freed slot or a worker returning to WaitingForWork/Stopped: try to start the next waiting project.
        if (removed || ws is OrchestratorState.Stopped or OrchestratorState.WaitingForWork)
        {
            TryStartWaitingProjects();
            WarnOrphanedProjectFeatures();
        }
    }

    /// <summary>
    /// Per-project state changed (project path, new state) — raised before the aggregate OnStateChanged,
    /// so a subscriber can tell WHICH project changed.
    /// </summary>
    public event Action<string, OrchestratorState> OnProjectStateChanged;

    /// <summary>
    /// Fire the AGGREGATE state event only when the aggregate STATE actually changes. Compare + publish
    /// stay under one _lock so two concurrent worker transitions cannot both observe "changed".
    /// </summary>
    private void RaiseAggregateStateChanged() {
        // State queries every worker, so it is read before taking _lock. Only the compare and
        // store are locked.
        var agg = State;
        bool raise;
        lock (_lock) {
            raise = agg != _lastAggregate;
            _lastAggregate = agg;
        }
        if (raise) OnStateChanged?.Invoke(agg);
    }

    private void PersistProject(string projectPath, OrchestratorState s) {
        var svc = this.SettingsService; var o = _settings;
        if (svc == null || o == null || string.IsNullOrEmpty(projectPath)) return;
        // Only Running and the hard, limit and offline pauses keep a project in the persisted
        // active list. SoftPaused, WaitingForWork and Stopped remove it.
        bool isActive = s is OrchestratorState.Running or OrchestratorState.HardPaused or OrchestratorState.PausedForLimit or OrchestratorState.PausedForOffline;
        // The callback returns whether the list changed. Adding an already-listed path, or
        // removing an absent one, reports false.
        svc.UpdateOrchestratorProjects(o, list => { if (isActive) { if (list.Any(p => PathHelper.PathEqualsSafe(p, projectPath))) return false; list.Add(projectPath); return true; } return list.RemoveAll(p => PathHelper.PathEqualsSafe(p, projectPath)) > 0; });
    }

    private void PersistLimitPause(OrchestratorWorker w, string projectPath) {
        var svc = this.SettingsService; var o = _settings;
        if (svc == null || o == null || string.IsNullOrEmpty(projectPath)) return;
        bool pausedForLimit = w.IsPausedForLimit;
        DateTime? resumeAt = w.LimitResumeAtUtc;
        // A record is kept only while the worker is limit-paused with a known resume time.
        // Otherwise any record for the project is removed.
        bool shouldPersist = pausedForLimit && resumeAt.HasValue;
        svc.UpdateOrchestratorLimitPauses(o, list => {
            if (shouldPersist) {
                var at = resumeAt.Value;
                var existing = list.FirstOrDefault(r => PathHelper.PathEqualsSafe(r.ProjectPath, projectPath));
                // An identical record reports no change; a different resume time replaces the old
                // record.
                if (existing != null && existing.ResumeAtUtc == at) return false;
                list.RemoveAll(r => PathHelper.PathEqualsSafe(r.ProjectPath, projectPath));
                list.Add(new OrchestratorLimitPause { ProjectPath = projectPath, ResumeAtUtc = at });
                return true;
            }
            return list.RemoveAll(r => PathHelper.PathEqualsSafe(r.ProjectPath, projectPath)) > 0;
        });
    }

    /// <summary>Project paths of the workers that are not Stopped — the live occupancy set.</summary>
    private List<string> ActiveWorkerPaths() =>
    WorkerSnapshot()
        .Where(w => w.State != OrchestratorState.Stopped)
        .Select(w => w.ConfiguredWorkingDirectory)
        .Where(p => !string.IsNullOrEmpty(p))
        .Cast<string>().ToList();

    /// <summary>
    /// Re-run waiting-project promotion now — the seam a host calls after changing the effective cap.
    /// </summary>
    public void NotifyCapChanged() { if (_disposed || HostingSuppressed) return; TryStartWaitingProjects(); }
    // Re-entrancy guard: a nested trigger while a pass runs is coalesced into one trailing pass instead of recursing.
    private int _inDispatch;                   // Interlocked CAS guard (in-process only)
    private int _dispatchRequested;           // coalesce re-triggers into one trailing pass

    /// <summary>
    /// Restores cap-deferred limit pauses, then starts the oldest waiting project(s) while live
    /// occupancy is below the cap. Must be called whenever the occupancy set or the cap changes.
    /// </summary>
    private void TryStartWaitingProjects() {
        // While offline nothing is promoted. ResumeOfflinePausedWorkers clears _offline before
        // calling here again.
        if (_offline) return;
        // The outer loop checks _dispatchRequested again after the guard is released. A request
        // that arrives between the inner loop's last check and the release still gets its pass.
        do {
            if (_disposed) return;
            // Only one dispatch pass runs at a time. A nested or concurrent trigger just sets
            // _dispatchRequested and returns, and the pass holding the guard repeats once for all
            // such requests instead of recursing.
            if (Interlocked.CompareExchange(ref _inDispatch, 1, 0) != 0) { Interlocked.Exchange(ref _dispatchRequested, 1); return; }
            try {
                do {
                    // Deferred limit-pause restores run before the waiting queue, so a freed slot
                    // goes first to a project with a known resume time.
                    TryRestoreDeferredLimitPauses();
                    DispatchWaitingPass();
                } while (Interlocked.Exchange(ref _dispatchRequested, 0) == 1);
            } finally { Interlocked.Exchange(ref _inDispatch, 0); }
        } while (Interlocked.CompareExchange(ref _dispatchRequested, 0, 1) == 1);
    }

    private void TryRestoreDeferredLimitPauses() {
        while (true) {
            (string projectPath, DateTime deferredAt) d;
            int gen;
            string reserveKey;
            lock (_lock) {
                if (_disposed || _deferredLimitPauses.Count == 0) break;
                // After an explicit Stop, deferred restores stay parked. _stopGen > 0 separates a
                // real Stop from the never-stopped initial state.
                if (_globalControl == OrchestratorState.Stopped && _stopGen > 0) break;
                if (OccupiedSlotsLocked() >= Cap) break;
                // One entry is taken per loop turn. It leaves _deferredLimitPauses and gains a
                // _restoringLimitPauses reference under the same lock, so a nudge or start in
                // between still sees the project as limit-held.
                reserveKey = _deferredLimitPauses.Keys.First();
                d = _deferredLimitPauses[reserveKey];
                _deferredLimitPauses.Remove(reserveKey);
                RefAddLocked(_restoringLimitPauses, reserveKey);
                // gen lets the restore drop its work if Stop runs while it is in flight.
                gen = _stopGen;
            }
            RaiseLog($"Parallel slot freed — restoring deferred limit pause: {d.projectPath}");
            try { RestoreLimitPause(d.projectPath, d.deferredAt, DateTime.UtcNow, gen); }
            catch (Exception ex) { CoreDiagnostics.Log("TEAM", $"Failed to restore deferred limit pause '{d.projectPath}': {ex.Message}"); }
            finally { lock (_lock) RefReleaseLocked(_restoringLimitPauses, reserveKey); }
        }
    }

    private void DispatchWaitingPass() {
        var refused = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // keys whose start was refused this pass
        var nudged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // stranded waiters already nudged this pass
        while (true) {
            List<string> waitingPaths;
            lock (_lock) {
                if (_disposed || OccupiedSlotsLocked() >= Cap || _waiting.Count == 0) break;
                // Oldest deferral goes first. Equal times fall back to case-insensitive path
                // order, so the order is stable.
                waitingPaths = _waiting.Values.OrderBy(v => v.deferredAt).ThenBy(v => v.projectPath, StringComparer.OrdinalIgnoreCase).Select(v => v.projectPath).ToList();
            }
            var exclude = ActiveWorkerPaths();
            // Projects refused in this pass are excluded, so one refusal cannot make the loop pick
            // the same project forever.
            exclude.AddRange(refused);
            string next = null;
            foreach (var candidate in waitingPaths) {
                // Each waiter is offered to the backlog alone, in FIFO order. The first non-null
                // answer is taken.
                next = _backlogService.GetNextQueuedProject(exclude, new[] { candidate });
                if (next != null) break;
            }
            if (next == null) {
                // Nothing startable by the queue order: wake a parked waiter that still has queued work.
                string stranded = null;
                foreach (var p in waitingPaths) {
                    var k = NormKey(p);
                    if (nudged.Contains(k)) continue;
                    OrchestratorWorker parked;
                    lock (_lock) _workers.TryGetValue(k, out parked);
                    // A waiter counts as stranded only if its worker sits in WaitingForWork and
                    // its project still has queued work. nudged limits each waiter to one nudge
                    // per pass, otherwise this loop could nudge the same project without end.
                    if (parked != null && parked.State == OrchestratorState.WaitingForWork && _backlogService.GetNextQueuedProject(null, new[] { p }) != null) { stranded = p; break; }
                }
                // With nothing startable and nobody to nudge, the pass ends even if slots are
                // free.
                if (stranded == null) return;
                var strandedKey = NormKey(stranded);
                LogDispatchEdge("waitstrand:" + strandedKey, WaitStrandReason(stranded));
                nudged.Add(strandedKey);
                NotifyNewWork(stranded);
                continue;
            }
            var key = NormKey(next);
            DateTime deferredAt;
            int gen;
            lock (_lock) {
                // Checked again under the lock, because another path may have taken the slot or
                // the waiting entry since the snapshot.
                if (OccupiedSlotsLocked() >= Cap) break;
                if (!_waiting.TryGetValue(key, out var entry)) continue;
                deferredAt = entry.deferredAt;
                _waiting.Remove(key);
                // The reservation counts against the cap until the start attempt returns, so a
                // concurrent start cannot take the same slot.
                RefAddLocked(_starting, key);
                gen = _stopGen;
            }
            var waited = UtcNow() - deferredAt;
            RaiseLog($"Parallel slot freed — starting deferred project: {next} (waited {waited.TotalSeconds:F1}s, deferred at {deferredAt:u})");
            try {
                var w = GetOrCreateWorker(next);
                // GetOrCreateWorker returns null only once the service is disposed.
                if (w == null) break;
                if (!StartWorkerForPhase(w, next, gen, PhaseStartCaller.WaitingDrain)) refused.Add(key);
            } finally { lock (_lock) RefReleaseLocked(_starting, key); }
        }
    }

    private bool StartWorkerForPhase(OrchestratorWorker w, string projectPath, int stopGen, PhaseStartCaller caller, bool isLimitRestorer = false) {
        if (_offline) {
            RaiseLog("Start suppressed — team is offline, waiting for internet: " + projectPath);
            return false;
        }
        // UserPlay is the user's own start, so it bypasses the user-pause and explicit-stop
        // latches. Every automatic caller is held by them.
        if (caller != PhaseStartCaller.UserPlay) {
            if (IsUserPaused) {
                // DispatchWaitingPass removed the project from _waiting before calling. A drain
                // refused by the user pause puts it back with the current time, unless a Stop has
                // happened since.
                if (caller == PhaseStartCaller.WaitingDrain) {
                    lock (_lock) { if (stopGen == _stopGen) AddWaitingLocked(NormKey(projectPath), projectPath); }
                }
                RaiseLog("Start suppressed — team is paused by the user: " + projectPath);
                LogDispatchEdge("userpause:" + NormKey(projectPath), $"freeze-suppressed:{caller}:userpause — start suppressed: user pause active, project {projectPath}");
                return false;
            }
            bool explicitlyStopped;
            lock (_lock) explicitlyStopped = _globalControl == OrchestratorState.Stopped && _stopGen > 0;
            if (explicitlyStopped) {
                RaiseLog("Start suppressed — team was explicitly stopped: " + projectPath);
                LogDispatchEdge("stopped:" + NormKey(projectPath), $"freeze-suppressed:{caller}:stopped — start suppressed: explicit stop latched, project {projectPath}");
                return false;
            }
        }
        bool limitHeld;
        lock (_lock) {
            string k = NormKey(projectPath);
            // A limit restorer holds its own _restoringLimitPauses reference, taken by
            // RestoreLimitPause before it resumes. isLimitRestorer therefore ignores that map, or
            // the restorer would block itself. A cap-deferred restore entry still holds every
            // caller.
            limitHeld = _deferredLimitPauses.ContainsKey(k) || (!isLimitRestorer && _restoringLimitPauses.ContainsKey(k));
        }
        // The worker's own limit pause also holds automatic starts until its resume time. A resume
        // time at or before now no longer holds.
        if (!limitHeld && !isLimitRestorer && w.IsPausedForLimit && w.LimitResumeAtUtc is { } resumeAt && resumeAt > UtcNow()) limitHeld = true;
        if (limitHeld) {
            RaiseLog("Start suppressed — project is waiting out its usage-limit window: " + projectPath);
            LogDispatchEdge("limitwin:" + NormKey(projectPath), "start suppressed: waiting out usage-limit window, project " + projectPath);
            return false;
        }
        var gate = CanStartPhaseGlobally;
        // A gate refusal parks the project in _waiting, keeping its FIFO position if it is already
        // there, so a later drain retries it. A Stop since the caller read stopGen drops it
        // instead.
        if (gate != null && !gate(projectPath)) {
            bool stale;
            lock (_lock) {
                stale = stopGen != _stopGen;
                if (!stale) AddWaitingLocked(NormKey(projectPath), projectPath);
            }
            if (!stale) {
                RaiseLog("Global gate deferred start for project: " + projectPath);
                LogDispatchEdge("gate:" + NormKey(projectPath), "deferred: global gate rejected start, project " + projectPath);
            }
            return false;
        }
        // Start runs outside _lock, so the generation is checked before it and again after. A Stop
        // that lands while Start is running is undone with w.Stop().
        lock (_lock) { if (stopGen != _stopGen) return false; }
        w.Start();
        bool superseded;
        lock (_lock) superseded = stopGen != _stopGen;
        if (superseded) { w.Stop(); return false; }
        string key = NormKey(projectPath);
        // A successful start clears the refusal edges, so the next refusal of any kind logs again
        // instead of counting as a repeat.
        ClearDispatchEdge("cap:" + key);
        ClearDispatchEdge("gate:" + key);
        ClearDispatchEdge("limitwin:" + key);
        ClearDispatchEdge("nudgegate:" + key);
        ClearDispatchEdge("userpause:" + key);
        ClearDispatchEdge("stopped:" + key);
        string intent = IsUserPaused ? "user-paused" : "running";
        if (VerboseDispatchDiagnostics) RaiseLog($"Phase started — caller {caller}, observed intent {intent}: {projectPath}");
        LogDispatchEdge("startedby:" + key, $"phase started by {caller} (observed intent {intent}), project {projectPath}");
        return true;
    }

    /// <summary>Warns once per feature about queued work whose project has no worker, waiting entry or deferred limit pause.</summary>
    private void WarnOrphanedProjectFeatures() {
        if (_disposed) return;
        var agg = State;
        // Orphan warnings are raised only while the team as a whole runs or waits for work.
        if (agg is not (OrchestratorState.Running or OrchestratorState.WaitingForWork)) return;
        HashSet<string> bound;
        lock (_lock) {
            bound = new HashSet<string>(_workers.Keys, StringComparer.OrdinalIgnoreCase);
            bound.UnionWith(_waiting.Keys);
            bound.UnionWith(_deferredLimitPauses.Keys);
        }
        foreach (var f in _backlogService.GetFeatures()) {
            if (string.IsNullOrEmpty(f.ProjectPath)) continue;
            if (f.Status is not (FeatureStatus.Queued or FeatureStatus.InProgress)) continue;
            if (!f.Phases.Any(p => p.Status == PhaseStatus.Pending) || bound.Contains(NormKey(f.ProjectPath))) continue;
            bool firstWarning;
            // Each feature id warns at most once for the service's lifetime, because this set is
            // never cleared.
            lock (_lock) firstWarning = _orphanWarnedFeatureIds.Add(f.Id);
            if (!firstWarning) continue;
            string title = TeamTaskLimits.OneLineTitle(f);
            RaiseLog($"Warning: feature '{title}' ({f.Id}) is queued for project '{f.ProjectPath}' but no worker is bound to that project — it will not start. Open a tab for that project (or re-queue the task) to create its worker.");
            CoreDiagnostics.Log(DispatchCat, $"orphaned: feature {f.Id} '{title}' queued for project '{f.ProjectPath}' but no worker bound — will not start");
        }
    }

    /// <summary>
    /// Emits a dispatch-edge line only when the reason for a key changes, so a repeated refusal
    /// (e.g. on every safety-timer sweep) logs once.
    /// </summary>
    private void LogDispatchEdge(string key, string reason) {
        bool changed;
        lock (_lock) {
            if (!_lastDispatchReason.TryGetValue(key, out var last)) { _lastDispatchReason[key] = reason; changed = true; }
            else if (last == reason) { changed = false; }
            else { _lastDispatchReason[key] = reason; changed = true; }
        }
        if (changed || VerboseDispatchDiagnostics) CoreDiagnostics.Log(DispatchCat, reason);
    }

    /// <summary>
    /// Verbose-only sweep heartbeat: one line per tick with the stable "sweep tick #N reason=
    /// readyCount=K" shape. When no count is passed it is read from the backlog, or -1 if that read fails.
    /// </summary>
    private void EmitSweepTick(int tick, string reason, int? readyCount = null) {
        if (!VerboseDispatchDiagnostics) return;
        int n;
        try { n = readyCount ?? _backlogService.GetProjectsWithPendingWork().Count; } catch { n = -1; }
        CoreDiagnostics.Log(DispatchCat, $"sweep tick #{tick} reason={reason} readyCount={n}");
    }

    /// <summary>
    /// Ready-project count for diagnostics; -1 when the backlog read fails, so a diagnostics read can
    /// never throw.
    /// </summary>
    private int SafeReadyCount() { try { return _backlogService.GetProjectsWithPendingWork().Count; } catch { return -1; } }

    /// <summary>
    /// Clears a key's last-logged reason, so the next refusal for it logs afresh rather than being
    /// treated as a repeat.
    /// </summary>
    private void ClearDispatchEdge(string key) { lock (_lock) _lastDispatchReason.Remove(key); }

    /// <summary>
    /// Effective parallel cap: the configured MaxParallelTeamProjects (zero/negative = unlimited), the
    /// override when no settings are loaded, otherwise 2.
    /// </summary>
    private int Cap { get { var s = _settings; int? cap = s == null ? ParallelCapOverride : s.MaxParallelTeamProjects; if (!cap.HasValue) return 2; return cap.Value <= 0 ? int.MaxValue : cap.Value; } }
    /// <summary>Cap override, used when no settings are loaded.</summary>
    public int? ParallelCapOverride { get; set; }
    /// <summary>
    /// Cap examples: no settings and no override give 2; MaxParallelTeamProjects 3 gives 3; 0 or -1
    /// gives int.MaxValue, which this property and the log text treat as unlimited.
    /// </summary>
    private bool CapIsUnlimited => Cap == int.MaxValue;
    private string CapText => CapIsUnlimited ? "unlimited" : Cap.ToString();

    /// <summary>Occupied slots: running projects plus reservations not yet running. Caller holds _lock.</summary>
    private int OccupiedSlotsLocked() => _running.Count + _starting.Keys.Count(k => !_running.Contains(k));

    /// <summary>
    /// Reservations are refcounted because two start paths can reserve the same project at once.
    /// The key stays reserved until the last holder releases, and releasing a key that is not held
    /// does nothing.
    /// </summary>
    private static void RefAddLocked(Dictionary<string, int> map, string key) => map[key] = map.TryGetValue(key, out var n) ? n + 1 : 1;
    private static void RefReleaseLocked(Dictionary<string, int> map, string key) { if (!map.TryGetValue(key, out var n)) return; if (n <= 1) map.Remove(key); else map[key] = n - 1; }

    private void AddWaitingLocked(string key, string projectPath) {
        // Preserve FIFO when another request attempts to defer an already-waiting project.
        DateTime at = _waiting.TryGetValue(key, out var old) ? old.deferredAt : UtcNow();
        _waiting[key] = (projectPath, at);
    }

    // ---- focus-switch management ----

    /// <summary>Whether the shared _primary worker is actively running a project.</summary>
    private bool PrimaryHasLiveWork() => _primary.HasLiveWorkLockFree;

    private OrchestratorWorker FocusedWorker {
        // Null when the primary is detached and the focused project has no worker of its own yet.
        get { lock (_lock) { if (_focusedKey != null && _workers.TryGetValue(_focusedKey, out var w)) return w; return _primaryDetached ? null : _primary; } }
    }

    /// <summary>
    /// _primary is always included, registered or not.
    /// </summary>
    private List<OrchestratorWorker> WorkerSnapshot() { lock (_lock) { var l = _workers.Values.Distinct().ToList(); if (!l.Contains(_primary)) l.Add(_primary); return l; } }

    private OrchestratorWorker GetOrCreateWorker(string projectPath, bool inheritPause = true) {
        var key = NormKey(projectPath);
        lock (_lock) { if (_workers.TryGetValue(key, out var existing)) return existing; }
        // The worker is built and configured outside _lock. The registry is checked again before
        // publishing, and a worker that lost the race is disposed after the lock is released.
        var w = NewWorker();
        // "claude" is used when no executable path has been configured.
        w.Configure(_claudeExePath ?? "claude", projectPath, _settings);
        OrchestratorWorker loser = null; bool tombstoned = false; var uiState = OrchestratorState.Stopped;
        try { lock (_lock) {
                if (_workers.TryGetValue(key, out var raced)) { loser = w; return raced; }
                // Created after Dispose: discard without registering.
                if (_disposed) {
                    loser = w; tombstoned = true;
                } else { _workers[key] = w; uiState = _globalControl; if (inheritPause && uiState is OrchestratorState.SoftPaused or OrchestratorState.HardPaused) _birthPausing.Add(key); }
            } } finally { loser?.Dispose(); }
        // Null means the service was disposed during creation, and callers treat it as nothing to
        // do.
        if (tombstoned) return null;
        // The inherited pause is applied outside the lock. _birthPausing is cleared in finally, so
        // a throwing pause cannot leave the key ignored by HandleWorkerStateChanged.
        if (inheritPause && uiState == OrchestratorState.HardPaused) {
            try { w.HardPause(); } finally { lock (_lock) { _birthPausing.Remove(key); } }
            bool mustResume;
            lock (_lock) mustResume = _globalControl is OrchestratorState.Running or OrchestratorState.WaitingForWork;
            // The team was resumed while this worker was being created: don't keep the inherited pause.
            if (mustResume) w.Resume();
        } else if (inheritPause && uiState == OrchestratorState.SoftPaused) {
            try { w.SoftPause(); } finally { lock (_lock) _birthPausing.Remove(key); }
        }
        return w;
    }

    // ---- delegated worker properties + infrastructure wiring ----

    public TeamNotesService TeamNotesService {
        get => _teamNotesService;
        set { _teamNotesService = value; ApplyHooks(); }
    }
    public LlmRoleRouter LlmRouter {
        get => _llmRouter;
        set { _llmRouter = value; ApplyHooks(); }
    }
    public Func<string, string, CancellationToken, Task<string>> ClaudeOneShot {
        get => _claudeOneShot; set { _claudeOneShot = value; ApplyHooks(); }
    }
    public CommitMessageActivityTracker CommitMessageTracker {
        get => _commitMsgTracker; set { _commitMsgTracker = value; ApplyHooks(); }
    }
    public TokenUsageStatsService TokenStats {
        get => _tokenStats; set { _tokenStats = value; ApplyHooks(); }
    }
    public ILimitGovernor LimitGovernor {
        get => _limitGovernor; set { _limitGovernor = value; ApplyHooks(); }
    }
    public QuaraLia.Core.Abstractions.ILimitGovernor LimitStateGovernor {
        get => _limitStateGovernor; set { _limitStateGovernor = value; ApplyHooks(); }
    }
    public QuaraLia.Core.Abstractions.IAccountResetStore AccountResetStore {
        get => _accountResetStore; set { _accountResetStore = value; ApplyHooks(); }
    }
    public ModelFailoverService ModelFailover {
        get => _modelFailover; set { _modelFailover = value; ApplyHooks(); }
    }
    internal Func<string, string, string, AuditKind, QuaraLia.Core.Abstractions.ICliChatBackend> CliBackendFactory {
        get => _cliBackendFactory; set { _cliBackendFactory = value; ApplyHooks(); }
    }
    internal Func<QuaraLia.Core.Mesh.FleetBudgetView> FleetBudgetProvider {
        get => _fleetBudgetProvider; set { _fleetBudgetProvider = value; ApplyHooks(); }
    }

    // ---- configuration / focus ----

    /// <summary>
    /// Focuses <paramref name="workingDirectory"/>: the primary worker serves the focused project unless it
    /// is still working another one (then it stays detached and the new project gets its own worker,
    /// subject to the parallel cap). An empty path unfocuses.
    /// </summary>
    public void Configure(string claudeExePath, string workingDirectory, AppSettings settings = null) {
        OrchestratorWorker target;
        string releasedProject = null;
        bool stopPrimary = false;
        string publishKey = null;
        bool needsOwnWorker = false;
        bool primaryLive;
        bool publishRaced = false;
        lock (_lock) {
            // primaryLive is read once. The detach-or-release choice and the Stop after the lock
            // use the same reading.
            primaryLive = PrimaryHasLiveWork();
            _claudeExePath = claudeExePath;
            if (settings != null) _settings = settings;
            if (string.IsNullOrEmpty(workingDirectory)) {
                if (_focusedKey != null && _workers.TryGetValue(_focusedKey, out var current) && current == _primary) {
                    // A primary still running work is detached rather than stopped. It keeps its
                    // old key until it parks, when HandleWorkerStateChanged drops the
                    // registration.
                    if (primaryLive) { _primaryDetached = true; _detachedKey = _focusedKey; }
                    else {
                        // An idle primary is released at once: its key, slot and waiting entry go,
                        // and its project is persisted as Stopped below.
                        _workers.Remove(_focusedKey); _running.Remove(_focusedKey); _waiting.Remove(_focusedKey);
                        releasedProject = _focusedProject;
                        stopPrimary = true;
                    }
                }
                _focusedProject = null;
                _focusedKey = null;
                target = _primaryDetached ? null : _primary;
            } else {
                string key = NormKey(workingDirectory);
                bool leavingPrimary = _focusedKey != null && !string.Equals(_focusedKey, key, StringComparison.OrdinalIgnoreCase)
                                      && _workers.TryGetValue(_focusedKey, out var previous) && previous == _primary;
                if (leavingPrimary && primaryLive) { _primaryDetached = true; _detachedKey = _focusedKey; }
                else if (leavingPrimary) {
                    _workers.Remove(_focusedKey); _running.Remove(_focusedKey); _waiting.Remove(_focusedKey);
                    releasedProject = _focusedProject;
                }
                _focusedProject = workingDirectory;
                _focusedKey = key;
                if (_workers.TryGetValue(key, out var existing)) {
                    target = existing;
                    // Refocusing the project that the detached primary still serves re-attaches
                    // it.
                    if (existing == _primary) { _primaryDetached = false; _detachedKey = null; }
                    else if (leavingPrimary && !_primaryDetached) stopPrimary = true;
                } else if (_primaryDetached) {
                    target = null;
                    // The primary is busy elsewhere, so the new focus needs its own worker and
                    // competes for a cap slot.
                    needsOwnWorker = true;
                } else {
                    target = _primary;
                    // The primary's key is published only after the Configure call below has
                    // pointed it at the new project.
                    publishKey = key;
                }
            }
        }
        // The primary is stopped only when it had no live work when Configure began. A live
        // primary was detached instead.
        if (stopPrimary && !primaryLive) _primary.Stop();
        if (releasedProject != null) PersistProject(releasedProject, OrchestratorState.Stopped);
        if (needsOwnWorker) {
            string key = NormKey(workingDirectory);
            bool reserved = false, deferred = false;
            lock (_lock) {
                // A project with a pending or in-progress limit-pause restore is left to that
                // path. It neither reserves a slot nor joins _waiting.
                if (!_deferredLimitPauses.ContainsKey(key) && !_restoringLimitPauses.ContainsKey(key)) {
                    if (OccupiedSlotsLocked() < Cap) { RefAddLocked(_starting, key); reserved = true; }
                    else { AddWaitingLocked(key, workingDirectory); deferred = true; }
                }
            }
            if (reserved) {
                try { GetOrCreateWorker(workingDirectory); }
                finally { lock (_lock) RefReleaseLocked(_starting, key); }
            } else if (deferred) {
                RaiseLog("Project deferred — parallel cap (" + CapText + ") reached: " + workingDirectory);
                LogDispatchEdge("cap:" + key, "deferred: parallel cap (" + CapText + ") reached, project " + workingDirectory);
            }
        } else {
            target?.Configure(claudeExePath, workingDirectory, settings);
        }
        if (publishKey != null) TestBeforePublishPrimaryKey?.Invoke(publishKey);
        if (publishKey != null) {
            lock (_lock) {
                // Another path may have registered a worker for this key while the primary was
                // being configured. That worker wins, and the primary is stopped.
                if (!_workers.ContainsKey(publishKey)) _workers[publishKey] = _primary;
                else publishRaced = true;
            }
        }
        if (publishRaced) _primary.Stop();
        // Releasing the old project freed a slot.
        if (releasedProject != null) TryStartWaitingProjects();
    }

    // ---- start / resume orchestration ----

    public void StartReady() {
        if (_disposed || HostingSuppressed) return;
        lock (_lock) {
            // A user pause is kept; otherwise the team intent becomes WaitingForWork.
            if (_globalControl is not (OrchestratorState.SoftPaused or OrchestratorState.HardPaused)) _globalControl = OrchestratorState.WaitingForWork;
        }
        FocusedWorker?.StartReady();
    }

    public void Run() => Start();

    public void Start() {
        if (_disposed || HostingSuppressed) return;
        string focused;
        int gen;
        lock (_lock) {
            _globalControl = OrchestratorState.Running;
            // An explicit team start clears every project's explicit stop.
            _projectStopped.Clear();
            focused = _focusedProject;
            gen = _stopGen;
        }
        var w = FocusedWorker;
        if (w != null) {
            // The focused project starts as UserPlay. With no focus, the worker starts directly
            // without cap or gate checks.
            if (focused != null) StartWorkerForPhase(w, focused, gen, PhaseStartCaller.UserPlay);
            else w.Start();
        }
        TryStartWaitingProjects();
    }

    /// <summary>Nudges every worker about new backlog work; a stopped or displaced worker goes through the per-project path.</summary>
    public void NotifyNewWork() {
        if (_disposed || HostingSuppressed) return;
        if (_offline) return;
        List<OrchestratorWorker> all;
        Dictionary<string, OrchestratorWorker> byKey;
        lock (_lock) {
            byKey = new Dictionary<string, OrchestratorWorker>(_workers, StringComparer.OrdinalIgnoreCase);
            all = byKey.Values.Distinct().ToList();
            if (!all.Contains(_primary)) all.Add(_primary);
        }
        foreach (var w in all) {
            string dir = w.ConfiguredWorkingDirectory;
            // A worker whose directory now maps to a different registered worker, such as a
            // detached primary, is displaced. Displaced and stopped workers go through the
            // per-project overload, so the cap applies.
            bool displaced = dir is { Length: > 0 } && byKey.TryGetValue(NormKey(dir), out var owner) && owner != w;
            if (dir is { Length: > 0 } && (w.State == OrchestratorState.Stopped || displaced)) {
                NotifyNewWork(dir);
                continue;
            }
            w.NotifyNewWork();
        }
        TryStartWaitingProjects();
        WarnOrphanedProjectFeatures();
    }

    /// <summary>Nudges one project's worker, creating it within the parallel cap or deferring it to the waiting queue.</summary>
    public void NotifyNewWork(string projectPath) {
        if (_disposed || HostingSuppressed) return;
        if (string.IsNullOrEmpty(projectPath)) { NotifyNewWork(); return; }
        // Automatic nudges never start work while the user has paused the team.
        if (IsUserPaused) return;
        if (_offline) return;
        string key = NormKey(projectPath);
        lock (_lock) {
            // Projects with a deferred or in-progress limit-pause restore are left to that
            // restore.
            if (_deferredLimitPauses.ContainsKey(key) || _restoringLimitPauses.ContainsKey(key)) return;
        }
        bool tabless = IsTablessExempt(projectPath);
        OrchestratorWorker existing;
        lock (_lock) _workers.TryGetValue(key, out existing);
        // A live worker already holds its slot, so it is only nudged.
        if (existing != null && existing.State != OrchestratorState.Stopped) {
            existing.NotifyNewWork();
            return;
        }
        bool reserved = false;
        int gen;
        lock (_lock) {
            if (OccupiedSlotsLocked() < Cap) { RefAddLocked(_starting, key); reserved = true; }
            gen = _stopGen;
        }
        if (reserved) {
            try {
                var w = GetOrCreateWorker(projectPath);
                if (w == null) return;
                // A Stop since gen was read drops the nudge. The second check after NotifyNewWork
                // stops a worker that started in between.
                lock (_lock) { if (gen != _stopGen) return; }
                var before = w.State;
                w.NotifyNewWork(tabless);
                // The exemption line is logged only when auto-start is off and the nudge actually
                // took a stopped worker out of Stopped.
                if (tabless && _settings?.AutoStartTeamTasks == false && before == OrchestratorState.Stopped && w.State != OrchestratorState.Stopped)
                    LogDispatchEdge("tabless:" + key, "auto-start exempted: no open tab for " + projectPath);
                bool stale;
                lock (_lock) stale = gen != _stopGen;
                if (stale) w.Stop();
            } finally { lock (_lock) RefReleaseLocked(_starting, key); }
        } else {
            // With the cap full, a project joins _waiting only if the nudge would have started it.
            // With no worker yet, that means tabless or auto-start on, which defaults to on when
            // no settings are loaded. Otherwise the refusal logs once per distinct reason.
            bool wouldStart = existing == null ? (tabless || (_settings?.AutoStartTeamTasks ?? true)) : existing.WouldStartOnNewWork(tabless);
            if (!wouldStart) {
                LogDispatchEdge("nudgegate:" + key, existing == null
                    ? "nudge refused: auto-start disabled, project " + projectPath
                    : "nudge refused: " + (existing.DispatchBlockReason(tabless) ?? "no pending work") + ", project " + projectPath);
                return;
            }
            bool stale;
            lock (_lock) {
                stale = gen != _stopGen;
                if (!stale) AddWaitingLocked(key, projectPath);
            }
            if (stale) return;
            RaiseLog("Project deferred — parallel cap (" + CapText + ") reached: " + projectPath);
            LogDispatchEdge("cap:" + NormKey(projectPath), "deferred: parallel cap (" + CapText + ") reached, project " + projectPath);
        }
    }

    public void NotifyStartupWork() {
        if (_disposed || HostingSuppressed) return;
        FocusedWorker?.NotifyStartupWork();
    }

    public bool ResumeProject(string projectPath, int? stopGen = null) =>
        ResumeProjectCore(projectPath, stopGen, false, PhaseStartCaller.UserPlay);

    private bool ResumeProjectCore(string projectPath, int? stopGen, bool isLimitRestorer, PhaseStartCaller caller) {
        if (_disposed || string.IsNullOrEmpty(projectPath)) return false;
        string key = NormKey(projectPath);
        bool reserved = false;
        int gen;
        lock (_lock) {
            if (stopGen is { } expected && expected != _stopGen) return false;
            if (OccupiedSlotsLocked() < Cap) { RefAddLocked(_starting, key); reserved = true; }
            gen = _stopGen;
        }
        // The worker is created even when the cap is full, so a deferred project already has its
        // worker when a slot frees.
        var w = GetOrCreateWorker(projectPath);
        if (reserved) {
            try { return w != null && StartWorkerForPhase(w, projectPath, gen, caller, isLimitRestorer); }
            finally { lock (_lock) RefReleaseLocked(_starting, key); }
        }
        bool stale;
        lock (_lock) {
            stale = gen != _stopGen;
            if (!stale) AddWaitingLocked(key, projectPath);
        }
        if (stale) return false;
        RaiseLog("Resume deferred — parallel cap (" + CapText + ") reached: " + projectPath);
        // True for a start and also for a cap deferral. False for a refusal, a stale generation or
        // a disposed service.
        return true;
    }

    public bool RestoreLimitPause(string projectPath, DateTime resumeAtUtc, DateTime nowUtc, int? stopGen = null) {
        if (_disposed || string.IsNullOrEmpty(projectPath)) return false;
        string key = NormKey(projectPath);
        // The reference is held for the whole restore, including the ResumeProjectCore call at the
        // end, so other starts and nudges for the project hold off.
        lock (_lock) RefAddLocked(_restoringLimitPauses, key);
        try { return RestoreLimitPauseCore(projectPath, resumeAtUtc, nowUtc, stopGen); }
        finally { lock (_lock) RefReleaseLocked(_restoringLimitPauses, key); }
    }

    private bool RestoreLimitPauseCore(string projectPath, DateTime resumeAtUtc, DateTime nowUtc, int? stopGen) {
        // Before the resume time the worker is put back into its limit pause, holding a slot. At
        // or after it, the project simply resumes.
        if (nowUtc < resumeAtUtc) {
            string key = NormKey(projectPath);
            bool reserved = false;
            int gen;
            lock (_lock) {
                if (stopGen is { } expected && expected != _stopGen) return false;
                if (OccupiedSlotsLocked() < Cap) { RefAddLocked(_starting, key); reserved = true; }
                gen = _stopGen;
            }
            if (reserved) {
                try {
                    // inheritPause is off, so a team-wide user pause is not layered on the
                    // restored limit pause.
                    var w = GetOrCreateWorker(projectPath, inheritPause: false);
                    w?.RestorePausedForLimit(resumeAtUtc);
                    bool stale;
                    lock (_lock) stale = gen != _stopGen;
                    if (stale) w?.Stop();
                } finally { lock (_lock) RefReleaseLocked(_starting, key); }
            } else {
                bool stale;
                lock (_lock) {
                    stale = gen != _stopGen;
                    // With the cap full, the resume time is parked here, and
                    // TryRestoreDeferredLimitPauses retries it when a slot frees.
                    if (!stale) _deferredLimitPauses[key] = (projectPath, resumeAtUtc);
                }
                if (stale) return false;
                RaiseLog("Limit-pause restore deferred — parallel cap (" + CapText + ") reached: " + projectPath);
            }
            // False in both pending cases, because the project is not running yet.
            return false;
        }
        // isLimitRestorer keeps this restore's own _restoringLimitPauses reference from blocking
        // its start.
        return ResumeProjectCore(projectPath, stopGen, true, PhaseStartCaller.LimitRestore);
    }

    // ---- auto-refill ----

    public bool GetAutoRefill(string projectPath) {
        if (string.IsNullOrWhiteSpace(projectPath)) return false;
        lock (_lock) return _autoRefill.ContainsKey(NormKey(projectPath));
    }

    public void SetAutoRefill(string projectPath, bool on) {
        if (string.IsNullOrWhiteSpace(projectPath)) return;
        string key = NormKey(projectPath);
        lock (_lock) {
            if (on) { _autoRefill[key] = projectPath; return; }
            _autoRefill.Remove(key);
        }
    }

    // ---- backlog sweep ----

    /// <summary>
    /// Walks every project with pending backlog work and nudges (or, for an explicit run, starts) it,
    /// then handles deferred integration rounds, orphan warnings, the reserved-budget chooser and the
    /// stall heartbeat.
    /// </summary>
    public void SweepBacklogForWork(bool explicitRun = false) {
        int tick = VerboseDispatchDiagnostics ? Interlocked.Increment(ref _sweepTickSeq) : 0;
        if (_disposed || HostingSuppressed) {
            EmitSweepTick(tick, _disposed ? "disposed" : "hosting-suppressed", -1);
            return;
        }
        if (IsUserPaused) {
            EmitSweepTick(tick, "user-paused");
            // The same suppression logs once, until a sweep gets through and clears the edge
            // below.
            LogDispatchEdge("sweep", "freeze-suppressed:sweep:userpause — sweep suppressed: user-paused");
            return;
        }
        if (_offline) {
            EmitSweepTick(tick, "offline");
            return;
        }
        bool explicitlyStopped;
        lock (_lock) explicitlyStopped = _globalControl == OrchestratorState.Stopped && _stopGen > 0;
        if (explicitlyStopped) {
            EmitSweepTick(tick, "explicitly-stopped");
            LogDispatchEdge("sweep", "freeze-suppressed:sweep:stopped — sweep suppressed: explicitly stopped");
            return;
        }
        ClearDispatchEdge("sweep");
        // Auto-refill runs first, so work it promotes shows up in the ready list read below. Its
        // failure never stops dispatch.
        try { AutoRefillPass(); }
        catch (Exception ex) { RaiseLog("Auto-refill pass failed, dispatch continues: " + ex.Message); }
        var capDeferred = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Projects already waiting when the sweep begins are not nudged again, because the nudge
        // would only re-defer them.
        lock (_lock) { foreach (var k in _waiting.Keys) capDeferred.Add(k); }
        var ready = _backlogService.GetProjectsWithPendingWork().ToList();
        EmitSweepTick(tick, "entered", ready.Count);
        bool stranded = false;
        foreach (var project in ready) {
            string key = NormKey(project);
            if (capDeferred.Contains(key)) {
                if (VerboseDispatchDiagnostics) CoreDiagnostics.Log(DispatchCat, "decision: capDeferred project=" + project);
                OrchestratorWorker parked;
                lock (_lock) _workers.TryGetValue(key, out parked);
                // A waiting project whose worker is parked in WaitingForWork is stranded. After
                // the loop, one drain pass runs to wake it.
                if (parked != null && parked.State == OrchestratorState.WaitingForWork) {
                    LogDispatchEdge("waitstrand:" + key, WaitStrandReason(project));
                    stranded = true;
                }
                continue;
            }
            OrchestratorWorker w;
            lock (_lock) _workers.TryGetValue(key, out w);
            // Only an explicit run starts a project with no worker, or a stopped one, directly.
            // Otherwise the nudge path applies the auto-start rules and the cap.
            bool explicitStart = explicitRun && (w == null || w.State == OrchestratorState.Stopped);
            if (VerboseDispatchDiagnostics) CoreDiagnostics.Log(DispatchCat, "decision: " + (explicitStart ? "explicit-start" : "nudge") + " project=" + project);
            try {
                if (explicitStart) StartOrResumeProject(project);
                else NotifyNewWork(project);
            } catch (Exception ex) { RaiseLog("Dispatch failed for " + project + ", sweep continues: " + ex.Message); }
        }
        if (stranded) TryStartWaitingProjects();
        foreach (var projectPath in _backlogService.GetProjectsWithDeferredIntegrationRounds()) {
            string key = NormKey(projectPath);
            // Projects already handled above, or waiting for a slot, are not nudged twice in one
            // sweep.
            if (capDeferred.Contains(key) || ready.Any(p => PathHelper.PathEqualsSafe(p, projectPath))) continue;
            if (VerboseDispatchDiagnostics) CoreDiagnostics.Log(DispatchCat, "decision: deferred-integration-round project=" + projectPath);
            try { NotifyNewWork(projectPath); }
            catch (Exception ex) { RaiseLog("Dispatch failed for " + projectPath + ", sweep continues: " + ex.Message); }
        }
        WarnOrphanedProjectFeatures();
        try { TrySpendReservedBudgetOnParkedWork(); }
        catch (Exception ex) { RaiseLog("Reserved-budget release chooser failed, sweep continues: " + ex.Message); }
        HeartbeatStalledReadyProjects(ready);
    }

    private void TrySpendReservedBudgetOnParkedWork() {
        // The chooser's grant flags and no-work set are touched only while this flag is held, so
        // they need no lock.
        if (Interlocked.CompareExchange(ref _reservedBudgetChooserActive, 1, 0) != 0) return;
        try { TrySpendReservedBudgetOnParkedWorkCore(); }
        finally { Interlocked.Exchange(ref _reservedBudgetChooserActive, 0); }
    }

    /// <summary>
    /// When usage sits above both reserves, grants one leftover unit to a single worker parked at the
    /// reserved-budget ceiling — at most one grant per usage measurement.
    /// </summary>
    private void TrySpendReservedBudgetOnParkedWorkCore() {
        // Only the concrete LimitGovernor exposes the usage readings. Any other governor disables
        // the chooser.
        var governor = _limitGovernor as LimitGovernor;
        if (governor == null) return;
        if (!governor.TryActiveTokenSpendingCount().HasValue) return;
        DateTime? measuredAt = governor.UsageMeasuredAtUtc;
        if (!measuredAt.HasValue) return;
        // One grant per usage measurement. Once a grant spends, nothing more is granted until
        // UsageMeasuredAtUtc changes.
        if (_reservedBudgetGrantIssued && _reservedBudgetGrantMeasuredAtUtc == measuredAt) return;
        // A new measurement gives every feature another chance.
        if (_reservedBudgetNoWorkMeasuredAtUtc != measuredAt) {
            _reservedBudgetNoWorkFeatureIds.Clear();
            _reservedBudgetNoWorkMeasuredAtUtc = measuredAt;
        }
        // Both reserves must still have headroom. Example: session utilization 85 with a 10%
        // reserve leaves 15 > 10 and continues; at 92 only 8 remains and nothing is granted.
        // Weekly works the same way.
        if (100d - governor.SessionUtilization <= governor.ConfiguredSessionReservePct) return;
        if (100d - governor.WeeklyUtilization <= governor.ConfiguredWeeklyReservePct) return;
        var workers = WorkerSnapshot();
        // A release already granted but not yet consumed blocks a second one.
        if (workers.Any(w => w.HasUnconsumedReservedBudgetRelease)) return;
        var candidates = new List<ReleaseCandidate>();
        var ownerByFeature = new Dictionary<string, OrchestratorWorker>(StringComparer.Ordinal);
        foreach (var w in workers) {
            bool? nextIsReview = w.ReservedBudgetParkNextUnitIsReview;
            // Only workers parked at the reserved-budget ceiling report a next unit; the rest are
            // skipped.
            if (!nextIsReview.HasValue) continue;
            string project = w.ConfiguredWorkingDirectory;
            if (string.IsNullOrEmpty(project)) continue;
            var feature = ResolveParkedFeature(project, w.ReservedBudgetParkFeatureId);
            // Features marked as having no spendable work under this measurement are skipped. Each
            // feature is offered once, even if two workers are parked on it.
            if (feature == null || _reservedBudgetNoWorkFeatureIds.Contains(feature.Id) || ownerByFeature.ContainsKey(feature.Id)) continue;
            // remaining counts the phases not yet in a terminal status and goes to
            // SelectiveReleasePolicy with the candidate.
            int remaining = feature.Phases.Count(p => !BacklogPhase.IsTerminalStatus(p.Status));
            candidates.Add(new ReleaseCandidate(feature.Id, nextIsReview.Value, remaining));
            ownerByFeature[feature.Id] = w;
        }
        TestLastReservedBudgetCandidates = candidates;
        TestLastReservedBudgetWinner = SelectiveReleasePolicy.SelectOne(candidates);
        var winner = SelectiveReleasePolicy.SelectOne(candidates);
        if (!winner.HasValue || !ownerByFeature.TryGetValue(winner.Value.FeatureId, out var owner)) return;
        var chosen = winner.Value;
        ReservedBudgetReleaseOutcome outcome;
        try { outcome = owner.GrantReservedBudgetReleaseAndResume(); }
        catch {
            // A grant that throws marks the feature as no-work for this measurement before
            // rethrowing, so the next sweep tries another candidate. The sweep logs the exception.
            _reservedBudgetNoWorkFeatureIds.Add(chosen.FeatureId);
            throw;
        }
        if (outcome == ReservedBudgetReleaseOutcome.SpentAndStarted) {
            _reservedBudgetGrantIssued = true;
            _reservedBudgetGrantMeasuredAtUtc = measuredAt;
            RaiseLog($"Reserved-budget release granted to {(chosen.NextUnitIsReview ? "review" : "development")} work (feature {chosen.FeatureId}) — spending one leftover unit past the reserved-budget ceiling; no further unit until the next usage measurement lands.");
            return;
        }
        // A grant that spent a token but started nothing, or left the worker still parked, marks
        // the feature so the next sweep offers a different one.
        if (outcome == ReservedBudgetReleaseOutcome.TokenSpentNoWork || owner.ReservedBudgetParkNextUnitIsReview.HasValue)
            _reservedBudgetNoWorkFeatureIds.Add(chosen.FeatureId);
    }

    private BacklogFeature ResolveParkedFeature(string project, string stampedFeatureId) {
        // Resolution order is the feature id the worker stamped when it parked, then the project's
        // next pending phase, then any in-progress non-epic feature. Null when none matches.
        if (!string.IsNullOrEmpty(stampedFeatureId)) {
            var stamped = _backlogService.GetFeatures(project).FirstOrDefault(f => string.Equals(f.Id, stampedFeatureId, StringComparison.Ordinal));
            if (stamped != null) return stamped;
        }
        var next = _backlogService.GetNextPendingPhase(project);
        var feature = next.HasValue ? next.Value.Item1 : null;
        if (feature != null) return feature;
        return _backlogService.GetFeatures(project).FirstOrDefault(f => f.Status == FeatureStatus.InProgress && !f.IsEpic);
    }

    /// <summary>
    /// Logs one "stalled-but-ready" line per interval for each ready project that is not executing, and
    /// prunes bookkeeping for projects that are no longer stalled.
    /// </summary>
    private void HeartbeatStalledReadyProjects(IReadOnlyList<string> ready) {
        if (_disposed) return;
        var candidateKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var project in ready) {
            string key = NormKey(project);
            OrchestratorWorker w;
            lock (_lock) _workers.TryGetValue(key, out w);
            var snap = w?.HeartbeatSnapshot(IsTablessExempt(project));
            // A project whose worker is running is not stalled and drops out of the bookkeeping
            // below.
            if (snap.HasValue && snap.Value.Item1 == OrchestratorState.Running) continue;
            candidateKeys.Add(key);
            string reason = snap.HasValue ? (snap.Value.Item2 ?? "ready — awaiting slot/drain (WaitingForWork)") : "blocked: no bound worker";
            var now = UtcNow();
            bool emit;
            int ticks;
            DateTime since;
            lock (_lock) {
                // The first stalled sighting seeds 0 ticks, the current time and no heartbeat, and
                // logs at once. Later sightings count ticks and log again once the interval has
                // passed. Example: with 60 s sweeps and the 5 min interval, lines appear at 0 s
                // and 300 s, the second reporting 5 ticks.
                if (!_heartbeatState.TryGetValue(key, out var st)) st = (0, now, null);
                else st.ticks++;
                emit = !st.lastHeartbeatAt.HasValue || now - st.lastHeartbeatAt.Value >= HeartbeatIntervalEffective;
                ticks = st.ticks;
                // since is kept across heartbeats, so "state held for" measures the whole stall,
                // not the time since the last line.
                since = st.since;
                if (emit) { st.lastHeartbeatAt = now; st.ticks = 0; }
                _heartbeatState[key] = st;
            }
            if (!emit) continue;
            var held = now - since;
            int startable = _backlogService.CountStartableTasks(project);
            bool noOptIn;
            lock (_lock) noOptIn = !_autoRefill.Values.Any(p => !string.IsNullOrWhiteSpace(p));
            string refillNote = noOptIn ? " | auto-refill: no opted-in projects" : string.Empty;
            CoreDiagnostics.Log(DispatchCat, $"stalled-but-ready: {reason}; project '{project}' has {startable} ready task(s) but is not executing — {ticks} sweep tick(s) with the queue still stalled since last heartbeat, state held for {(int)held.TotalSeconds}s{refillNote}");
        }
        lock (_lock) {
            if (_heartbeatState.Count == 0) return;
            // Keys that were not candidates this tick are pruned. A project that runs and later
            // stalls again starts a new run and logs at once.
            foreach (var k in _heartbeatState.Keys.Where(k => !candidateKeys.Contains(k)).ToList()) _heartbeatState.Remove(k);
        }
    }

    private void AutoRefillPass() {
        // A concurrent sweep skips the pass instead of promoting twice for the same project.
        if (Interlocked.CompareExchange(ref _autoRefillPassActive, 1, 0) != 0) return;
        try { AutoRefillPassCore(); }
        finally { Interlocked.Exchange(ref _autoRefillPassActive, 0); }
    }

    /// <summary>
    /// For each opted-in project whose backlog has no planning/queued/in-progress work, promotes the
    /// highest-priority approved plan to the queue — only while weekly usage is known and below the ceiling.
    /// </summary>
    private void AutoRefillPassCore() {
        List<string> projects;
        lock (_lock) projects = _autoRefill.Values.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (projects.Count == 0) return;
        var usage = UsageReadModel;
        // Unknown usage holds every opted-in project. The hold reason logs once until it changes.
        if (usage == null || !usage.LastSuccessfulFetchUtc.HasValue) {
            LogDispatchEdge(AutoRefillGateKey, usage == null
                ? $"auto-refill held for {projects.Count} project(s): no usage read model wired — gate fails closed"
                : $"auto-refill held for {projects.Count} project(s): usage unknown (no successful fetch yet) — gate fails closed");
            return;
        }
        double weekly = usage.WeeklyUtilization;
        // Example: weekly usage 89.5 passes; 90 or more holds all projects.
        if (weekly >= AutoRefillWeeklyCeilingPct) {
            LogDispatchEdge(AutoRefillGateKey, $"auto-refill held for {projects.Count} project(s): weekly usage {weekly:0}% >= ceiling {AutoRefillWeeklyCeilingPct}%");
            return;
        }
        ClearDispatchEdge(AutoRefillGateKey);
        foreach (var project in projects) {
            try {
                bool stopped;
                // An explicitly stopped project is never refilled, and neither is a hard-paused
                // one.
                lock (_lock) stopped = _projectStopped.Contains(NormKey(project));
                if (stopped) continue;
                if (GetProjectState(project) == OrchestratorState.HardPaused) continue;
                var features = _backlogService.GetFeatures(project);
                // Cleared once the backlog read succeeds, so a recurring error logs again after an
                // error-free pass.
                ClearAutoRefillError(project);
                // Any non-epic work still in planning, plan-ready, queued or in progress means the
                // backlog is not empty, so nothing is promoted.
                if (features.Any(f => !f.IsEpic && f.Status is FeatureStatus.Planning or FeatureStatus.PlanReady or FeatureStatus.Queued or FeatureStatus.InProgress)) continue;
                var byId = features.Where(f => f.Id != null).GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First());
                var userPausedEpics = new HashSet<string>(StringComparer.Ordinal);
                foreach (var f in features) {
                    // A user pause on an epic, or on any of its children, keeps all of that epic's
                    // approved children out of auto-refill.
                    if (f.Status == FeatureStatus.Paused && f.PausedByUser) {
                        string epicId = f.IsEpic ? f.Id : f.ParentId;
                        if (epicId != null) userPausedEpics.Add(epicId);
                    }
                }
                var approved = features.Where(f => !f.IsEpic && f.Status == FeatureStatus.PlanApproved && (f.ParentId == null || !userPausedEpics.Contains(f.ParentId))).ToList();
                // With no approved plans the skip memory is cleared, so the same reason logs again
                // if it later returns.
                if (approved.Count == 0) { ClearAutoRefillSkip(project); continue; }
                // Children sort by their epic's priority/creation time, standalone features by their own.
                (int, DateTime) SortKey(BacklogFeature f) =>
                    f.ParentId != null && byId.TryGetValue(f.ParentId, out var parent) ? (parent.Priority, parent.CreatedAt) : (f.Priority, f.CreatedAt);
                // Lower Priority goes first, then earlier CreatedAt. Children take their epic's
                // values, so a child of a priority-1 epic goes ahead of a standalone priority-2
                // feature whatever the child's own priority.
                var ordered = approved.Select(f => (feature: f, key: SortKey(f))).OrderBy(x => x.key.Item1).ThenBy(x => x.key.Item2).Select(x => x.feature).ToList();
                bool promoted = false;
                string skipReason = null;
                foreach (var f in ordered) {
                    if (_backlogService.IsPromotionDependencyBlocked(f.Id, out var blockers)) {
                        skipReason ??= $"'{f.Title}' ({f.Id}) is blocked by dependencies not yet queued or completed: {string.Join(", ", blockers)}.";
                        continue;
                    }
                    if (_backlogService.PromoteToQueue(f.Id, out var unitCount, out var refusal, out _)) {
                        ClearAutoRefillSkip(project);
                        string what = unitCount > 1 ? $"an epic unit of {unitCount} tasks, leading with '{f.Title}' ({f.Id})," : $"'{f.Title}' ({f.Id})";
                        RaiseLog($"Auto-refill: promoted {what} in {project} to the queue (weekly usage {weekly:0}% < {AutoRefillWeeklyCeilingPct}%).");
                        NotifyNewWork(project);
                        promoted = true;
                        // At most one promotion per project per pass. The next sweep refills again
                        // if needed.
                        break;
                    }
                    // The first dependency block or refusal becomes the skip reason. It is logged
                    // only when it differs from the last one logged for this project.
                    if (refusal != null && skipReason == null) skipReason = refusal;
                }
                if (!promoted && skipReason != null && ShouldLogAutoRefillSkip(project, skipReason)) RaiseLog("Auto-refill skipped for " + project + ": " + skipReason);
            } catch (Exception ex) {
                if (ShouldLogAutoRefillError(project, ex.Message)) RaiseLog("Auto-refill skipped for " + project + ": " + ex.Message);
            }
        }
    }

    private bool ShouldLogAutoRefillError(string projectPath, string message) {
        string key = NormKey(projectPath);
        lock (_lock) {
            // Only an exact repeat of the previous message is suppressed. Two alternating messages
            // both log every time.
            if (_lastAutoRefillError.TryGetValue(key, out var last) && last == message) return false;
            _lastAutoRefillError[key] = message;
            return true;
        }
    }

    private void ClearAutoRefillError(string projectPath) {
        string key = NormKey(projectPath);
        lock (_lock) _lastAutoRefillError.Remove(key);
    }

    private bool ShouldLogAutoRefillSkip(string projectPath, string message) {
        string key = NormKey(projectPath);
        lock (_lock) {
            if (_lastAutoRefillSkip.TryGetValue(key, out var last) && last == message) return false;
            _lastAutoRefillSkip[key] = message;
            return true;
        }
    }

    private void ClearAutoRefillSkip(string projectPath) {
        string key = NormKey(projectPath);
        lock (_lock) _lastAutoRefillSkip.Remove(key);
    }

    /// <summary>
    /// Once per service: resumes the persisted active projects and the projects with pending backlog work,
    /// restoring persisted limit pauses. With auto-start off, only persisted active projects resume.
    /// </summary>
    public void ResumeAllPersistedProjects() {
        if (_disposed || HostingSuppressed) return;
        int gen;
        lock (_lock) {
            // The flag is set before any work, so a second or concurrent call returns here.
            if (_resumedAllOnce) return;
            _resumedAllOnce = true;
            // gen goes to every resume and restore, so a Stop during this loop makes the rest drop
            // out.
            gen = _stopGen;
        }
        var svc = this.SettingsService;
        var settings = _settings;
        bool autoStartOff = _settings?.AutoStartTeamTasks == false;
        var persistedActive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var projects = new List<string>();
        void AddUnique(string p, bool fromActive) {
            if (string.IsNullOrEmpty(p)) return;
            // A path is marked persisted before the duplicate check. A project listed both as
            // persisted and as pending keeps its persisted mark.
            if (fromActive) persistedActive.Add(NormKey(p));
            if (projects.Any(x => PathHelper.PathEqualsSafe(x, p))) return;
            projects.Add(p);
        }
        if (svc != null && settings != null) {
            foreach (var p in svc.WithOrchestratorLock(settings, list => list.ToList())) AddUnique(p, true);
        }
        foreach (var p in _backlogService.GetProjectsWithPendingWork()) AddUnique(p, false);
        var limitPauses = svc != null && settings != null
            ? svc.WithOrchestratorLimitPauseLock(settings, list => list.ToList())
            : new List<OrchestratorLimitPause>();
        var alreadyActive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in ActiveWorkerPaths()) alreadyActive.Add(NormKey(p));
        foreach (var projectPath in projects) {
            try {
                // Projects that already have a non-stopped worker are left alone.
                if (alreadyActive.Contains(NormKey(projectPath))) continue;
                // With auto-start off, backlog work alone does not start a project. Only one
                // persisted as active resumes.
                if (autoStartOff && !persistedActive.Contains(NormKey(projectPath))) continue;
                var pause = limitPauses.FirstOrDefault(r => PathHelper.PathEqualsSafe(r.ProjectPath, projectPath));
                // A persisted limit pause wins over a plain resume, keeping the project paused
                // until its resume time.
                if (pause != null) RestoreLimitPause(projectPath, pause.ResumeAtUtc, DateTime.UtcNow, gen);
                else ResumeProjectCore(projectPath, gen, false, PhaseStartCaller.PersistedRestore);
            } catch (Exception ex) {
                CoreDiagnostics.Log("RESUME_ALL", "Failed to resume '" + projectPath + "': " + ex.Message);
            }
        }
    }

    /// <summary>Subscribes to backlog changes and arms the sweep and connectivity timers (once).</summary>
    public void Initialize() {
        if (_disposed || HostingSuppressed) return;
        // Later calls return here, so the subscriptions and timers are set up once.
        if (Interlocked.CompareExchange(ref _initialized, 1, 0) != 0) return;
        _backlogService.OnChanged += ScheduleSweep;
        _backlogService.OnExternalChange += ScheduleSweep;
        // Each backlog change restarts this one-shot 750 ms timer via ScheduleSweep, so a burst of
        // changes yields one sweep 750 ms after the last change. The 60 s repeating timer sweeps
        // even when no change event arrives.
        _sweepDebounceTimer = new System.Timers.Timer(SweepDebounceMs) { AutoReset = false };
        _sweepDebounceTimer.Elapsed += (_, _) => { try { SweepBacklogForWork(false); } catch { } };
        _sweepSafetyTimer = new System.Timers.Timer(SweepSafetyMs) { AutoReset = true };
        _sweepSafetyTimer.Elapsed += (_, _) => { try { SweepBacklogForWork(false); } catch { } };
        _sweepSafetyTimer.Start();
        _connectivityMonitor = new System.Timers.Timer(ConnectivityMonitorMs) { AutoReset = true };
        _connectivityMonitor.Elapsed += (_, _) => { _ = ConnectivityTickAsync(); };
        _connectivityMonitor.Start();
        // Dispose may have run while the timers were being built. Everything set up here is torn
        // down again so nothing keeps firing.
        if (_disposed) {
            _backlogService.OnChanged -= ScheduleSweep;
            _backlogService.OnExternalChange -= ScheduleSweep;
            _sweepDebounceTimer?.Dispose();
            _sweepSafetyTimer?.Dispose();
            _connectivityMonitor?.Dispose();
            return;
        }
        // From here on the service's monitor owns connectivity. Workers, including those NewWorker
        // creates later, skip their own internet probe.
        _connectivityMonitorArmed = true;
        foreach (var w in WorkerSnapshot()) w.SuppressInternetHealthProbe = true;
    }

    private void ScheduleSweep() {
        if (_disposed) return;
        var t = _sweepDebounceTimer;
        if (t == null) return;
        // Stop then Start restarts the countdown. A timer already disposed by Dispose throws here,
        // and that is ignored.
        try { t.Stop(); t.Start(); } catch { }
    }

    // ---- dev/review extension → worker, resolved by the feature's owning project ----

    public ExtendReviewResult ExtendPhaseReview(string featureId, string phaseId) {
        string project = _backlogService.GetFeatureById(featureId)?.ProjectPath;
        if (string.IsNullOrEmpty(project)) project = _focusedProject;
        if (string.IsNullOrEmpty(project))
            return FocusedWorker?.ExtendPhaseReview(featureId, phaseId) ?? ExtendReviewResult.Failure("no worker available to extend review for feature " + featureId);
        // The feature's own project wins over the focused one. A missing worker is created without
        // taking a cap slot.
        return GetOrCreateWorker(project)?.ExtendPhaseReview(featureId, phaseId) ?? ExtendReviewResult.Failure("no worker for project " + project + " to extend review for feature " + featureId);
    }

    public bool AnswerDevQuestion(string featureId, string answer) {
        string project = _backlogService.GetFeatureById(featureId)?.ProjectPath;
        if (string.IsNullOrEmpty(project)) project = _focusedProject;
        if (string.IsNullOrEmpty(project)) return FocusedWorker?.AnswerDevQuestion(featureId, answer) ?? false;
        return GetOrCreateWorker(project)?.AnswerDevQuestion(featureId, answer) ?? false;
    }

    public bool ResolveStuckProposal(string featureId) {
        string project = _backlogService.GetFeatureById(featureId)?.ProjectPath;
        if (string.IsNullOrEmpty(project)) project = _focusedProject;
        if (string.IsNullOrEmpty(project)) return FocusedWorker?.ResolveStuckProposal(featureId) ?? false;
        return GetOrCreateWorker(project)?.ResolveStuckProposal(featureId) ?? false;
    }

    public bool InjectUserMessage(string featureId, string text, bool hardInterrupt) {
        string project = _backlogService.GetFeatureById(featureId)?.ProjectPath;
        if (string.IsNullOrEmpty(project)) project = _focusedProject;
        if (string.IsNullOrEmpty(project)) return FocusedWorker?.InjectUserMessage(featureId, text, hardInterrupt) ?? false;
        return GetOrCreateWorker(project)?.InjectUserMessage(featureId, text, hardInterrupt) ?? false;
    }

    public bool HardResetStuckFeature(string featureId) {
        string project = _backlogService.GetFeatureById(featureId)?.ProjectPath;
        if (string.IsNullOrEmpty(project)) project = _focusedProject;
        if (string.IsNullOrEmpty(project)) return FocusedWorker?.HardResetStuckFeature(featureId) ?? false;
        return GetOrCreateWorker(project)?.HardResetStuckFeature(featureId) ?? false;
    }

    // ---- control verbs ----

    public LastControlAction? GetLastControlAction() { lock (_lock) return _lastControlAction; }

    private void RecordControlVerb(string verb, string source, OrchestratorState prevGlobal, OrchestratorState newGlobal, string projectPath) {
        CoreDiagnostics.Log(DispatchCat, $"control-verb: verb={verb} source={source} prevGlobal={prevGlobal} newGlobal={newGlobal} project={(string.IsNullOrEmpty(projectPath) ? "-" : projectPath)}");
        lock (_lock) _lastControlAction = new LastControlAction(verb, source, DateTime.UtcNow, projectPath);
    }

    public void ClearPendingSoftPause() {
        lock (_lock) _globalControl = OrchestratorState.Running;
        foreach (var w in WorkerSnapshot()) w.ClearPendingSoftPause();
    }

    public void SoftPause(string source = "unattributed") {
        OrchestratorState prev, now;
        lock (_lock) { prev = _globalControl; _globalControl = OrchestratorState.SoftPaused; now = _globalControl; }
        RecordControlVerb("SoftPause", source, prev, now, null);
        foreach (var w in WorkerSnapshot()) w.SoftPause();
    }

    public Task SoftPauseAsync(CancellationToken ct, string source = "unattributed") {
        OrchestratorState prev, now;
        lock (_lock) { prev = _globalControl; _globalControl = OrchestratorState.SoftPaused; now = _globalControl; }
        RecordControlVerb("SoftPauseAsync", source, prev, now, null);
        var workers = WorkerSnapshot();
        if (workers.Count == 0) return Task.CompletedTask;
        return Task.WhenAll(workers.Select(w => w.SoftPauseAsync(ct)));
    }

    public void HardPause(string source = "unattributed") {
        OrchestratorState prev, now;
        lock (_lock) { prev = _globalControl; _globalControl = OrchestratorState.HardPaused; now = _globalControl; }
        RecordControlVerb("HardPause", source, prev, now, null);
        foreach (var w in WorkerSnapshot()) w.HardPause();
    }

    public void Resume(string source = "unattributed") {
        if (_disposed || HostingSuppressed) return;
        OrchestratorState prev, now;
        lock (_lock) {
            prev = _globalControl;
            _globalControl = OrchestratorState.Running;
            // A team-wide resume clears every project's explicit stop.
            _projectStopped.Clear();
            now = _globalControl;
        }
        RecordControlVerb("Resume", source, prev, now, null);
        var tasks = new List<Task>();
        foreach (var w in WorkerSnapshot()) {
            // Offline-held workers stay held; only restored connectivity resumes them.
            if (w.State == OrchestratorState.PausedForOffline) continue;
            w.Resume();
            var t = w.TestLastResumeTask;
            if (t != null) tasks.Add(t);
        }
        TestLastResumeCompletion = tasks.Count == 0 ? Task.CompletedTask : Task.WhenAll(tasks);
        TryStartWaitingProjects();
    }

    public void ResumePausedWorkers() {
        if (_disposed || HostingSuppressed) return;
        lock (_lock) _globalControl = OrchestratorState.Running;
        foreach (var w in WorkerSnapshot()) {
            // PausedForOffline is left alone here as well, and explicit project stops are not
            // cleared.
            if (w.State is OrchestratorState.SoftPaused or OrchestratorState.HardPaused or OrchestratorState.PausedForLimit) w.Resume();
        }
    }

    public void ResumeIfSoftPaused() {
        if (_disposed || HostingSuppressed) return;
        lock (_lock) _globalControl = OrchestratorState.Running;
        foreach (var w in WorkerSnapshot()) w.ResumeIfSoftPaused();
    }

    /// <summary>
    /// The worker registered for <paramref name="projectPath"/>; when absent and
    /// <paramref name="adoptIfBacklogHasWork"/> is set, one is created if the backlog holds team work for it.
    /// </summary>
    private OrchestratorWorker ResolveProjectWorker(string projectPath, bool adoptIfBacklogHasWork) {
        if (_disposed || string.IsNullOrEmpty(projectPath)) return null;
        string key = NormKey(projectPath);
        lock (_lock) { if (_workers.TryGetValue(key, out var w)) return w; }
        if (!adoptIfBacklogHasWork) return null;
        if (!_backlogService.GetProjectsWithTeamWork().Any(p => PathHelper.PathEqualsSafe(p, projectPath))) return null;
        return GetOrCreateWorker(projectPath);
    }

    /// <summary>
    /// Explicit start/resume of one project: clears its explicit stop, resumes a paused worker (not an
    /// offline hold), nudges it and starts it within the parallel cap.
    /// </summary>
    public bool StartOrResumeProject(string projectPath) {
        if (_disposed || string.IsNullOrEmpty(projectPath)) return false;
        var w = GetOrCreateWorker(projectPath);
        if (w == null) return false;
        // The explicit stop is cleared before the nudge, because IsProjectTabless treats a stopped
        // project as not exempt.
        lock (_lock) _projectStopped.Remove(NormKey(projectPath));
        // A user start does not lift an offline hold.
        if (w.IsPaused && w.State != OrchestratorState.PausedForOffline) w.Resume();
        NotifyNewWork(projectPath);
        // ResumeProject is a UserPlay start, so it goes through even while the team is
        // user-paused.
        return ResumeProject(projectPath);
    }

    /// <summary>Project-scoped soft pause; only an existing worker for the path is affected.</summary>
    public void SoftPauseProject(string projectPath, string source = "unattributed") {
        OrchestratorState st; lock (_lock) st = _globalControl;
        RecordControlVerb("SoftPauseProject", source, st, st, projectPath);
        ResolveProjectWorker(projectPath, false)?.SoftPause();
    }


    /// <summary>
    /// Project-scoped soft-pause cancel; only an existing worker for the path is affected.
    /// </summary>
    public void ClearPendingSoftPauseProject(string projectPath) {
        ResolveProjectWorker(projectPath, false)?.ClearPendingSoftPause();
    }

    /// <summary>
    /// Project-scoped HARD pause, routed by <paramref name="projectPath"/> through
    /// <see cref="ResolveProjectWorker"/>, which adopts a worker when the backlog holds team work for it.
    /// </summary>
    public void HardPauseProject(string projectPath, string source = "unattributed") {
        OrchestratorState st; lock (_lock) st = _globalControl;
        RecordControlVerb("HardPauseProject", source, st, st, projectPath);
        ResolveProjectWorker(projectPath, true)?.HardPause();
    }

    /// <summary>
    /// Stops ONE project's worker and records the project as explicitly stopped, releasing its slot and
    /// any waiting entry.
    /// </summary>
    public void StopProject(string projectPath, string source = "unattributed") {
        OrchestratorState st; lock (_lock) st = _globalControl;
        RecordControlVerb("StopProject", source, st, st, projectPath);
        if (string.IsNullOrEmpty(projectPath)) return;
        string key = NormKey(projectPath);
        // When the backlog has team work for the project, a worker is adopted even if none
        // existed, so it can be stopped.
        ResolveProjectWorker(projectPath, true)?.Stop();
        lock (_lock) {
            // HandleWorkerStateChanged never clears this on a Stopped or HardPaused callback, so
            // the stop sticks until an explicit start or resume.
            _projectStopped.Add(key);
            // The slot and waiting entry are removed here too, so they are freed even when no
            // worker reported Stopped.
            _running.Remove(key);
            _waiting.Remove(key);
        }
    }

    /// <summary>Per-project state lookup — lookup-only; a project with no worker reads as Stopped.</summary>
    public OrchestratorState GetProjectState(string projectPath) {
        if (string.IsNullOrEmpty(projectPath)) return OrchestratorState.Stopped;
        OrchestratorWorker w; lock (_lock) _workers.TryGetValue(NormKey(projectPath), out w);
        return w?.State ?? OrchestratorState.Stopped;
    }

    /// <summary>Whether a project is currently reserved in the cap-deferred waiting pool.</summary>
    public bool IsProjectWaitingForSlot(string projectPath) {
        if (string.IsNullOrEmpty(projectPath)) return false;
        lock (_lock) return _waiting.ContainsKey(NormKey(projectPath));
    }

    /// <summary>Per-project soft-pause-request flag lookup — same lookup-only contract
    /// as <see cref="GetProjectState"/>; false when no worker exists yet.</summary>
    public bool IsProjectSoftPauseRequested(string projectPath) {
        if (string.IsNullOrEmpty(projectPath)) return false;
        OrchestratorWorker w; lock (_lock) _workers.TryGetValue(NormKey(projectPath), out w);
        return w?.IsSoftPauseRequested ?? false;
    }

    /// <summary>True only when the exact project's worker is running and has a cooperative soft pause
    /// waiting for its safe boundary. This deliberately does NOT apply to a project that is already
    /// soft-paused.</summary>
    public bool IsProjectSoftPausePendingWhileRunning(string projectPath) {
        if (string.IsNullOrEmpty(projectPath)) return false;
        OrchestratorWorker w; lock (_lock) _workers.TryGetValue(NormKey(projectPath), out w);
        if (w == null) return false;
        var state = w.State;
        bool soft = w.IsSoftPauseRequested;
        return state == OrchestratorState.Running && soft;
    }

    /// <summary>
    /// The latest health rows whose ProjectPath matches <paramref name="projectPath"/>, as a copied list.
    /// </summary>
    public IReadOnlyList<SessionHealthInfo> GetProjectHealth(string projectPath) {
        if (string.IsNullOrEmpty(projectPath)) return Array.Empty<SessionHealthInfo>();
        lock (_healthLock) return _workerHealth.Values.SelectMany(x => x).Where(h => PathHelper.PathEqualsSafe(h.ProjectPath, projectPath)).ToList();
    }

    /// <summary>Multi-project status snapshot: the aggregate state plus one entry per worker project and
    /// per backlog project with team work, each with its state and matching health rows (possibly empty).</summary>
    public (OrchestratorState State, IReadOnlyList<ProjectTeamStatus> ActiveProjects) GetActiveProjectSnapshots() {
        List<OrchestratorWorker> ws; lock (_lock) ws = _workers.Values.Distinct().ToList();
        var paths = new List<string>();
        foreach (var w in ws) { string dir = w.ConfiguredWorkingDirectory; if (!string.IsNullOrEmpty(dir) && !paths.Any(p => PathHelper.PathEqualsSafe(p, dir))) paths.Add(dir); }
        foreach (var p in _backlogService.GetProjectsWithTeamWork()) { if (!paths.Any(x => PathHelper.PathEqualsSafe(x, p))) paths.Add(p); }
        var activeProjects = paths.Select(p => new ProjectTeamStatus(p, GetProjectState(p), GetProjectHealth(p))).ToList();
        return (State, activeProjects);
    }

    // ---- global connectivity ----

    /// <summary>
    /// Global connectivity lost: every execution worker holds (PausedForOffline). _globalControl is
    /// left untouched, so the persisted running-teams list keeps the team for restart resume.
    /// </summary>
    public void OfflinePause() { _offline = true; OfflinePauseAll(); }

    /// <summary>
    /// Relays OfflinePause to every existing project worker without changing the shared online gate.
    /// </summary>
    public void OfflinePauseAll() {
        foreach (var w in WorkerSnapshot()) w.OfflinePause();
    }

    /// <summary>Global connectivity restored: reopen the gate and resume only internet-held execution workers.</summary>
    public void ResumeOfflinePausedWorkers() {
        // _offline is cleared first, because TryStartWaitingProjects and SweepBacklogForWork both
        // return at once while it is set.
        _offline = false;
        // Only offline-held workers resume here; user and limit pauses are kept.
        foreach (var w in WorkerSnapshot()) if (w.State == OrchestratorState.PausedForOffline) w.ResumeFromOffline();
        TryStartWaitingProjects();
        SweepBacklogForWork(explicitRun: false);
    }

    private async Task ConnectivityTickAsync() {
        if (_disposed) return;
        // The timer fires ticks without awaiting them. This flag drops a tick that arrives while
        // the previous probe is still running.
        if (Interlocked.CompareExchange(ref _connectivityCheckPending, 1, 0) != 0) return;
        try {
            bool reachable;
            try { reachable = await IsInternetAvailableAsync(); }
            catch { return; }
            if (_disposed) return;
            if (!reachable) {
                _consecutiveOfflineProbes++;
                // Going offline needs two failed probes in a row, so one lost request does not
                // hold the team. At 45 s ticks the hold lands about 45–90 s after the link drops.
                // Once offline, every failed probe repeats OfflinePause, so workers created
                // meanwhile are held too.
                if (_offline || _consecutiveOfflineProbes >= OfflineProbeFailThreshold) {
                    if (!_offline) RaiseLog("Internet lost — holding all team workers until connectivity returns.");
                    OfflinePause();
                }
            } else {
                _consecutiveOfflineProbes = 0;
                if (_offline) {
                    RaiseLog("Internet restored — resuming offline-held team workers.");
                    ResumeOfflinePausedWorkers();
                }
            }
        } finally { Interlocked.Exchange(ref _connectivityCheckPending, 0); }
    }

    private async Task<bool> IsInternetAvailableAsync() {
        var probe = TestInternetOverride;
        if (probe != null) return await probe();
        try {
            // Any HTTP response counts as reachable, whatever its status. Only a transport failure
            // or the 5 s client timeout counts as offline. The CLI's ANTHROPIC_BASE_URL, when set, is probed instead.
            var baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
            using var request = new HttpRequestMessage(HttpMethod.Head, string.IsNullOrEmpty(baseUrl) ? "https://api.anthropic.com" : baseUrl);
            using var response = await s_connectivityHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            return true;
        } catch {
            return false;
        }
    }

    // ---- team-wide actions ----

    public void Stop(string source = "unattributed") {
        OrchestratorState prev, now;
        lock (_lock) {
            prev = _globalControl;
            _globalControl = OrchestratorState.Stopped;
            // Bumping _stopGen invalidates every start, resume and restore that captured the
            // previous value. Each drops its work at its next check.
            _stopGen++;
            // Waiting entries are dropped. Deferred limit pauses are kept, but are not restored
            // while the stop is latched.
            _waiting.Clear();
            now = _globalControl;
        }
        RecordControlVerb("Stop", source, prev, now, null);
        foreach (var w in WorkerSnapshot()) w.Stop();
    }

    /// <summary>
    /// Stop every team, then return the in-progress and user-paused phases of in-progress features whose
    /// project has no worker back to Pending. Other projects' tasks are untouched.
    /// </summary>
    public void StopAllReturnToBacklog() {
        Stop(); // kill workers, release tokens
        // Stop leaves workers registered, so this list still holds every known project. Only
        // in-progress features of projects without a worker are reset.
        var projectDirs = WorkerSnapshot().Select(w => w.ConfiguredWorkingDirectory).Where(d => !string.IsNullOrEmpty(d)).ToList();
        foreach (var feature in _backlogService.GetFeatures().Where(f => !f.IsEpic && f.Status == FeatureStatus.InProgress
                                                          && !string.IsNullOrEmpty(f.ProjectPath) && !projectDirs.Any(p => PathHelper.PathEqualsSafe(p, f.ProjectPath)))) {
            foreach (var ph in feature.Phases.Where(p => p.Status is PhaseStatus.InProgress or PhaseStatus.InReview).ToList())
                _backlogService.MarkPhaseStatus(feature.Id, ph.Id, PhaseStatus.Pending);
        }
    }

    public void Dispose() {
        // Set first, so timer callbacks and worker events already in flight return early. Workers
        // are disposed after the registry is cleared and the lock released.
        _disposed = true;
        _backlogService.OnChanged -= ScheduleSweep;
        _backlogService.OnExternalChange -= ScheduleSweep;
        _sweepDebounceTimer?.Dispose();
        _sweepSafetyTimer?.Dispose();
        _connectivityMonitor?.Dispose();
        List<OrchestratorWorker> all;
        lock (_lock) { all = _workers.Values.Distinct().ToList(); if (!all.Contains(_primary)) all.Add(_primary);
            _workers.Clear(); _running.Clear(); _waiting.Clear(); _starting.Clear();
            _deferredLimitPauses.Clear(); _restoringLimitPauses.Clear(); _projectStopped.Clear(); _autoRefill.Clear(); _lastAutoRefillError.Clear(); _lastAutoRefillSkip.Clear(); }
        foreach (var w in all) w.Dispose();
    }

    /// <summary>
    /// Only UserPlay bypasses the user-pause and stop latches in StartWorkerForPhase. WaitingDrain
    /// is the only caller re-queued when a user pause refuses it.
    /// </summary>
    private enum PhaseStartCaller {
        UserPlay,
        WaitingDrain,
        LimitRestore,
        PersistedRestore,
    }

}

using System.Text;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// One project's team worker, driven by <see cref="TeamOrchestratorService"/>. While running it
/// takes the project's next pending phase from the backlog (the running feature first, then the
/// queue head), has a developer session carry out the phase plan, then a reviewer session judge
/// the change; review feedback goes back to the developer until the reviewer approves or the
/// rounds run out. A feature is Done when its phases are. Sessions come from
/// <see cref="CliBackendFactory"/> (working directory, system prompt, model, audit kind) when the
/// host wires one, else from the Claude CLI the worker was configured with.
/// A soft pause takes effect at the next phase boundary; a hard pause cancels the running session
/// and puts its phase back to Pending.
/// </summary>
public sealed class OrchestratorWorker : IDisposable
{
    private const int MaxReviewRounds = 3;
    private const string DeveloperPrompt =
        "You are the developer of a software team. Carry out the phase plan you are given in this project, " +
        "keep the change to what the phase asks, and finish with a short summary of what you changed.";

    private readonly BacklogService _backlog;
    private readonly GitService _git;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _wake = new(0);
    private volatile OrchestratorState _state = OrchestratorState.Stopped;
    private volatile string? _activeFeatureId;
    private volatile bool _softPauseRequested;
    private volatile bool _disposed;
    private CancellationTokenSource? _runCts;
    private CancellationTokenSource? _sessionCts;
    private QuaraLia.Core.Abstractions.ICliChatBackend? _session;
    private SessionPhase _activePhase;
    private string _currentStep = "";
    private AppSettings? _settings;
    private string _claudeExePath = "claude";
    private DateTime? _limitResumeAtUtc;
    private string? _injectedMessage;
    private readonly StringBuilder _sessionText = new();
    private readonly List<string> _sessionChangedFiles = new();

    public OrchestratorWorker(BacklogService backlog, GitService git)
    {
        _backlog = backlog;
        _git = git;
    }

    // ---- wiring set by the orchestrator ----
    public TeamNotesService TeamNotesService { get; set; }
    public LlmRoleRouter LlmRouter { get; set; }
    public Func<string, string, CancellationToken, Task<string>> ClaudeOneShot { get; set; }
    public CommitMessageActivityTracker CommitMessageTracker { get; set; }
    public TokenUsageStatsService TokenStats { get; set; }
    public ILimitGovernor LimitGovernor { get; set; }
    public QuaraLia.Core.Abstractions.ILimitGovernor LimitStateGovernor { get; set; }
    public ModelFailoverService ModelFailover { get; set; }
    public Func<string, string, string, AuditKind, QuaraLia.Core.Abstractions.ICliChatBackend> CliBackendFactory { get; set; }
    public Func<string, string, Task> DeployChatLauncher { get; set; }
    public QuaraLia.Core.Abstractions.IAccountResetStore AccountResetStore { get; set; }
    public Func<string> ActiveEmailProvider { get; set; }
    public LimitResetTrigger LimitResetTrigger { get; set; }
    public Func<QuaraLia.Core.Mesh.FleetBudgetView> FleetBudgetProvider { get; set; }
    public bool SuppressInternetHealthProbe { get; set; }
    internal Func<Task<bool>> TestInternetOverride { get; set; }
    /// <summary>Asked at a feature boundary: true when this worker should give its slot to a waiting project.</summary>
    public Func<string, bool> ShouldYieldSlotAtFeatureBoundary { get; set; }
    public Func<string, bool> IsFeatureLiveElsewhere { get; set; }
    public Func<string, bool> IsAnyWorkLiveInProject { get; set; }
    public Func<bool> IsTeamGloballyFrozen { get; set; }
    public bool AutoStartTeamTasks { get; set; } = true;

    // ---- events ----
    public event Action<string, string, string> OnChangelogGenerated;
    public event Action<string> OnLog;
    public event Action<OrchestratorState> OnStateChanged;
    public event Action<string, string> OnPhaseStarted;
    public event Action<TeamStepStarted> OnPhaseStepStarted;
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
    public event Action<bool> OnSoftPauseRequested;
    public event Action OnAuthenticationError;
    public event Action<string, string> OnDevQuestionTimedOut;
    public event Action<string> OnParkedNeedsSweep;

    // ---- state ----
    public string ConfiguredWorkingDirectory { get; private set; }
    public OrchestratorState State { get { lock (_lock) return _state; } }
    public OrchestratorState StateLockFree => _state;
    public string ActiveFeatureIdLockFree => _activeFeatureId;
    public string GetActiveFeatureId() { lock (_lock) return _activeFeatureId; }
    public bool IsSoftPauseRequested => _softPauseRequested;
    public bool IsPausedForLimit => _state == OrchestratorState.PausedForLimit;
    public DateTime? LimitResumeAtUtc => _limitResumeAtUtc;
    public bool IsPaused => _state is OrchestratorState.SoftPaused or OrchestratorState.HardPaused
        or OrchestratorState.PausedForLimit or OrchestratorState.PausedForOffline;
    public bool HasActiveSession => _session != null;
    // This worker arms no limit, transport or internet retry timers and parks no reserved budget.
    public bool IsLimitResumeTimerArmed => false;
    public bool IsLimitRetryTimerArmed => false;
    public bool IsTransportRetryTimerArmed => false;
    public bool IsInternetRetryTimerArmed => false;
    public bool HasUnconsumedReservedBudgetRelease => false;
    public bool? ReservedBudgetParkNextUnitIsReview => null;
    public string ReservedBudgetParkFeatureId => null;
    internal Task TestLastResumeTask { get; private set; } = Task.CompletedTask;
    public bool HasLiveWorkLockFree => _activeFeatureId != null;
    public int MaxReviewRetries => MaxReviewRounds;
    /// <summary>The queue of phases this worker has sent to testing.</summary>
    public TestQueueService TestQueue { get; } = new();

    /// <summary>Whether new work would get this worker running: a stopped one only when auto-start is on (or the project has no tab).</summary>
    public bool WouldStartOnNewWork(bool tabless) => _state switch
    {
        OrchestratorState.Stopped => AutoStartTeamTasks || tabless,
        OrchestratorState.Running or OrchestratorState.WaitingForWork => true,
        _ => false,
    };

    /// <summary>Why new work would not start now; null when it would.</summary>
    public string? DispatchBlockReason(bool tabless)
    {
        if (WouldStartOnNewWork(tabless)) return null;
        return _state == OrchestratorState.Stopped ? "auto-start of team tasks is off" : "worker is " + _state;
    }

    public (OrchestratorState, string?) HeartbeatSnapshot(bool tablessExempt) => (_state, DispatchBlockReason(tablessExempt));

    public (string text, string step, SessionPhase phase) GetActiveSessionText()
    {
        lock (_lock) return (_sessionText.ToString(), _currentStep, _activePhase);
    }

    public List<string> GetActiveSessionChangedFiles()
    {
        lock (_lock) return _sessionChangedFiles.Distinct().ToList();
    }

    /// <summary>This worker never parks work on the reserved budget, so a grant finds nothing to release.</summary>
    public ReservedBudgetReleaseOutcome GrantReservedBudgetReleaseAndResume() => ReservedBudgetReleaseOutcome.NothingParked;

    public (OrchestratorState State, bool SessionRunning, bool Paused, bool SoftPausePending, string FeatureId, SessionPhase Phase, string ProjectPath) GetSessionSnapshot()
    {
        lock (_lock) return (_state, _activeFeatureId != null, IsPausedForLimit, _softPauseRequested, _activeFeatureId, _activePhase, ConfiguredWorkingDirectory);
    }

    public void Configure(string claudeExePath, string projectPath, AppSettings settings)
    {
        lock (_lock)
        {
            ConfiguredWorkingDirectory = projectPath;
            _claudeExePath = claudeExePath;
            _settings = settings;
        }
    }

    private void SetState(OrchestratorState state)
    {
        lock (_lock)
        {
            if (_state == state) return;
            _state = state;
        }
        OnStateChanged?.Invoke(state);
    }

    private void Log(string message)
    {
        CoreDiagnostics.Log("TEAM_WORKER", $"[{ConfiguredWorkingDirectory}] {message}");
        OnLog?.Invoke(message);
    }

    // ---- control ----

    public void Start()
    {
        lock (_lock)
        {
            // Like NotifyNewWork and StartReady: a worker with no project folder has nothing to run in.
            if (_disposed || _runCts != null || string.IsNullOrEmpty(ConfiguredWorkingDirectory)) return;
            _runCts = new CancellationTokenSource();
            _softPauseRequested = false;
        }
        SetState(OrchestratorState.Running);
        var token = _runCts.Token;
        _ = Task.Run(() => RunLoopAsync(token));
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        lock (_lock) { cts = _runCts; _runCts = null; }
        cts?.Cancel();
        CancelSession();
        _wake.Release();
        SetState(OrchestratorState.Stopped);
    }

    public void NotifyNewWork(bool tabless = false)
    {
        if (_state == OrchestratorState.Stopped && (AutoStartTeamTasks || tabless) && !string.IsNullOrEmpty(ConfiguredWorkingDirectory))
            Start();
        _wake.Release();
    }

    /// <summary>At startup: runs when auto-start is on and the project has work waiting.</summary>
    public void NotifyStartupWork()
    {
        if (AutoStartTeamTasks) StartReady();
    }

    /// <summary>Starts the worker when its project has a phase ready to run.</summary>
    public void StartReady()
    {
        if (string.IsNullOrEmpty(ConfiguredWorkingDirectory) || _backlog.GetNextPendingPhase(ConfiguredWorkingDirectory) == null) return;
        if (_state == OrchestratorState.Stopped) Start();
        else _wake.Release();
    }

    /// <summary>Restores a usage-limit pause that outlived a restart; the orchestrator resumes it when the limit lifts.</summary>
    public void RestorePausedForLimit(DateTime? resumeAtUtc)
    {
        _limitResumeAtUtc = resumeAtUtc;
        if (_state == OrchestratorState.Stopped) Start();
        SetState(OrchestratorState.PausedForLimit);
    }

    /// <summary>
    /// The user's answer to a task of this project that waits on them (a failed phase or one out
    /// of review rounds): the answer goes to the developer as guidance and the task is queued again.
    /// </summary>
    public bool AnswerDevQuestion(string featureId, string answer) => Requeue(featureId, answer);

    /// <summary>Gives a task stuck waiting on the user back to the queue, its unfinished phase restarting.</summary>
    public bool ResolveStuckProposal(string featureId) => Requeue(featureId, null);

    private bool Requeue(string featureId, string? guidance)
    {
        var done = false;
        _backlog.ModifyFeature(featureId, f =>
        {
            if (f.Status != FeatureStatus.AwaitingUser || !PathHelper.PathEqualsSafe(f.ProjectPath, ConfiguredWorkingDirectory)) return;
            var phase = f.Phases.OrderBy(p => p.Order).FirstOrDefault(p => p.Status != PhaseStatus.Done);
            if (phase != null)
            {
                phase.Status = PhaseStatus.Pending;
                if (guidance != null) phase.PendingReviewFeedback = guidance;
            }
            f.Status = FeatureStatus.Queued;
            f.NeedsUserInput = false;
            f.ErrorSummary = null;
            done = true;
        });
        if (done) NotifyNewWork();
        return done;
    }

    /// <summary>Lets a phase that ran out of review rounds have another set of rounds.</summary>
    public ExtendReviewResult ExtendPhaseReview(string featureId, string phaseId)
    {
        var result = ExtendReviewResult.Failure($"phase {phaseId} of feature {featureId} is not waiting for more review rounds");
        _backlog.ModifyFeature(featureId, f =>
        {
            var phase = f.Phases.FirstOrDefault(p => p.Id == phaseId);
            if (phase?.Status != PhaseStatus.MaxReviewReached) return;
            phase.ReviewRoundsBaseline = phase.ReviewRoundsCompleted;
            phase.Status = PhaseStatus.Pending;
            f.Status = FeatureStatus.Queued;
            f.NeedsUserInput = false;
            f.ErrorSummary = null;
            result = ExtendReviewResult.Success();
        });
        if (result.Ok) NotifyNewWork();
        return result;
    }

    /// <summary>
    /// A user message for the running task: it goes into the developer's next prompt; a hard
    /// interrupt stops the running session so the phase restarts with it at once.
    /// </summary>
    public bool InjectUserMessage(string featureId, string text, bool hardInterrupt)
    {
        if (!string.Equals(_activeFeatureId, featureId, StringComparison.Ordinal)) return false;
        lock (_lock) _injectedMessage = string.IsNullOrEmpty(_injectedMessage) ? text : _injectedMessage + "\n\n" + text;
        if (hardInterrupt) CancelSession();
        return true;
    }

    /// <summary>Stops whatever runs the feature and puts its started phases back to Pending, the feature back in the queue.</summary>
    public bool HardResetStuckFeature(string featureId)
    {
        if (string.Equals(_activeFeatureId, featureId, StringComparison.Ordinal)) CancelSession();
        var done = false;
        _backlog.ModifyFeature(featureId, f =>
        {
            if (f.Status != FeatureStatus.InProgress) return;
            foreach (var p in f.Phases.Where(p => p.Status is PhaseStatus.InProgress or PhaseStatus.InReview))
                p.Status = PhaseStatus.Pending;
            f.Status = FeatureStatus.Queued;
            done = true;
        });
        if (done) NotifyNewWork();
        return done;
    }

    public void SoftPause()
    {
        if (_state is not (OrchestratorState.Running or OrchestratorState.WaitingForWork)) return;
        _softPauseRequested = true;
        OnSoftPauseRequested?.Invoke(true);
        if (_activeFeatureId == null) ApplySoftPause();
        _wake.Release();
    }

    /// <summary>Soft-pauses and completes once the running phase has ended (or at once when idle).</summary>
    public async Task SoftPauseAsync(CancellationToken ct)
    {
        SoftPause();
        while (_softPauseRequested && _state != OrchestratorState.SoftPaused && _state != OrchestratorState.Stopped)
            await Task.Delay(100, ct).ConfigureAwait(false);
    }

    private void ApplySoftPause()
    {
        _softPauseRequested = false;
        OnSoftPauseRequested?.Invoke(false);
        SetState(OrchestratorState.SoftPaused);
    }

    public void ClearPendingSoftPause()
    {
        if (!_softPauseRequested) return;
        _softPauseRequested = false;
        OnSoftPauseRequested?.Invoke(false);
    }

    public void HardPause()
    {
        if (_state == OrchestratorState.Stopped) return;
        _softPauseRequested = false;
        SetState(OrchestratorState.HardPaused);
        CancelSession();
    }

    public void Resume()
    {
        if (!IsPaused) return;
        SetState(OrchestratorState.Running);
        _wake.Release();
        TestLastResumeTask = Task.CompletedTask;
    }

    public void ResumeIfSoftPaused()
    {
        if (_state == OrchestratorState.SoftPaused) Resume();
    }

    public void OfflinePause()
    {
        if (_state == OrchestratorState.Stopped) return;
        SetState(OrchestratorState.PausedForOffline);
        CancelSession();
    }

    public void ResumeFromOffline()
    {
        if (_state == OrchestratorState.PausedForOffline) Resume();
    }

    /// <summary>The signed-in account changed: the next session starts under the new one.</summary>
    public void OnActiveAccountSwitched() => Log("active account switched; the next session uses it");

    private void CancelSession()
    {
        CancellationTokenSource? cts;
        lock (_lock) cts = _sessionCts;
        cts?.Cancel();
    }

    // ---- the work loop ----

    private async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && !_disposed)
        {
            try
            {
                if (IsPaused || IsTeamGloballyFrozen?.Invoke() == true)
                {
                    await _wake.WaitAsync(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
                    continue;
                }
                var next = _backlog.GetNextPendingPhase(ConfiguredWorkingDirectory);
                if (next is not { } work || IsFeatureLiveElsewhere?.Invoke(work.Item1.Id) == true)
                {
                    if (_state == OrchestratorState.Running) SetState(OrchestratorState.WaitingForWork);
                    Health(Array.Empty<SessionHealthInfo>());
                    await _wake.WaitAsync(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
                    continue;
                }
                if (_state == OrchestratorState.WaitingForWork) SetState(OrchestratorState.Running);
                await RunPhaseAsync(work.Item1, work.Item2, token).ConfigureAwait(false);
                if (_softPauseRequested) ApplySoftPause();
                if (_backlog.GetFeatureById(work.Item1.Id)?.Status == FeatureStatus.Done
                    && ShouldYieldSlotAtFeatureBoundary?.Invoke(ConfiguredWorkingDirectory) == true)
                {
                    Log("yielding the slot to a waiting project at a feature boundary");
                    Stop();
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log("worker loop error: " + ex.Message);
                OnError?.Invoke(ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(5), CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private async Task RunPhaseAsync(BacklogFeature feature, BacklogPhase phase, CancellationToken token)
    {
        lock (_lock)
        {
            _activeFeatureId = feature.Id;
        }
        OnActiveTaskChanged?.Invoke(feature.Id);
        _backlog.ModifyFeature(feature.Id, f =>
        {
            f.Status = FeatureStatus.InProgress;
            f.StartedAt ??= DateTime.UtcNow;
            var p = f.Phases.First(x => x.Id == phase.Id);
            p.Status = PhaseStatus.InProgress;
            p.StartedAt ??= DateTime.UtcNow;
        });
        OnPhaseStarted?.Invoke(feature.Id, phase.Id);
        try
        {
            var outcome = await DevelopAndReviewAsync(feature, phase, token).ConfigureAwait(false);
            if (outcome is { } status) FinishPhase(feature.Id, phase.Id, status);
        }
        finally
        {
            lock (_lock) { _activeFeatureId = null; _currentStep = ""; }
            OnActiveTaskChanged?.Invoke(null);
            Health(Array.Empty<SessionHealthInfo>());
        }
    }

    /// <summary>Develop-review rounds of one phase; null when the phase was interrupted by a pause or stop.</summary>
    private async Task<PhaseStatus?> DevelopAndReviewAsync(BacklogFeature feature, BacklogPhase phase, CancellationToken token)
    {
        var feedback = phase.PendingReviewFeedback;
        var rounds = phase.ReviewRoundsCompleted;
        while (true)
        {
            if (ConsumeInjected() is { } message)
                feedback = string.IsNullOrEmpty(feedback) ? message : feedback + "\n\nThe user adds: " + message;
            var dev = await RunSessionAsync(feature, phase, "developer", DeveloperPrompt,
                BuildDevPrompt(feature, phase, feedback), token).ConfigureAwait(false);
            if (dev.Interrupted && ConsumeInjected() is { } injected && !token.IsCancellationRequested && !IsPaused)
            {
                feedback = injected;
                continue;
            }
            if (dev.Interrupted) return Interrupt(feature.Id, phase.Id);
            if (dev.Error != null)
            {
                OnDevError?.Invoke(dev.Error);
                return Fail(feature.Id, phase.Id, "Developer session failed: " + dev.Error);
            }
            OnDevCompleted?.Invoke();
            _backlog.ModifyFeature(feature.Id, f => f.Phases.First(x => x.Id == phase.Id).Summary = ReviewService.Clip(dev.Text, 4000));

            var diff = await _git.RunGitAsync("diff HEAD", ConfiguredWorkingDirectory).ConfigureAwait(false) ?? "";
            var review = await RunSessionAsync(feature, phase, "reviewer", ReviewService.SystemPrompt,
                ReviewService.BuildPrompt(phase, dev.Text, diff), token).ConfigureAwait(false);
            if (review.Interrupted) return Interrupt(feature.Id, phase.Id);
            if (review.Error != null)
            {
                OnReviewError?.Invoke(review.Error);
                return Fail(feature.Id, phase.Id, "Reviewer session failed: " + review.Error);
            }
            OnReviewCompleted?.Invoke();
            rounds++;
            var (approved, reviewFeedback) = ReviewService.ParseVerdict(review.Text);
            var roundsDone = rounds;
            _backlog.ModifyFeature(feature.Id, f =>
            {
                var p = f.Phases.First(x => x.Id == phase.Id);
                p.ReviewRoundsCompleted = roundsDone;
                p.ReviewerExecutionsCompleted++;
                p.PendingReviewFeedback = approved ? null : reviewFeedback;
            });
            if (approved) return PhaseStatus.Done;
            if (rounds - phase.ReviewRoundsBaseline >= MaxReviewRounds) return PhaseStatus.MaxReviewReached;
            feedback = reviewFeedback;
        }
    }

    private string? ConsumeInjected()
    {
        lock (_lock)
        {
            var message = _injectedMessage;
            _injectedMessage = null;
            return message;
        }
    }

    private PhaseStatus? Interrupt(string featureId, string phaseId)
    {
        _backlog.ModifyFeature(featureId, f =>
        {
            var p = f.Phases.First(x => x.Id == phaseId);
            if (p.Status is PhaseStatus.InProgress or PhaseStatus.InReview) p.Status = PhaseStatus.Pending;
        });
        return null;
    }

    private PhaseStatus Fail(string featureId, string phaseId, string error)
    {
        Log(error);
        OnError?.Invoke(error);
        return PhaseStatus.Failed;
    }

    /// <summary>Records the phase result; the feature is Done once every phase is, and waits on the user when one fails.</summary>
    private void FinishPhase(string featureId, string phaseId, PhaseStatus status)
    {
        _backlog.ModifyFeature(featureId, f =>
        {
            var p = f.Phases.First(x => x.Id == phaseId);
            p.Status = status;
            p.CompletedAt = DateTime.UtcNow;
            if (f.Phases.All(x => x.Status == PhaseStatus.Done))
            {
                f.Status = FeatureStatus.Done;
            }
            else if (status != PhaseStatus.Done)
            {
                f.Status = FeatureStatus.AwaitingUser;
                f.NeedsUserInput = true;
                f.ErrorSummary = status == PhaseStatus.MaxReviewReached
                    ? $"Phase '{p.Title}' was not approved after {MaxReviewRounds} review rounds."
                    : $"Phase '{p.Title}' failed.";
            }
        });
        OnPhaseCompleted?.Invoke(featureId, phaseId, status);
        if (status == PhaseStatus.Done && _backlog.GetFeatureById(featureId) is { Status: FeatureStatus.Done } done)
            Log($"feature '{TeamTaskLimits.OneLineTitle(done)}' ({featureId}) is done");
    }

    private sealed record SessionResult(string Text, string? Error, bool Interrupted);

    /// <summary>Runs one turn of a role session and collects its text; deltas are forwarded as they stream.</summary>
    private async Task<SessionResult> RunSessionAsync(BacklogFeature feature, BacklogPhase phase, string role,
        string systemPrompt, string prompt, CancellationToken token)
    {
        var isDev = role == "developer";
        lock (_lock)
        {
            _activePhase = isDev ? (phase.ReviewRoundsCompleted > 0 ? SessionPhase.FixingIssues : SessionPhase.Development) : SessionPhase.Review;
            _currentStep = role;
        }
        OnPhaseStepStarted?.Invoke(new TeamStepStarted(feature.Id, phase.Id, role));
        if (!isDev)
            _backlog.ModifyFeature(feature.Id, f => f.Phases.First(x => x.Id == phase.Id).Status = PhaseStatus.InReview);
        Health(new[] { new SessionHealthInfo
        {
            ProjectPath = ConfiguredWorkingDirectory, Role = role, PhaseName = phase.Title,
            ReviewRound = phase.ReviewRoundsCompleted, MaxReviewRounds = MaxReviewRounds, Health = SessionHealth.Healthy,
        } });

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var backend = CliBackendFactory?.Invoke(ConfiguredWorkingDirectory, systemPrompt, null, AuditKind.Feature)
            ?? new QuaraLia.Core.Mesh.ClaudeCliBackend(ConfiguredWorkingDirectory, _claudeExePath, null, true,
                QuaraLia.Core.Mesh.AuditToolPolicy.DisallowedToolsFor(AuditKind.Feature), systemPrompt);
        lock (_lock)
        {
            _sessionCts = cts;
            _session = backend;
            _sessionText.Clear();
            if (isDev) _sessionChangedFiles.Clear();
        }
        void Collect(string t)
        {
            lock (_lock) _sessionText.Append(t);
            if (isDev) OnDevTextDelta?.Invoke(t);
        }
        if (isDev)
        {
            backend.OnTextBlockStart += () => OnDevTextBlockStart?.Invoke();
            backend.OnThinkingDelta += t => OnDevThinkingDelta?.Invoke(t);
            backend.OnToolUseStarted += (id, name, input) => OnDevToolUseStarted?.Invoke(name, id, input);
            backend.OnToolResult += (id, name, result) => OnDevToolResult?.Invoke(name, id, result);
            backend.OnFileChanged += path => { lock (_lock) _sessionChangedFiles.Add(path); };
        }
        backend.OnAuthenticationError += () => OnAuthenticationError?.Invoke();
        backend.OnCompleted += r => TokenStats?.Record(feature.CreatedByChatId, phase.Title, ConfiguredWorkingDirectory,
            Path.GetFileName(ConfiguredWorkingDirectory), r.Model, r, isDev ? TokenUsageRecordType.TeamDev : TokenUsageRecordType.TeamReview);
        var historyPath = StartSessionHistory(feature, phase, role, prompt);
        try
        {
            (string Text, string? Error, bool Interrupted) turn;
            if (isDev)
            {
                turn = await ReviewService.RunTurnAsync(backend, prompt, Collect, cts.Token).ConfigureAwait(false);
            }
            else
            {
                var reviewer = new ReviewService(backend);
                reviewer.OnTextDelta += t => { Collect(t); OnReviewTextDelta?.Invoke(t); };
                turn = await reviewer.ReviewAsync(prompt, cts.Token).ConfigureAwait(false);
                reviewer.DetachEvents();
            }
            AppendSessionHistory(historyPath, new { ts = DateTime.UtcNow, role = "assistant", text = turn.Text, error = turn.Error, interrupted = turn.Interrupted });
            return new SessionResult(turn.Text, turn.Error, turn.Interrupted);
        }
        finally
        {
            lock (_lock) { _sessionCts = null; _session = null; }
            try { backend.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Opens the role session's history file, <c>{featureId}_{phaseId}_{time}_{role}.jsonl</c> (the prefix the
    /// phase rows and team.dumpTranscript select by), with the prompt, and adds it to the feature's SessionHistoryPaths.
    /// </summary>
    private string StartSessionHistory(BacklogFeature feature, BacklogPhase phase, string role, string prompt)
    {
        var path = Path.Combine(_backlog.SessionHistoryDirectory, $"{feature.Id}_{phase.Id}_{DateTime.UtcNow:yyyyMMdd-HHmmssfff}_{role}.jsonl");
        AppendSessionHistory(path, new { ts = DateTime.UtcNow, role = "user", text = prompt });
        _backlog.ModifyFeature(feature.Id, f => f.SessionHistoryPaths.Add(path));
        return path;
    }

    private void AppendSessionHistory(string path, object record)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, System.Text.Json.JsonSerializer.Serialize(record, JsonDefaults.CompactOptions) + "\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log($"session history {Path.GetFileName(path)} not written: {ex.Message}");
        }
    }

    private static string BuildDevPrompt(BacklogFeature feature, BacklogPhase phase, string? feedback)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Task: {(string.IsNullOrEmpty(feature.Title) ? feature.RawIdea : feature.Title)}");
        sb.AppendLine($"Phase {phase.Order}: {phase.Title}");
        sb.AppendLine().AppendLine("Plan:").AppendLine(phase.Plan);
        if (!string.IsNullOrWhiteSpace(phase.AcceptanceCriteria)) sb.AppendLine().AppendLine("Acceptance criteria:").AppendLine(phase.AcceptanceCriteria);
        if (!string.IsNullOrWhiteSpace(feedback)) sb.AppendLine().AppendLine("The reviewer asked for these changes:").AppendLine(feedback);
        return sb.ToString();
    }

    private void Health(IReadOnlyList<SessionHealthInfo> items) => OnHealthSnapshot?.Invoke(items);

    public void Dispose()
    {
        if (_disposed) return;
        Stop();
        _disposed = true;
    }
}

using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Connects the planner to the backlog: watches the backlog for features that should have a plan
/// and asks the UI-free planner (through the IPlanningStarter port) to produce one, then records the
/// planner's questions, results and failures back on the backlog, plus the crash-safety sweeps.
///
/// Initialize() is idempotent — the second call is a no-op.
/// </summary>
public sealed class PlanningCoordinator : IDisposable
{
    private readonly BacklogService _backlog;
    private readonly IUiDispatcher _ui;              // the UI thread owns all mutations
    private readonly IPlanningStarter _planner;        // UI-free port onto the planner

    private readonly Func<bool> _autoApprovePlans;   // reads AppSettings.AutoApprovePlans from the app shell
    private readonly Action? _notifyUser;

    private int _initialized;                          // Interlocked guard for Initialize's idempotency

    // Sweeps were driven only by OnChanged + a 60s stall timer,
    // so a broken planning queue waited out the full minute (or relied on an unrelated OnChanged).
    // Now backlog mutations schedule a debounced sweep (collapsing the burst of saves one poll can
    // trigger into one callback) and a short safety timer keeps the 60s stall-sweep heartbeat.
    // Both run on the UI dispatcher thread, so callbacks and sweeps never overlap.
    private const int SweepDebounceMs = 750;   // after the last backlog mutation
    private const int SweepSafetyMs = 60_000;  // the historical stall-sweep cadence

    private System.Timers.Timer? _sweepDebounceTimer;
    private System.Timers.Timer? _sweepSafetyTimer;
    /// <summary>
    /// Read and written only inside UI dispatcher jobs.
    /// </summary>
    private bool _orphanSweepRunning;
    /// <summary>
    /// Volatile because timer threads, the UI thread and whichever thread calls Dispose all read or
    /// write it.
    /// </summary>
    private volatile bool _disposed;

    // Sequential-planning gate observability — the
    // features currently held back by dependencies WITH NO PLAN YET, mapped to the waiting
    // hold fingerprint (the comma-joined held IDs). Logged when the queue first forms
    // or when the set changes — not on every sweep tick.
    private readonly Dictionary<string, string> _loggedPlanningHolds = new(StringComparer.Ordinal);

    // Orphan-Planning recovery moved to a
    // standalone, testable type so its one-per-sweep legacy refix, Hold / Pause /
    // dependency guards, and session-window DISAMBIGUATION are pinned by tests
    // instead of discovered in the wild.
    // The fix itself is the invariant:
    //
    // AuraFrameOrphanedAt is set ONLY when the planner has NO session — never while
    // one IS alive (PlanningCoordinator.cs:238, the pre-fix 30s stamp on healthy
    // sessions), and never from "no jsonl appeared" (test 8). The grace window no
    // longer feeds the create-race verdict. DECISION 2026-07-08: "an orphaned session
    // looks for a valid other session; otherwise a new one" — the disambiguation
    // layer (PickArtifactPreferSessionWindow) splits a window with >1 eligible report
    // by the live session's `StartedAt`, so a retry's fresh report is never mistaken
    // for the dead session's. A window whose live / verdict identity is gone routes
    // to the sibling-rescue tier, not the create retry. The ONLY way to retry is an
    // exhausted long confirmation window (PlanningOrphanReconciler.ClassifyConfirmationWindow).
    private readonly PlanningOrphanReconciler _reconciler;

    /// <summary>
    /// The constructor only stores dependencies and builds the reconciler. No event or timer is
    /// wired until Initialize.
    /// </summary>
    public PlanningCoordinator(
        BacklogService backlog,
        IUiDispatcher ui,
        IPlanningStarter planner,
        Func<bool> autoApprovePlans,
        System.Action? notifyUser = null,
        // Queue-time planning gate: the queue's settled save context.
        // Supplied by WorkflowFacade; null = never gated (autonomous contexts and
        // pre-gate tests keep the historical behavior).
        Func<bool>? canPlanNow = null)
    {
        _backlog = backlog;
        _ui = ui;
        _planner = planner;
        _autoApprovePlans = autoApprovePlans;
        _notifyUser = notifyUser;
        _reconciler = new PlanningOrphanReconciler(
            _backlog,
            isLivePlanner: IsPlanningAnywhere,  // in-memory session OR MCP session claim
            // Re-drive planning onto an existing Planning feature whose session is gone.
            redispatch: f =>
            {
                // Same claim-then-start order as the sweep. On failure this path clears the claim
                // itself and rethrows to the reconciler instead of recording PlanningFailed.
                _backlog.MarkPlanningActive(f.Id);
                try
                {
                    string dependencyContext = PlannerDependencyContext.Build(f, _backlog.GetFeatures());
                    _planner.StartPlanning(f, dependencyContext);
                }
                catch
                {
                    // StopPlanning has its own try so that a second throw cannot skip
                    // MarkPlanningInactive or replace the original exception.
                    try { _planner.StopPlanning(f.Id); } catch { /* cleanup is best-effort */ }
                    _backlog.MarkPlanningInactive(f.Id);
                    throw;
                }
            },
            getPlanningStartedAt: id => _planner.GetSessionStartedAt(id),
            forceStopPlanner: id => { _planner.StopPlanning(id); _backlog.MarkPlanningInactive(id); },
            getLivePlanningIds: () => _planner.PlanningFeatureIds,
            getLiveDiscussionIds: () => _planner.DiscussionFeatureIds,
            forceStopDiscussion: id => _planner.StopDiscussion(id),
            canPlanNow: canPlanNow);
    }

    /// <summary>
    /// Wires DS change notifications, planner lifecycle events, and starts the stall-sweep timer.
    /// Safe to call more than once; only the first call takes effect.
    /// </summary>
    public void Initialize()
    {
        if (_disposed) return; // already shut down — nothing to plan into
        // CompareExchange flips 0 to 1 for exactly one caller. Concurrent callers see 1 and
        // return.
        if (Interlocked.CompareExchange(ref _initialized, 1, 0) != 0) return; // already initialized

        // Backlog mutations schedule a debounced sweep on the
        // UI dispatcher loop (the sweep mutates UI-owned state, so it must run there — and it
        // is BFS-gated per featureId, so the extra pass is cheap).
        _backlog.OnChanged += ScheduleSweep;
        _backlog.OnExternalChange += ScheduleSweep;

        // Planner lifecycle → backlog (on UI thread)
        _planner.OnQuestionAsked += HandlePlannerQuestion;
        _planner.OnPlanReady += HandlePlanReady;
        _planner.OnEpicPlanReady += HandleEpicPlanReady;
        _planner.OnPlannerError += HandlePlannerError;
        _planner.OnPlanEmpty += HandlePlanEmpty;

        _sweepDebounceTimer = new System.Timers.Timer(SweepDebounceMs) { AutoReset = false };
        _sweepDebounceTimer.Elapsed += (_, _) =>
        {
            // Elapsed fires on a thread-pool thread. RunPlanningSweep only queues onto the UI
            // dispatcher, so the sweep itself still runs on the UI thread.
            try { RunPlanningSweep(); } catch { /* never let a timer callback crash the host */ }
        };

        // The safety heartbeat runs the planning sweep, then the orphan sweep.
        _sweepSafetyTimer = new System.Timers.Timer(SweepSafetyMs) { AutoReset = true };
        _sweepSafetyTimer.Elapsed += (_, _) =>
        {
            // Each sweep has its own try, so a throw while queueing the planning sweep still lets
            // the orphan sweep run.
            try { RunPlanningSweep(); } catch { /* never let a timer callback crash the host */ }
            // The crash-safety sweep (a Planning row whose planner vanished) keeps its own cadence.
            try { RunOrphanSweep(); } catch { /* never let a timer callback crash the host */ }
        };
        // Only the heartbeat starts here, and its first tick comes 60 s after Initialize. The
        // debounce timer stays stopped until ScheduleSweep starts it.
        _sweepSafetyTimer.Start();

        // Close the start→dispose race: a Dispose that ran concurrently with
        // Initialize could miss the timers (still null); retire them
        // here so a disposed coordinator never keeps mutating.
        if (_disposed)
        {
            // Dispose may have run before the handlers above were attached, so its removals found
            // nothing. Removing them again here is harmless, because removing a handler that is
            // not attached does nothing.
            _backlog.OnChanged -= ScheduleSweep;
            _backlog.OnExternalChange -= ScheduleSweep;
            _planner.OnQuestionAsked -= HandlePlannerQuestion;
            _planner.OnPlanReady -= HandlePlanReady;
            _planner.OnEpicPlanReady -= HandleEpicPlanReady;
            _planner.OnPlannerError -= HandlePlannerError;
            _planner.OnPlanEmpty -= HandlePlanEmpty;
            _sweepDebounceTimer?.Dispose();
            _sweepSafetyTimer?.Dispose();
        }
    }

    // ── Debounced planning sweep ──────────────────────

    private void ScheduleSweep()
    {
        if (_disposed) return; // a late mutation must not resurrect a disposed coordinator's timer
        // Null = not yet Initialized: nothing to schedule.
        var timer = _sweepDebounceTimer;
        // Also null for change events that arrive after the subscriptions in Initialize but before
        // the debounce timer exists. Those are picked up by a later mutation or the next
        // heartbeat.
        if (timer is null)
            return;
        // Stop then Start restarts the 750 ms countdown, and AutoReset is false, so a burst of
        // saves yields one sweep 750 ms after the last one. Saves at 0, 200 and 500 ms sweep once,
        // at about 1250 ms. The catch covers a timer disposed between the null check and this
        // call.
        try { timer.Stop(); timer.Start(); } catch { /* disposed during shutdown */ }
    }

    /// <summary>
    /// Broader variant of the no-session gate: also true when a planner has
    /// claimed the feature MID-FORMING (MCP get_planning_context). The session
    /// map alone is empty for a whole ~15–30 s window, so gating only on it let
    /// the planning sweep race the claim and start a SECOND planner session for
    /// the same feature.
    /// </summary>
    private bool IsPlanningAnywhere(string featureId)
        => _planner.IsPlanning(featureId) || _backlog.IsPlanningActiveAnywhere(featureId);

    /// <summary>
    /// Kicks off a one-shot planning sweep on the UI dispatcher loop — public so tests can
    /// drive it deterministically instead of pumping a fixed 60s. Fire-and-forget; marshals
    /// to the UI thread internally and is BFS-gated per featureId.
    /// </summary>
    public void RunPlanningSweep()
    {
        if (_disposed) return; // never queue new work behind a disposed coordinator
        // With no dispatcher the sweep is dropped, not deferred. The next debounce or heartbeat
        // tick tries again.
        if (!_ui.IsAvailable) return;
        _ui.InvokeAsync(() =>
        {
            if (_disposed) return; // a job queued before Dispose must not run against torn-down state
            // One consistent snapshot per sweep (the pre-refactor code enumerated
            // each project's features separately, so a mid-sweep save could split
            // a project across two snapshots — harmless, but one clone is cheaper
            // and saner).
            var snapshot = _backlog.GetFeatures();
            var toPlan = PlanningPolicy.SelectFeaturesToPlan(
                snapshot, isCurrentlyPlanning: IsPlanningAnywhere);
            LogPlanningDependencyHolds(snapshot);

            foreach (var feature in toPlan)
            {
                // The claim goes in before StartPlanning, so IsPlanningAnywhere already reports
                // this feature while its session boots. That keeps later sweeps from starting a
                // second session for it.
                _backlog.MarkPlanningActive(feature.Id); // pre-claim: forming → Planning
                try
                {
                    string dependencyContext =
                        PlannerDependencyContext.Build(feature, _backlog.GetFeatures());
                    _planner.StartPlanning(feature, dependencyContext);
                }
                catch (Exception ex)
                {
                    // A synchronous throw from StartPlanning (e.g. an EmberMcp launch failure
                    // from a too-long command line or a spaced PATH)
                    // used to strand the feature in Planning forever. Clean up the claim and
                    // surface a visible failure instead.
                    CoreDiagnostics.Log("PLANNING",
                        $"StartPlanning threw for {feature.Id} — {ex.GetType().Name}: {ex.Message}");
                    try { _planner.StopPlanning(feature.Id); } catch { /* cleanup is best-effort */ }
                    // HandlePlannerError queues its own UI job, so the claim and the Planning
                    // status are cleared only after this sweep job finishes, not inside the loop.
                    HandlePlannerError(feature.Id,
                        $"planner failed to start — {ex.GetType().Name}: {ex.Message}");
                }
            }
        });
    }

    /// <summary>
    /// Sequential-planning diagnostics: every feature whose
    /// dependencies are unresolved WITH NO PLAN YET lands in no sweep bucket by
    /// design — but "no plan yet" is exactly why its dependency is still
    /// Backlog, so the hold releases by itself once the dependency is planned.
    /// Logged when the hold forms or its waiting-on set changes, NOT on every
    /// sweep tick (with a poller + safety timer the tick rate adds up to
    /// hundreds of identical lines per hour — diagnostics must stay grep-able).
    /// </summary>
    private void LogPlanningDependencyHolds(IReadOnlyCollection<BacklogFeature> snapshot)
    {
        var held = PlanningPolicy.HeldBackByDependencies(
            snapshot, isCurrentlyPlanning: IsPlanningAnywhere);
        var stillHeld = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (feature, unplanned) in held)
        {
            stillHeld.Add(feature.Id);
            var waitingOn = string.Join(",", unplanned);
            // The fingerprint is the comma-joined list in the order HeldBackByDependencies returns
            // it, so only a changed list logs again. A waiting on [B,C] logs once and stays quiet
            // while the list stays [B,C]. It logs again when B is planned and the list becomes
            // [C].
            if (_loggedPlanningHolds.TryGetValue(feature.Id, out var previous) && previous == waitingOn)
                continue;
            _loggedPlanningHolds[feature.Id] = waitingOn;
            CoreDiagnostics.Log("PLANNING",
                $"Sequential planning gate: '{feature.Id}' " +
                $"({TeamTaskLimits.OneLineTitle(feature)}) is NOT being " +
                $"planned — waiting for {unplanned.Count} dependency(ies) with no plan yet: " +
                $"[{waitingOn}].");
        }
        // Features the gate released get logged once more when/if they hold again later.
        foreach (var released in _loggedPlanningHolds.Keys.Where(id => !stillHeld.Contains(id)).ToList())
        {
            _loggedPlanningHolds.Remove(released);
            CoreDiagnostics.Log("PLANNING",
                $"Sequential planning gate: '{released}' is no longer held back by unplanned dependencies.");
        }
    }

    /// <summary>
    /// Crash recovery: any feature stuck in status Planning with no live planner session gets
    /// recovered by the orphan reconciler, per project path, followed by the orphaned-session
    /// sweep. Runs on the safety heartbeat.
    ///
    /// Isolation: the orphan sweep must run on the
    /// backlog the coordinator was constructed with — the per-poller backlog —
    /// not the app-global one.
    /// </summary>
    public void RunOrphanSweep()
    {
        if (_disposed) return; // backlog/reconciler may be gone with the host
        if (!_ui.IsAvailable) return;
        _ui.InvokeAsync(() =>
        {
            if (_disposed) return; // sweep job queued before Dispose must not touch torn-down state
            // Re-entrancy guard: a sweep already in progress is not started twice.
            if (_orphanSweepRunning) return;
            // The finally below must reset this flag even when a reconciler step throws. A flag
            // left true would turn every later orphan sweep into a no-op.
            _orphanSweepRunning = true;
            try
            {
                // Each project path gets both reconciler passes in turn. The orphaned-session pass
                // runs once, after all paths.
                foreach (var projectPath in PlanningPolicy.DistinctProjectPaths(_backlog.GetFeatures()))
                {
                    _reconciler.Sweep(projectPath);
                    _reconciler.SweepUnplannedQueued(projectPath);
                }
                _reconciler.SweepOrphanedSessions();
            }
            finally
            {
                _orphanSweepRunning = false;
            }
        });
    }

    // ── Planner lifecycle handlers ─────────────────────────────────────────

    /// <summary>
    /// Planner asked the user something — store the question on the backlog so the UI can surface it.
    ///
    /// The EmberFrame session ID is persisted alongside the status
    /// flip so a shutdown-stopped session can be re-driven with --resume after restart.
    /// </summary>
    private void HandlePlannerQuestion(string featureId, string question)
    {
        // Unlike the plan and error handlers, this one does not call MarkPlanningInactive, so the
        // planning claim stays in place while the question is open.
        _ui.InvokeAsync(() =>
        {
            if (_disposed) return;
            // Grab the session id BEFORE ModifyFeature.
            var sessionId = _planner.GetSessionId(featureId);
            _backlog.ModifyFeature(featureId, f =>
            {
                if (!string.IsNullOrEmpty(sessionId)) // null = planner already gone
                    f.PlannerSessionId = sessionId;
                f.Status = FeatureStatus.AwaitingUser;
                f.AwaitingReason = AwaitingUserReason.PlanningQuestion;
                f.NeedsUserInput = true;
                f.PlannerQuestion = question;
            });
            // The planner has reported back for this feature, so its orphan count starts over.
            _reconciler.ResetOrphanCounter(featureId);
            _notifyUser?.Invoke();
        });
    }

    /// <summary>Planner produced a plan — store the phases and move to PlanReady (or auto-start).</summary>
    private void HandlePlanReady(string featureId, string title, string? sessionId, List<BacklogPhase> phases)
    {
        _ui.InvokeAsync(() =>
        {
            if (_disposed) return;
            _backlog.MarkPlanningInactive(featureId);
            // Auto-approve setting: read ONCE per event on the UI thread (and before
            // the mutation closure, so a settings change can't race a save lock).
            var autoApprove = _autoApprovePlans();
            // Stays false if ModifyFeature never runs the closure, and the notify decision below
            // is then made with backlogOnly false.
            bool backlogOnly = false;
            _backlog.ModifyFeature(featureId, f =>
            {
                backlogOnly = f.BacklogOnly; // mint-time flag read under the same lock as the rest of the decision
                if (!string.IsNullOrEmpty(title))
                    f.Title = title;
                PlanningPolicy.ApplyPlanPhases(f, phases);
                // A plain plan undoes any earlier epic decomposition and drops children that were
                // held but not yet materialized.
                f.IsEpic = false;
                f.PendingSubTasks = new List<SubTaskPlan>();
                // Status comes from the stored BacklogOnly flag and the single autoApprove read
                // above. These are the same two inputs the notify decision below uses.
                f.Status = PlanningPolicy.ResolvePlanReadyStatus(f.BacklogOnly, autoApprove);
                f.NeedsUserInput = false;
                f.PlannerQuestion = null;
                // Reset so that a later empty plan for this feature gets the full retry allowance
                // again.
                f.PlanningEmptyAttempts = 0;
                if (sessionId is not null) // resolved id wins over the stale placeholder
                    f.PlannerSessionId = sessionId;
                // A (re-)plan invalidates any prior
                // review verdict — the operator submits again; the dismiss flag is
                // cleared so the reviewer sees this new plan.
                f.PlanReviewVerdict = null;
                f.PlanReviewComments = null;
                f.PlanReviewSuggestions = new List<string>();
                f.PlanReviewMayBeTruncated = false;
                f.ReviewDismissed = false;
            });
            _reconciler.ResetOrphanCounter(featureId);
            if (!PlanningPolicy.ShouldAutoQueueOnPlanReady(backlogOnly, autoApprove))
                _notifyUser?.Invoke();  // PlanReady needs user attention
        });
    }

    /// <summary>
    /// Planner produced an epic decomposition. The child plans are held on
    /// <see cref="BacklogFeature.PendingSubTasks"/> and the epic's own phases are dropped.
    /// When the plan may be auto-queued, the child cards are materialized right away
    /// (<see cref="BacklogService.MaterializeEpicChildren"/>); otherwise the epic lands in
    /// <see cref="FeatureStatus.PlanReady"/> for the operator to review.
    /// </summary>
    private void HandleEpicPlanReady(string featureId, string epicTitle, string? sessionId, List<SubTaskPlan> subTasks)
    {
        _ui.InvokeAsync(() =>
        {
            if (_disposed) return; // never materialise onto a torn-down coordinator/backlog
            _backlog.MarkPlanningInactive(featureId);
            // Auto-approve setting: read ONCE per event on the UI thread.
            var autoApprove = _autoApprovePlans();
            bool backlogOnly = false;
            _backlog.ModifyFeature(featureId, f =>
            {
                backlogOnly = f.BacklogOnly;
                if (!string.IsNullOrEmpty(epicTitle))
                    f.Title = epicTitle; // refined epic title — the card's title
                f.IsEpic = true;
                f.PendingSubTasks = subTasks;
                // Never START the
                // epic itself. The epic card is a parent grouping only.
                // Stale phases are dropped so GetNextPhase can never
                // resurface a pre-fix epic's ghost task.
                f.Phases = new List<BacklogPhase>();
                f.NeedsUserInput = false;
                f.PlannerQuestion = null;
                f.PlanningEmptyAttempts = 0;
                if (sessionId is not null)
                    f.PlannerSessionId = sessionId;
                // A (re-)plan invalidates any prior
                // review verdict.
                f.PlanReviewVerdict = null;
                f.PlanReviewComments = null;
                f.PlanReviewSuggestions = new List<string>();
                f.PlanReviewMayBeTruncated = false;
                f.ReviewDismissed = false;
            });
            _reconciler.ResetOrphanCounter(featureId);

            // The closure above leaves Status alone. In the auto-queue branch this handler never
            // writes Status; only the else branch saves PlanReady.
            if (PlanningPolicy.ShouldAutoQueueOnPlanReady(backlogOnly, autoApprove))
            {
                _backlog.MaterializeEpicChildren(featureId);
            }
            else
            {
                // The decomposition waits for the operator; nothing auto-starts.
                _backlog.ModifyFeature(featureId, f => f.Status = FeatureStatus.PlanReady);
                _notifyUser?.Invoke();  // decomposition waiting for the operator
            }
        });
    }

    /// <summary>
    /// Planner failed (non-zero exit, timeout, etc) — mark the feature PlanningFailed with the error.
    /// </summary>
    private void HandlePlannerError(string featureId, string error)
    {
        _ui.InvokeAsync(() =>
        {
            if (_disposed) return;
            // The empty-attempt counter and the orphan counter are left as they are.
            _backlog.MarkPlanningInactive(featureId);
            _backlog.ModifyFeature(featureId, f =>
            {
                f.Status = FeatureStatus.PlanningFailed;
                f.NeedsUserInput = false;
                f.RejectionReason = $"Planning failed: {error}";
                f.PlannerQuestion = null;
            });
        });
    }

    // ── Anti-waste retry for empty plans ──────────────

    /// <summary>
    /// The planning session exited cleanly but saved no plan (no phases, no subtasks, no
    /// question). Retry the planner while the policy allows; after that mark PlanningFailed so the
    /// card shows Retry rather than a success banner.
    /// </summary>
    private void HandlePlanEmpty(string featureId)
    {
        _ui.InvokeAsync(() =>
        {
            if (_disposed) return;
            // Fetch the feature from the backlog to get the current attempt count
            var feature = _backlog.GetFeatureById(featureId);
            if (feature is null) return; // Feature was deleted before the empty-plan event was handled

            if (PlanningPolicy.ShouldRetryEmptyPlan(feature.PlanningEmptyAttempts))
            {
                // Retry: reset feature to Planning status and restart the planner
                _backlog.ModifyFeature(featureId, f =>
                {
                    f.PlanningEmptyAttempts += 1;
                    f.Status = FeatureStatus.Planning; // + _planningActive below
                    f.NeedsUserInput = false; // Clear AwaitingUser gate so the row's run-state accent leads with Planning, not stale Awaiting
                    f.PlannerQuestion = null;
                    f.PlannerSessionId = null; // a retried plan is FRESH — no --resume of an identity-consumed window
                });
                _planner.StopPlanning(featureId); // Clear planner session before retry
                // Re-read the feature after the save above.
                var refreshed = _backlog.GetFeatureById(featureId);
                // If the feature was removed after the save above, no retry is started.
                if (refreshed is not null)
                {
                    // Status was set to Planning above, but the claim that IsPlanningAnywhere
                    // reads is separate. It is set here, before the new session starts.
                    _backlog.MarkPlanningActive(featureId); // pre-claim the retry before its session boots
                    try
                    {
                        string dependencyContext =
                            PlannerDependencyContext.Build(refreshed, _backlog.GetFeatures());
                        _planner.StartPlanning(refreshed, dependencyContext);
                    }
                    catch (Exception ex)
                    {
                        // Same guard as the sweep start loop above: a synchronous
                        // StartPlanning throw must not strand the retried feature in Planning.
                        CoreDiagnostics.Log("PLANNING",
                            $"empty-plan redispatch threw for {featureId} — {ex.GetType().Name}: {ex.Message}");
                        try { _planner.StopPlanning(featureId); } catch { /* best-effort */ }
                        // As in the sweep, the PlanningFailed save is queued as a separate UI job.
                        HandlePlannerError(featureId,
                            $"planner failed to restart — {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
            else
            {
                // Attempts exhausted: clear the park and mark PlanningFailed
                _backlog.MarkPlanningInactive(featureId);
                _backlog.ModifyFeature(featureId, f =>
                {
                    f.Status = FeatureStatus.PlanningFailed;
                    f.NeedsUserInput = false;
                    f.PlannerQuestion = null;
                    f.RejectionReason = "Planning produced no phases after 2 attempts";
                });
            }
        });
    }

    public void Dispose()
    {
        _disposed = true; // first: a timer callback already past the timer stop checks this
        _backlog.OnChanged -= ScheduleSweep;
        _backlog.OnExternalChange -= ScheduleSweep;
        _planner.OnQuestionAsked -= HandlePlannerQuestion;
        _planner.OnPlanReady -= HandlePlanReady;
        _planner.OnEpicPlanReady -= HandleEpicPlanReady;
        _planner.OnPlannerError -= HandlePlannerError;
        _planner.OnPlanEmpty -= HandlePlanEmpty;
        // _initialized is left as it is, so a later Initialize still stops at the disposed check.
        _sweepDebounceTimer?.Dispose();
        _sweepSafetyTimer?.Dispose();
    }
}

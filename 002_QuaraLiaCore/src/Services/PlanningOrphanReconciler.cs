using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Inverse invariant for the planning/discussion loops. It handles the unhappy
/// paths where the planner died before its completion callbacks could run.
///
/// THE INVARIANT: "every feature in <see cref="FeatureStatus.Planning"/> must
/// have a live planner session". A planner killed without its callbacks leaves
/// the task sitting in Planning with a dead session.
///
/// This sweep is the watchdog for the planning loop: a Planning-status feature
/// (not Big-Plan <see cref="BacklogFeature.IsEpic">epics</see>, which are never
/// planner-dispatched) with NO registered planner session was killed without its
/// callbacks. It is retried up to <see cref="MaxAttempts"/> times (at most one
/// retry per <see cref="MinAttemptSpacing"/>) and then AUTO-ARCHIVED.
/// </summary>
public class PlanningOrphanReconciler
{
    /// <summary>Retry-then-archive threshold.</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// The minimum interval between two retries of the same planning orphan.
    /// </summary>
    public static readonly TimeSpan MinAttemptSpacing = TimeSpan.FromSeconds(75);

    /// <summary>
    /// Wall-clock ceiling for ONE planning session. A live planner older than
    /// this is force-stopped.
    /// </summary>
    public static readonly TimeSpan MaxPlanningWallClock = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a recorded session/status DIVERGENCE (a live session whose
    /// feature status gives it no right to be live) must persist before the
    /// sweep force-stops the process.
    /// </summary>
    public static readonly TimeSpan SessionOrphanGrace = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Wall-clock ceiling for ONE AwaitingUser stretch of a planner session:
    /// generous enough that human answer-time never triggers it, finite so a
    /// never-coming input can no longer hold a live planner process forever.
    /// </summary>
    public static readonly TimeSpan MaxAwaitingUserWallClock = TimeSpan.FromHours(6);

    private readonly BacklogService _backlog;
    /// <summary>planning id → true while a live planner session is registered.</summary>
    private readonly Func<string, bool> _isLivePlanner;
    /// <summary>Re-starts planning for the given feature.</summary>
    private readonly Action<BacklogFeature> _redispatch;
    private readonly Func<DateTime> _clock;
    private readonly Func<string, DateTime?> _getPlanningStartedAt;
    /// <summary>
    /// Force-stops a planner session that is alive but hung.
    /// </summary>
    private readonly Action<string>? _forceStopPlanner;
    /// <summary>All currently-live planning ids (excludes discussions).</summary>
    private readonly Func<IReadOnlyCollection<string>>? _getLivePlanningIds;
    /// <summary>All currently-live discussion ids.</summary>
    private readonly Func<IReadOnlyCollection<string>>? _getLiveDiscussionIds;
    /// <summary>
    /// Force-stops a discussion session found diverged by the session sweep.
    /// </summary>
    private readonly Action<string>? _forceStopDiscussion;
    /// <summary>
    /// Planner-dispatch liveness gate. When non-null and it returns false, the
    /// re-planning of plan-less queue entries holds: those entries stay in
    /// <see cref="FeatureStatus.Queued"/> until a later sweep.
    /// </summary>
    private readonly Func<bool>? _canPlanNow;

    /// <summary>
    /// When each diverged live session was FIRST observed diverged
    /// (<see cref="SweepOrphanedSessions"/>). This map survives across sweeps
    /// so the grace clock keeps counting between ticks.
    /// </summary>
    private readonly Dictionary<(SessionKind Kind, string Id), DateTime> _sessionDivergedAt = new();

    /// <summary>
    /// Optional suppliers left null switch their checks off. Without getPlanningStartedAt, neither
    /// wall-clock ceiling applies, and without the live-id suppliers SweepOrphanedSessions sees no
    /// sessions.
    /// </summary>
    public PlanningOrphanReconciler(
        BacklogService backlog,
        Func<string, bool> isLivePlanner,
        Action<BacklogFeature> redispatch,
        Func<DateTime>? clock = null,
        Func<string, DateTime?>? getPlanningStartedAt = null,
        Action<string>? forceStopPlanner = null,
        Func<IReadOnlyCollection<string>>? getLivePlanningIds = null,
        Func<IReadOnlyCollection<string>>? getLiveDiscussionIds = null,
        Action<string>? forceStopDiscussion = null,
        Func<bool>? canPlanNow = null)
    {
        _backlog = backlog;
        _isLivePlanner = isLivePlanner;
        _redispatch = redispatch;
        // Every check subtracts recorded times from this clock, so start times from the supplier
        // must be on the same base, which is UTC by default.
        _clock = clock ?? (() => DateTime.UtcNow);
        _getPlanningStartedAt = getPlanningStartedAt;
        _forceStopPlanner = forceStopPlanner;
        _getLivePlanningIds = getLivePlanningIds;
        _getLiveDiscussionIds = getLiveDiscussionIds;
        _forceStopDiscussion = forceStopDiscussion;
        _canPlanNow = canPlanNow;
    }

    /// <summary>
    /// Sweeps Planning-status features for the given project and reconciles
    /// planners that died without their callbacks. Safe to call any time — no-op
    /// when every Planning feature is accounted for.
    /// </summary>
    public void Sweep(string projectPath)
    {
        foreach (var feature in _backlog.GetFeatures(projectPath))
        {
            // Only Planning features are reconciled here; AwaitingUser and other statuses are
            // never retried or archived by this sweep.
            if (feature.Status != FeatureStatus.Planning) continue;
            // Big-Plan epics are never planner-dispatched and must never be
            // treated as "planner lost".
            if (feature.IsEpic) continue;
            // Features awaiting triage are handled by the triage flow.
            if (feature.NeedsTriage) continue;

            var now = _clock();
            // No continue follows the force-stop below: a hung planner that was just stopped falls
            // through to the archive and retry steps in this same pass, while a live planner still
            // within its ceiling is skipped.
            if (_isLivePlanner(feature.Id))
            {
                // LIVE branch: a planner session is registered. Only thing to check
                // is wall-clock — if alive past MaxPlanningWallClock, force-kill it.
                var startedAt = _getPlanningStartedAt?.Invoke(feature.Id);
                if (!startedAt.HasValue) continue; // no timestamp tracked
                // Only strictly over ten minutes counts; a planner at exactly 600 s is kept.
                if (now - startedAt.Value <= MaxPlanningWallClock) continue;
                _forceStopPlanner?.Invoke(feature.Id);
                CoreDiagnostics.Log("ORPHAN_SWEEP", $"Force-stopped hung planner '{TeamTaskLimits.OneLineTitle(feature)}' " +
                                          $"(id={feature.Id}) (alive {(int)(now - startedAt.Value).TotalSeconds}s, no progress).");
            }

            // Checked before the spacing gate, so archiving is never delayed by MinAttemptSpacing.
            // With MaxAttempts 3, retries run at counts 0, 1 and 2; the first orphaned sweep after
            // the counter reaches 3 archives.
            if (feature.PlanningOrphanAttempts >= MaxAttempts)
            {
                // Auto-archive; the condition is re-checked at the decision point
                // on the freshly read feature.
                bool StillOrphan(BacklogFeature f) =>
                    f.Status == FeatureStatus.Planning && f.PlanningOrphanAttempts >= MaxAttempts;
                try
                {
                    // A false return means the fresh read no longer qualifies, for example because
                    // the status changed or the counter was reset. The feature is then skipped
                    // without logging.
                    if (!_backlog.ArchiveFeature(feature.Id, f =>
                        {
                            if (!StillOrphan(f)) return false;
                            // The text names 3 literally; keep it in step with MaxAttempts.
                            f.RejectionReason = "Auto-archived: planning orphaned - no live planner session after 3 attempts";
                            return true;
                        }))
                        continue;
                }
                catch (InvalidOperationException ex)
                {
                    // A refusal leaves the feature in Planning with its counter intact, so the
                    // next sweep tries the archive again.
                    CoreDiagnostics.Log("ORPHAN_SWEEP", "Archive of planning orphan (id=" + feature.Id + ") refused: " + ex.Message);
                    continue;
                }
                CoreDiagnostics.Log("ORPHAN_SWEEP", $"Auto-archived planning orphan '{TeamTaskLimits.OneLineTitle(feature)}' " +
                                          $"(id={feature.Id}) after {feature.PlanningOrphanAttempts} attempts.");
                continue;
            }

            // Retry — but never more than once per MinAttemptSpacing.
            if (feature.LastPlanningOrphanAttemptAt is { } last &&
                now - last < MinAttemptSpacing)
                continue;

            // The attempt is counted under the feature lock before re-dispatching, so a
            // re-dispatch that throws still uses up budget. Three failing re-dispatches therefore
            // lead to archiving rather than endless retries.
            var stillOrphan = false;
            _backlog.ModifyFeature(feature.Id, f =>
            {
                if (f.Status != FeatureStatus.Planning || f.PlanningOrphanAttempts >= MaxAttempts)
                    return;
                f.PlanningOrphanAttempts++;
                // Starts the MinAttemptSpacing window; the next retry of this feature waits at
                // least 75 s.
                f.LastPlanningOrphanAttemptAt = now;
                stillOrphan = true;
            });
            if (!stillOrphan) continue;

            try
            {
                _redispatch(feature);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("ORPHAN_SWEEP", "Re-dispatch threw for planning orphan id=" + feature.Id + ": " + ex.Message);
                continue;
            }

            CoreDiagnostics.Log("ORPHAN_SWEEP", $"Re-dispatched planning orphan '{TeamTaskLimits.OneLineTitle(feature)}' " +
                                      $"(id={feature.Id}), attempt {feature.PlanningOrphanAttempts + 1}/{MaxAttempts}.");
        }
    }

    /// <summary>
    /// Sweeps <see cref="FeatureStatus.Queued"/> features for the given project and
    /// demotes any pre-decomposed (zero-phase) entries back to
    /// <see cref="FeatureStatus.Planning"/> so the planner re-decomposes them, or
    /// parks them in <see cref="FeatureStatus.PlanningFailed"/> once re-planning was
    /// already tried. Decision math lives in <see cref="PlanningPolicy.DecideUnplannedQueued"/>.
    /// </summary>
    public void SweepUnplannedQueued(string projectPath)
    {
        foreach (var feature in _backlog.GetFeatures(projectPath))
        {
            var decision = PlanningPolicy.DecideUnplannedQueued(feature);
            if (decision == PlanningPolicy.UnplannedQueuedDecision.Ignore)
                continue;
            // A genuinely in-flight replan is left alone.
            if (_isLivePlanner(feature.Id))
                continue;

            // Reached only when no planner is live. Parking runs ahead of the planner-availability
            // gate below, so it proceeds even while planning is unavailable.
            if (decision == PlanningPolicy.UnplannedQueuedDecision.Park)
            {
                // Re-planning already tried once and the task STILL has no phases:
                // park it in the visible failure lane where the user takes over.
                string parkReason = string.IsNullOrWhiteSpace(feature.RawIdea)
                    ? "Queued with no plan and no specification to plan from — re-create the task with its spec, or cancel."
                    : "Queued with no plan: automatic re-planning was already tried once and the task still has no phases. Retry planning or cancel.";
                bool parked = false;
                // Re-checked under the lock: a planner may have saved phases since the decision read.
                _backlog.ModifyFeature(feature.Id, f =>
                {
                    // Re-evaluated on the locked copy. If phases arrived or the decision changed,
                    // nothing is written.
                    if (PlanningPolicy.DecideUnplannedQueued(f)
                        != PlanningPolicy.UnplannedQueuedDecision.Park)
                        return;
                    // Parking clears the pending planner question so the parked entry carries no
                    // leftover request for input.
                    f.Status = FeatureStatus.PlanningFailed;
                    f.RejectionReason = parkReason;
                    f.NeedsUserInput = false;
                    f.PlannerQuestion = null;
                    parked = true;
                });
                if (parked)
                    CoreDiagnostics.Log("ORPHAN_SWEEP", $"Parked plan-less queue entry '{TeamTaskLimits.OneLineTitle(feature)}' " +
                        $"(id={feature.Id}) in PlanningFailed: {parkReason}");
                continue;
            }

            // Planner-dispatch liveness gate: while planning is unavailable, hold the
            // entry in the queue — the next sweep retries once the window clears.
            if (_canPlanNow != null && !_canPlanNow())
            {
                CoreDiagnostics.Log("ORPHAN_SWEEP", $"Plan-less queue entry '{TeamTaskLimits.OneLineTitle(feature)}' (id={feature.Id}) " +
                    $"needs re-planning, but the usage limit is exhausted — holding it in the queue; the next sweep retries once the window clears.");
                continue;
            }

            // Re-planning gets exactly ONE retry, bounded independently of
            // PlanningEmptyAttempts.
            bool demoted = false;
            _backlog.ModifyFeature(feature.Id, f =>
            {
                if (PlanningPolicy.DecideUnplannedQueued(f) != PlanningPolicy.UnplannedQueuedDecision.Replan)
                    return;
                f.UnplannedRequeueAttempts++;
                f.Status = FeatureStatus.Planning;
                // Clear stale dispatch state so the decomposition run starts clean.
                f.PlannerSessionId = null;
                // Zeroing the orphan counters gives the re-planned run the full MaxAttempts budget
                // and no spacing delay in Sweep.
                f.PlanningEmptyAttempts = 0;
                f.PlanningOrphanAttempts = 0;
                f.LastPlanningOrphanAttemptAt = null;
                f.RejectionReason = null;
                f.NeedsUserInput = false;
                f.PlannerQuestion = null;
                f.AwaitingReason = null;
                demoted = true;
            });
            if (demoted)
                CoreDiagnostics.Log("ORPHAN_SWEEP", $"Returned plan-less queue entry '{TeamTaskLimits.OneLineTitle(feature)}' (id={feature.Id}) " +
                    $"to Planning (attempt {feature.UnplannedRequeueAttempts + 1}/{1}) — it was Queued with zero phases, which no " +
                    $"scheduler chokepoint can see.");
        }
    }

    /// <summary>
    /// The LIVE-session half of the invariant: every live planner and discussion
    /// session is evaluated against the feature status that gives it the right to
    /// be live.
    ///
    /// A session diverged for at least <see cref="SessionOrphanGrace"/> (its
    /// feature is gone or in a status not legit for its kind) is force-stopped.
    /// A planner session on an <c>AwaitingUser</c> feature past
    /// <see cref="MaxAwaitingUserWallClock"/> is force-stopped too.
    /// </summary>
    public void SweepOrphanedSessions()
    {
        var now = _clock();
        // A null supplier contributes no sessions.
        var planning = _getLivePlanningIds?.Invoke() ?? Array.Empty<string>();
        var discussions = _getLiveDiscussionIds?.Invoke() ?? Array.Empty<string>();

        // Keys include the kind, so the same id as a planning and as a discussion session is
        // tracked separately. The set drives the pruning below.
        var seen = new HashSet<(SessionKind, string)>();
        foreach (var id in planning)
        {
            seen.Add((SessionKind.Planning, id));
            EvaluateSession(id, SessionKind.Planning, now);
        }
        foreach (var id in discussions)
        {
            seen.Add((SessionKind.Discussion, id));
            EvaluateSession(id, SessionKind.Discussion, now);
        }
        // Drop tracking for sessions that are no longer live.
        if (_sessionDivergedAt.Count > 0)
            foreach (var key in _sessionDivergedAt.Keys.Where(k => !seen.Contains(k)).ToList())
                _sessionDivergedAt.Remove(key);
    }

    private void EvaluateSession(string id, SessionKind kind, DateTime now)
    {
        var feature = _backlog.GetFeatureById(id);
        // A gone feature counts as divergent too: a session whose feature row
        // vanished would otherwise live forever untracked.
        var legit = feature != null && IsSessionLegit(kind, feature.Status);
        var trackKey = (kind, id);

        if (!legit)
        {
            // A divergence needs two observations before anything happens. With sweeps every 30 s,
            // a session diverged at t=0 is tracked at t=0 and stopped at t=60, the first sweep
            // where the gap reaches 60 s.
            if (!_sessionDivergedAt.TryGetValue(trackKey, out var divergedAt))
            {
                // First observation: start the clock, act next time.
                _sessionDivergedAt[trackKey] = now;
                return;
            }
            if (now - divergedAt >= SessionOrphanGrace)
            {
                var statusText = feature == null ? "feature gone" : feature.Status.ToString();
                KillSession(id, kind, statusText, (int)(now - divergedAt).TotalSeconds);
            }
            return;
        }

        // Agreeing session = nothing diverged; clear any stale clock.
        _sessionDivergedAt.Remove(trackKey);

        // A planner session waiting for a user answer past MaxAwaitingUserWallClock
        // is force-stopped.
        if (kind == SessionKind.Planning
            && feature!.Status == FeatureStatus.AwaitingUser)
        {
            // Measured from the planning start time. Sweep enforces MaxPlanningWallClock only on
            // Planning-status features, so a planner in AwaitingUser is bounded only by this
            // 6-hour ceiling. With no recorded start time it is never stopped here.
            var startedAt = _getPlanningStartedAt?.Invoke(id);
            if (startedAt.HasValue
                && now - startedAt.Value > MaxAwaitingUserWallClock)
                KillSession(id, kind, feature.Status.ToString(),
                    (int)(now - startedAt.Value).TotalSeconds);
        }
    }

    /// <summary>
    /// Does this status make a live session of this kind the rightful owner?
    /// Planning sessions are legit in Planning and AwaitingUser; discussion
    /// sessions only in PlanReady.
    /// </summary>
    private static bool IsSessionLegit(SessionKind kind, FeatureStatus status) => kind switch
    {
        SessionKind.Planning => status == FeatureStatus.Planning
                                    || status == FeatureStatus.AwaitingUser,
        SessionKind.Discussion => status == FeatureStatus.PlanReady,
        _ => false,
    };

    /// <summary>
    /// The kill itself: the kind's force-stop supplier, then drop the tracking
    /// entry even without a supplier.
    /// </summary>
    private void KillSession(string id, SessionKind kind, string statusText, int livedSeconds)
    {
        if (kind == SessionKind.Discussion)
            _forceStopDiscussion?.Invoke(id);
        else
            _forceStopPlanner?.Invoke(id);
        CoreDiagnostics.Log("ORPHAN_SWEEP", $"Force-stopped orphaned {kind.ToString().ToLowerInvariant()} session (id={id}, status={statusText}) " +
                                  $"— no right to be live (divergent {livedSeconds}s).");
        // Removed even when no force-stop supplier is set. A session that stays live is then seen
        // as newly diverged on the next sweep and must wait a full SessionOrphanGrace again.
        _sessionDivergedAt.Remove((kind, id));
    }

    /// <summary>
    /// Resets the retry budget for any future hang.
    /// </summary>
    public void ResetOrphanCounter(string featureId)
    {
        // Also clears the last-attempt time, so a later orphan is retried on the next sweep
        // without waiting out MinAttemptSpacing. The status is not touched.
        _backlog.ModifyFeature(featureId, f =>
        {
            f.PlanningOrphanAttempts = 0;
            f.LastPlanningOrphanAttemptAt = null;
        });
    }

    private enum SessionKind { Planning, Discussion }
}

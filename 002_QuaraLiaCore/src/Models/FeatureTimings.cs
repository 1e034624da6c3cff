namespace QuaraLia.Core.Models;

/// <summary>
/// Timing helpers for feature/epic detail display. Resolves spans and durations
/// from BacklogFeature timestamps (CreatedAt, UpdatedAt, StartedAt, CompletedAt,
/// Phases[].StartedAt / CompletedAt) and formats them.
/// </summary>
public static class FeatureTimings
{
    // -- write-side convenience -------------------------------------------

    /// <summary>
    /// Stamp the lifecycle start/end markers on a feature after a status
    /// transition, so durations can read recorded lifecycle times instead of
    /// falling back to phase-span resolution.
    ///
    /// Rules:
    /// * InProgress with no StartedAt → StartedAt = nowUtc (first start only)
    /// * a StartedAt is cleared when the feature is in a pre-execution status
    /// * CompletedAt = nowUtc on a terminal status (Done, Cancelled) when not already set
    /// * a stale CompletedAt is cleared for any non-terminal status, so the
    ///   stamp always reads true against the feature's current state
    ///
    /// Returns true when anything changed, so callers can decide whether to
    /// persist. Epic containers (IsEpic == true) carry no lifecycle stamps of
    /// their own and are left untouched.
    /// </summary>
    public static bool ApplyStatusTimestamps(BacklogFeature f, DateTime nowUtc)
    {
        if (f.IsEpic) return false;
        var changed = false;
        // Only the first entry into InProgress stamps; re-entering InProgress keeps the existing
        // StartedAt.
        if (f.Status == FeatureStatus.InProgress && f.StartedAt is null)
        {
            f.StartedAt = nowUtc;
            changed = true;
        }
        else if (f.StartedAt is not null && IsPreExecution(f.Status))
        {
            // Dropping back to a pre-execution status such as Queued clears the start, so the next
            // InProgress stamps afresh.
            f.StartedAt = null;
            changed = true;
        }
        // An existing CompletedAt is kept, so repeating the call on a terminal feature returns
        // false.
        if (f.Status is FeatureStatus.Done or FeatureStatus.Cancelled)
        {
            if (f.CompletedAt is null)
            {
                f.CompletedAt = nowUtc;
                changed = true;
            }
        }
        else if (f.CompletedAt is not null)
        {
            // Reopening a finished feature clears its end, so its span resolves as open again.
            f.CompletedAt = null;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Envelope for an epic container from its children's resolved spans:
    /// envelope start = earliest child start, envelope end = latest child end
    /// when no child is active, otherwise the envelope is open (end null).
    /// </summary>
    public static (DateTime? Start, DateTime? End) ForEpic(IReadOnlyList<BacklogFeature> children, DateTime nowUtc)
        => Envelope(children, nowUtc, ResolveSpan);

    /// <summary>
    /// Same envelope as <see cref="ForEpic"/>, built from <see cref="ResolveOpenSpan"/>,
    /// which leaves an active child's end open instead of filling in nowUtc.
    /// </summary>
    public static (DateTime? Start, DateTime? End) ForEpicOpen(IReadOnlyList<BacklogFeature> children, DateTime nowUtc)
        => Envelope(children, nowUtc, ResolveOpenSpan);

    // Null children are skipped. Envelope start = earliest resolved child start;
    // envelope end = latest resolved child end, or null (open) as soon as any
    // child is active (neither terminal nor pre-execution).
    private static (DateTime? Start, DateTime? End) Envelope(
        IReadOnlyList<BacklogFeature> children,
        DateTime nowUtc,
        Func<BacklogFeature, DateTime, (DateTime? start, DateTime? end)> resolve)
    {
        if (children is null || children.Count == 0)
            return (null, null);

        DateTime? start = null;
        DateTime? end = null;
        // Set to true when a child is neither terminal nor pre-execution, and then the returned
        // end is null. The other children leave it unchanged.
        var allTerminal = false;
        foreach (var child in children)
        {
            if (child is null) continue;
            // A single active child keeps the envelope open.
            if (!IsTerminal(child.Status) && !IsPreExecution(child.Status))
                allTerminal = true;

            // Pre-execution children still contribute whatever span the resolver gives. A child
            // with no resolvable start adds nothing.
            var (childStart, childEnd) = resolve(child, nowUtc);
            if (childStart.HasValue && (!start.HasValue || childStart < start))
                start = childStart;
            if (childEnd.HasValue && (!end.HasValue || childEnd.Value > end))
                end = childEnd.Value;
        }

        // Example: two Done children ending at 10:00 and 12:00 give end 12:00. Adding one
        // InProgress child makes the end null.
        return (start, allTerminal ? null : end);
    }

    /// <summary>
    /// True when every non-null child is terminal (Done or Cancelled) and at
    /// least one child is Done without a PartiallyFailed outcome.
    /// </summary>
    public static bool IsEpicComplete(IReadOnlyList<BacklogFeature> children)
    {
        // An empty list also ends up false, because no child is counted.
        if (children is null)
            return false;

        var counted = false;
        foreach (var child in children)
        {
            if (child is null)
                continue;

            // A single non-terminal child makes the epic incomplete, wherever it sits in the list.
            if (!IsTerminal(child.Status))
                return false;

            // Count only a genuinely completed child: a terminal-but-failed feature
            // (PartiallyFailed outcome) is not a completed epic — a failure-only
            // terminal set must not false-positive as an epic.
            if (child.Status == FeatureStatus.Done
                && FeatureOutcomeClassifier.Classify(child) != FeatureOutcome.PartiallyFailed)
                counted = true;
        }

        // A list of only Cancelled or PartiallyFailed Done children returns false.
        return counted;
    }

    /// <summary>True for the two terminal statuses after which no phase is running.</summary>
    public static bool IsTerminal(FeatureStatus status) =>
        status == FeatureStatus.Done || status == FeatureStatus.Cancelled;

    /// <summary>True for the pre-execution statuses before any phase has started.</summary>
    public static bool IsPreExecution(FeatureStatus status) =>
        status == FeatureStatus.Planning || status == FeatureStatus.PlanReady
        || status == FeatureStatus.PlanApproved || status == FeatureStatus.Queued;

    // f: the feature to resolve. Builds the phase span from the feature's phases and
    // delegates to the field-based overload. Returns (null, null) for a null feature
    // or when no start can be resolved; otherwise end is never null (an open span
    // ends at nowUtc).
    public static (DateTime? start, DateTime? end) ResolveSpan(BacklogFeature f, DateTime nowUtc)
    {
        if (f is null) { return (null, null); }
        var (phaseStart, phaseEnd) = PhaseSpan((f.Phases ?? new List<BacklogPhase>())
            .Select(p => (p.StartedAt, p.CompletedAt)));
        return ResolveSpan(f.StartedAt, f.CompletedAt, f.Status, f.CreatedAt, f.UpdatedAt, phaseStart, phaseEnd, nowUtc);
    }

    // Overload for callers that project feature timings without holding the full
    // BacklogFeature. Start priority: explicit StartedAt → phaseStart → CreatedAt
    // for a Done feature → null. Null start → (null, null). End priority: explicit
    // CompletedAt → phaseEnd / UpdatedAt (terminal and pre-execution) → nowUtc.
    public static (DateTime? start, DateTime? end) ResolveSpan(
        DateTime? startedAt,
        DateTime? completedAt,
        FeatureStatus status,
        DateTime createdAt,
        DateTime updatedAt,
        DateTime? phaseStart,
        DateTime? phaseEnd,
        DateTime nowUtc)
    {
        // CreatedAt stands in only for Done. A Cancelled or active feature with no start stamp and
        // no phase start gets no span.
        var start = startedAt
            ?? phaseStart
            ?? (status == FeatureStatus.Done ? (DateTime?)createdAt : null);
        if (start is null) { return (null, null); }
        // An open end is filled with nowUtc, so this overload never returns a start with a null
        // end.
        return (start, ResolveEndOrOpen(completedAt, status, updatedAt, phaseEnd) ?? nowUtc);
    }

    // End priority shared by both span resolvers: explicit CompletedAt wins
    // unconditionally; then, for terminal AND pre-execution features, PhaseEnd
    // falls back to UpdatedAt (a Done feature whose phases resolve to null
    // still gets a finite span); only non-terminal non-pre-execution features stay
    // null (truly in progress / awaiting review).
    private static DateTime? ResolveEndOrOpen(DateTime? completedAt, FeatureStatus status, DateTime updatedAt, DateTime? phaseEnd)
        => completedAt ?? (IsTerminal(status) || IsPreExecution(status) ? phaseEnd ?? updatedAt : (DateTime?)null);

    // Like ResolveSpan but keeps an active feature's end open: start is the explicit
    // StartedAt, else the earliest phase start; end comes from ResolveEndOrOpen and
    // stays null for a feature that is still active.
    public static (DateTime? start, DateTime? end) ResolveOpenSpan(BacklogFeature f, DateTime nowUtc)
    {
        if (f is null) { return (null, null); }
        var (phaseStart, phaseEnd) = PhaseSpan((f.Phases ?? new List<BacklogPhase>())
            .Select(p => (p.StartedAt, p.CompletedAt)));
        // There is no CreatedAt fallback here, so a Done feature without stamps or phase starts
        // yields (null, null).
        var start = f.StartedAt ?? phaseStart;
        if (start is null) { return (null, null); }
        // The end stays null for an active feature, which lets the epic envelope remain open.
        return (start.Value, ResolveEndOrOpen(f.CompletedAt, f.Status, f.UpdatedAt, phaseEnd));
    }

    /// <summary>
    /// Resolved duration for a feature: the wall-clock span from
    /// <see cref="ResolveSpan(BacklogFeature, DateTime)"/>, clamped at zero.
    /// Returns null for epic containers (IsEpic == true), a null feature, and
    /// for features with no resolvable start yet.
    /// </summary>
    public static TimeSpan? Duration(BacklogFeature f, DateTime nowUtc)
    {
        // Epics are excluded; their duration comes from DurationForEpic over the children.
        if (f is null || f.IsEpic) { return null; }
        var (start, end) = ResolveSpan(f, nowUtc);
        return WallClock(start, end, nowUtc);
    }

    /// <summary>
    /// Resolved duration for an epic container: the envelope from earliest child
    /// start to latest child end when no child is active, otherwise open (nowUtc).
    /// Null with no started children.
    /// </summary>
    public static TimeSpan? DurationForEpic(IReadOnlyList<BacklogFeature> children, DateTime nowUtc)
    {
        // An open envelope end is replaced by nowUtc inside WallClock.
        var (start, end) = ForEpic(children, nowUtc);
        return WallClock(start, end, nowUtc);
    }

    // started: wall-clock start (null means no span, returns null); completed: wall-clock end, falling back to nowUtc when null (open span); a non-null result is clamped at zero for negative/inverted spans.
    public static TimeSpan? WallClock(DateTime? started, DateTime? completed, DateTime nowUtc)
    {
        var start = started;
        if (!start.HasValue)
            return null;

        // Example: start 09:00, completed null, now 09:45 gives 45 minutes.
        var span = completed.GetValueOrDefault(nowUtc) - start.Value;
        // An end before the start gives zero, never a negative duration.
        return span < TimeSpan.Zero ? TimeSpan.Zero : span;
    }

    /// <summary>
    /// Summed per-phase wall time: phases with StartedAt and CompletedAt
    /// contribute completed − started; started phases without CompletedAt that
    /// are still running or in review contribute asOf − started; negative spans
    /// add nothing. Null when no phase qualifies.
    /// </summary>
    public static TimeSpan? PhaseWork(IEnumerable<BacklogPhase> phases, DateTime asOf)
    {
        if (phases is null) { return null; }
        var total = TimeSpan.Zero;
        var any = false;
        foreach (var p in phases)
        {
            // Phases never started are skipped and do not count toward any.
            if (p?.StartedAt is not DateTime s) { continue; }
            DateTime end;
            // A phase with no CompletedAt that is neither InProgress nor InReview contributes
            // nothing and does not set any.
            if (p.CompletedAt is DateTime c)
                end = c;
            else if (p.Status is PhaseStatus.InProgress or PhaseStatus.InReview)
                end = asOf;
            else
                continue;
            var span = end - s;
            // A zero or negative span still sets any, so such phases alone give TimeSpan.Zero
            // rather than null.
            any = true;
            // Overlapping phases are added separately, so the total can exceed the feature's
            // wall-clock span.
            if (span > TimeSpan.Zero) { total += span; }
        }
        return any ? total : null;
    }

    /// <summary>
    /// PhaseWork for one feature, with open phases capped at <see cref="WorkCap"/>.
    /// </summary>
    public static TimeSpan? PhaseWorkForFeature(BacklogFeature f, DateTime nowUtc)
        => f is null ? null : PhaseWork(f.Phases ?? new List<BacklogPhase>(), WorkCap(f, nowUtc));

    // The open-end cap for summing a feature's phase wall times: its recorded CompletedAt
    // when it has one, UpdatedAt when its status is terminal or pre-execution but
    // unstamped, and nowUtc for any active status.
    public static DateTime WorkCap(BacklogFeature f, DateTime nowUtc)
        => f.CompletedAt
            ?? (IsTerminal(f.Status) || IsPreExecution(f.Status) ? f.UpdatedAt : nowUtc);

    /// <summary>
    /// Summed phase wall time across an epic's children. Null when no child
    /// contributes any phase work.
    /// </summary>
    public static TimeSpan? PhaseWorkForEpic(IEnumerable<BacklogFeature> children, DateTime nowUtc)
    {
        if (children is null) { return null; }
        var total = TimeSpan.Zero;
        var any = false;
        foreach (var child in children)
        {
            // Null children and children with no qualifying phase give null work and are skipped.
            var work = PhaseWorkForFeature(child, nowUtc);
            if (work is null) { continue; }
            any = true;
            total += work.Value;
        }
        return any ? total : null;
    }

    /// <summary>
    /// Format a TimeSpan for display. m for &lt;1h, h m for &lt;1d, d h for ≥1d.
    /// Under 1m shows "&lt;1m" rather than "0m"; null input returns the empty string.
    /// </summary>
    public static string Format(TimeSpan? d)
    {
        if (d is null) { return ""; }
        var t = d.Value;
        // Negative input displays as "<1m".
        if (t < TimeSpan.Zero) { t = TimeSpan.Zero; }

        // Example: 30 seconds shows "<1m", not "0m".
        if (t.TotalMinutes < 1) { return "<1m"; }
        // Minutes are truncated, so 59m 59s shows "59m".
        if (t.TotalHours < 1) { return $"{(int)t.TotalMinutes}m"; }
        if (t.TotalDays < 1)
        {
            // Example: 1h 30m shows "1h 30m"; exactly 2h shows "2h".
            var h = (int)t.TotalHours;
            var mm = t.Minutes;
            return mm == 0 ? $"{h}h" : $"{h}h {mm}m";
        }

        // Minutes are dropped from one day on. 1d 2h 45m shows "1d 2h", and 3d 0h 20m shows "3d".
        var days = (int)t.TotalDays;
        var hh = t.Hours;
        return hh == 0 ? $"{days}d" : $"{days}d {hh}h";
    }

    /// <summary>
    /// Earliest start and latest end across raw (StartedAt, CompletedAt) pairs.
    /// Missing values are ignored, so either side stays null when no pair has
    /// one. Returns (null, null) for a null collection.
    /// </summary>
    public static (DateTime? start, DateTime? end) PhaseSpan(IEnumerable<(DateTime? start, DateTime? end)> phases)
    {
        if (phases is null) { return (null, null); }
        // Start and end are chosen independently and may come from different pairs.
        DateTime? earliest = null; DateTime? latest = null;
        foreach (var (s, e) in phases)
        {
            // Example: (09:00, 10:00) and (08:30, null) give (08:30, 10:00).
            if (s.HasValue && (!earliest.HasValue || s < earliest)) { earliest = s.Value; }
            if (e.HasValue && (!latest.HasValue || e.Value > latest)) { latest = e.Value; }
        }
        return (earliest, latest);
    }
}

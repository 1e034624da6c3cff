using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure math for the Secretary dashboard's "What's happening" block. There are four lists:
/// currently running, next up, done in the last 24 hours, and stuck. Each list shows up to three
/// lines and carries its own total count. Deliberately read-only: the caller hands in the
/// origin-chat resolver and the build time, so this stays deterministic and free of disk, IPC
/// and clock reads.
/// </summary>
public static class SecretaryDashboardActivity
{
    private const int MaxLines = 3; // lines shown per list; the total is counted separately

    public static DashboardWhatIsHappening BuildWhatIsHappening(
        IReadOnlyList<BacklogFeature> projectFeatures,
        DateTime builtAtUtc,
        Func<string, OriginChatState> resolveOriginChat)
    {
        // The same countable set the team strip counts.
        var countable = TeamStripTally.CountableTasks(projectFeatures).ToList();
        var byId = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
        // The lookup covers every project feature, not only countable ones, so dependency and
        // parent checks can see the rest. On a duplicate id the first feature wins.
        foreach (var f in projectFeatures) byId.TryAdd(f.Id, f);

        // Ties fall to an ordinal id comparison, so the same input always gives the same order.
        var inProgress = countable.Where(f => f.Status == FeatureStatus.InProgress)
            .OrderBy(f => f.CreatedAt, Comparer<DateTime>.Default)
            .ThenBy(f => f.Id, StringComparer.Ordinal)
            .ToList();
        var currentlyLine = inProgress.Take(MaxLines).Select(f => Line(f, ActivePhaseName(f), false,
            null, resolveOriginChat)).ToList();

        // Stuck: tasks waiting on the user are excluded. Planning failures, user pauses and
        // unsatisfied dependencies count.
        var stuckCandidates = new List<(BacklogFeature F, DashboardStuckReason R)>();
        foreach (var f in countable)
        {
            // Tasks waiting on the user never appear as stuck, even if they failed planning.
            if (f.NeedsUserInput || f.Status == FeatureStatus.AwaitingUser) continue;
            // The first match wins: a planning failure, then a user pause, then an unmet
            // dependency. A pause not made by the user is not stuck.
            var reason = f.Status == FeatureStatus.PlanningFailed ? DashboardStuckReason.PlanningFailed
                : (f.Status == FeatureStatus.Paused && f.PausedByUser) ? DashboardStuckReason.Paused
                : IsBlocked(f, byId) ? DashboardStuckReason.BlockedByDependency
                : (DashboardStuckReason?)null;
            if (reason.HasValue) stuckCandidates.Add((f, reason.Value));
        }
        // Stuck ids are kept so a blocked queued task shows under stuck and not also under next
        // up.
        var stuckIds = new HashSet<string>(stuckCandidates.Select(t => t.F.Id), StringComparer.Ordinal);

        // A task with no queue order sorts after every ordered one.
        var queued = countable.Where(f =>
                f.Status == FeatureStatus.Queued && !stuckIds.Contains(f.Id))
            .OrderBy(f => f.QueueOrder ?? int.MaxValue)
            .ThenBy(f => f.CreatedAt, Comparer<DateTime>.Default)
            .ThenBy(f => f.Id, StringComparer.Ordinal)
            .ToList();
        var nextUpLine = queued.Take(MaxLines).Select(f => Line(f, null, false, null,
            resolveOriginChat)).ToList();

        // The window includes both ends. A completion stamped after the build time is left out.
        var cutoff = builtAtUtc.AddHours(-24);
        var doneToday = countable.Where(f =>
                f.Status is FeatureStatus.Done or FeatureStatus.Cancelled
                && f.CompletedAt is { } c && c >= cutoff && c <= builtAtUtc)
            .OrderByDescending(f => f.CompletedAt)
            .ThenBy(f => f.Id, StringComparer.Ordinal)
            .ToList();
        // Cancelled tasks share the list with done ones and carry a flag so they can be shown
        // apart.
        var recentLine = doneToday.Take(MaxLines).Select(f => Line(f, null,
            f.Status == FeatureStatus.Cancelled, null, resolveOriginChat)).ToList();

        var stuck = stuckCandidates
            .OrderBy(t => t.F.CreatedAt, Comparer<DateTime>.Default)
            .ThenBy(t => t.F.Id, StringComparer.Ordinal)
            .ToList();
        var stuckLine = stuck.Take(MaxLines).Select(t => Line(t.F, null, false, t.R,
            resolveOriginChat)).ToList();

        // Totals count whole lists, so a total can exceed the three lines shown.
        return new DashboardWhatIsHappening(
            currentlyLine, CountFigure.Known(inProgress.Count),
            nextUpLine, CountFigure.Known(queued.Count),
            recentLine, CountFigure.Known(doneToday.Count),
            stuckLine, CountFigure.Known(stuck.Count));
    }

    private static bool IsBlocked(BacklogFeature f, IReadOnlyDictionary<string, BacklogFeature> byId)
    {
        // Only queued tasks can be blocked by a dependency.
        if (f.Status != FeatureStatus.Queued) return false;
        var resolutionTarget = f; // a child's dependencies are its parent's
        // A child is judged on its parent's dependencies. If the parent id is not among the
        // project features, the child is never blocked.
        if (!string.IsNullOrEmpty(f.ParentId) && !byId.TryGetValue(f.ParentId, out resolutionTarget!))
            return false;
        if (resolutionTarget.DependsOn.Count == 0) return false;
        return DependencyGraph.UnsatisfiedDependencies(resolutionTarget, byId).Count > 0;
    }

    /// <summary>
    /// One-line display form of the phase model: the first InProgress/Escalated phase's title,
    /// else the first non-terminal phase's title, else null.
    /// </summary>
    private static string? ActivePhaseName(BacklogFeature f)
    {
        var phases = f.Phases;
        if (phases is null || phases.Count == 0) return null;
        // A started phase beats any earlier unstarted one. Among several, the lowest Order is
        // taken.
        var started = phases.Where(p => p.Status is PhaseStatus.InProgress or PhaseStatus.Escalated)
            .OrderBy(p => p.Order).FirstOrDefault();
        if (started is not null) return started.Title;
        return phases.Where(p => !BacklogPhase.IsTerminalStatus(p.Status))
            .OrderBy(p => p.Order).FirstOrDefault()?.Title;
    }

    private static DashboardActivityLine Line(BacklogFeature f, string? phaseName, bool isCancelled,
        DashboardStuckReason? stuckReason, Func<string, OriginChatState> resolveOriginChat)
        => new(f.Id, Infrastructure.TeamTaskLimits.OneLineTitle(f), phaseName, isCancelled,
            f.CreatedByChatId, resolveOriginChat(f.CreatedByChatId), stuckReason);
}

/// <summary>
/// Pure decisions for the Secretary dashboard: ask-about enablement, missing-chat copy, age
/// phrasing and freshness math for periodic refresh.
/// </summary>
public static class SecretaryDashboardActions
{
    /// <summary>
    /// The inline message for a task whose origin chat can't be resolved, or null when it can.
    /// Distinguishes "no chat was recorded" from "the chat is gone".
    /// </summary>
    public static string? MissingChatMessage(OriginChatState state) => state switch
    {
        OriginChatState.ChatGone => "The originating chat is no longer available",
        OriginChatState.NeverRecorded => "This task has no recorded chat",
        _ => null,
    };

    /// <summary>Only tasks whose origin chat resolves can be asked about.</summary>
    public static bool CanAskAbout(OriginChatState state) => state == OriginChatState.Resolvable;

    /// <summary>
    /// The age phrase from calendar days in the reader's <paramref name="zone"/> (default Local):
    /// same local day → "today", then "yesterday", "N days ago", "1 week ago" or "N weeks ago".
    /// Timestamps that are not Local are treated as UTC.
    /// </summary>
    public static string FormatAge(DateTime createdAtUtc, DateTime nowUtc, TimeZoneInfo? zone = null)
    {
        createdAtUtc = AsUtc(createdAtUtc);
        nowUtc = AsUtc(nowUtc);
        var tz = zone ?? TimeZoneInfo.Local;
        DateTime LocalDay(DateTime t) => TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(t, DateTimeKind.Utc), tz).Date;
        // Counts calendar days in the zone, not elapsed time. Created 23:50 and now 00:10 the next
        // local day gives 1, so "yesterday" after twenty minutes. A creation time after now gives
        // zero or less, which reads "today".
        var days = (LocalDay(nowUtc) - LocalDay(createdAtUtc)).Days;
        if (days <= 0) return "today";
        if (days == 1) return "yesterday";
        if (days < 7) return $"{days} days ago";
        // Integer division rounds down: 13 days is "1 week ago" and 14 days is "2 weeks ago".
        var weeks = days / 7;
        return weeks == 1 ? "1 week ago" : $"{weeks} weeks ago";
    }

    /// <summary>A task is stale once it is older than 14 days.</summary>
    public static bool IsStale(DateTime createdAtUtc, DateTime nowUtc)
        => AsUtc(nowUtc) - AsUtc(createdAtUtc) > TimeSpan.FromDays(14);

    /// <summary>
    /// A built snapshot is stale once it is older than one minute relative to the supplied
    /// current time. UTC-normalised like the sibling math.
    /// </summary>
    public static bool IsSnapshotStale(DateTime builtAtUtc, DateTime nowUtc)
        => AsUtc(nowUtc) - AsUtc(builtAtUtc) > TimeSpan.FromMinutes(1);

    /// <summary>
    /// Whether a periodic tick should rebuild: only while the screen is on screen, no refresh is
    /// in flight, and the last build is missing or at least one minute old.
    /// </summary>
    public static bool ShouldAutoRefresh(bool isOnScreen, bool isRefreshing, DateTime? lastBuiltAtUtc,
        DateTime nowUtc)
        => isOnScreen && !isRefreshing && (lastBuiltAtUtc is not { } built || AsUtc(nowUtc) - AsUtc(built) >= TimeSpan.FromMinutes(1));

    /// <summary>Manual refresh may proceed from any screen state unless a refresh is already running.</summary>
    public static bool CanManualRefresh(bool isRefreshing) => !isRefreshing;

    /// <summary>
    /// Only Local is converted. Unspecified is relabelled as UTC without shifting the clock value.
    /// </summary>
    private static DateTime AsUtc(DateTime t)
        => t.Kind != DateTimeKind.Local ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t.ToUniversalTime();
}

/*
 * Turns backlog features, session health snapshots and per-project orchestrator states into what
 * the team panel shows: projects with no open tab, whether a board is visible, the strip counters,
 * one status row per executing project, and the strip's label and actions. Executing rows get
 * their status from ResolveRowStatus, which merges HealthArm and StateArm results and picks by
 * StatusPrecedence. AggregateStripState folds many orchestrators into one state and soft-pause
 * flag, which MapAggregateStateToStrip turns into a label and actions. The only state shared
 * between calls is the fixed precedence array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.ViewModels;

public static class TeamPanelAggregator
{
    /// <summary>
    /// Order sets priority: ResolveRowStatus returns the first entry present, so a limit pause
    /// outranks a user pause, and Running comes last, beating only the NotRunning fallback.
    /// </summary>
    private static readonly TeamStripRowStatus[] StatusPrecedence = new[]
    {
        TeamStripRowStatus.PausedForLimit,
        TeamStripRowStatus.PausedByUser,
        TeamStripRowStatus.PausedForOffline,
        TeamStripRowStatus.AwaitingUser,
        TeamStripRowStatus.Error,
        TeamStripRowStatus.Stalled,
        TeamStripRowStatus.Running
    };

    public static List<string> ComputeOrphanProjectPaths(
        IReadOnlyList<BacklogFeature> allFeatures,
        IReadOnlyCollection<string> openTabPaths)
    {
        // Paths keep first-seen order. A path is dropped when any non-empty open tab path matches
        // it or an equal path is already in the result, so each project appears once even when
        // many features share it.
        var result = new List<string>();
        // Features with a null or empty ProjectPath are never reported.
        foreach (var path in allFeatures.Select(f => f.ProjectPath).Where(p => !string.IsNullOrEmpty(p)))
        {
            if (openTabPaths.Any(t => !string.IsNullOrEmpty(t) && PathHelper.PathEqualsSafe(t, path))) continue;
            if (result.Any(r => PathHelper.PathEqualsSafe(r, path))) continue;
            result.Add(path);
        }
        return result;
    }

    // No own features in All-Projects mode -> not a regular board; an active session forces it to show.
    public static bool ShouldShowOpenTabBoard(bool isAllProjectsMode, int ownFeatureCount, bool hasOwnActiveSession)
    {
        // Example: All-Projects mode with zero own features and no active session gives false, and
        // the same with an active session gives true. Outside All-Projects mode the result is
        // always true.
        bool zeroState = isAllProjectsMode && ownFeatureCount <= 0;
        return !zeroState || hasOwnActiveSession;
    }

    // A session bound to a non-active tab also re-surfaces in All-Projects.
    public static bool ShouldShowBoard(bool isAllProjectsMode, bool isActiveTab, int ownFeatureCount, bool hasOwnActiveSession)
    {
        // Outside All-Projects mode only the active tab shows a board, whatever its feature count
        // or session.
        if (!isAllProjectsMode) return isActiveTab;
        return ShouldShowOpenTabBoard(true, ownFeatureCount, hasOwnActiveSession);
    }

    // Buckets the features into the team-strip counters.
    public static TeamStripCounts ComputeTeamStripCounts(IReadOnlyList<BacklogFeature> allFeatures)
    {
        // A null feature list is passed on as an empty array.
        var (w, e, r, wt, a, f, nir) = TeamStripTally.Count(allFeatures ?? Array.Empty<BacklogFeature>());
        return new TeamStripCounts(w, e, r, wt, a, f, nir);
    }

    // Pure: health snapshot + executing features + injected per-project OrchestratorState query.
    // Rows are ordered by feature Id; one row per distinct feature.ProjectPath. Throws ArgumentOutOfRangeException
    // on an unmapped health/state.
    public static List<TeamStripPhaseRowVM> ComputeExecutingPhaseRows(
        IReadOnlyList<SessionHealthInfo> snapshot,
        IReadOnlyList<BacklogFeature> allFeatures,
        Func<string, OrchestratorState> getProjectState)
    {
        var rows = new List<TeamStripPhaseRowVM>();
        var features = allFeatures ?? Array.Empty<BacklogFeature>();
        var snap = snapshot ?? Array.Empty<SessionHealthInfo>();
        // Without a state query every project is treated as Stopped, which StateArm maps to no
        // status.
        var state = getProjectState ?? (_ => OrchestratorState.Stopped);

        // Only in-progress, non-epic features with a project path count. Ordinal ordering by Id
        // makes both the row order and the feature chosen per project repeatable.
        var executingFeatures = features
            .Where(f => f != null && f.Status == FeatureStatus.InProgress && !f.IsEpic && !string.IsNullOrEmpty(f.ProjectPath))
            .OrderBy(f => f.Id, StringComparer.Ordinal);
        var seenPaths = new List<string>();
        foreach (var feature in executingFeatures)
        {
            // The first feature by Id claims a project, so later features on an equal path add no
            // row and only its Title and Phases fill the row.
            if (seenPaths.Any(p => PathHelper.PathEqualsSafe(p, feature.ProjectPath))) continue;
            seenPaths.Add(feature.ProjectPath);

            // Snapshot entries match the project with the same path comparison used for
            // deduplication. Null entries and entries without a path are skipped.
            var entries = snap.Where(s => s != null && !string.IsNullOrEmpty(s.ProjectPath) && PathHelper.PathEqualsSafe(s.ProjectPath, feature.ProjectPath)).ToList();
            var status = ResolveRowStatus(feature, entries, state(feature.ProjectPath));
            // The preferred entry is the one with a phase name and the ordinally smallest Role.
            // Failing that it is the smallest Role overall, or null when the project has no
            // entries.
            var preferred = entries.Where(i => !string.IsNullOrEmpty(i.PhaseName)).OrderBy(i => i.Role, StringComparer.Ordinal).FirstOrDefault()
                ?? entries.OrderBy(i => i.Role, StringComparer.Ordinal).FirstOrDefault();
            var (completedPhases, totalPhases) = BacklogFeatureVM.ComputeActivePhaseProgress(feature.Phases);
            var phaseName = preferred?.PhaseName ?? "";
            // Review counters are zeroed without a phase name, so a round never shows without its
            // phase.
            var reviewRound = string.IsNullOrEmpty(phaseName) ? 0 : (preferred?.ReviewRound ?? 0);
            var maxReviewRounds = string.IsNullOrEmpty(phaseName) ? 0 : (preferred?.MaxReviewRounds ?? 0);
            // Detail comes from the first entry whose health maps to the resolved status, so the
            // text explains the winning status. When the status came from the orchestrator state
            // or AwaitingUser, no entry may match and the preferred entry's detail is used.
            var matchingHealth = entries.FirstOrDefault(i => HealthArm(i.Health) == status);
            var detail = !string.IsNullOrEmpty(matchingHealth?.Detail) ? matchingHealth.Detail! : (preferred?.Detail ?? "");
            var projectLabel = !string.IsNullOrEmpty(preferred?.ProjectLabel) ? preferred.ProjectLabel! : ProjectLabelFromPath(feature.ProjectPath);
            rows.Add(new TeamStripPhaseRowVM(feature.ProjectPath, completedPhases, totalPhases, phaseName, reviewRound, maxReviewRounds, projectLabel, feature.Title ?? "", status, detail));
        }
        return rows;
    }

    // Per-row worst-wins over both health and orchestrator state: first match in the precedence list, else NotRunning.
    internal static TeamStripRowStatus ResolveRowStatus(BacklogFeature feature, IReadOnlyList<SessionHealthInfo> items, OrchestratorState state)
    {
        // Example: one Healthy entry (Running) plus a HardPaused state (PausedByUser) resolves to
        // PausedByUser. Only Stopped entries, a Stopped state and a feature not waiting for the
        // user resolve to NotRunning.
        var present = new HashSet<TeamStripRowStatus>();
        foreach (var i in items)
            if (HealthArm(i.Health) is { } h) present.Add(h);
        if (StateArm(state) is { } s) present.Add(s);
        // The need for user input is read from the feature itself, not from health or state, and
        // it ranks below every pause.
        if (feature.Status == FeatureStatus.AwaitingUser || feature.NeedsUserInput)
            present.Add(TeamStripRowStatus.AwaitingUser);
        foreach (var candidate in StatusPrecedence)
            if (present.Contains(candidate)) return candidate;
        return TeamStripRowStatus.NotRunning;
    }

    // An unmapped health state throws instead of being silently ignored.
    private static TeamStripRowStatus? HealthArm(SessionHealth health) => health switch
    {
        SessionHealth.RateLimited     => TeamStripRowStatus.PausedForLimit,
        SessionHealth.Error           => TeamStripRowStatus.Error,
        SessionHealth.Stalled         => TeamStripRowStatus.Stalled,
        SessionHealth.Healthy         => TeamStripRowStatus.Running,
        SessionHealth.Stopped         => null, // contributes nothing
        _ => throw new ArgumentOutOfRangeException(nameof(health), health, "Unmapped SessionHealth — add an explicit arm.")
    };

    // OrchestratorState -> TeamStripRowStatus|null. Running (soft pause pending included), WaitingForWork and Stopped contribute nothing.
    private static TeamStripRowStatus? StateArm(OrchestratorState state) => state switch
    {
        OrchestratorState.PausedForLimit     => TeamStripRowStatus.PausedForLimit,
        OrchestratorState.HardPaused         => TeamStripRowStatus.PausedByUser,
        OrchestratorState.PausedForOffline   => TeamStripRowStatus.PausedForOffline,
        OrchestratorState.Running            => null,
        OrchestratorState.SoftPaused         => null,
        OrchestratorState.WaitingForWork     => null,
        OrchestratorState.Stopped            => null,
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Unmapped OrchestratorState — add an explicit arm.")
    };

    private static string ProjectLabelFromPath(string projectPath)
    {
        if (string.IsNullOrEmpty(projectPath)) return "";
        // Trailing separators are trimmed so a path ending in a slash still yields its last
        // folder. A root such as "/" trims to empty, and the whole path is returned instead.
        var dirName = Path.GetFileName(projectPath.TrimEnd('\\', '/'));
        return !string.IsNullOrEmpty(dirName) ? dirName : projectPath;
    }

    // SoftPaused reads as Running with a soft pause pending. Unknown states are treated like Stopped.
    public static StripStateView MapAggregateStateToStrip(OrchestratorState state, bool softPausePending, bool hasPlanningFeatures) => state switch
    {
        OrchestratorState.SoftPaused         => new StripStateView("Soft pause after the current task", new[] { StripAction.CancelPause, StripAction.HardStop }),
        OrchestratorState.Running            => softPausePending
                                                ? new StripStateView("Soft pause after the current task", new[] { StripAction.CancelPause, StripAction.HardStop })
                                                : new StripStateView("The team performs tasks", new[] { StripAction.SoftPause, StripAction.HardStop }),
        OrchestratorState.HardPaused         => new StripStateView("The team is paused by the user's decision", new[] { StripAction.Resume, StripAction.ReturnToBacklog }),
        OrchestratorState.PausedForLimit     => new StripStateView("The team is paused due to limits", new[] { StripAction.TryResume, StripAction.ReturnToBacklog }),
        OrchestratorState.PausedForOffline   => new StripStateView("The team is paused — waiting for internet", new[] { StripAction.TryResume, StripAction.ReturnToBacklog }),
        OrchestratorState.WaitingForWork     => hasPlanningFeatures
                                                ? new StripStateView("The planner is planning tasks", new StripAction[1])
                                                : new StripStateView("Idle — no pending work", new StripAction[1]),
        _                                    => hasPlanningFeatures
                                                ? new StripStateView("The planner is planning tasks", new StripAction[1])
                                                : new StripStateView("The team stopped", new StripAction[1]),
    };

    // Worst-wins aggregate rank. Running(6) > paused-by-user(5) > paused-by-limit(4) > paused-for-offline(3) > WaitingForWork(2) > Stopped and anything else(1).
    public static (OrchestratorState NewAggState, bool NewSoftPause) AggregateStripState(IEnumerable<(OrchestratorState orchState, bool softPause)> orchestrators)
    {
        // Rank feeds the descending sort below. SoftPaused never reaches it because it is
        // rewritten to Running first.
        static int Rank(OrchestratorState s) => s switch
        {
            OrchestratorState.Running            => 6,
            OrchestratorState.HardPaused         => 5,
            OrchestratorState.PausedForLimit     => 4,
            OrchestratorState.PausedForOffline   => 3,
            OrchestratorState.WaitingForWork     => 2,
            _                                    => 1,
        };
        // Materialised once so that Count, Select and Where do not enumerate a lazy source several
        // times. SoftPaused counts as Running with the soft pause set.
        var list = orchestrators
            .Select(o => o.orchState == OrchestratorState.SoftPaused ? (orchState: OrchestratorState.Running, softPause: true) : o)
            .ToList();
        // An empty input reads as a stopped team with no soft pause.
        if (list.Count == 0) return (OrchestratorState.Stopped, false);
        // OrderByDescending is stable, so equal ranks resolve to whichever comes first in the
        // input.
        var winner = list.Select(o => o.orchState).OrderByDescending(Rank).First();
        // Soft pause is reported only when the winner is Running and every Running orchestrator
        // has it set. For example, (Running, true), (Running, false) and (HardPaused, true) give
        // (Running, false).
        var softAgg = winner == OrchestratorState.Running && list.Where(o => o.orchState == OrchestratorState.Running).All(o => o.softPause);
        // Example: (WaitingForWork, false) and (PausedForLimit, true) give (PausedForLimit,
        // false), since the flag only survives a Running winner. A lone (SoftPaused, false) gives
        // (Running, true).
        return (winner, softAgg);
    }
}

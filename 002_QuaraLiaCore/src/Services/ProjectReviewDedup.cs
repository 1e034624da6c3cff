using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Per-project, per-kind in-flight guard for project-review runs. Pure: the
/// "already running" decision is read off the persisted backlog (no module
/// state), so a second request while the first is still queued/running is
/// rejected before it spawns, even on a freshly-constructed service graph.
/// </summary>
public static class ProjectReviewDedup
{
    // Terminal statuses — a project-review feature in one of these no longer
    // blocks a new run (a fresh review after the previous one finished/failed).
    private static readonly HashSet<FeatureStatus> TerminalStatuses =
    [
        FeatureStatus.Done,
        FeatureStatus.Cancelled,
        FeatureStatus.PlanningFailed,
    ];

    /// <summary>
    /// Returns true when <paramref name="features"/> contains a non-terminal
    /// project-review feature for <paramref name="projectPath"/>. Path match is
    /// the same case-insensitive, separator-normalized comparison the project
    /// feature watcher uses (<see cref="PathHelper.PathEqualsSafe"/>).
    /// </summary>
    public static bool HasActiveReview(IReadOnlyList<BacklogFeature> features, string projectPath)
        => HasActiveReview(features, projectPath, AuditKind.Bugs);

    /// <summary>
    /// Dedup key is <c>(projectPath, kind)</c>. A Bugs review in flight
    /// does NOT block a Refactor review on the same project (and vice-versa) — they
    /// audit different things and may legitimately overlap.
    /// </summary>
    public static bool HasActiveReview(
        IReadOnlyList<BacklogFeature> features, string projectPath, AuditKind kind)
    {
        // A null list or an empty path can match nothing, so the guard reports no active review
        // and lets the run proceed.
        if (features == null || string.IsNullOrEmpty(projectPath)) return false;
        foreach (BacklogFeature f in features)
        {
            if (!f.IsProjectReview) continue;
            // Kind is checked before path because the key is (path, kind). The one-argument
            // overload always checks Bugs.
            if (f.ReviewKind != kind) continue;
            // Any status outside TerminalStatuses counts as in flight, so a status not listed
            // there blocks a new run.
            if (TerminalStatuses.Contains(f.Status)) continue;
            // A review with no stored path cannot be tied to a project, so it never blocks one.
            if (string.IsNullOrEmpty(f.ProjectPath)) continue;
            if (PathHelper.PathEqualsSafe(f.ProjectPath, projectPath))
                return true;
        }
        return false;
    }
}

using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The team strip's pipeline counters, shared by the strip, the backlog and the secretary
/// dashboard so they all count the same tasks: live (not cancelled) tasks, epic cards excluded
/// since they only group their children.
/// </summary>
public static class TeamStripTally
{
    public static IEnumerable<BacklogFeature> CountableTasks(IEnumerable<BacklogFeature> features) =>
        features.Where(f => f != null && !f.IsEpic && f.Status != FeatureStatus.Cancelled);

    /// <summary>
    /// Backlog (planned or waiting on the user), planning, paused, queued, executing, done, and the
    /// total of countable tasks.
    /// </summary>
    public static (int Backlog, int Planning, int Paused, int Queued, int Executing, int Done, int Total) Count(
        IEnumerable<BacklogFeature> features)
    {
        var tasks = CountableTasks(features).ToList();
        int Count(params FeatureStatus[] statuses) => tasks.Count(f => statuses.Contains(f.Status));
        return (
            Count(FeatureStatus.PlanReady, FeatureStatus.PlanApproved, FeatureStatus.AwaitingUser, FeatureStatus.PlanningFailed),
            Count(FeatureStatus.Planning),
            Count(FeatureStatus.Paused),
            Count(FeatureStatus.Queued),
            Count(FeatureStatus.InProgress),
            Count(FeatureStatus.Done),
            tasks.Count);
    }
}

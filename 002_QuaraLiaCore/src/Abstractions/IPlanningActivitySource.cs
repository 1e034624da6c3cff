namespace QuaraLia.Core.Abstractions;

/// <summary>
/// A planner whose running planning and discussion chats join the activity fold
/// (ActivityAggregator.RegisterPlanner).
/// </summary>
public interface IPlanningActivitySource
{
    IReadOnlyCollection<string> PlanningFeatureIds { get; }
    IReadOnlyCollection<string> DiscussionFeatureIds { get; }
    DateTime? GetSessionStartedAt(string featureId);
    event Action? OnPlanningActivityChanged;
}

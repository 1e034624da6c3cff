namespace QuaraLia.Core.Abstractions;

public interface IPlanningStarter
{
    void StartPlanning(BacklogFeature feature, string? dependencyContext = null);

    bool IsPlanning(string featureId);

    DateTime? GetSessionStartedAt(string featureId);

    void StopPlanning(string featureId);

    void StopDiscussion(string featureId);

    string GetSessionId(string featureId);

    IReadOnlyCollection<string> PlanningFeatureIds { get; }

    IReadOnlyCollection<string> DiscussionFeatureIds { get; }

    event Action<string, string>? OnQuestionAsked;

    event Action<string, string, string, List<BacklogPhase>>? OnPlanReady;

    event Action<string, string, string, List<SubTaskPlan>?>? OnEpicPlanReady;

    event Action<string, string>? OnPlannerError;

    event Action<string>? OnPlanEmpty;
}

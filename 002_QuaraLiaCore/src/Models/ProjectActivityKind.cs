namespace QuaraLia.Core.Models;

/// <summary>Kind of one live activity shown for a project (contract token in ActivityKindNames).</summary>
public enum ProjectActivityKind
{
    MainChat,
    PendingQuestion,
    SubChat,
    TeamWorker,
    ProjectReview,
    BackgroundActivity,
    ScheduledRun,
    Planning,
}

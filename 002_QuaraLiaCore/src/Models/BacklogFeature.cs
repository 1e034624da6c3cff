namespace QuaraLia.Core.Models;

/// <summary>
/// One feature (or epic) of a project's team backlog: the idea, its planning state, its phases,
/// its place in the queue and what happened to it. Persisted as JSON by the backlog service.
/// </summary>
public class BacklogFeature
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string ProjectPath { get; set; } = "";
    public string RawIdea { get; set; } = "";
    public string Title { get; set; } = "";
    public string? UserContext { get; set; }
    public FeatureStatus Status { get; set; } = FeatureStatus.Planning;
    public int Priority { get; set; }

    /// <summary>Explicit queue position; null sorts after every ordered feature.</summary>
    public int? QueueOrder { get; set; }

    public List<BacklogPhase> Phases { get; set; } = new();

    // --- Epics ---
    public bool IsEpic { get; set; }
    public string? ParentId { get; set; }
    public List<SubTaskPlan> PendingSubTasks { get; set; } = new();
    public List<string> DependsOn { get; set; } = new();

    // --- Planning ---
    public string? PlannerSessionId { get; set; }
    public string? PlannerQuestion { get; set; }
    public bool NeedsUserInput { get; set; }
    public AwaitingUserReason? AwaitingReason { get; set; }
    public int PlanningEmptyAttempts { get; set; }
    public int PlanningOrphanAttempts { get; set; }
    public DateTime? LastPlanningOrphanAttemptAt { get; set; }
    public int UnplannedRequeueAttempts { get; set; }
    public string? PlanReviewVerdict { get; set; }
    public List<string> PlanReviewSuggestions { get; set; } = new();
    public string? PlanReviewComments { get; set; }
    public bool PlanReviewMayBeTruncated { get; set; }
    public bool ReviewDismissed { get; set; }
    public string? HandoffInstructions { get; set; }

    /// <summary>Set when the feature was filed to the backlog only: a ready plan waits for approval.</summary>
    public bool BacklogOnly { get; set; }

    // --- Origin ---
    public string? CreatedBy { get; set; }
    public string? CreatedByChatId { get; set; }
    public bool NeedsTriage { get; set; }
    public bool IsProjectReview { get; set; }
    public AuditKind ReviewKind { get; set; }

    // --- Run state ---
    public bool PausedByUser { get; set; }
    public bool CancelledByUser { get; set; }
    public bool IntegrationReviewPending { get; set; }
    public string? ErrorSummary { get; set; }
    public string? ErrorDetails { get; set; }
    public string? RejectionReason { get; set; }
    public DateTime? FailureRoutedAt { get; set; }
    public int FailureRouteCount { get; set; }
    public List<string> SessionHistoryPaths { get; set; } = new();

    // --- Auto commit ---
    public bool AutoCommitPushOnDone { get; set; }
    public DateTime? AutoCommitCompletedAt { get; set; }
    public string? AutoCommitHash { get; set; }

    // --- Times ---
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? ArchivedAt { get; set; }
}

namespace QuaraLia.Core.Models;

public enum PhaseStatus
{
    Pending,
    InProgress,
    InReview,
    Done,
    Failed,
    /// <summary>
    /// Terminal state once the review-round cap is hit without consensus; it is distinct from
    /// Failed.
    /// </summary>
    MaxReviewReached,
    /// <summary>Terminal state of a phase handed to the user instead of being approved or failed.</summary>
    Escalated
}

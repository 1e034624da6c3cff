/*
 * Wraps a backlog phase and its feature ID for display, turning the phase's status, timestamps and
 * review counters into short labels and flags. Every value is recomputed from the wrapped phase on
 * each read, so nothing is cached here.
 */
using QuaraLia.Core.Models;

namespace QuaraLia.ViewModels;

public class PhaseDisplayItem
{
    /// <summary>
    /// Upper bound shown in the in-review round counter; it defaults to 22 when the caller passes
    /// nothing.
    /// </summary>
    private readonly int _maxReviewRetries;

    public BacklogPhase Phase { get; }
    public string FeatureId { get; }

    public PhaseDisplayItem(BacklogPhase phase, string featureId, int maxReviewRetries = 22)
    {
        Phase = phase;
        FeatureId = featureId;
        _maxReviewRetries = maxReviewRetries;
    }

    /// <summary>
    /// Any status not listed falls back to the same icon as Pending.
    /// </summary>
    public string StatusIcon => Phase.Status switch
    {
        PhaseStatus.Completed => "[v]",
        PhaseStatus.InProgress => "[>]",
        PhaseStatus.InReview => "[R]",
        PhaseStatus.Pending => "[-]",
        PhaseStatus.Failed => "[!]",
        PhaseStatus.MaxReviewReached => "[~]",
        _ => "[-]"
    };

    public string Title => Phase.Title;

    public string? Plan => Phase.Plan;
    public bool HasPlan => !string.IsNullOrEmpty(Phase.Plan);

    public string? AcceptanceCriteria => Phase.AcceptanceCriteria;
    public bool HasAcceptanceCriteria => !string.IsNullOrEmpty(Phase.AcceptanceCriteria);

    public string TimeText
    {
        get
        {
            // A completion time takes precedence over a start time, and both are shown in local
            // time; the result is empty when neither is set.
            if (Phase.CompletedAt.HasValue)
                return Phase.CompletedAt.Value.ToLocalTime().ToString("HH:mm");
            if (Phase.StartedAt.HasValue)
                return Phase.StartedAt.Value.ToLocalTime().ToString("HH:mm");
            return "";
        }
    }

    public string StatusText
    {
        get
        {
            // The suffix is added only for Completed and MaxReviewReached, and is omitted when the
            // reviewer never ran.
            var retryCount = Phase.ReviewerExecutions;
            var retrySuffix = retryCount > 0
                ? $" ({retryCount} {BacklogPhase.RoundWord(retryCount)})"
                : "";

            // The round number is capped at the maximum: with a maximum of 22, 3 completed rounds
            // show "(4/22)", while 25 completed rounds show "(22/22)".
            int roundNumber = Math.Min(_maxReviewRetries, Phase.ReviewRoundsCompleted + 1);
            var retryAttempt = Phase.Status == PhaseStatus.InReview
                ? $" ({roundNumber}/{_maxReviewRetries})"
                : "";

            return Phase.Status switch
            {
                PhaseStatus.Completed => $"done{retrySuffix}",
                PhaseStatus.InProgress => "in progress",
                PhaseStatus.InReview => $"in review{retryAttempt}",
                PhaseStatus.Pending => "pending",
                PhaseStatus.Failed => "failed",
                PhaseStatus.MaxReviewReached => $"max re-review reached{retrySuffix}",
                _ => ""
            };
        }
    }

    public bool IsMaxReviewReached => Phase.Status == PhaseStatus.MaxReviewReached;
}

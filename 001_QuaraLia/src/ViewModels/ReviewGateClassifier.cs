using System;

namespace QuaraLia.ViewModels;

public enum ReviewGateAction { Start, WaitPaused, WaitLimit }

/// <summary>
/// Reason is "" for Start. ResumeAt is set only by WaitLimit, and may be null there too.
/// </summary>
public readonly record struct ReviewGateDecision(
    ReviewGateAction Action,
    string Reason,
    DateTime? ResumeAt)
{
    public static ReviewGateDecision Start() => new(ReviewGateAction.Start, "", null);
    public static ReviewGateDecision WaitPaused(string reason) => new(ReviewGateAction.WaitPaused, reason, null);
    public static ReviewGateDecision WaitLimit(string reason, DateTime? resumeAt)
        => new(ReviewGateAction.WaitLimit, reason, resumeAt);
    /// <summary>
    /// Any action other than Start means the review waits.
    /// </summary>
    public bool ShouldWait => Action is ReviewGateAction.WaitPaused or ReviewGateAction.WaitLimit;
}

/// <summary>
/// Decides whether a review round may start: a review the user paused waits for the resume, one
/// on an account at its usage limit waits for the limit's reset (a forced resume passes the limit
/// as not reached); otherwise it starts.
/// </summary>
public static class ReviewGateClassifier
{
    public static ReviewGateDecision Classify(bool userPaused, bool usageLimited, DateTime? limitResetsAt) =>
        userPaused ? ReviewGateDecision.WaitPaused("The review is paused; resume it to go on.")
        : usageLimited ? ReviewGateDecision.WaitLimit("The review waits for the usage limit to reset.", limitResetsAt)
        : ReviewGateDecision.Start();
}

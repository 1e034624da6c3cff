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

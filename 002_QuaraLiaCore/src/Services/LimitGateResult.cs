namespace QuaraLia.Core.Services;

/// <summary>
/// Outcome of the 5h/7d limit gate: whether to pause, why, and when to resume.
/// </summary>
public readonly struct LimitGateResult
{
    public bool ShouldPause { get; }
    /// <summary>
    /// default(LimitGateResult) leaves Reason null, while Allow() sets an empty string.
    /// </summary>
    public string Reason { get; }
    public DateTime? ResumeAt { get; }

    public LimitGateResult(bool shouldPause, string reason, DateTime? resumeAt)
    {
        ShouldPause = shouldPause;
        Reason = reason;
        ResumeAt = resumeAt;
    }

    public static LimitGateResult Allow() => new(false, "", null);
}

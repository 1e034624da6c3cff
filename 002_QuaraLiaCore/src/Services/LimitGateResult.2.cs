/*
 * Holds one immutable gate decision: whether to pause, the reason to show, and when to retry.
 */
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>Decision from <see cref="LimitGovernor"/>.CheckGate.</summary>
public readonly struct LimitGateResult
{
    public bool ShouldPause { get; }
    public string Reason { get; }
    /// <summary>
    /// Set to the session or weekly reset time of whichever ceiling caused the pause. It is null
    /// when allowed.
    /// </summary>
    public DateTime? ResumeAt { get; }

    public LimitGateResult(bool shouldPause, string reason, DateTime? resumeAt)
    {
        ShouldPause = shouldPause;
        Reason = reason;
        ResumeAt = resumeAt;
    }

    public static LimitGateResult Allow() => new(false, "", null);
}

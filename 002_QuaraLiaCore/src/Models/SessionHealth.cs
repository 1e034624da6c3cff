namespace QuaraLia.Core.Models;

/// <summary>
/// Session health state machine to replace bool-based health tracking.
/// </summary>
public enum SessionHealth
{
    /// <summary>
    /// Single state value replacing separate boolean flags, so only one health condition holds at a
    /// time.
    /// </summary>
    Healthy,
    Stalled,
    Error,
    RateLimited,
    Stopped
}

namespace QuaraLia.Core.Abstractions;

/// <summary>
/// Hard-latch state machine checked at orchestrator iteration boundaries.
/// Lives in Core (not Admin) so the orchestrator rewire targets Core code only.
/// </summary>
public enum LimitState
{
    /// <summary>
    /// Any non-Ok value pauses the orchestrator; the state is re-checked only at iteration
    /// boundaries, not mid-item.
    /// </summary>
    Ok,
    LimitedSession,   // session bucket ≥ ceiling
    LimitedWeekly,    // weekly bucket ≥ ceiling
}

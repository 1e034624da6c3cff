namespace QuaraLia.Core.Services;

/// <summary>
/// Lifecycle phase of the orchestrator's single active session. Drives which
/// prompt/callback set is in effect (development/review/testing) and which
/// team-file status transition each phase end applies.
/// </summary>
public enum SessionPhase
{
    /// <summary>
    /// Each fixing phase follows the phase whose findings it addresses: FixingIssues after Review,
    /// FixingTestIssues after Testing.
    /// </summary>
    Development,
    Review,
    FixingIssues,
    Testing,
    FixingTestIssues,
}

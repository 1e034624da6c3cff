namespace QuaraLia.Core.Services;

/// <summary>
/// Feature 23: Tester verdict (Codex tri-state).
/// </summary>
public enum TestVerdict
{
    /// <summary>
    /// None means the tester gave no verdict, which is distinct from Fail.
    /// </summary>
    None,
    Pass,
    Fail,
}

/// <summary>
/// Feature 23: Test queue item status.
/// </summary>
public enum TestQueueStatus
{
    Pending,
    Running,
    Fixing,
    Passed,
    /// <summary>Passed after a fix cycle; FixedVerified once a re-test confirmed the fix.</summary>
    Fixed,
    FixedVerified,
    Failed,
    Error,
    Skipped,
    /// <summary>
    /// Inconclusive is kept apart from Failed so an unclear run is not treated as a real failure.
    /// </summary>
    Inconclusive,
}

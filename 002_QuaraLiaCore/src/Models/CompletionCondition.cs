namespace QuaraLia.Core.Models;

/// <summary>
/// Condition under which a cron schedule run is considered complete and its
/// Schedule may disable.
/// </summary>
public enum CompletionCondition
{
    /// <summary>
    /// Never keeps the schedule active indefinitely; Always completes after the first run.
    /// </summary>
    Never,
    Always,
    /// <summary>
    /// OnNonZero completes on a non-zero exit code; OnStdoutMatch completes when the run's stdout
    /// matches.
    /// </summary>
    OnNonZero,
    OnStdoutMatch
}

namespace QuaraLia.Core.Abstractions;

/// <summary>
/// Read interface over real-time usage data obtained from the Anthropic Usage API.
/// Core's LimitGovernor reads these properties when UsageApiMode is enabled.
/// </summary>
public interface IUsageReadModel
{
    /// <summary>
    /// Utilization figures are read by the governor and compared against its integer ceilings.
    /// </summary>
    double SessionUtilization { get; }
    double WeeklyUtilization { get; }
    double DailyUtilization { get; }

    /// <summary>
    /// Null when the API gave no reset time; callers must not assume a reset deadline exists.
    /// </summary>
    DateTime? SessionResetsAt { get; }
    DateTime? WeeklyResetsAt { get; }
    DateTime? DailyResetsAt { get; }

    /// <summary>When a fetch last succeeded, and when one was last attempted; null before the first.</summary>
    DateTime? LastSuccessfulFetchUtc { get; }
    DateTime? LastFetchEvaluatedUtc { get; }

    bool IsRateLimited { get; }

    /// <summary>The end of the usage endpoint's own rate-limit backoff, when one is in force.</summary>
    DateTime? RateLimitedUntilUtc { get; }

    UsageFetchError LastFetchError { get; }

    /// <summary>Raised on the UI thread after usage data is refreshed.</summary>
    event Action? OnUsageUpdated;

    /// <summary>Raised when the API response indicates a rate-limit state changed.</summary>
    event Action<bool>? OnRateLimitChanged;

    /// <summary>Triggers an immediate fetch outside the normal poll cadence.</summary>
    Task RefreshAsync();
}

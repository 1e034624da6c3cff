using QuaraLia.Core.Models;

namespace QuaraLia.Core.Abstractions;

/// <summary>
/// Sentinelle pour un état usage inconnu. Valeurs neutres :
/// utilisations 0 %, resets null, fetch jamais tenté.
/// Singleton immuable — jamais de mutation, les events ne sont jamais levés.
/// </summary>
public sealed class UnknownUsageReadModel : IUsageReadModel
{
    public static readonly UnknownUsageReadModel Instance = new();

    /// <summary>
    /// Private, so Instance is the only object of this type, and callers can test for unknown usage
    /// by reference against Instance.
    /// </summary>
    private UnknownUsageReadModel()
    {
    }

    public double SessionUtilization => 0;
    public double WeeklyUtilization => 0;
    public double DailyUtilization => 0;
    public DateTime? SessionResetsAt => null;
    public DateTime? WeeklyResetsAt => null;
    public DateTime? DailyResetsAt => null;
    public DateTime? LastSuccessfulFetchUtc => null;
    public DateTime? LastFetchEvaluatedUtc => null;
    public bool IsRateLimited => false;
    public DateTime? RateLimitedUntilUtc => null;
    public UsageFetchError LastFetchError => UsageFetchError.Internal;

    public event Action? OnUsageUpdated;
    public event Action<bool>? OnRateLimitChanged;

    /// <summary>
    /// Completes at once without fetching, so awaiting it never changes any value here.
    /// </summary>
    public Task RefreshAsync() => Task.CompletedTask;
}

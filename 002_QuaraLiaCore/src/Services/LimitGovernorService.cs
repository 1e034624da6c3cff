/*
 * Tracks whether the machine has reached the 100% line on the weekly or session window, or is rate
 * limited, and caches that verdict in a volatile field. The constructor computes the first verdict
 * and then subscribes to the usage read model's update and rate-limit events. Each event
 * recomputes the verdict and raises OnLimitStateChanged only when it differs from the cached one.
 */
using System;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Services;

public sealed class LimitGovernorService : QuaraLia.Core.Abstractions.ILimitGovernor
{
    public const double LimitThreshold = 100;

    private readonly IUsageReadModel _usage;
    private volatile LimitState _state;

    public LimitGovernorService(IUsageReadModel usage)
    {
        _usage = usage;
        // State already holds a computed value before any handler is attached.
        _state = Compute();
        _usage.OnUsageUpdated += OnUsageChanged;
        _usage.OnRateLimitChanged += OnRateLimitChanged;
    }

    public LimitState State => _state;
    public event Action<LimitState>? OnLimitStateChanged;

    // Bucket-accurate resume time: Session → session reset, Weekly → weekly
    // reset.
    public DateTime? NextResetUtc => _state switch
    {
        LimitState.LimitedSession => _usage.SessionResetsAt,
        LimitState.LimitedWeekly => _usage.WeeklyResetsAt,
        _ => null
    };

    /// <summary>
    /// This reads the usage model live rather than the cached state, so it can disagree with State
    /// until the next event.
    /// </summary>
    public bool CanResume()
        => _usage.SessionUtilization < LimitThreshold &&
           _usage.WeeklyUtilization < LimitThreshold &&
           !_usage.IsRateLimited;

    public Task RefreshAsync() => _usage.RefreshAsync();

    private void OnUsageChanged()
    {
        Recompute();
    }

    private void OnRateLimitChanged(bool isRateLimited)
    {
        Recompute();
    }

    private void Recompute()
    {
        var next = Compute();
        // Returning early on an unchanged verdict keeps repeated usage updates from re-raising
        // OnLimitStateChanged.
        if (next == _state)
            return;

        _state = next;
        OnLimitStateChanged?.Invoke(next);
    }

    private LimitState Compute()
    {
        // Weekly is the real ruin threshold, so
        // it wins when both are at/over 100.
        if (_usage.WeeklyUtilization >= LimitThreshold)
            return LimitState.LimitedWeekly;

        // A rate limit with both utilizations under 100 is reported as LimitedSession, so
        // NextResetUtc then gives the session reset time.
        if (_usage.SessionUtilization >= LimitThreshold || _usage.IsRateLimited)
            return LimitState.LimitedSession;

        return LimitState.Ok;
    }
}

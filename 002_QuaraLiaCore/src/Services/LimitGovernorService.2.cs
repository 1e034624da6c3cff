using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Services;

/// <summary>Pure-logic limit governor: maps `IUsageReadModel` state to `LimitState` enum.</summary>
public sealed class LimitGovernorService : QuaraLia.Core.Abstractions.ILimitGovernor
{
    private readonly QuaraLia.Core.Abstractions.IUsageReadModel _usage;
    /// <summary>
    /// Written by Recompute and read through State without a lock; volatile makes each write
    /// visible to later reads.
    /// </summary>
    private volatile QuaraLia.Core.Abstractions.LimitState _state;

    public QuaraLia.Core.Abstractions.LimitState State => _state;
    public DateTime? NextResetUtc => State switch
    {
        QuaraLia.Core.Abstractions.LimitState.LimitedSession => _usage.SessionResetsAt,
        QuaraLia.Core.Abstractions.LimitState.LimitedWeekly => _usage.WeeklyResetsAt,
        _ => null,
    };

    public event Action<LimitState>? OnLimitStateChanged;

    /// <param name="usage"><see cref="IUsageReadModel"/>; subscribes to usage/rate-limit projections.</param>
    public LimitGovernorService(QuaraLia.Core.Abstractions.IUsageReadModel usage)
    {
        _usage = usage;
        // The initial state is computed before subscribing, so no change event fires for it.
        _state = Compute();
        _usage.OnUsageUpdated += OnUsageChanged;
        _usage.OnRateLimitChanged += OnRateLimitChanged;
    }

    /// <summary>True when both session and weekly utilization are below <c>LimitThreshold</c> and no recent 429.</summary>
    public bool CanResume() => _usage.SessionUtilization < LimitThreshold && _usage.WeeklyUtilization < LimitThreshold && !_usage.IsRateLimited;

    /// <inheritdoc cref="IUsageReadModel.RefreshAsync"/>
    public Task RefreshAsync() => _usage.RefreshAsync();

    private void OnUsageChanged() { Recompute(); }
    private void OnRateLimitChanged(bool _) { Recompute(); }

    private void Recompute()
    {
        var newState = Compute();
        // The event fires only on a real state change, not on every usage or rate-limit update.
        if (newState == _state) return;
        _state = newState;
        OnLimitStateChanged?.Invoke(newState);
    }

    private LimitState Compute()
    {
        // Weekly is checked first, so with both at 100 the state is weekly and NextResetUtc gives
        // the weekly reset. A rate limit with low usage counts as session-limited.
        if (_usage.WeeklyUtilization >= LimitThreshold) return LimitState.LimitedWeekly;
        if (_usage.SessionUtilization >= LimitThreshold || _usage.IsRateLimited) return LimitState.LimitedSession;
        return LimitState.Ok;
    }

    /// <summary>Threshold (percent) at which the governor considers usage "limited".</summary>
    public const double LimitThreshold = 100.0;
}

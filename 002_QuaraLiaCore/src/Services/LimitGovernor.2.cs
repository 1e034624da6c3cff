using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Enforces the user's orchestration budget: WorkflowService must not start a step
/// once utilization >= the ceiling, leaving the remaining headroom free for
/// interactive Claude Code sessions.
/// Uses live usage via <see cref="UsageService"/>. Reserved % from AppSettings.
/// </summary>
public sealed class LimitGovernor : ILimitGovernor
{
    private readonly UsageService _usage;
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly UsageRatioService _usageRatio;
    private readonly TokenUsageStatsService _tokenStats;

    public LimitGovernor(
        UsageService usage,
        AppSettings settings,
        SettingsService settingsService,
        UsageRatioService usageRatio,
        TokenUsageStatsService tokenStats)
    {
        _usage = usage;
        _settings = settings;
        _settingsService = settingsService;
        _usageRatio = usageRatio;
        _tokenStats = tokenStats;
    }

    // Minimum number of samples before the predictive gate is used.
    private const int PredictiveMinSamples = 10;
    /// <summary>
    /// Percentiles cover the seven days ending at the moment of the check.
    /// </summary>
    private static readonly TimeSpan PredictiveWindow = TimeSpan.FromDays(7);

    public double SessionUtilization => _usage.SessionUtilization;
    public double WeeklyUtilization => _usage.WeeklyUtilization;

    /// <summary>Session ceiling % = 100 - reserved (so 25% reserved → 75% ceiling)</summary>
    public int SessionCeiling => 100 - Math.Clamp(_settings.ReservedSessionPct, 0, 100);

    /// <summary>Weekly ceiling % = 100 - reserved</summary>
    public int WeeklyCeiling => 100 - Math.Clamp(_settings.ReservedWeeklyPct, 0, 100);

    public LimitGateResult CheckThresholdGate()
    {
        // Session is checked first, so when both are over, the resume time is the session reset.
        if (SessionUtilization >= SessionCeiling)
            return new LimitGateResult(true, "Paused: reserved budget", _usage.SessionResetsAt);
        if (WeeklyUtilization >= WeeklyCeiling)
            return new LimitGateResult(true, "Paused: reserved budget", _usage.WeeklyResetsAt);
        return LimitGateResult.Allow();
    }

    public LimitGateResult CheckGate(TokenUsageRecordType type)
    {
        // A predictive result wins when present; null falls through to the threshold check, and
        // both paths use the same reason text.
        return TryPredictiveGate(type) ?? CheckThresholdGate();
    }

    /// <summary>Predictive gate: pause when this record type's 7-day P95 would PUSH
    /// utilization across a ceiling. Percentages come from the calibration ratios
    /// (UsageRatioService.GetSessionPercent/GetWeeklyPercent).
    /// <see langword="null"/> when there is no actionable predictive signal (gate off, ratios not ready,
    /// insufficient samples for this type) — the caller falls back to the pure threshold gate.</summary>
    private LimitGateResult? TryPredictiveGate(TokenUsageRecordType type)
    {
        // Each early null sends the caller to the plain threshold gate.
        if (!_settings.PredictiveLimitGateEnabled) return null;
        if (_usageRatio.Status != CalibrationStatus.Ready) return null;

        var now = DateTime.UtcNow;
        var stats = _tokenStats.GetPercentilesByRecordType(now - PredictiveWindow, now);
        if (!stats.TryGetValue(type, out var typeStat) || typeStat.SampleCount < PredictiveMinSamples)
            return null; // cold-start: no per-type signal yet

        // P95 is truncated to whole tokens before it is converted to percentages.
        var p95 = (long)typeStat.P95;

        // Pause only the FIRST time demand would cross the ceiling; never gate on already having
        // passed the threshold.
        if (SessionCeiling < 100)
        {
            var sessionPct = _usageRatio.GetSessionPercent(p95);
            // Example: ceiling 75, utilization 60, P95 worth 20% gives 80 > 75, so pause. A step
            // whose cost alone exceeds the ceiling is not paused here and falls to the later
            // checks.
            if (sessionPct is { } sp && sp <= SessionCeiling
                && SessionUtilization + sp > SessionCeiling)
                return new LimitGateResult(true, "Paused: reserved budget", _usage.SessionResetsAt);
        }

        // A ceiling of 100, meaning nothing reserved, skips prediction for that window.
        if (WeeklyCeiling < 100)
        {
            var weeklyPct = _usageRatio.GetWeeklyPercent(p95);
            // Same rule as the session check, against the weekly ceiling and weekly reset.
            if (weeklyPct is { } wp && wp <= WeeklyCeiling
                && WeeklyUtilization + wp > WeeklyCeiling)
                return new LimitGateResult(true, "Paused: reserved budget", _usage.WeeklyResetsAt);
        }

        return null; // predictive demand within budget — allow
    }
}

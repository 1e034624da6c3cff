using System;
using System.Threading;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

//
// Ceiling-vs-reserve (Option C): the reserve is the interactive capacity carved out of the 5h budget
// and exempt from orchestrator spend; the CEILING is what remains, i.e. 100 − reservePct. The gate
// compares observed utilization to the ceiling, so reserving N% structurally becomes a 100 − N%
// ceiling. The admissibility verdict, the predictive projection and the parked-window check all
// measure against this ceiling rather than against the 100% ruin line.
// ReservedSessionPct/ReservedWeeklyPct keep their meaning of capacity reserved FOR interactive use in
// settings and the UI; the ceiling is their complement, derived here.
//

public sealed class LimitGovernor : ILimitGovernor
{
    /*
     * Minimum samples this record type must have in the rolling week before the predictive gate
     * trusts its p95. With fewer, the predictive gate stands aside (threshold-only): with only a
     * handful of samples the p95 is close to the max of the observations, and a single burst-heavy
     * type would hard-gate new work against its *own* worst case.
     */
    const int PredictiveMinSamples = 10;
    readonly UsageService _usage;
    readonly AppSettings _settings;
    readonly SettingsService _settingsService;
    readonly UsageRatioService _usageRatio;
    readonly TokenUsageStatsService _tokenStats;

    // Source of the active count for the adaptive reserve.
    // Null seam, or a seam that throws, degrades to the CONFIGURED reserve — the overload stays safe and deterministic.
    Func<int>? _activeTokenSpendingCount;
    /// <summary>
    /// Per instance, so each governor logs its first seam failure once and stays quiet after that.
    /// </summary>
    int _seamFailureLogged;

    public LimitGovernor(UsageService usage, AppSettings settings, SettingsService settingsService,
                         UsageRatioService usageRatio, TokenUsageStatsService tokenStats)
    {
        _usage = usage;
        _settings = settings;
        _settingsService = settingsService;
        _usageRatio = usageRatio;
        _tokenStats = tokenStats;
    }

    // The count of busy token-spending work that drives the adaptive reserve.
    // A numeric 0 is a real answer and is passed to the adaptive policy as such.
    // Null (unwired) or a seam that throws degrades to the CONFIGURED reserve, fail-safe.
    // Volatile publication so a reader never sees a stale delegate if the host assigns it while a gate thread reads.
    public Func<int>? ActiveTokenSpendingCount
    {
        get => Volatile.Read(ref _activeTokenSpendingCount);
        set => Volatile.Write(ref _activeTokenSpendingCount, value);
    }

    public double SessionUtilization => _usage.SessionUtilization;
    public double WeeklyUtilization => _usage.WeeklyUtilization;

    // The ceiling = 100 − reserve (Option C). Symmetric clamp on both sides: a negative reserve is
    // treated as 0 (no carve-out, full budget usable), an over-100 reserve as 100 (nothing usable,
    // everything parks). Deterministic at every boundary.
    public static int CeilingFromReserve(int reservePct)
        => 100 - Math.Clamp(reservePct, 0, 100);

    /// <summary>
    /// Each property read samples the seam separately, so SessionCeiling and WeeklyCeiling may
    /// reflect different counts.
    /// </summary>
    public int SessionCeiling => CeilingFromReserve(SessionReserveInForce());
    public int WeeklyCeiling => CeilingFromReserve(WeeklyReserveInForce());

    /// <summary>The reserve actually enforced this instant — adaptive in Auto, the operator's value in Manual / while the count is unknown.</summary>
    public int CurrentSessionReservePct => SessionReserveInForce();
    public int CurrentWeeklyReservePct => WeeklyReserveInForce();

    /// <summary>The operator's configured reserve, independent of the adaptive computation.</summary>
    public int ConfiguredSessionReservePct => _settings.ReservedSessionPct;
    public int ConfiguredWeeklyReservePct => _settings.ReservedWeeklyPct;

    /// <summary>When the utilization the ceiling is measured against was OBSERVED — the manual-banner's basis.</summary>
    public DateTime? UsageMeasuredAtUtc => _usage.LastSuccessfulFetchUtc;

    // The reserve in force: with a known count (Auto mode), the adaptive policy's reserve for that count;
    // in Manual mode or while the count is unknown, the operator's configured reserve.
    int SessionReserveInForce() => SessionReserveInForce(TryActiveTokenSpendingCount());
    int WeeklyReserveInForce() => WeeklyReserveInForce(TryActiveTokenSpendingCount());

    // Overloads taking the count itself so one evaluation can hold ONE count across both reserves,
    // instead of re-reading the seam per reserve.
    int SessionReserveInForce(int? activeCount) =>
        activeCount is { } count ? AdaptiveLimitPolicy.SessionReservePctCeil(count) : _settings.ReservedSessionPct;

    int WeeklyReserveInForce(int? activeCount) =>
        activeCount is { } count ? AdaptiveLimitPolicy.WeeklyReservePctCeil(count) : _settings.ReservedWeeklyPct;

    internal int? TryActiveTokenSpendingCount()
    {
        // Manual mode: one branch on the raw setting returns the pre-Auto path with no count read at all.
        if (_settings.LimitControlMode != LimitControlMode.Auto) return null;

        var seam = ActiveTokenSpendingCount;
        if (seam == null) return null;
        try
        {
            // A negative count from the seam is treated as 0.
            return Math.Max(0, seam());
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref _seamFailureLogged, 1) == 0)
                CoreDiagnostics.Log("LIMIT_GOVERNOR", $"ActiveTokenSpendingCount seam threw; falling back to static reserve: {ex}");
            return null;
        }
    }

    /// <summary>Normative parked-window policy snapshot evaluated under adaptive reserves.</summary>
    public LimitState ParkedWindow()
    {
        // ONE count for the whole evaluation, so both reserves are computed from the same reading.
        var active = TryActiveTokenSpendingCount();

        // A session-window breach is reported before a weekly one.
        if (SessionUtilization >= CeilingFromReserve(SessionReserveInForce(active)))
            return LimitState.LimitedSession;
        if (WeeklyUtilization >= CeilingFromReserve(WeeklyReserveInForce(active)))
            return LimitState.LimitedWeekly;
        return LimitState.Ok;
    }

    /// <summary>Pure threshold gate: true when utilization is at or above the 100 − reserve ceiling.</summary>
    public LimitGateResult CheckThresholdGate() => CheckThresholdGate(TryActiveTokenSpendingCount());

    LimitGateResult CheckThresholdGate(int? active)
    {
        // The reset time is taken from the bucket that breached, so the caller resumes on the
        // right window.
        if (SessionUtilization >= CeilingFromReserve(SessionReserveInForce(active)))
            return new LimitGateResult(true, "Paused: reserved budget", _usage.SessionResetsAt);
        if (WeeklyUtilization >= CeilingFromReserve(WeeklyReserveInForce(active)))
            return new LimitGateResult(true, "Paused: reserved budget", _usage.WeeklyResetsAt);
        return LimitGateResult.Allow();
    }

    /*
     * Window the predictive gate reads the type's p95 from — the full rolling week, matching the
     * weekly dimension the projection is built on.
     */
    static readonly TimeSpan PredictiveWindow = TimeSpan.FromDays(7);

    /// <summary>The dual-bucket spend gate consulted before any discretionary spend with a known record type.</summary>
    public LimitGateResult CheckGate(TokenUsageRecordType type)
    {
        // The pure threshold gate is the single home of the baseline pause decision.
        // Predictive admission only ever ADDS a rejection on top of it; the two cannot diverge on what the same inputs mean.
        if (!_settings.PredictiveLimitGateEnabled) return CheckThresholdGate();

        // One count per admission decision — the threshold baseline and the predictive projection must agree on it.
        var active = TryActiveTokenSpendingCount();
        // A predictive rejection is returned as is; otherwise the threshold gate decides with the
        // same count.
        return TryPredictiveGate(type, active) ?? CheckThresholdGate(active);
    }

    // The post-spend projection for this type's typical size against BOTH buckets. Null means the predictor cannot speak for this type yet — the caller falls through to the baseline gate, which stays the truth.
    LimitGateResult? TryPredictiveGate(TokenUsageRecordType type, int? active)
    {
        // Ratio source not calibrated: projecting from it would gate on air.
        if (_usageRatio.Status != CalibrationStatus.Ready) return null;

        var now = DateTime.UtcNow;
        // No stats for this type, or fewer than PredictiveMinSamples in the week, means the
        // predictor stays silent.
        if (!_tokenStats.GetPercentilesByRecordType(now - PredictiveWindow, now).TryGetValue(type, out var stats)
            || stats.SampleCount < PredictiveMinSamples)
            return null;

        // The cast truncates toward zero: a p95 of 1234.9 becomes 1234.
        long predicted = (long)stats.P95;
        int sessionCeiling = CeilingFromReserve(SessionReserveInForce(active));
        int weeklyCeiling = CeilingFromReserve(WeeklyReserveInForce(active));

        // Session: this type's typical spend against the current 5h window, only when a reserve is in force
        // and the projected spend itself fits under the ceiling.
        if (sessionCeiling < 100
            && _usageRatio.GetSessionPercent(predicted) is { } sessionPct && sessionPct <= sessionCeiling
            && SessionUtilization + sessionPct > sessionCeiling)
            return new LimitGateResult(true, "Paused: reserved budget", _usage.SessionResetsAt);

        // Weekly: this type's typical spend against the weekly ceiling, under the same conditions.
        if (weeklyCeiling < 100
            && _usageRatio.GetWeeklyPercent(predicted) is { } weeklyPct && weeklyPct <= weeklyCeiling
            && WeeklyUtilization + weeklyPct > weeklyCeiling)
            return new LimitGateResult(true, "Paused: reserved budget", _usage.WeeklyResetsAt);

        // Neither projection crosses its ceiling: the baseline threshold gate keeps its verdict.
        return null;
    }
}

namespace QuaraLia.Core.Services;

/// <summary>
/// Turns an active-call count into percent headroom, and current utilization into the concurrency
/// that headroom allows.
/// </summary>
public static class AdaptiveLimitPolicy
{
    /// <summary>
    /// Session headroom in percent for the given number of active calls: 3% per call
    /// plus 1%, clamped to [0, 100].
    /// </summary>
    public static double SessionReservePct(int activeCount)
    {
        // Negative counts act as zero. For example, 5 calls gives 16%, and 33 calls already
        // reaches 100%.
        double reserve = Math.Max(0, activeCount) * 3.0 + 1.0;
        return Math.Clamp(reserve, 0.0, 100.0);
    }

    /// <summary>
    /// Weekly headroom in percent for the given number of active calls: 0.5% per call
    /// plus 1%, clamped to [0, 100].
    /// </summary>
    public static double WeeklyReservePct(int activeCount)
    {
        // For example, 4 calls gives 3%. The 100% clamp is only reached from 198 calls.
        double reserve = Math.Max(0, activeCount) * 0.5 + 1.0;
        return Math.Clamp(reserve, 0.0, 100.0);
    }

    /// <summary>Same as <see cref="SessionReservePct"/> but rounded up to whole percent.</summary>
    public static int SessionReservePctCeil(int activeCount)
        => (int)Math.Ceiling(SessionReservePct(activeCount));

    /// <summary>Same as <see cref="WeeklyReservePct"/> but rounded up to whole percent.</summary>
    public static int WeeklyReservePctCeil(int activeCount)
        => (int)Math.Ceiling(WeeklyReservePct(activeCount));

    /// <summary>Hard ceiling regardless of headroom — protects against runaway concurrency.</summary>
    private const int ConcurrencyCap = 64;

    /// <summary>
    /// Highest active-call count the current limits can support: starting at 0, K increases
    /// while both utilizations stay below 100 minus the rounded-up reserve for K.
    /// Capped at <see cref="ConcurrencyCap"/>.
    /// </summary>
    public static int MaxAllowedConcurrency(
        double sessionUtilization,
        double weeklyUtilization)
    {
        int maxSession = 0;
        // The loop stops at the first K that does not fit, so no larger K is tried. The result is
        // 0 both when only K=0 fits and when nothing fits. For example, with session 80% and
        // weekly 10%: K=6 needs session < 81 and fits, while K=7 needs < 78 and fails, so the
        // result is 6.
        for (int k = 0; k <= ConcurrencyCap; k++)
        {
            bool fitsSession = sessionUtilization < 100.0 - SessionReservePctCeil(k);
            bool fitsWeekly = weeklyUtilization < 100.0 - WeeklyReservePctCeil(k);
            if (!(fitsSession && fitsWeekly))
                break;
            maxSession = k;
        }
        return maxSession;
    }
}

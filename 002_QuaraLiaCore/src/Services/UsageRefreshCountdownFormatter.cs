using System.Globalization;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure helpers for the Dashboard "next refresh" countdown. Split out so the
/// formatting + overdue/updating-state logic is unit-testable without a UI.
/// </summary>
public static class UsageRefreshCountdownFormatter
{
    /// <summary>
    /// Format the countdown text.
    /// - isFetching == true        → "updating..."
    /// - nextPollUtc == null       → "" (countdown hidden; caller falls back)
    /// - remaining &lt;= 0            → "update due"
    /// - under 1 hour              → "next in [Mm] {Ss}s"
    /// - otherwise                 → "next in {H}h {M}m"
    /// </summary>
    public static string Format(DateTime? nextPollUtc, bool isFetching, DateTime nowUtc)
    {
        if (isFetching)
            return "updating...";

        if (nextPollUtc is not { } when)
            return "";

        var remaining = when - nowUtc;
        // Exactly zero remaining already counts as due.
        if (remaining.TotalSeconds <= 0)
            return "update due";

        // Below 1 minute: show whole seconds only.
        var ic = CultureInfo.InvariantCulture;
        if (remaining.TotalSeconds < 60)
        {
            // Truncates, so 59.9 s shows as "59s".
            var secs = (int)remaining.TotalSeconds;
            return $"next in {secs.ToString(ic)}s";
        }

        // ≥ 1 minute: hours+minutes when ≥ 1h, otherwise minutes+seconds.
        if (remaining.TotalSeconds < 3600)
        {
            // Component values are safe below one hour: 125 s shows as "2m 5s".
            var m = remaining.Minutes;
            var s = remaining.Seconds;
            return $"next in {m.ToString(ic)}m {s.ToString(ic)}s";
        }

        // Truncated total hours, so spans over a day stay in hours, for example "26h 0m". Seconds
        // are dropped, so 3h 59m 59s shows as "3h 59m".
        var h = (int)remaining.TotalHours;
        var mm = remaining.Minutes;
        return $"next in {h.ToString(ic)}h {mm.ToString(ic)}m";
    }
}

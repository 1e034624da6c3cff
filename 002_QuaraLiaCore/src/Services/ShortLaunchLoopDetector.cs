using System;
using System.Collections.Generic;
using System.Linq;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Result of a short-launch-loop evaluation: whether the launch picker should be
/// offered instead of an automatic launch, and the supporting count
/// for the picker's explanation line.
/// </summary>
public sealed class ShortLaunchLoopResult
{
    public bool ShouldShowPicker { get; init; }
    public int ShortLaunchCount { get; init; }
    public string Reason { get; init; } = "";
}

/// <summary>
/// Startup loop-sanity guard: decides whether an automatic launch should instead offer the picker.
///
/// <para>Pure function over the supplied launch history: non-bounced records within a recent
/// window that never settled as a success and started longer ago than the threshold count as
/// short launches; enough of them → offer the picker.</para>
/// The newest non-bounced settled success marks a boundary: records started at or before it
/// are never counted.
/// </summary>
public static class ShortLaunchLoopDetector
{
    /// <param name="records">History records to inspect.</param>
    /// <param name="nowUtc">Injectable clock for deterministic tests.</param>
    /// <param name="window">Recency window in which the short launches must fall.</param>
    /// <param name="shortSessionThreshold">An unsettled record counts once it started longer ago than this.</param>
    /// <param name="minShortLaunches">How many qualifying short launches trigger the picker.</param>
    /// <param name="currentLaunchId">The in-flight launch row, excluded from the count.</param>
    /// <param name="currentVersion">
    /// When non-blank, only records whose <see cref="LaunchHistoryRecord.Version"/> equals it
    /// (case-insensitive) count; null or blank skips the filter.
    /// </param>
    public static ShortLaunchLoopResult Evaluate(
        IReadOnlyList<LaunchHistoryRecord>? records,
        DateTime nowUtc,
        TimeSpan window,
        TimeSpan shortSessionThreshold,
        int minShortLaunches,
        Guid currentLaunchId,
        string? currentVersion = null)
    {
        // A zero or negative minimum is treated as 1, so one short launch is enough.
        var minNeeded = minShortLaunches > 0 ? minShortLaunches : 1;
        // Inclusive: a record started exactly at the cutoff is still counted.
        var cutoff = nowUtc - window;
        var shortCount = 0;

        // Boundary: the newest start time among non-bounced settled successes.
        DateTime? newestSurvived = null;
        if (records != null)
        {
            foreach (var r in records)
            {
                // The boundary ignores the window, the version filter and currentLaunchId, so a
                // settled in-flight row can set it.
                if (r is null || r.Bounced || r.SurvivedUtc is null) continue;
                // Order-independent: the result is the maximum start time among qualifying rows.
                if (newestSurvived is not null && r.StartedUtc <= newestSurvived.Value) continue;
                newestSurvived = r.StartedUtc;
            }
        }

        var historyVersion = string.IsNullOrWhiteSpace(currentVersion) ? null : currentVersion;
        if (records != null)
        {
            foreach (var r in records)
            {
                // Never count: the in-flight row, bounces, records before the boundary,
                // or old history outside the window.
                if (r is null || r.LaunchId == currentLaunchId) continue;
                if (r.Bounced) continue;
                if (r.StartedUtc < cutoff) continue;
                // A record started at the same instant as the boundary is excluded as well.
                if (newestSurvived is { } survived && r.StartedUtc <= survived) continue;

                if (historyVersion is not null
                    && !string.Equals(r.Version, historyVersion, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Never settled as a success although the threshold has passed.
                if (r.SurvivedUtc is null && nowUtc - r.StartedUtc > shortSessionThreshold)
                    shortCount++;
            }
        }

        var shouldShow = shortCount >= minNeeded;
        // Rounds to even, so a 90 s window reports 2 min and a 150 s window also reports 2 min.
        var windowMinutes = (int)Math.Round(window.TotalMinutes);
        // Uses the singular for one, as in "only 1 short launch (need 3)".
        var reason = !shouldShow
            ? $"only {shortCount} short launch{(shortCount == 1 ? "" : "es")} (need {minNeeded})"
            : $"{shortCount} short launches in the last {windowMinutes} min";

        return new ShortLaunchLoopResult
        {
            ShouldShowPicker = shouldShow,
            ShortLaunchCount = shortCount,
            Reason = reason,
        };
    }
}

using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure (Core-only, no host dependency) aggregation for the desktop
/// “Cogniti” page — the cognit-architecture success / latency /
/// over-budget / fallback / error view over the append-only
/// <see cref="CognitCallLog"/>.
///
/// This is the SOLE owner of the success-rate rule: every counted outcome
/// is one call; <see cref="CognitCallOutcome.LateAnswer"/> records are
/// excluded — the original miss is already counted as its own outcome.
/// The host and the page MUST call this aggregation for success rate,
/// latency, outcome rates and token totals instead of recomputing — so
/// every host and every test uses one rule. Decoupled from the Desktop
/// models.
/// </summary>
public static class CognitStatsService
{
    /// <summary>The ReleaseWindowHours bounds the page clamps to.</summary>
    public const int MaxWindowHours = 8760;

    /// <summary>The recent-calls Limit bounds the page clamps to.</summary>
    public const int MaxCallLimit = 1000;

    /// <summary>
    /// Counts <paramref name="records"/> into one <see cref="CognitStatRow"/>
    /// per <c>(Role, CognitId)</c> pair.
    /// </summary>
    public static IReadOnlyList<CognitStatRow> BuildStats(
        IEnumerable<CognitCallRecord> records)
    {
        var rows = new List<CognitStatRow>();

        // LateAnswer records are dropped before grouping, so they never enter a denominator. Every
        // group holds at least one record, so calls is never zero and the rate divisions below
        // cannot divide by zero.
        foreach (var group in records
            .Where(r => r.Outcome != CognitCallOutcome.LateAnswer)
            .GroupBy(r => (r.Role, r.CognitId)))
        {
            var items = group.ToList();
            var calls = items.Count;

            // Samples are sorted once in ascending order and reused for both percentiles, because
            // PercentileMs indexes straight into an ascending list.
            var samples = items.Select(r => (double)r.DurationMs).ToList();
            samples.Sort();
            var medianMs = PercentileMs(samples, 0.50);
            var p90Ms = PercentileMs(samples, 0.90);

            var okCount = items.Count(r => r.Outcome == CognitCallOutcome.Ok);
            var overBudgetCount = items.Count(
                r => r.Outcome == CognitCallOutcome.OverBudget);
            var fallbackCount = items.Count(
                r => r.Outcome == CognitCallOutcome.ClaudeFallback);
            var errorCount = items.Count(r => r.Outcome == CognitCallOutcome.Error);
            var transportUnavailableCount = items.Count(
                r => r.Outcome == CognitCallOutcome.TransportUnavailable);

            // Token usage: a call without both counters is unknown and is
            // never treated as zero.
            var withUsage = items
                .Where(r => r.PromptTokens.HasValue && r.CompletionTokens.HasValue)
                .ToList();
            // The averages divide by callsWithUsage, not by calls. For example, 4 calls where only
            // 2 report prompt tokens of 100 and 300 average 200, not 100.
            var callsWithUsage = withUsage.Count;
            // Summing as long keeps totals over many calls from overflowing int.
            var promptTokenTotal = withUsage.Sum(r => (long)r.PromptTokens.Value);
            var completionTokenTotal = withUsage.Sum(r => (long)r.CompletionTokens.Value);
            var averagePromptTokens = callsWithUsage == 0
                ? 0d
                : (double)promptTokenTotal / callsWithUsage;
            var averageCompletionTokens = callsWithUsage == 0
                ? 0d
                : (double)completionTokenTotal / callsWithUsage;

            // The human-readable label is a display concern; the role+cognit
            // pair is what makes the row unique. The most recent non-blank
            // label wins.
            var label = items
                .OrderBy(r => r.TimestampUtc)
                .Select(r => r.CognitLabel)
                .LastOrDefault(l => !string.IsNullOrWhiteSpace(l));

            // Rates are fractions from 0 to 1 of the non-late calls. For example, 3 Ok out of 4
            // calls gives 0.75. Rows with equal Calls are ordered by Role and then by label, both
            // ordinal.
            rows.Add(new CognitStatRow(
                group.Key.Role,
                group.Key.CognitId,
                string.IsNullOrWhiteSpace(label) ? group.Key.CognitId : label,
                calls,
                medianMs,
                p90Ms,
                (double)okCount / calls,
                (double)overBudgetCount / calls,
                (double)fallbackCount / calls,
                (double)errorCount / calls,
                (double)transportUnavailableCount / calls,
                callsWithUsage,
                promptTokenTotal,
                completionTokenTotal,
                averagePromptTokens,
                averageCompletionTokens));
        }

        // Most-called cogniti first.
        return rows
            .OrderByDescending(r => r.Calls)
            .ThenBy(r => r.Role, StringComparer.Ordinal)
            .ThenBy(r => r.CognitLabel, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Chronological read-model rows from already-loaded
    /// <paramref name="records"/>. No Core I/O here — the host reads the log
    /// and selects the selected-project block order.
    /// </summary>
    public static IReadOnlyList<CognitCallRow> BuildRecentCalls(
        IEnumerable<CognitCallRecord> records)
    {
        // Input order is kept as given, so the chronology is whatever order the caller loaded the
        // records in.
        return records
            .Select(r => new CognitCallRow(
                r.TimestampUtc,
                r.Role,
                r.CognitId,
                string.IsNullOrWhiteSpace(r.CognitLabel) ? r.CognitId : r.CognitLabel,
                r.DurationMs,
                r.Outcome,
                r.PromptTokens,
                r.CompletionTokens))
            .ToList();
    }

    /// <summary>
    /// A negative index from the shared helper yields 0 ms. Otherwise the sample is rounded half
    /// away from zero, so 12.5 becomes 13.
    /// </summary>
    private static long PercentileMs(List<double> sortedAscending, double percentile)
    {
        var index = TokenUsageStatsService.GetPercentileIndex(sortedAscending.Count, percentile);
        return index < 0 ? 0L : (long)Math.Round(sortedAscending[index], MidpointRounding.AwayFromZero);
    }
}

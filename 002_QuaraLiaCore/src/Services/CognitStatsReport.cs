/*
 * Formats cognit call telemetry as plain-text tables. RenderStats takes one aggregate row per role
 * and cognit; RenderCalls takes individual call records. Each builds a header row plus one string
 * array per record, then passes them to AppendAlignedTable, which sizes the columns and writes the
 * text. Numbers are formatted with the invariant culture, so output does not change with the host
 * locale. Empty input returns a one-line message instead of a table.
 */
using System.Globalization;
using System.Text;

namespace QuaraLia.Core.Services;

public static class CognitStatsReport
{
    /// <summary>
    /// The order must match the cell order built in RenderStats, since AppendAlignedTable uses this
    /// header's length as the column count.
    /// </summary>
    private static readonly string[] StatsHeaders =
    [
        "ROLE", "COGNIT", "CALLS", "P50ms", "P90ms",
        "OK", "OVER-BUDGET", "CLAUDE-FB", "ERROR", "NODE-DOWN",
        "WITH-TOK", "IN-SUM", "IN-AVG", "OUT-SUM", "OUT-AVG",
    ];

    public static string RenderStats(IReadOnlyList<CognitStatRow> rows, int windowHours)
    {
        if (rows.Count == 0)
        {
            return $"No cognit calls in the last {windowHours}h.";
        }

        // The header goes first so that its labels also count toward each column's width.
        var cells = new List<string[]>(rows.Count + 1) { StatsHeaders };
        foreach (var r in rows)
        {
            cells.Add(new[]
            {
                r.Role,
                r.CognitLabel,
                r.Calls.ToString(CultureInfo.InvariantCulture),
                r.P50Ms.ToString(CultureInfo.InvariantCulture),
                r.P90Ms.ToString(CultureInfo.InvariantCulture),
                Pct(r.OkRatio),
                Pct(r.OverBudgetRatio),
                Pct(r.ClaudeFallbackRatio),
                Pct(r.ErrorRatio),
                Pct(r.TransportUnavailableRatio),
                r.CallsWithTokens.ToString(CultureInfo.InvariantCulture),
                TokenSum(r.CallsWithTokens, r.SumPromptTokens),
                TokenAvg(r.CallsWithTokens, r.AvgPromptTokens),
                TokenSum(r.CallsWithTokens, r.SumCompletionTokens),
                TokenAvg(r.CallsWithTokens, r.AvgCompletionTokens),
            });
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Cognit call stats — last {windowHours}h ({rows.Count} cognit(s)):");
        AppendAlignedTable(sb, cells);
        // AppendAlignedTable ends every row with a newline, so trimming leaves no trailing line
        // break.
        return sb.ToString().TrimEnd('\r', '\n');
    }

    public static string RenderCalls(IReadOnlyList<CognitCallRow> rows, int limit)
    {
        if (rows.Count == 0)
        {
            return "No cognit calls recorded.";
        }

        // RenderCalls neither sorts nor truncates rows; limit only appears in the heading text.
        var cells = new List<string[]>(rows.Count + 1)
        {
            new[] { "TIME (UTC)", "ROLE", "COGNIT", "MS", "OUTCOME", "IN", "OUT" },
        };
        foreach (var r in rows)
        {
            cells.Add(new[]
            {
                r.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                r.Role,
                r.CognitLabel,
                r.DurationMs.ToString(CultureInfo.InvariantCulture),
                OutcomeLabel(r.Outcome),
                TokenCell(r.PromptTokens),
                TokenCell(r.CompletionTokens),
            });
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Recent cognit calls (up to {limit}, newest first):");
        AppendAlignedTable(sb, cells);
        return sb.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>
    /// For example, a ratio of 0.125 becomes 12.5, rounds away from zero to 13, and prints as
    /// "13%".
    /// </summary>
    private static string Pct(double ratio) =>
        ((int)Math.Round(ratio * 100d, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// A dash marks rows where no call reported tokens, so a zero sum is not shown as a real count.
    /// </summary>
    private static string TokenSum(int callsWithTokens, long sum) =>
        callsWithTokens == 0 ? "-" : sum.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the same dash rule as TokenSum, and rounds half away from zero, so an average of 12.5
    /// prints as 13.
    /// </summary>
    private static string TokenAvg(int callsWithTokens, double avg) =>
        callsWithTokens == 0
            ? "-"
            : ((long)Math.Round(avg, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);

    private static string TokenCell(int? tokens) =>
        tokens.HasValue ? tokens.Value.ToString(CultureInfo.InvariantCulture) : "-";

    /// <summary>
    /// Unlisted enum values fall back to their enum name, so new outcomes still render.
    /// </summary>
    private static string OutcomeLabel(CognitCallOutcome outcome) => outcome switch
    {
        CognitCallOutcome.Ok => "ok",
        CognitCallOutcome.OverBudget => "over-budget",
        CognitCallOutcome.ClaudeFallback => "claude-fallback",
        CognitCallOutcome.Error => "error",
        CognitCallOutcome.TransportUnavailable => "node-down",
        CognitCallOutcome.LateAnswer => "late-answer",
        _ => outcome.ToString(),
    };

    // Pad every column except the last to its max width (the last column is never padded,
    // so rows carry no trailing whitespace).
    private static void AppendAlignedTable(StringBuilder sb, List<string[]> cells)
    {
        // The header row fixes the column count. Every data row must have at least that many
        // cells.
        var column_count = cells[0].Length;
        var widths = new int[column_count];
        foreach (var row in cells)
        {
            for (var c = 0; c < column_count; ++c)
            {
                widths[c] = Math.Max(widths[c], row[c].Length);
            }
        }

        foreach (var row in cells)
        {
            for (var c = 0; c < column_count; ++c)
            {
                if (c > 0)
                {
                    // Two spaces are written before every column except the first.
                    sb.Append("  ");
                }

                sb.Append(c == column_count - 1 ? row[c] : row[c].PadRight(widths[c]));
            }

            sb.AppendLine();
        }
    }
}

/*
 * Plain data holders for token usage totals at several levels of grouping: overall, per project,
 * per day, per chat with nested sub-chats, plus average and percentile statistics. The classes
 * hold no logic apart from the computed TotalTokens properties. Those properties are recalculated
 * on every read from the stored counters, so a caller only ever sets the individual counters.
 * PercentilePctStats extends the percentile set with optional utilization percentages and a
 * calibration state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Aggregated token usage across all archived tokens.jsonl files.
/// </summary>
public class TokenUsageSummary
{
    public long TotalInput { get; set; }
    public long TotalOutput { get; set; }
    public long TotalCacheRead { get; set; }
    public long TotalCacheCreation { get; set; }
    public int TurnCount { get; set; }
    public int UniqueChats { get; set; }
    public int UniqueProjects { get; set; }
    /// <summary>
    /// Recomputed on each read. For example, 100 input, 50 output, 200 cache read and 10 cache
    /// creation give 360.
    /// </summary>
    public long TotalTokens => TotalInput + TotalOutput + TotalCacheRead + TotalCacheCreation;
}

/// <summary>
/// Token usage by project, aggregated across chats.
/// </summary>
public class ProjectUsageSummary
{
    public string ProjectName { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    public long TotalInput { get; set; }
    public long TotalOutput { get; set; }
    public long TotalCacheRead { get; set; }
    public long TotalCacheCreation { get; set; }
    public int TurnCount { get; set; }
    public long TotalTokens => TotalInput + TotalOutput + TotalCacheRead + TotalCacheCreation;
}

/// <summary>
/// Token usage by day.
/// </summary>
public class DayUsageSummary
{
    public DateTime Date { get; set; }
    public long TotalInput { get; set; }
    public long TotalOutput { get; set; }
    public long TotalCacheRead { get; set; }
    public long TotalCacheCreation { get; set; }
    public int TurnCount { get; set; }
    public long TotalTokens => TotalInput + TotalOutput + TotalCacheRead + TotalCacheCreation;
}

/// <summary>
/// Per-chat token usage summary.
/// </summary>
public class ChatUsageSummary
{
    public string ChatId { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public long TotalInput { get; set; }
    public long TotalOutput { get; set; }
    public long TotalCacheRead { get; set; }
    public long TotalCacheCreation { get; set; }
    public int TurnCount { get; set; }
    public long TotalTokens => TotalInput + TotalOutput + TotalCacheRead + TotalCacheCreation;
    /// <summary>
    /// Starts as an empty list, so callers can add sub-chats without a null check.
    /// </summary>
    public List<SubChatUsageSummary> SubChats { get; set; } = new();
}

public class SubChatUsageSummary
{
    public string Title { get; set; } = "";
    public long TotalInput { get; set; }
    public long TotalOutput { get; set; }
    public int TurnCount { get; set; }
    /// <summary>
    /// Unlike the other summaries, this total covers only input and output, because this class has
    /// no cache counters.
    /// </summary>
    public long TotalTokens => TotalInput + TotalOutput;
}

/// <summary>
/// Average and percentile values over a set of samples.
/// </summary>
public class PercentileStats
{
    public double Avg { get; set; }
    public double P50 { get; set; }
    public double P75 { get; set; }
    public double P90 { get; set; }
    public double P95 { get; set; }
    public double P99 { get; set; }
    /// <summary>
    /// Number of samples the average and percentiles were taken over.
    /// </summary>
    public int SampleCount { get; set; }
}

/// <summary>
/// Percentile statistics with estimated session/weekly utilization percentages.
/// </summary>
public class PercentilePctStats : PercentileStats
{
    /// <summary>
    /// Nullable, so a percentage that cannot be computed can be left unset instead of showing as
    /// zero.
    /// </summary>
    public double? AvgSessionPct { get; set; }
    public double? P95SessionPct { get; set; }
    public double? AvgWeeklyPct { get; set; }
    public double? P95WeeklyPct { get; set; }
    public CalibrationStatus Calibration { get; set; }
}

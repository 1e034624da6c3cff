/*
 * Token usage records are queued in memory and written in batches to one JSON file per day under
 * the user's application data folder. Callers enqueue records through either Record overload. A
 * timer, and Dispose, drain the queue through Flush, which merges each day's records into its file
 * and re-queues them if the write fails. The Load methods read those files back; the summary,
 * breakdown and percentile methods group and total the loaded records.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Flush runs on a timer thread as well as from callers, so only the queue is shared without a
/// lock.
/// </summary>
public class TokenUsageStatsService : IDisposable
{
    private static readonly string StatsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuaraLia", "token-stats");

    /// <summary>
    /// A day's batch is written up to four times in total: on the first three failures the count
    /// goes 0→1→2→3 and the records are re-queued, and the fourth failure drops them.
    /// </summary>
    private const int MaxRetries = 3;

    private System.Threading.Timer? _flushTimer;
    private readonly ConcurrentQueue<TokenUsageRecord> _writeQueue = new();
    private readonly object _flushLock = new();
    /// <summary>
    /// Failed attempts counted per day-file key ("yyyy-MM-dd"). It is a plain Dictionary, read and
    /// written only inside _flushLock.
    /// </summary>
    private readonly Dictionary<string, int> _retryCount = new();

    public TokenUsageStatsService()
    {
        Directory.CreateDirectory(StatsDir);

        // The first flush comes 5 seconds after construction, then one every 30 seconds. The
        // StatsDir folder is created just before, so the first write finds it in place.
        _flushTimer = new System.Threading.Timer(
            _ => Flush(),
            null,
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(30));
    }

    public void Record(TokenUsageRecord record)
    {
        _writeQueue.Enqueue(record);
    }

    public void Record(string chatId, string? subChatTitle, string projectPath, string projectName,
        string model, ResultData result, TokenUsageRecordType recordType = TokenUsageRecordType.UserTurn)
    {
        // The timestamp is taken in UTC when the record is queued. Flush groups records by this
        // value, so it decides which day file a record lands in.
        _writeQueue.Enqueue(new TokenUsageRecord
        {
            Timestamp = DateTime.UtcNow,
            ChatId = chatId,
            SubChatTitle = subChatTitle,
            ProjectPath = projectPath,
            ProjectName = projectName,
            Model = model,
            InputTokens = result.InputTokens,
            OutputTokens = result.OutputTokens,
            CacheReadTokens = result.CacheReadTokens,
            CacheCreationTokens = result.CacheCreationTokens,
            RecordType = recordType
        });
    }

    public void Flush()
    {
        // Fast exit when the queue is empty. The batch.Count check below still covers a concurrent
        // caller having drained the queue in between.
        if (_writeQueue.IsEmpty) return;

        var batch = new List<TokenUsageRecord>();
        // Draining happens outside the lock, so records queued during a write wait for the next
        // flush.
        while (_writeQueue.TryDequeue(out var record))
            batch.Add(record);

        if (batch.Count == 0) return;

        lock (_flushLock)
        {
            var byDate = batch.GroupBy(r => r.Timestamp.ToString("yyyy-MM-dd"));
            foreach (var group in byDate)
            {
                var path = Path.Combine(StatsDir, $"{group.Key}.json");
                try
                {
                    // This read and deserialize run inside the try. If the existing file cannot be
                    // parsed, the whole group goes down the retry path instead of overwriting the
                    // file with only the new records.
                    var existing = File.Exists(path)
                        ? JsonSerializer.Deserialize<List<TokenUsageRecord>>(File.ReadAllText(path), JsonDefaults.ReadOptions) ?? new()
                        : new List<TokenUsageRecord>();
                    existing.AddRange(group);

                    var json = JsonSerializer.Serialize(existing, JsonDefaults.Options);
                    var tmpPath = path + ".tmp";
                    // Writing to a ".tmp" file and then moving it over the real path means an
                    // interrupted write leaves the previous day file whole.
                    File.WriteAllText(tmpPath, json);
                    File.Move(tmpPath, path, overwrite: true);

                    // Clear retry count on success
                    _retryCount.Remove(group.Key);
                }
                catch (Exception ex)
                {
                    var retries = _retryCount.GetValueOrDefault(group.Key);
                    // The group is materialized once so the same records are both counted in the
                    // log and re-queued.
                    var groupRecords = group.ToList();
                    if (retries < MaxRetries)
                    {
                        _retryCount[group.Key] = retries + 1;
                        // Re-queue records so they can be retried
                        foreach (var r in groupRecords)
                            _writeQueue.Enqueue(r);
                        CoreDiagnostics.Log("TOKEN_STATS_FLUSH", $"Write failed for {group.Key}, re-queued {groupRecords.Count} records (attempt {retries + 1}/{MaxRetries}): {ex.Message}");
                    }
                    else
                    {
                        _retryCount.Remove(group.Key);
                        CoreDiagnostics.Log("TOKEN_STATS_FLUSH", $"Write failed for {group.Key}, DROPPING {groupRecords.Count} records after {MaxRetries} retries: {ex.Message}");
                    }
                }
            }
        }
    }

    public List<TokenUsageRecord> LoadDay(DateTime date)
    {
        // The date is formatted without conversion, so callers pass the UTC day that matches the
        // file names Flush writes.
        var path = Path.Combine(StatsDir, $"{date:yyyy-MM-dd}.json");
        return LoadFile(path);
    }

    public virtual List<TokenUsageRecord> LoadRange(DateTime from, DateTime to)
    {
        var results = new List<TokenUsageRecord>();
        // Both ends are inclusive and only their date parts count; if from falls after to, the
        // loop never runs and the result is empty.
        for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
            results.AddRange(LoadDay(d));
        return results;
    }

    public virtual List<TokenUsageRecord> LoadAll()
    {
        var results = new List<TokenUsageRecord>();
        if (!Directory.Exists(StatsDir)) return results;

        foreach (var file in Directory.EnumerateFiles(StatsDir, "*.json"))
            results.AddRange(LoadFile(file));

        return results;
    }

    public List<TokenUsageRecord> LoadMonth(int year, int month)
    {
        var from = new DateTime(year, month, 1);
        // The range runs from the first of the month to the day before the first of the next
        // month. AddMonths carries month 12 into the next year.
        var to = from.AddMonths(1).AddDays(-1);
        return LoadRange(from, to);
    }

    public TokenUsageSummary GetDailySummary(DateTime date) =>
        Summarize(LoadDay(date));

    public TokenUsageSummary GetMonthlySummary(int year, int month) =>
        Summarize(LoadMonth(year, month));

    /// <summary>
    /// A project's path comes from the first record in its group. Results are ordered largest first
    /// by the summary's TotalTokens.
    /// </summary>
    public List<ProjectUsageSummary> GetByProject(DateTime from, DateTime to) =>
        LoadRange(from, to)
            .GroupBy(r => r.ProjectName)
            .Select(g => new ProjectUsageSummary
            {
                ProjectName = g.Key,
                ProjectPath = g.First().ProjectPath,
                TotalInput = g.Sum(r => r.InputTokens),
                TotalOutput = g.Sum(r => r.OutputTokens),
                TotalCacheRead = g.Sum(r => r.CacheReadTokens),
                TotalCacheCreation = g.Sum(r => r.CacheCreationTokens),
                TurnCount = g.Count()
            })
            .OrderByDescending(p => p.TotalTokens)
            .ToList();

    public List<DayUsageSummary> GetDailyBreakdown(DateTime from, DateTime to) =>
        LoadRange(from, to)
            .GroupBy(r => r.Timestamp.Date)
            .Select(g => new DayUsageSummary
            {
                Date = g.Key,
                TotalInput = g.Sum(r => r.InputTokens),
                TotalOutput = g.Sum(r => r.OutputTokens),
                TotalCacheRead = g.Sum(r => r.CacheReadTokens),
                TotalCacheCreation = g.Sum(r => r.CacheCreationTokens),
                TurnCount = g.Count()
            })
            .OrderBy(d => d.Date)
            .ToList();

    public List<ChatUsageSummary> GetByChat(DateTime from, DateTime to) =>
        LoadRange(from, to)
            .GroupBy(r => r.ChatId)
            .Select(g => new ChatUsageSummary
            {
                ChatId = g.Key,
                ProjectName = g.First().ProjectName,
                TotalInput = g.Sum(r => r.InputTokens),
                TotalOutput = g.Sum(r => r.OutputTokens),
                TotalCacheRead = g.Sum(r => r.CacheReadTokens),
                TotalCacheCreation = g.Sum(r => r.CacheCreationTokens),
                TurnCount = g.Count(),
                SubChats = g.Where(r => r.SubChatTitle is not null)
                    .GroupBy(r => r.SubChatTitle!)
                    .Select(sg => new SubChatUsageSummary
                    {
                        Title = sg.Key,
                        TotalInput = sg.Sum(r => r.InputTokens),
                        TotalOutput = sg.Sum(r => r.OutputTokens),
                        TurnCount = sg.Count()
                    }).ToList()
            })
            .OrderByDescending(c => c.TotalTokens)
            .ToList();

    public void Dispose()
    {
        // The timer is stopped before the final Flush, so records queued until now are written
        // once more on shutdown.
        _flushTimer?.Dispose();
        _flushTimer = null;
        Flush();
    }

    private static List<TokenUsageRecord> LoadFile(string path)
    {
        // A missing, unreadable or malformed file reads as empty. Flush reads the day file
        // itself, so a read failure there keeps the existing file untouched.
        if (!File.Exists(path)) return new();
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<TokenUsageRecord>>(json, JsonDefaults.ReadOptions) ?? new();
        }
        catch
        {
            return new();
        }
    }

    public Dictionary<TokenUsageRecordType, PercentileStats> GetPercentilesByRecordType(DateTime from, DateTime to)
    {
        var records = LoadRange(from, to);
        return records
            .GroupBy(r => r.RecordType)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // Each record type gets its own percentile set over per-record total tokens.
                    var totals = g.Select(r => (double)r.TotalTokens).ToList();
                    var result = ComputePercentileValues(totals);
                    result.SampleCount = totals.Count;
                    return result;
                });
    }

    public Dictionary<TokenUsageRecordType, PercentilePctStats> GetPercentilesWithPctByRecordType(
        DateTime from, DateTime to, IUsageRatioProvider ratioService)
    {
        var records = LoadRange(from, to);
        return GetPercentilesWithPctByRecordType(records, ratioService);
    }

    public Dictionary<TokenUsageRecordType, PercentilePctStats> GetPercentilesWithPctByRecordType(
        List<TokenUsageRecord> records, IUsageRatioProvider ratioService)
    {
        var groups = records.GroupBy(r => r.RecordType);
        var result = new Dictionary<TokenUsageRecordType, PercentilePctStats>();

        foreach (var g in groups)
        {
            var groupRecords = g.ToList();
            // SampleCount counts every record in the group. The session and weekly percentage
            // figures below may rest on fewer, because records without a usable ratio are skipped.
            var tokenStats = ComputePercentileValues(groupRecords.Select(r => (double)r.TotalTokens).ToList());

            var stats = new PercentilePctStats
            {
                Avg = tokenStats.Avg,
                P50 = tokenStats.P50,
                P75 = tokenStats.P75,
                P90 = tokenStats.P90,
                P95 = tokenStats.P95,
                P99 = tokenStats.P99,
                SampleCount = groupRecords.Count,
                Calibration = ratioService.Status
            };

            // Compute percentages per-record using each turn's own model ratio
            var sessionPcts = new List<double>();
            var weeklyPcts = new List<double>();
            foreach (var record in groupRecords)
            {
                // A null model is looked up as an empty string.
                var model = record.Model ?? "";
                var sessionRatio = ratioService.GetSessionTokensPer1Pct(model);
                var weeklyRatio = ratioService.GetWeeklyTokensPer1Pct(model);
                if (sessionRatio.HasValue && sessionRatio.Value > 0)
                    sessionPcts.Add(record.TotalTokens / sessionRatio.Value);
                if (weeklyRatio.HasValue && weeklyRatio.Value > 0)
                    weeklyPcts.Add(record.TotalTokens / weeklyRatio.Value);
            }

            if (sessionPcts.Count > 0)
            {
                // GetPercentileValue needs ascending input, so both lists are sorted before the
                // 95th percentile is read.
                sessionPcts.Sort();
                stats.AvgSessionPct = sessionPcts.Average();
                stats.P95SessionPct = GetPercentileValue(sessionPcts, 0.95);
            }

            if (weeklyPcts.Count > 0)
            {
                weeklyPcts.Sort();
                stats.AvgWeeklyPct = weeklyPcts.Average();
                stats.P95WeeklyPct = GetPercentileValue(weeklyPcts, 0.95);
            }

            result[g.Key] = stats;
        }
        return result;
    }

    internal static PercentileStats ComputePercentileValues(List<double> values)
    {
        if (values.Count == 0)
            return new PercentileStats();

        // Sorting a copy leaves the caller's list in its original order. An empty input returns
        // default stats without sorting.
        var sorted = new List<double>(values);
        sorted.Sort();

        var count = sorted.Count;

        return new PercentileStats
        {
            Avg = sorted.Average(),
            P50 = GetPercentileValue(sorted, 0.50),
            P75 = GetPercentileValue(sorted, 0.75),
            P90 = GetPercentileValue(sorted, 0.90),
            P95 = GetPercentileValue(sorted, 0.95),
            P99 = GetPercentileValue(sorted, 0.99),
            SampleCount = count
        };
    }

    /// <summary>
    /// Returns the 0-based index for the given percentile using nearest-rank method.
    /// </summary>
    public static int GetPercentileIndex(int count, double percentile)
    {
        if (count <= 0) return -1;
        if (count == 1) return 0;
        // Nearest rank: for 10 values at 0.95, Ceiling(9.5) is 10, so the index is 9, the largest
        // value. For 4 values at 0.50, Ceiling(2) is 2, so the index is 1. The clamp keeps the
        // index inside 0..count-1.
        var idx = (int)Math.Ceiling(percentile * count) - 1;
        return Math.Max(0, Math.Min(idx, count - 1));
    }

    private static double GetPercentileValue(List<double> sortedValues, double percentile)
    {
        var index = GetPercentileIndex(sortedValues.Count, percentile);
        // An empty list gives index -1, which reads as 0.
        return index >= 0 ? sortedValues[index] : 0;
    }

    private static TokenUsageSummary Summarize(List<TokenUsageRecord> records) => new()
    {
        TotalInput = records.Sum(r => r.InputTokens),
        TotalOutput = records.Sum(r => r.OutputTokens),
        TotalCacheRead = records.Sum(r => r.CacheReadTokens),
        TotalCacheCreation = records.Sum(r => r.CacheCreationTokens),
        TurnCount = records.Count,
        UniqueChats = records.Select(r => r.ChatId).Distinct().Count(),
        UniqueProjects = records.Select(r => r.ProjectName).Where(n => n.Length > 0).Distinct().Count()
    };
}

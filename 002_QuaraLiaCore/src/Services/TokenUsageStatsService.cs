/*
 * Collects per-turn token usage records in memory, appends them to one JSON file per calendar day,
 * and reads those files back to build totals, breakdowns and percentile statistics. Record stamps
 * each record with machine and account identity and queues it, and a timer (or Dispose) later
 * drains the queue through Flush, which groups by date and rewrites each day's file. Every query
 * method goes through LoadDay, LoadRange, LoadAll or a caller-supplied list, then aggregates with
 * LINQ. Flush is the only writer; readers open files without taking its lock.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Tracks token usage per user turn, persisted per-day as JSON files.
/// Writes are buffered and flushed periodically.
/// </summary>
public class TokenUsageStatsService : IDisposable
{
    /// <summary>Sentinel value for old records without a MachineId.</summary>
    public const string Unattributed = "(unattributed)";

    /// <summary>
    /// Used only when the constructor receives no directory; tests or callers can point the service
    /// at another folder.
    /// </summary>
    private static readonly string DefaultStatsDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "token-stats");
    private readonly string StatsDir;

    /// <summary>
    /// Shared between callers of Record and the timer thread, so it must be a concurrent queue;
    /// Flush drains it completely on each run.
    /// </summary>
    private readonly ConcurrentQueue<TokenUsageRecord> _writeQueue = new();
    private System.Threading.Timer? _flushTimer;
    /// <summary>
    /// Serialises the read-modify-write of day files and all access to _retryCount, which is a
    /// plain Dictionary and not thread-safe.
    /// </summary>
    private readonly object _flushLock = new();
    /// <summary>
    /// Keyed by the day-file name, not by record, so every record bound for the same day shares one
    /// retry budget.
    /// </summary>
    private readonly Dictionary<string, int> _retryCount = new(); // fileDate -> retry count
    private const int MaxRetries = 3;

    /// <summary>Provider for current machine ID.</summary>
    public Func<string?>? MachineIdProvider { get; set; }

    /// <summary>Provider for current account email.</summary>
    public Func<string?>? AccountEmailProvider { get; set; }

    /// <summary>
    /// Records enqueued before MachineIdProvider or AccountEmailProvider are assigned keep null
    /// identity, because stamping happens at Record time, not at flush time.
    /// </summary>
    public TokenUsageStatsService(string? statsDir = null)
    {
        StatsDir = statsDir ?? DefaultStatsDir;
        // Created up front so the first flush can write its temp file without checking for the
        // folder.
        Directory.CreateDirectory(StatsDir);

        // Flush first after 5s, then every 30s
        _flushTimer = new System.Threading.Timer(_ => Flush(), null,
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
    }

    /// <summary>Stamps MachineId and AccountEmail on a record if not already set.</summary>
    private void Stamp(TokenUsageRecord record)
    {
        // A provider returning an empty string is stored as null, so the record later falls into
        // the unattributed row rather than a group with an empty key.
        static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
        // The null-coalescing assignment keeps any identity the caller already set; only null
        // fields are filled, and an existing empty string is left as it is.
        record.MachineId ??= NullIfEmpty(MachineIdProvider?.Invoke());
        record.AccountEmail ??= NullIfEmpty(AccountEmailProvider?.Invoke());
    }

    /// <summary>Queue a token usage record for persistence.</summary>
    public void Record(TokenUsageRecord record)
    {
        Stamp(record);
        _writeQueue.Enqueue(record);
    }

    /// <summary>Convenience overload that constructs the record from individual values.</summary>
    public void Record(string? chatId, string? subChatTitle, string projectPath, string? projectName, string? model, ResultData result, TokenUsageRecordType recordType = TokenUsageRecordType.UserTurn)
    {
        // The timestamp is taken as UTC here, so the day file a record lands in follows the UTC
        // date, not local time.
        var record = new TokenUsageRecord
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
            ReasoningTokens = result.ReasoningTokens,
            RecordType = recordType,
        };
        Stamp(record);
        _writeQueue.Enqueue(record);
    }

    /// <summary>Force-flush all queued records to disk.</summary>
    public void Flush()
    {
        // Quick exit for the common timer tick with nothing queued, avoiding a list allocation.
        if (_writeQueue.IsEmpty) return;

        var batch = new List<TokenUsageRecord>();
        while (_writeQueue.TryDequeue(out var item))
            batch.Add(item);

        // A concurrent Flush (timer and Dispose, or an explicit call) may drain the queue between
        // the IsEmpty check and the loop, leaving this batch empty.
        if (batch.Count == 0) return;

        // Dequeuing happens outside the lock, but all file rewrites and retry bookkeeping happen
        // inside it, so two flushes never rewrite the same day file at once.
        lock (_flushLock)
        {
            // One group per timestamp date, so a batch that spans midnight writes to two files.
            var byDate = batch.GroupBy(r => r.Timestamp.ToString("yyyy-MM-dd"));
            foreach (var group in byDate)
            {
                var filePath = Path.Combine(StatsDir, group.Key + ".json");
                try
                {
                    // ReadFile throws on an unreadable or malformed file, sending this group to
                    // the retry path instead of replacing the file with only the new records.
                    var existing = ReadFile(filePath);
                    existing.AddRange(group);
                    var json = JsonSerializer.Serialize(existing, JsonDefaults.Options);

                    // Writing to a temp file and then moving it over the target means an
                    // interrupted write leaves the previous day file intact.
                    var tmp = filePath + ".tmp";
                    File.WriteAllText(tmp, json);
                    File.Move(tmp, filePath, overwrite: true);

                    // Success — clear retry count
                    _retryCount.Remove(group.Key);
                }
                catch (Exception ex)
                {
                    // Don't silently swallow — track retries and preserve data
                    var retries = _retryCount.GetValueOrDefault(group.Key);
                    // Materialised once so the same records are re-queued and counted in the log
                    // message.
                    var records = group.ToList();
                    // With MaxRetries at 3, the first three failures for a day re-queue the
                    // records (count goes 0→1→2→3); the fourth failure sees 3 and drops them, so a
                    // group gets four write attempts in total.
                    if (retries < MaxRetries)
                    {
                        // Re-queued records go back into the shared queue and are retried on the
                        // next flush, normally the next 30-second tick.
                        _retryCount[group.Key] = retries + 1;
                        // Re-queue the batch so it can be retried on next Flush cycle
                        foreach (var r in records)
                            _writeQueue.Enqueue(r);
                        CoreDiagnostics.Log("TOKEN_STATS_FLUSH", $"Write failed for {group.Key}, re-queued {records.Count} records (attempt {retries + 1}/{MaxRetries}): {ex.Message}");
                    }
                    else
                    {
                        // Resetting the counter lets later records for the same day start with a
                        // fresh budget.
                        _retryCount.Remove(group.Key);
                        CoreDiagnostics.Log("TOKEN_STATS_FLUSH", $"Write failed for {group.Key}, DROPPING {records.Count} records after {MaxRetries} retries: {ex.Message}");
                    }
                }
            }
        }
    }

    public List<TokenUsageRecord> LoadDay(DateTime date)
    {
        // File names use the date as given; a caller passing a local date reads the file for that
        // same calendar date, which Record fills by UTC date.
        var filePath = Path.Combine(StatsDir, $"{date:yyyy-MM-dd}.json");
        // LoadFile swallows read errors, so a missing or corrupt day yields an empty list rather
        // than an exception.
        return LoadFile(filePath);
    }

    public virtual List<TokenUsageRecord> LoadRange(DateTime from, DateTime to)
    {
        var all = new List<TokenUsageRecord>();
        // Both ends are inclusive and compared by date only, so from = day 30 at 10:00 and to =
        // day 1 of the next month read three files; from later than to returns an empty list.
        // Times within a day are not filtered.
        for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
            all.AddRange(LoadDay(d));
        return all;
    }

    /// <summary>Load all records across all days (scans the stats directory).</summary>
    public virtual List<TokenUsageRecord> LoadAll()
    {
        var all = new List<TokenUsageRecord>();
        // Returns an empty list if the folder was removed after construction.
        if (!Directory.Exists(StatsDir)) return all;
        foreach (var file in Directory.EnumerateFiles(StatsDir, "*.json"))
            all.AddRange(LoadFile(file));
        return all;
    }

    public List<TokenUsageRecord> LoadMonth(int year, int month)
    {
        // The last day is found by stepping one month ahead and back one day, so month 2 of a leap
        // year covers days 1 through 29.
        var from = new DateTime(year, month, 1);
        var to = from.AddMonths(1).AddDays(-1);
        return LoadRange(from, to);
    }

    public TokenUsageSummary GetDailySummary(DateTime date) => Summarize(LoadDay(date));
    public TokenUsageSummary GetMonthlySummary(int year, int month) => Summarize(LoadMonth(year, month));

    /// <summary>
    /// Records with a null ProjectName form their own group; ProjectPath is taken from whichever
    /// record comes first in that group.
    /// </summary>
    public List<ProjectUsageSummary> GetByProject(DateTime from, DateTime to)
    {
        var records = LoadRange(from, to);
        return records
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
    }

    /// <summary>
    /// Only days that have records appear; days with no usage are absent rather than zero rows.
    /// </summary>
    public List<DayUsageSummary> GetDailyBreakdown(DateTime from, DateTime to)
    {
        var records = LoadRange(from, to);
        return records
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
    }

    /// <summary>Group usage by chat (top-level chat, not sub-chat). Nested subs within each chat.</summary>
    public List<ChatUsageSummary> GetByChat(DateTime from, DateTime to)
    {
        // Records with a null ChatId are pooled into one group. Sub-chat rows include only titled
        // records and sum input and output tokens only, so they need not add up to the chat
        // totals.
        var records = LoadRange(from, to);
        return records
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
                SubChats = g.Where(r => r.SubChatTitle != null)
                    .GroupBy(r => r.SubChatTitle!)
                    .Select(sg => new SubChatUsageSummary
                    {
                        Title = sg.Key,
                        TotalInput = sg.Sum(r => r.InputTokens),
                        TotalOutput = sg.Sum(r => r.OutputTokens),
                        TurnCount = sg.Count()
                    })
                    .ToList()
            })
            .OrderByDescending(c => c.TotalTokens)
            .ToList();
    }

    /// <summary>Group usage by machine. Returns attributed machines + (unattributed) row if needed.</summary>
    public List<MachineUsageSummary> GetByMachine(DateTime from, DateTime to)
    {
        // Loads the range and defers to the list overload, which can also be given records already
        // loaded.
        return GetByMachine(LoadRange(from, to));
    }

    /// <summary>
    /// Null and empty MachineId both count as unattributed. Attributed groups are sorted by total
    /// tokens, and the unattributed row is always appended last regardless of its size.
    /// </summary>
    public List<MachineUsageSummary> GetByMachine(List<TokenUsageRecord> records)
    {
        var attributedGroups = records
            .Where(r => !string.IsNullOrEmpty(r.MachineId))
            .GroupBy(r => r.MachineId!)
            .Select(g => new MachineUsageSummary
            {
                MachineId = g.Key,
                IsAttributed = true,
                TotalInput = g.Sum(r => r.InputTokens),
                TotalOutput = g.Sum(r => r.OutputTokens),
                TotalCacheRead = g.Sum(r => r.CacheReadTokens),
                TotalCacheCreation = g.Sum(r => r.CacheCreationTokens),
                TurnCount = g.Count()
            })
            .OrderByDescending(m => m.TotalTokens)
            .ToList();

        // Uses the Unattributed constant as the machine label, so a real machine with that id
        // would show up as a second row with IsAttributed true.
        var unattributed = records.Where(r => string.IsNullOrEmpty(r.MachineId)).ToList();
        if (unattributed.Count > 0)
        {
            attributedGroups.Add(new MachineUsageSummary
            {
                MachineId = Unattributed,
                IsAttributed = false,
                TotalInput = unattributed.Sum(r => r.InputTokens),
                TotalOutput = unattributed.Sum(r => r.OutputTokens),
                TotalCacheRead = unattributed.Sum(r => r.CacheReadTokens),
                TotalCacheCreation = unattributed.Sum(r => r.CacheCreationTokens),
                TurnCount = unattributed.Count
            });
        }

        return attributedGroups;
    }

    /// <summary>Group usage by account email. Returns attributed accounts + (unattributed) row if needed.</summary>
    public List<AccountUsageSummary> GetByAccount(DateTime from, DateTime to)
    {
        return GetByAccount(LoadRange(from, to));
    }

    /// <summary>
    /// Mirrors GetByMachine with AccountEmail as the key: empty or null emails go to a single
    /// unattributed row appended after the sorted attributed rows.
    /// </summary>
    public List<AccountUsageSummary> GetByAccount(List<TokenUsageRecord> records)
    {
        var attributedGroups = records
            .Where(r => !string.IsNullOrEmpty(r.AccountEmail))
            .GroupBy(r => r.AccountEmail!)
            .Select(g => new AccountUsageSummary
            {
                AccountEmail = g.Key,
                IsAttributed = true,
                TotalInput = g.Sum(r => r.InputTokens),
                TotalOutput = g.Sum(r => r.OutputTokens),
                TotalCacheRead = g.Sum(r => r.CacheReadTokens),
                TotalCacheCreation = g.Sum(r => r.CacheCreationTokens),
                TurnCount = g.Count()
            })
            .OrderByDescending(a => a.TotalTokens)
            .ToList();

        var unattributed = records.Where(r => string.IsNullOrEmpty(r.AccountEmail)).ToList();
        if (unattributed.Count > 0)
        {
            attributedGroups.Add(new AccountUsageSummary
            {
                AccountEmail = Unattributed,
                IsAttributed = false,
                TotalInput = unattributed.Sum(r => r.InputTokens),
                TotalOutput = unattributed.Sum(r => r.OutputTokens),
                TotalCacheRead = unattributed.Sum(r => r.CacheReadTokens),
                TotalCacheCreation = unattributed.Sum(r => r.CacheCreationTokens),
                TurnCount = unattributed.Count
            });
        }

        return attributedGroups;
    }

    /// <summary>
    /// The timer is stopped before the final flush so no new tick starts afterwards; a tick already
    /// running may overlap this Flush, which the lock and the queue tolerate.
    /// </summary>
    public void Dispose()
    {
        _flushTimer?.Dispose();
        _flushTimer = null;
        Flush();
    }

    // --- Percentile computation ---

    /// <summary>Compute percentile stats.</summary>
    internal static PercentileStats ComputePercentileValues(List<double> values)
    {
        // An empty input returns a default PercentileStats, so callers never divide by zero or
        // index an empty list.
        if (values.Count == 0) return new PercentileStats();
        // Sorts a copy, leaving the caller's list in its original order.
        var sorted = new List<double>(values);
        sorted.Sort();
        var n = sorted.Count;

        var result = new PercentileStats
        {
            Avg = sorted.Average(),
            P50 = GetPercentileValue(sorted, 0.50),
            P75 = GetPercentileValue(sorted, 0.75),
            P90 = GetPercentileValue(sorted, 0.90),
            P95 = GetPercentileValue(sorted, 0.95),
            P99 = GetPercentileValue(sorted, 0.99),
            SampleCount = n
        };
        return result;
    }

    /// <summary>Group usage by record type with percentile statistics of total tokens per turn.</summary>
    public Dictionary<TokenUsageRecordType, PercentileStats> GetPercentilesByRecordType(DateTime from, DateTime to)
    {
        // Each record type gets its own distribution of per-turn totals; a type with no records in
        // the range has no entry in the dictionary.
        var records = LoadRange(from, to);
        return records
            .GroupBy(r => r.RecordType)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    var values = g.Select(r => (double)r.TotalTokens).ToList();
                    var result = ComputePercentileValues(values);
                    result.SampleCount = values.Count;
                    return result;
                });
    }

    /// <summary>Group usage by record type with percentile stats including subscription % fields.</summary>
    public Dictionary<TokenUsageRecordType, PercentilePctStats> GetPercentilesWithPctByRecordType(DateTime from, DateTime to, QuaraLia.Core.Abstractions.IUsageRatioProvider ratioService)
    {
        var records = LoadRange(from, to);
        return GetPercentilesWithPctByRecordType(records, ratioService);
    }

    /// <summary>Pre-loaded variant — accepts pre-loaded records and shared ratioService.</summary>
    public Dictionary<TokenUsageRecordType, PercentilePctStats> GetPercentilesWithPctByRecordType(List<TokenUsageRecord> records, QuaraLia.Core.Abstractions.IUsageRatioProvider ratioService)
    {
        // Unlike GetPercentilesByRecordType, this adds per-turn usage expressed as a share of the
        // session and weekly limits supplied by the ratio provider.
        var result = new Dictionary<TokenUsageRecordType, PercentilePctStats>();

        foreach (var group in records.GroupBy(r => r.RecordType))
        {
            var groupRecords = group.ToList();
            var baseStats = ComputePercentileValues(groupRecords.Select(r => (double)r.TotalTokens).ToList());

            var extStats = new PercentilePctStats
            {
                Avg = baseStats.Avg,
                P50 = baseStats.P50,
                P75 = baseStats.P75,
                P90 = baseStats.P90,
                P95 = baseStats.P95,
                P99 = baseStats.P99,
                SampleCount = groupRecords.Count,
                Calibration = ratioService.Status
            };

            // Compute per-turn percentages
            var sessionPcts = new List<double>();
            var weeklyPcts = new List<double>();

            foreach (var r in groupRecords)
            {
                // A null model is looked up as an empty string, leaving the provider to decide
                // what ratio, if any, applies.
                var model = r.Model ?? "";
                var sessionPer1Pct = ratioService.GetSessionTokensPer1Pct(model);
                var weeklyPer1Pct = ratioService.GetWeeklyTokensPer1Pct(model);

                // Records whose model has no ratio, or a zero or negative one, are skipped, so the
                // percentage averages can rest on fewer samples than SampleCount. Example: 50,000
                // tokens at 10,000 tokens per 1% gives 5.
                if (sessionPer1Pct.HasValue && sessionPer1Pct.Value > 0)
                    sessionPcts.Add(r.TotalTokens / sessionPer1Pct.Value);
                if (weeklyPer1Pct.HasValue && weeklyPer1Pct.Value > 0)
                    weeklyPcts.Add(r.TotalTokens / weeklyPer1Pct.Value);
            }

            if (sessionPcts.Count > 0)
            {
                // GetPercentileValue reads by index and assumes ascending order, so the list must
                // be sorted first.
                sessionPcts.Sort();
                extStats.AvgSessionPct = sessionPcts.Average();
                extStats.P95SessionPct = GetPercentileValue(sessionPcts, 0.95);
            }

            if (weeklyPcts.Count > 0)
            {
                weeklyPcts.Sort();
                extStats.AvgWeeklyPct = weeklyPcts.Average();
                extStats.P95WeeklyPct = GetPercentileValue(weeklyPcts, 0.95);
            }

            result[group.Key] = extStats;
        }

        return result;
    }

    /// <summary>All the input side of one record: fresh input plus cache reads and writes.</summary>
    public static long RecordInputTokens(TokenUsageRecord r) => r.InputTokens + r.CacheReadTokens + r.CacheCreationTokens;

    /// <summary>USD price of <paramref name="tokens"/> at the model's rate.</summary>
    public static decimal ComputeCost(long tokens, CostCalculator costCalculator, string? model) => costCalculator.TokensToUsd(tokens, model);

    /// <summary>Computes a 0-based index for a percentile using the standard ceil formula.</summary>
    public static int GetPercentileIndex(int count, double percentile)
    {
        // A count of zero gives -1, which GetPercentileValue turns into a value of 0.
        if (count <= 0) return -1;
        if (count == 1) return 0;
        // Nearest-rank method: with 10 values and 0.95, ceil(9.5) − 1 = 9, the largest value; with
        // 20 values and 0.50, ceil(10) − 1 = 9.
        int idx = (int)Math.Ceiling(percentile * count) - 1;
        // Clamping covers a percentile of 0 (index −1 → 0) and values above 1 (index past the end
        // → last element).
        return Math.Max(0, Math.Min(idx, count - 1));
    }

    private static double GetPercentileValue(List<double> sortedValues, double percentile)
    {
        var idx = GetPercentileIndex(sortedValues.Count, percentile);
        return idx >= 0 ? sortedValues[idx] : 0;
    }

    // --- Private helpers ---

    private static List<TokenUsageRecord> LoadFile(string path)
    {
        // Any failure, including malformed JSON, yields an empty list so read-only queries keep
        // working; Flush uses ReadFile directly so that it does not overwrite a bad file.
        try { return ReadFile(path); }
        catch { return new(); }
    }

    // Like LoadFile, but an unreadable or malformed file throws, so a flush never writes over it.
    private static List<TokenUsageRecord> ReadFile(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<List<TokenUsageRecord>>(File.ReadAllText(path), JsonDefaults.ReadOptions) ?? new()
            : new();

    /// <summary>
    /// UniqueChats counts a null ChatId as one distinct chat, while UniqueProjects leaves out null
    /// and empty project names.
    /// </summary>
    private static TokenUsageSummary Summarize(List<TokenUsageRecord> records) => new()
    {
        TotalInput = records.Sum(r => r.InputTokens),
        TotalOutput = records.Sum(r => r.OutputTokens),
        TotalCacheRead = records.Sum(r => r.CacheReadTokens),
        TotalCacheCreation = records.Sum(r => r.CacheCreationTokens),
        TurnCount = records.Count,
        UniqueChats = records.Select(r => r.ChatId).Distinct().Count(),
        UniqueProjects = records.Select(r => r.ProjectName).Where(n => !string.IsNullOrEmpty(n)).Distinct().Count()
    };
}

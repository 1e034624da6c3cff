/*
 * Turns successive usage polls into tokens-per-1%-utilization ratios for each account and model.
 * The constructor restores saved snapshots before it subscribes to UsageService.OnFetchSuccess. On
 * each fetch, the active account's session and weekly utilization are compared with the previous
 * poll. When either one rose, the token records logged between the two polls are summed per model,
 * and one snapshot per model is appended, trimmed, saved as JSON and announced. Readers work over
 * the active email's snapshots: they take medians of recent positive ratios per model, or a
 * token-weighted blend across models for percent conversions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Computes the tokens-per-1%-utilization ratio from observed usage data.
/// Subscribes to UsageService.OnFetchSuccess, snapshots token consumption
/// between polls, and derives the empirical ratio. Fires OnRatioUpdated only
/// when a new sample is produced.
/// </summary>
public sealed class UsageRatioService : IUsageRatioProvider, IDisposable
{
    private readonly UsageService _usageService;
    private readonly TokenUsageStatsService _tokenStats;
    /// <summary>
    /// Guards _snapshots, _previousUtilization, _previousFetchTime and _activeEmail, and is held
    /// only around in-memory work; token-record and file I/O run outside it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Taken with a zero timeout, so a fetch event that arrives while another is being handled is
    /// dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _fetchGate = new(1, 1);
    private readonly string _persistPath;
    /// <summary>
    /// Shared by all models of one email; when the list grows past this, the oldest entries are
    /// removed first.
    /// </summary>
    private const int MaxSnapshotsPerEmail = 100;

    /// <summary>
    /// Not readonly because LoadPersistedSnapshots swaps in a whole new dictionary.
    /// </summary>
    private Dictionary<string, List<UsageRatioSnapshot>> _snapshots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Utilization seen at the last poll for each email, used as the baseline for the next delta.
    /// </summary>
    private readonly IDictionary<string, (double Session, double Weekly)> _previousUtilization
        = new Dictionary<string, (double Session, double Weekly)>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last poll for each email; it becomes the exclusive lower bound of the next
    /// token-record window.
    /// </summary>
    private readonly Dictionary<string, DateTime> _previousFetchTime = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced on each handled fetch; until then every reader looks up the empty-string key and
    /// finds nothing.
    /// </summary>
    private string _activeEmail = "";

    public event Action? OnRatioUpdated;

    // Test-only: lets BDD steps push a snapshot without running the full fetch-delta pipeline.
    internal void SeedSnapshotForTests(UsageRatioSnapshot snapshot)
    {
        lock (_lock)
        {
            // Seeds under whatever email is currently active, so tests read it back through the
            // same getters.
            if (!_snapshots.TryGetValue(_activeEmail, out var list))
                _snapshots[_activeEmail] = list = new List<UsageRatioSnapshot>();
            list.Add(snapshot);
        }
    }

    /// <summary>
    /// Only the last ten matching values per model feed each median.
    /// </summary>
    private const int MedianWindowSize = 10;

    // Test-only constructor: no usage service, token stats or persistence.
    internal UsageRatioService()
    {
        // Left null; Dispose skips unsubscribing when _usageService is null.
        _usageService = null!;
        _tokenStats = null!;
        _persistPath = "";
    }

    public UsageRatioService(UsageService usageService, TokenUsageStatsService tokenStats)
        : this(usageService, tokenStats, DefaultPersistPath()) { }

    internal UsageRatioService(UsageService usageService, TokenUsageStatsService tokenStats,
        string persistPath)
    {
        _usageService = usageService;
        _tokenStats = tokenStats;
        _persistPath = persistPath;
        // Loading happens before subscribing, so the loaded dictionary cannot replace snapshots
        // added by an early fetch event.
        LoadPersistedSnapshots();
        _usageService.OnFetchSuccess += HandleFetchSuccess;
    }

    private static string DefaultPersistPath()
    {
        var dir = Path.Combine(AppPaths.StateRoot, "QuaraLia");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "usage-ratios.json");
    }

    internal void SimulateFetchSuccessForTests()
    {
        HandleFetchSuccess();
    }

    /// <summary>
    /// Override for Status and StatusMessage in TEST mode. When set, Status
    /// returns this value regardless of seeded snapshots.
    /// </summary>
    private CalibrationStatus? _statusOverride;
    public CalibrationStatus Status
    {
        get
        {
            // A set override wins over the snapshot count.
            if (_statusOverride is { } o) return o;
            lock (_lock)
            {
                if (!_snapshots.TryGetValue(_activeEmail, out var list))
                    return CalibrationStatus.NotCalibrated;
                // Counts valid snapshots across all models: 1 or 2 gives Calibrating, 3 or more
                // gives Ready.
                var valid = list.Count(s => s.IsValid);
                return valid switch
                {
                    0 => CalibrationStatus.NotCalibrated,
                    < 3 => CalibrationStatus.Calibrating,
                    _ => CalibrationStatus.Ready,
                };
            }
        }
        internal set => _statusOverride = value;
    }

    public string StatusMessage
    {
        get
        {
            return Status switch
            {
                CalibrationStatus.NotCalibrated => "Usage ratio service not yet calibrated",
                CalibrationStatus.Calibrating => "Calibrating — collecting baseline data",
                CalibrationStatus.Ready => "Ready",
                _ => "Unknown",
            };
        }
    }

    public IReadOnlyList<UsageRatioSnapshot> RecentSnapshots
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy, so later appends or trims under the lock do not change what the
                // caller holds.
                return _snapshots.TryGetValue(_activeEmail, out var list)
                    ? list.ToList().AsReadOnly()
                    : Array.Empty<UsageRatioSnapshot>();
            }
        }
    }

    public double? GetSessionTokensPer1Pct(string model)
    {
        lock (_lock)
        {
            // Matches the model case-insensitively and uses only positive values.
            return GetMedianForField(_activeEmail, model, s => s.SessionTokensPer1Pct);
        }
    }

    public double? GetWeeklyTokensPer1Pct(string model)
    {
        lock (_lock)
        {
            return GetMedianForField(_activeEmail, model, s => s.WeeklyTokensPer1Pct);
        }
    }

    public double? GetSessionPercent(long tokens)
    {
        lock (_lock)
        {
            var ratio = GetBlendedRatio(s => s.SessionTokensPer1Pct);
            // Dividing tokens by tokens-per-1% yields a percent, e.g. 50,000 tokens at a ratio of
            // 10,000 gives 5.0; without a positive ratio the result is null.
            return ratio is { } r && r > 0 ? tokens / r : (double?)null;
        }
    }

    public double? GetWeeklyPercent(long tokens)
    {
        lock (_lock)
        {
            var ratio = GetBlendedRatio(s => s.WeeklyTokensPer1Pct);
            return ratio is { } r && r > 0 ? tokens / r : (double?)null;
        }
    }

    /// <summary>
    /// Callers hold _lock. Each model contributes the median of its last ten valid positive values,
    /// weighted by the tokens in those same snapshots. Example: model A has 4,000 tokens and median
    /// 2,000, model B has 1,000 tokens and median 5,000, giving (8,000,000 + 5,000,000) / 5,000 =
    /// 2,600.
    /// </summary>
    private double? GetBlendedRatio(Func<UsageRatioSnapshot, double> selector)
    {
        if (!_snapshots.TryGetValue(_activeEmail, out var list))
            return null;

        var validDeltas = list
            .Where(s => s.IsValid && selector(s) > 0)
            .ToList();

        if (validDeltas.Count == 0)
            return null;

        var models = validDeltas.Select(s => s.Model).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        long totalTokens = 0;
        double totalDeltaPct = 0;

        foreach (var model in models)
        {
            var modelSnapshots = validDeltas
                .Where(s => s.Model.Equals(model, StringComparison.OrdinalIgnoreCase))
                .TakeLast(MedianWindowSize)
                .ToList();

            if (modelSnapshots.Count == 0) continue;

            var modelTokens = modelSnapshots.Sum(s => s.TokensInWindow);
            var median = ComputeMedian(modelSnapshots.Select(selector).ToList());
            totalTokens += modelTokens;
            totalDeltaPct += modelTokens * median;
        }

        // The result is null when the chosen snapshots hold zero tokens in total, which avoids
        // dividing by zero.
        return totalTokens > 0 ? totalDeltaPct / totalTokens : (double?)null;
    }

    /// <summary>
    /// Callers hold _lock.
    /// </summary>
    private double? GetMedianForField(string email, string? model, Func<UsageRatioSnapshot, double> selector)
    {
        if (!_snapshots.TryGetValue(email, out var list))
            return null;

        var filtered = list
            .Where(s => s.IsValid && s.Model.Equals(model, StringComparison.OrdinalIgnoreCase))
            .Select(selector)
            .Where(v => v > 0)
            .TakeLast(MedianWindowSize)
            .ToList();

        if (filtered.Count == 0)
            return null;

        return ComputeMedian(filtered);
    }

    /// <summary>
    /// Token records whose model contains ':' are GPU compute, not quota usage.
    /// Returns true for non-Claude models (qwen3.5:5b, qwen3:8b, etc.).
    /// Returns false for Claude marketing names (Opus, Sonnet, Haiku) and
    /// full API IDs (claude-sonnet-4-6) which never contain ':'.
    /// </summary>
    private static bool IsNonClaudeModel(string? model)
        => model != null && model.IndexOf(':') > 0;

    /// <summary>
    /// Sorts a copy so the caller's order is kept; with an even count it averages the middle pair,
    /// e.g. [1,3,5,7] gives 4. Both callers pass a non-empty list.
    /// </summary>
    private static double ComputeMedian(List<double> values)
    {
        var sorted = new List<double>(values);
        sorted.Sort();
        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 0
            ? (sorted[mid - 1] + sorted[mid]) / 2.0
            : sorted[mid];
    }

    private void HandleFetchSuccess()
    {
        // Exceptions are logged here instead of propagating into the code that raised
        // UsageService's event.
        try { HandleFetchSuccessCore(); }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_RATIO_FETCH_ERROR", ex.Message);
        }
    }

    private void HandleFetchSuccessCore()
    {
        // A dropped fetch loses no data: the baseline is not advanced, so its utilization change
        // shows up in the next handled delta.
        if (!_fetchGate.Wait(0)) return;
        try { HandleFetchSuccessCoreInner(); }
        finally { _fetchGate.Release(); }
    }

    private void HandleFetchSuccessCoreInner()
    {
        DateTime prevTime, now;
        string email;
        double curSession, curWeekly, sessDelta, weekDelta;

        lock (_lock)
        {
            // Reassigning _activeEmail here switches which email every getter reads.
            email = _usageService.ActiveEmail ?? "";
            _activeEmail = email;

            var snapshot = _usageService.GetSnapshot(email);
            if (snapshot == null) return;

            curSession = snapshot.SessionUtilization;
            curWeekly = snapshot.WeeklyUtilization;

            // The first poll for an email only records a baseline.
            if (!_previousUtilization.TryGetValue(email, out var prev))
            {
                _previousUtilization[email] = (curSession, curWeekly);
                _previousFetchTime[email] = DateTime.UtcNow;
                return;
            }

            sessDelta = curSession - prev.Session;
            weekDelta = curWeekly - prev.Weekly;

            // A flat or falling utilization, such as a reset window dropping from 80 to 5, cannot
            // be divided into a ratio, so only the baseline moves.
            if (sessDelta <= 0 && weekDelta <= 0)
            {
                _previousUtilization[email] = (curSession, curWeekly);
                _previousFetchTime[email] = DateTime.UtcNow;
                return;
            }

            // Falls back to five minutes before now if no fetch time is stored.
            prevTime = _previousFetchTime.GetValueOrDefault(email, DateTime.UtcNow.AddMinutes(-5));
            now = DateTime.UtcNow;
        }

        // Reads outside the lock; prevTime and now were captured under it.
        var records = _tokenStats.LoadRange(prevTime, now);

        // The window (prevTime, now] excludes its start, so a record sitting on a boundary counts
        // in only one poll. RoleCall records, models with ':' after the first character, and empty
        // models are dropped before tokens are summed per model.
        var byModel = records
            .Where(r => r.Timestamp > prevTime && r.Timestamp <= now)
            .Where(r => r.RecordType != TokenUsageRecordType.RoleCall && !IsNonClaudeModel(r.Model))
            .Where(r => !string.IsNullOrEmpty(r.Model))
            .GroupBy(r => r.Model!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(r => r.TotalTokens),
                StringComparer.OrdinalIgnoreCase);

        Action? handler = null;
        bool added = false;

        lock (_lock)
        {
            if (!_snapshots.ContainsKey(email))
                _snapshots[email] = new List<UsageRatioSnapshot>();

            var list = _snapshots[email];

            foreach (var (model, tokenCount) in byModel)
            {
                if (tokenCount <= 0) continue;

                // Each model's tokens are divided by the whole delta, not a share of it. Example:
                // 20,000 tokens with a session delta of 2.0 gives 10,000; a weekly delta of 0
                // gives a ratio of 0, which the readers' positive-value filters skip.
                double sessRatio = sessDelta > 0 ? tokenCount / sessDelta : 0;
                double weekRatio = weekDelta > 0 ? tokenCount / weekDelta : 0;

                var snapshot = new UsageRatioSnapshot
                {
                    Timestamp = now,
                    Email = email,
                    Model = model,
                    TokensInWindow = tokenCount,
                    SessionUtilDelta = sessDelta,
                    WeeklyUtilDelta = weekDelta,
                    SessionTokensPer1Pct = sessRatio,
                    WeeklyTokensPer1Pct = weekRatio,
                    IsValid = sessDelta > 0 || weekDelta > 0,
                };
                list.Add(snapshot);
                added = true;
            }

            // Trim to rolling window
            if (list.Count > MaxSnapshotsPerEmail)
                list.RemoveRange(0, list.Count - MaxSnapshotsPerEmail);

            // The baseline advances even when no model had tokens, so that utilization rise is
            // consumed without producing a sample.
            _previousUtilization[email] = (curSession, curWeekly);
            _previousFetchTime[email] = now;

            if (added)
                handler = OnRatioUpdated;
        }

        if (added)
        {
            PersistSnapshots();
            handler?.Invoke();
        }
    }

    /// <summary>
    /// Rebuilds the dictionary with a case-insensitive comparer and drops null lists, snapshots
    /// with a null model, and ':' models. On failure the error is logged and the snapshots stay
    /// empty.
    /// </summary>
    private void LoadPersistedSnapshots()
    {
        try
        {
            if (!File.Exists(_persistPath)) return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, List<UsageRatioSnapshot>>>(
                File.ReadAllText(_persistPath), JsonDefaults.ReadOptions);
            if (loaded != null)
            {
                var cleaned = new Dictionary<string, List<UsageRatioSnapshot>>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (var (email, list) in loaded)
                {
                    if (list != null)
                        cleaned[email] = list.Where(s => s.Model != null && !IsNonClaudeModel(s.Model)).ToList();
                }
                lock (_lock) { _snapshots = cleaned; }
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_RATIO_LOAD_ERROR", ex.Message);
        }
    }

    private void PersistSnapshots()
    {
        try
        {
            string json;
            // Only serialization holds the lock; the file write happens after it is released.
            lock (_lock) { json = JsonSerializer.Serialize(_snapshots, JsonDefaults.Options); }
            FileHelper.AtomicWrite(_persistPath, json);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_RATIO_PERSIST_ERROR", ex.Message);
        }
    }

    public void Dispose()
    {
        // The test-only constructor leaves _usageService null and never subscribes, so there is
        // nothing to remove in that case.
        if (_usageService != null!)
            _usageService.OnFetchSuccess -= HandleFetchSuccess;
        _fetchGate.Dispose();
    }
}

/*
 * Converts rises in account-level session and weekly utilization percentages into tokens-per-1%
 * ratios. Each successful usage fetch is paired with the local token records logged since the
 * previous fetch. HandleFetchSuccess is subscribed to UsageService.OnFetchSuccess in the
 * constructor. It compares the new utilization with a per-email baseline, loads the token records
 * for the elapsed window and appends one snapshot per model. Snapshots, baselines and fetch times
 * are keyed case-insensitively by email and guarded by _lock, while a semaphore lets only one
 * fetch computation run at once. Readers take per-model medians of recent valid ratios, blend them
 * by token volume and persist the snapshots as JSON.
 */
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Calculates token→% conversion ratios by correlating session utilization deltas
/// with local token count windows. Ratios are blended across models weighted by
/// token volume, then refined with a rolling median.
///
/// Utilization % reflects usage across all models, while local logs have
/// per-model raw counts, so per-model ratios are combined with a weighted average.
/// </summary>
public sealed class UsageRatioService : IUsageRatioProvider, IDisposable
{
    /// <summary>
    /// History cap per email; the oldest snapshots are dropped after each fetch that would exceed
    /// it.
    /// </summary>
    private const int MaxSnapshotsPerEmail = 100;
    /// <summary>
    /// Number of most recent ratios per model that feed each median.
    /// </summary>
    private const int MedianWindowSize = 10;

    private readonly UsageService _usageService;
    private readonly TokenUsageStatsService _tokenStats;
    private readonly string _persistPath;

    private readonly object _lock = new();
    private readonly SemaphoreSlim _fetchGate = new(1, 1); // single-flight: only one fetch computation at a time
    private Dictionary<string, List<UsageRatioSnapshot>> _snapshots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Utilization seen at the last fetch for each email; each new fetch is measured as a delta
    /// against it.
    /// </summary>
    private readonly Dictionary<string, (double session, double weekly)> _previousUtilization = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _previousFetchTime = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Key used by every public reader; updated to the account of the most recent fetch.
    /// </summary>
    private string _activeEmail = "";
    /// <summary>
    /// Set only through the internal Status setter; once set, Status ignores the snapshot data.
    /// </summary>
    private CalibrationStatus? _statusOverride;

    /// <summary>
    /// Raised when new ratio snapshots are computed and added.
    /// </summary>
    public event Action? OnRatioUpdated;

    /// <summary>
    /// Test-only parameterless constructor — leaves all dependencies null/empty.
    /// </summary>
    internal UsageRatioService()
    {
        _usageService = null!;
        _tokenStats = null!;
        _persistPath = "";
    }

    /// <summary>
    /// Test-only method — seeds a snapshot for the active email without touching disk.
    /// Used by tests that need a specific ratio without going through FetchUsageAsync.
    /// </summary>
    internal void SeedSnapshotForTests(UsageRatioSnapshot snapshot)
    {
        lock (_lock)
        {
            if (!_snapshots.TryGetValue(_activeEmail, out var list))
            {
                _snapshots[_activeEmail] = list = new List<UsageRatioSnapshot>();
            }
            list.Add(snapshot);
        }
    }

    public UsageRatioService(UsageService usageService, TokenUsageStatsService tokenStats)
    {
        _usageService = usageService;
        _tokenStats = tokenStats;

        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia");
        Directory.CreateDirectory(dir);
        _persistPath = Path.Combine(dir, "usage-ratios.json");

        // Loading before subscribing means no fetch handler can add snapshots that this load would
        // then replace.
        LoadPersistedSnapshots();
        _usageService.OnFetchSuccess += HandleFetchSuccess;
    }

    // ─── Public Accessors ───

    public CalibrationStatus Status
    {
        get
        {
            // Test override: if explicitly set, return it
            if (_statusOverride.HasValue)
                return _statusOverride.Value;

            lock (_lock)
            {
                if (!_snapshots.TryGetValue(_activeEmail, out var list))
                    return CalibrationStatus.NotCalibrated;

                // Counts valid snapshots across all models for the active email: 2 gives
                // Calibrating, and 3 or more gives Ready.
                var validCount = list.Count(s => s.IsValid);
                return validCount switch
                {
                    0 => CalibrationStatus.NotCalibrated,
                    1 or 2 => CalibrationStatus.Calibrating,
                    _ => CalibrationStatus.Ready
                };
            }
        }
        internal set => _statusOverride = value;
    }

    public string StatusMessage => Status switch
    {
        CalibrationStatus.NotCalibrated => "Usage ratio service not yet calibrated",
        CalibrationStatus.Calibrating => "Calibrating — collecting baseline data",
        CalibrationStatus.Ready => "Ready",
        _ => "Unknown"
    };

    /// <summary>
    /// Snapshot of recent ratio data for diagnostics.
    /// </summary>
    public IReadOnlyList<UsageRatioSnapshot> RecentSnapshots
    {
        get
        {
            lock (_lock)
            {
                if (!_snapshots.TryGetValue(_activeEmail, out var list))
                    return Array.Empty<UsageRatioSnapshot>();
                // Returns a copy, so callers can enumerate it after the lock is released while
                // fetches keep appending to the live list.
                return list.ToList().AsReadOnly();
            }
        }
    }

    /// <summary>
    /// Returns the median of recent valid ratios for the given model (tokens per 1% utilization).
    /// </summary>
    public double? GetSessionTokensPer1Pct(string model)
    {
        lock (_lock)
        {
            // The helper reads _snapshots, so it runs inside the lock.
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

    /// <summary>
    /// Approximates utilization % consumed by a given local token count,
    /// using a token-weighted blended ratio across recent snapshots.
    /// Returns null when no ratio is available.
    /// </summary>
    public double? GetSessionPercent(long tokens)
    {
        lock (_lock)
        {
            var ratio = GetBlendedRatio(s => s.SessionTokensPer1Pct);
            // Dividing by tokens-per-1% gives percent. For example, 50,000 tokens at a ratio of
            // 20,000 gives 2.5; a missing or non-positive ratio gives null.
            return (ratio.HasValue && ratio.Value > 0) ? tokens / ratio.Value : null;
        }
    }

    public double? GetWeeklyPercent(long tokens)
    {
        lock (_lock)
        {
            var ratio = GetBlendedRatio(s => s.WeeklyTokensPer1Pct);
            return (ratio.HasValue && ratio.Value > 0) ? tokens / ratio.Value : null;
        }
    }

    // ─── Internal ───

    /// <summary>
    /// Computes a blended ratio across snapshots weighted by token volume.
    /// For each model, takes the median of recent ratios; then blends across
    /// models weighted by total token count of that model's snapshots.
    /// Returns null when no valid snapshots exist.
    /// </summary>
    private double? GetBlendedRatio(Func<UsageRatioSnapshot, double> selector)
    {
        // Caller must hold _lock.
        if (!_snapshots.TryGetValue(_activeEmail, out var list))
            return null;

        // Snapshots whose selected ratio is 0 are dropped. An example is a session ratio left at 0
        // because only weekly utilization rose in that window.
        var relevant = list
            .Where(s => s.IsValid && selector(s) > 0)
            .ToList();

        if (relevant.Count == 0)
            return null;

        // Per-model medians, weighted by token volume
        long totalWeightedTokens = 0;
        double blendedRatio = 0;

        foreach (var model in relevant.Select(s => s.Model).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Last ten matching snapshots in insertion order, that is, the newest per model.
            var modelSnapshots = relevant
                .Where(s => s.Model.Equals(model, StringComparison.OrdinalIgnoreCase))
                .TakeLast(MedianWindowSize)
                .ToList();

            if (modelSnapshots.Count == 0) continue;

            // Example: model A has 30,000 tokens with median 10,000 and model B has 10,000 tokens
            // with median 20,000. The result is (30,000×10,000 + 10,000×20,000) / 40,000 = 12,500.
            long modelTokens = modelSnapshots.Sum(s => s.TokensInWindow);
            double modelMedian = ComputeMedian(modelSnapshots.Select(selector).ToList());

            totalWeightedTokens += modelTokens;
            blendedRatio += modelTokens * modelMedian;
        }

        // Guards against dividing by zero when no model has any token volume.
        if (totalWeightedTokens <= 0) return null;
        return blendedRatio / totalWeightedTokens;
    }

    private double? GetMedianForField(string email, string model, Func<UsageRatioSnapshot, double> selector)
    {
        if (!_snapshots.TryGetValue(email, out var list))
            return null;

        // Non-positive ratios are removed before the window is taken, so the ten values are the
        // last ten usable ones.
        var recent = list
            .Where(s => s.IsValid && s.Model.Equals(model, StringComparison.OrdinalIgnoreCase))
            .Select(selector)
            .Where(v => v > 0)
            .TakeLast(MedianWindowSize)
            .ToList();

        if (recent.Count == 0)
            return null;

        return ComputeMedian(recent);
    }

    /// <summary>
    /// Callers pass at least one value. Example: [3,1,2] sorts to [1,2,3] and gives 2; [4,1,3,2]
    /// gives (2+3)/2 = 2.5. Sorting a copy leaves the caller's list untouched.
    /// </summary>
    private static double ComputeMedian(List<double> values)
    {
        var sorted = new List<double>(values);
        sorted.Sort();
        int mid = sorted.Count / 2;
        return sorted.Count % 2 == 0
            ? (sorted[mid - 1] + sorted[mid]) / 2.0
            : sorted[mid];
    }

    // ─── Fetch Handler ───

    private void HandleFetchSuccess()
    {
        // The _lock protects _snapshots, _previousUtilization, _previousFetchTime.
        try
        {
            // Any exception is logged here, so none propagates out of UsageService's event
            // invocation.
            HandleFetchSuccessCore();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_RATIO_FETCH_ERROR", ex.Message);
        }
    }

    private void HandleFetchSuccessCore()
    {
        // Wait(0) returns immediately, so an overlapping fetch event is dropped rather than
        // queued. Its rise is not lost, because the baseline was not advanced and the next fetch
        // measures against it.
        if (!_fetchGate.Wait(0)) return; // another handler is already processing; skip this one
        try
        {
            HandleFetchSuccessCoreInner();
        }
        finally
        {
            _fetchGate.Release();
        }
    }

    private void HandleFetchSuccessCoreInner()
    {
        string email;
        double prevSession, prevWeekly;
        double newSession, newWeekly;
        DateTime now;
        DateTime prevTime;
        Action? handler = null;

        // Compute utilization deltas against the previous baseline under lock.
        lock (_lock)
        {
            // The active email follows whichever account was fetched last.
            email = _usageService.ActiveEmail ?? "";
            _activeEmail = email;

            var snap = _usageService.GetSnapshot(email);
            if (snap == null) return;

            newSession = snap.SessionUtilization;
            newWeekly = snap.WeeklyUtilization;

            // The first fetch for an email only records a baseline; no ratio can be formed without
            // a prior value.
            if (!_previousUtilization.TryGetValue(email, out var prev))
            {
                _previousUtilization[email] = (newSession, newWeekly);
                _previousFetchTime[email] = DateTime.UtcNow;
                return;
            }

            // These hold the increase since the baseline. For example, a baseline of 12 and a
            // current value of 15 give 3.
            prevSession = newSession - prev.session;
            prevWeekly = newWeekly - prev.weekly;

            // With no rise, including a drop such as 40 falling to 5 after a window reset, the
            // baseline is moved and nothing is recorded.
            if (prevSession <= 0 && prevWeekly <= 0)
            {
                _previousUtilization[email] = (newSession, newWeekly);
                _previousFetchTime[email] = DateTime.UtcNow;
                return;
            }

            // Falls back to a window starting five minutes ago if no fetch time is stored for this
            // email.
            prevTime = _previousFetchTime.GetValueOrDefault(email, DateTime.UtcNow.AddMinutes(-5));
            now = DateTime.UtcNow;
        }

        // Token records are loaded outside the lock, so the read does not block the getters.
        var tokenRecords = _tokenStats.LoadRange(prevTime, now);
        // Start is exclusive and end is inclusive, so a record stamped exactly at a boundary is
        // counted in only one window.
        tokenRecords = tokenRecords.Where(r => r.Timestamp > prevTime && r.Timestamp <= now).ToList();
        // Records without a model name are dropped; the rest are summed per model, ignoring case.
        var byModel = tokenRecords
            .Where(r => !string.IsNullOrEmpty(r.Model))
            .GroupBy(r => r.Model, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.TotalTokens), StringComparer.OrdinalIgnoreCase);

        lock (_lock)
        {
            if (!_snapshots.ContainsKey(email))
                _snapshots[email] = new List<UsageRatioSnapshot>();

            var list = _snapshots[email];
            bool addedAny = false;

            foreach (var (model, tokens) in byModel)
            {
                if (tokens <= 0) continue;

                // Example: 60,000 tokens and a session delta of 3 give 20,000 tokens per 1%. A
                // non-positive delta yields 0, which readers skip.
                double sessionRatio = prevSession > 0
                    ? tokens / prevSession
                    : 0;
                double weeklyRatio = prevWeekly > 0
                    ? tokens / prevWeekly
                    : 0;

                // The earlier early return guarantees at least one positive delta here, so every
                // new snapshot is marked valid.
                var snapshot = new UsageRatioSnapshot
                {
                    Timestamp = now,
                    Email = email,
                    Model = model,
                    TokensInWindow = tokens,
                    SessionUtilDelta = prevSession,
                    WeeklyUtilDelta = prevWeekly,
                    SessionTokensPer1Pct = sessionRatio,
                    WeeklyTokensPer1Pct = weeklyRatio,
                    IsValid = prevSession > 0 || prevWeekly > 0
                };

                list.Add(snapshot);
                addedAny = true;
            }

            // Trim
            if (list.Count > MaxSnapshotsPerEmail)
                list.RemoveRange(0, list.Count - MaxSnapshotsPerEmail);

            // Update baseline
            _previousUtilization[email] = (newSession, newWeekly);
            // The baseline advances even when no tokens were found. A rise in such a window is
            // therefore never attributed to any snapshot.
            _previousFetchTime[email] = now;

            // The handler is captured under the lock and invoked after it, so subscribers can call
            // the locking getters. An empty delegate still triggers persistence when nobody is
            // subscribed.
            if (addedAny)
                handler = OnRatioUpdated ?? (() => { });
        }

        if (handler != null)
        {
            // Written only when at least one snapshot was added.
            PersistSnapshots();
            handler();
        }
    }

    // ─── Persist / Load ───

    private void LoadPersistedSnapshots()
    {
        try
        {
            if (!File.Exists(_persistPath))
                return;

            var json = File.ReadAllText(_persistPath);
            var snapshots = System.Text.Json.JsonSerializer.Deserialize<
                Dictionary<string, List<UsageRatioSnapshot>>>(json, JsonDefaults.ReadOptions);

            if (snapshots != null)
            {
                // Rewrapped with a case-insensitive comparer, because the deserialized dictionary
                // uses the default comparer.
                var dict = new Dictionary<string, List<UsageRatioSnapshot>>(snapshots, StringComparer.OrdinalIgnoreCase);
                lock (_lock) { _snapshots = dict; }
            }
        }
        catch (Exception ex)
        {
            // On failure the history stays empty and calibration starts over.
            CoreDiagnostics.Log("USAGE_RATIO_LOAD_ERROR", ex.Message);
        }
    }

    private void PersistSnapshots()
    {
        try
        {
            string json;
            lock (_lock)
            {
                // Serialized under the lock for a consistent view; the file write happens after
                // the lock is released.
                json = System.Text.Json.JsonSerializer.Serialize(_snapshots, JsonDefaults.Options);
            }

            FileHelper.AtomicWrite(_persistPath, json);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_RATIO_PERSIST_ERROR", ex.Message);
        }
    }

    public void Dispose()
    {
        // The test constructor leaves _usageService null, so this check keeps Dispose from
        // throwing in tests.
        if (_usageService != null)
            _usageService.OnFetchSuccess -= HandleFetchSuccess;
        _fetchGate.Dispose();
    }
}

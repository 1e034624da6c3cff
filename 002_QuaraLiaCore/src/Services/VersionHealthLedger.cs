/*
 * Keeps a per-version health ledger in a JSON file, tracking launches, failed launches, total
 * minutes and minutes since the last failure. Each mutation runs under an in-process lock and a
 * named cross-process mutex, loads the whole file, finds or creates the record, and writes the
 * whole ledger back; if the mutex cannot be obtained the update still runs unsynchronized. A
 * transient IO or access error on read makes mutations skip the write, so an empty placeholder
 * ledger never overwrites stored history. Reads return copies of the freshly loaded records, and
 * versions are ordered segment by segment, numerically where both segments parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public class VersionHealthLedger
{
private const string MutexName = @"Local\QuaraLia_VersionHealth";
private const int MutexWaitMs = 1500;
/// <summary>
/// Static latch (0 or 1) shared by all instances, so the unsynchronized-update message is logged at
/// most once per process.
/// </summary>
private static int _degradeLogged;
private readonly string _filePath;
private readonly Func<int> _healthThresholdMinutes;
public static string DefaultFilePath
{
    get { return System.IO.Path.Combine(QuaraLia.Core.Infrastructure.AppPaths.LocalStateRoot, "QuaraLia", "version-health.json"); }
}
private readonly object _lock = new();
public VersionHealthLedger(string filePath, Func<int> healthThresholdMinutes)
{
    _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
    _healthThresholdMinutes = healthThresholdMinutes ?? throw new ArgumentNullException(nameof(healthThresholdMinutes));
}
/// <summary>
/// Clamps the supplied threshold so that zero or a negative value becomes 1.
/// </summary>
internal int HealthyThresholdMinutes => Math.Max(1, _healthThresholdMinutes());
public bool RegisterLaunchAttempt(string version)
{
    if (string.IsNullOrWhiteSpace(version))
        return false;
    lock (_lock)
    {
        return WithCrossProcessGate(_filePath, () =>
        {
            // False here means the read failed transiently; returning without writing keeps the
            // stored history intact.
            VersionHealthLedgerFile ledger = LoadLocked(out bool safeToPersist);
            if (!safeToPersist)
                return false;
            VersionHealthRecord record = FindOrCreate(ledger, version);
            record.Launches++;
            record.LastSeenUtc = DateTime.UtcNow;
            return PersistLocked(ledger);
        });
    }
}
public bool AddMinutes(string version, int minutes = 1)
{
    if (string.IsNullOrWhiteSpace(version) || minutes <= 0)
        return false;
    lock (_lock)
    {
        return WithCrossProcessGate(_filePath, () =>
        {
            VersionHealthLedgerFile ledger = LoadLocked(out bool safeToPersist);
            if (!safeToPersist)
                return false;
            VersionHealthRecord record = FindOrCreate(ledger, version);
            record.TotalMinutes += minutes;
            // Both counters grow together; only RegisterFailedLaunch resets the since-failure
            // streak.
            record.MinutesSinceLastFailure += minutes;
            record.LastSeenUtc = DateTime.UtcNow;
            return PersistLocked(ledger);
        });
    }
}
public bool RegisterFailedLaunch(string version, bool resetSinceFailure = true)
{
    if (string.IsNullOrWhiteSpace(version))
        return false;
    lock (_lock)
    {
        return WithCrossProcessGate(_filePath, () =>
        {
            VersionHealthLedgerFile ledger = LoadLocked(out bool safeToPersist);
            if (!safeToPersist)
                return false;
            VersionHealthRecord record = FindOrCreate(ledger, version);
            record.FailedLaunches++;
            // With resetSinceFailure false the failure is counted but the running streak is kept.
            if (resetSinceFailure)
                record.MinutesSinceLastFailure = 0;
            record.LastSeenUtc = DateTime.UtcNow;
            return PersistLocked(ledger);
        });
    }
}
public List<VersionHealthRecord> GetAll()
{
    // The safety flag is dropped, so a transient read failure returns an empty list that looks the
    // same as an empty ledger.
    TryGetAll(out List<VersionHealthRecord> records);
    return records;
}
public bool TryGetAll(out List<VersionHealthRecord> records)
{
    lock (_lock)
    {
        VersionHealthLedgerFile ledger = LoadLocked(out bool safeToPersist);
        records = ledger.Versions.Select(Clone).ToList();
        return safeToPersist;
    }
}
public List<VersionHealthRecord> GetHealthyVersionsOlderThan(string version)
{
    TryGetHealthyVersionsOlderThan(version, out List<VersionHealthRecord> result);
    return result;
}
public bool TryGetHealthyVersionsOlderThan(string version, out List<VersionHealthRecord> result)
{
    // Health is judged by TotalMinutes, not the since-failure streak; for version "2.0" with
    // records "1.2", "1.10" and "2.0" all over the threshold, the result is "1.10" then "1.2".
    int threshold = Math.Max(1, _healthThresholdMinutes());
    lock (_lock)
    {
        VersionHealthLedgerFile ledger = LoadLocked(out bool safeToPersist);
        result = ledger.Versions
            .Where(r => r.TotalMinutes >= threshold && CompareVersions(r.Version, version) < 0)
            .OrderByDescending(r => r.Version, Comparer<string>.Create(CompareVersions))
            .Select(Clone)
            .ToList();
        return safeToPersist;
    }
}
private static bool WithCrossProcessGate(string filePath, Func<bool> mutate)
{
    Mutex mutex = null;
    bool acquired = false;
    try
    {
        bool createdNew;
        try
        {
            mutex = new Mutex(initiallyOwned: false, MutexName, out createdNew);
        }
        catch
        {
            mutex = null;
        }
        string degradeCause = "mutex-unavailable";
        if (mutex is not null)
        {
            try
            {
                acquired = mutex.WaitOne(MutexWaitMs);
                if (!acquired)
                    degradeCause = "wait-timeout";
            }
            catch (AbandonedMutexException)
            {
                // The previous owner exited without releasing; the wait still grants ownership, so
                // it counts as acquired.
                acquired = true;
            }
            catch
            {
                acquired = false;
                degradeCause = "wait-threw";
            }
        }
        if (!acquired && Interlocked.Exchange(ref _degradeLogged, 1) == 0)
            CoreDiagnostics.Log("VERSION_HEALTH",
                $"Cross-process gate not obtained ({degradeCause}) for '{filePath}' — proceeding " +
                "unsynchronized. Latched for this process; further degrades are not re-logged.");
        // The mutation runs whether or not the gate was obtained.
        return mutate();
    }
    finally
    {
        if (mutex is not null)
        {
            // Release only when owned, since releasing a mutex this thread does not own throws.
            if (acquired)
            {
                try { mutex.ReleaseMutex(); } catch { }
            }
            mutex.Dispose();
        }
    }
}
private static VersionHealthRecord FindOrCreate(VersionHealthLedgerFile ledger, string version)
{
    // Exact ordinal match first, then a version-equal match, so "1.2" reuses an existing "1.2.0"
    // record instead of adding a duplicate.
    VersionHealthRecord record = ledger.Versions.FirstOrDefault(r => string.Equals(r.Version, version, StringComparison.Ordinal))
        ?? ledger.Versions.FirstOrDefault(r => CompareVersions(r.Version, version) == 0);
    if (record is null)
    {
        record = new VersionHealthRecord { Version = version, FirstSeenUtc = DateTime.UtcNow };
        ledger.Versions.Add(record);
    }
    return record;
}
private VersionHealthLedgerFile LoadLocked(out bool safeToPersist)
{
    safeToPersist = true;
    try
    {
        if (!File.Exists(_filePath))
            return new VersionHealthLedgerFile();
        string json = File.ReadAllText(_filePath);
        if (string.IsNullOrWhiteSpace(json))
            return new VersionHealthLedgerFile();
        return JsonSerializer.Deserialize<VersionHealthLedgerFile>(json, JsonDefaults.ReadOptions) ?? new VersionHealthLedgerFile();
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        // Only IO and access errors block the write; malformed JSON falls to the next handler and
        // yields an empty ledger that the next write replaces.
        safeToPersist = false;
        CoreDiagnostics.Log("VHL_READ_RETRY", "version-health read failed transiently (" + ex.GetType().Name + "); skipping this update to preserve accumulated history");
        return new VersionHealthLedgerFile();
    }
    catch
    {
        return new VersionHealthLedgerFile();
    }
}
private bool PersistLocked(VersionHealthLedgerFile ledger)
{
    string json = JsonSerializer.Serialize(ledger, JsonDefaults.Options);
    try
    {
        FileHelper.AtomicWrite(_filePath, json);
        return true;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        // The false result passes through the gate back to the public method's caller.
        CoreDiagnostics.Log("VHL_WRITE_RETRY", "version-health write failed (" + ex.GetType().Name + "); update not persisted, caller must re-offer it");
        return false;
    }
}
private static VersionHealthRecord Clone(VersionHealthRecord source)
{
    return new VersionHealthRecord
    {
        Version = source.Version,
        FirstSeenUtc = source.FirstSeenUtc,
        LastSeenUtc = source.LastSeenUtc,
        TotalMinutes = source.TotalMinutes,
        Launches = source.Launches,
        FailedLaunches = source.FailedLaunches,
        MinutesSinceLastFailure = source.MinutesSinceLastFailure
    };
}
/// <summary>
/// Missing trailing segments count as "0", so "1.2" equals "1.2.0"; numeric segments compare as
/// integers, so "1.10" is greater than "1.9"; if either segment is not an integer, the segments
/// compare ordinally, so "2a" sorts after "2".
/// </summary>
internal static int CompareVersions(string a, string b)
{
    string[] aParts = Normalize(a).Split('.');
    string[] bParts = Normalize(b).Split('.');
    int max = Math.Max(aParts.Length, bParts.Length);
    for (int i = 0; i < max; i++)
    {
        string aSegment = i < aParts.Length ? aParts[i] : "0";
        string bSegment = i < bParts.Length ? bParts[i] : "0";
        if (int.TryParse(aSegment, out int aNumber) && int.TryParse(bSegment, out int bNumber))
        {
            int numberCompare = aNumber.CompareTo(bNumber);
            if (numberCompare != 0)
                return numberCompare;
            continue;
        }
        int stringCompare = string.CompareOrdinal(aSegment, bSegment);
        if (stringCompare != 0)
            return stringCompare;
    }
    return 0;
}
private static string Normalize(string version)
{
    if (string.IsNullOrWhiteSpace(version))
        return "0";
    string normalized = version.Trim();
    // Cutting at the first '+', space, '(' or '-' turns "1.4.0-beta+abc" into "1.4.0", so a
    // pre-release compares equal to its release; blank input or an empty remainder becomes "0".
    int cutIndex = normalized.IndexOfAny(new[] { '+', ' ', '(', '-' });
    if (cutIndex >= 0)
        normalized = normalized[..cutIndex];
    return normalized.Length != 0 ? normalized : "0";
}
}

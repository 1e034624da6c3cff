using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Ring of at most MaxRecords launches in one JSON file. Every write runs under the in-process
/// _lock and a best-effort named mutex, and is skipped when the read could not be trusted.
/// </summary>
public class LaunchHistoryStore
{
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current Windows session, so only processes in
    /// the same login session share the gate.
    /// </summary>
    private const string MutexName = "Local\\QuaraLia_LaunchHistory";
    /// <summary>
    /// Bounded wait: after 1.5 s the mutation runs unsynchronized rather than blocking a launch.
    /// </summary>
    private const int MutexWaitMs = 1500;
    public static string DefaultFilePath => Path.Combine(AppPaths.LocalStateRoot,
        "QuaraLia", "launch-history.json");

    public const int MaxRecords = 20;
    /// <summary>
    /// Static, so the latch is shared by every instance in the process; set through
    /// Interlocked.Exchange.
    /// </summary>
    private static int _degradeLogged;    // log the gate degrade once per process (actual wait outcome)

    private readonly string _filePath;
    private readonly object _lock = new();

    public LaunchHistoryStore(string filePath)
    {
        // A null, empty or whitespace path falls back to DefaultFilePath.
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
    }

    public Guid BeginLaunch(string version, int pid)
    {
        var id = Guid.NewGuid();
        try
        {
            lock (_lock)
            {
                WithCrossProcessGate(_filePath, () =>
                {
                    // A transient read failure must abort the mutation: persisting the empty
                    // fallback here would atomic-replace the real file with just this record,
                    // silently discarding all survive/bounce history.
                    var file = LoadLocked(out var safeToPersist);
                    if (!safeToPersist) return false;
                    file.Launches.Add(new LaunchHistoryRecord
                    {
                        LaunchId = id,
                        Version = version ?? "",
                        StartedUtc = DateTime.UtcNow,
                        Pid = pid,
                        SurvivedUtc = null
                    });
                    // Trimming happens before persisting, so the file never holds more than
                    // MaxRecords entries after a successful begin.
                    TrimRing(file);
                    return PersistLocked(file);
                });
            }
        }
        catch { /* best-effort */ }
        // The id is returned even when the record was never written, so a later Mark* call for it
        // can report RecordMissing.
        return id;
    }

    public bool MarkSurvived(Guid launchId)
        => MarkSurvivedDetailed(launchId) == LaunchSurvivalMark.Persisted;

    public bool MarkBounced(Guid launchId)
        => MarkBouncedDetailed(launchId) == LaunchSurvivalMark.Persisted;

    public LaunchSurvivalMark MarkBouncedDetailed(Guid launchId)
    {
        try
        {
            lock (_lock)
            {
                return WithCrossProcessGate(_filePath, () =>
                {
                    // Same guard as MarkSurvivedDetailed: never persist a transient empty
                    // fallback over the real file.
                    var file = LoadLocked(out var safeToPersist);
                    if (!safeToPersist) return LaunchSurvivalMark.NotPersisted;
                    var match = file.Launches.FirstOrDefault(r => r.LaunchId == launchId);
                    if (match == null) return LaunchSurvivalMark.RecordMissing;
                    // Only sets Bounced and leaves SurvivedUtc as it is; repeat calls rewrite the
                    // file and still report Persisted.
                    match.Bounced = true;
                    if (!PersistLocked(file)) return LaunchSurvivalMark.NotPersisted;
                    return LaunchSurvivalMark.Persisted;
                });
            }
        }
        catch
        {
            return LaunchSurvivalMark.NotPersisted;
        }
    }
    public LaunchSurvivalMark MarkSurvivedDetailed(Guid launchId)
    {
        try
        {
            lock (_lock)
            {
                return WithCrossProcessGate(_filePath, () =>
                {
                    // A transient read failure (sharing violation / AV lock) yields an empty
                    // file; persisting it would silently drop every prior record.
                    var file = LoadLocked(out var safeToPersist);
                    if (!safeToPersist) return LaunchSurvivalMark.NotPersisted;
                    var match = file.Launches.FirstOrDefault(r => r.LaunchId == launchId);
                    if (match == null) return LaunchSurvivalMark.RecordMissing;
                    // The first survival timestamp wins; repeat calls keep it but still rewrite
                    // the file and report Persisted.
                    if (match.SurvivedUtc == null)
                        match.SurvivedUtc = DateTime.UtcNow;
                    if (!PersistLocked(file)) return LaunchSurvivalMark.NotPersisted;
                    return LaunchSurvivalMark.Persisted;
                });
            }
        }
        catch
        {
            return LaunchSurvivalMark.NotPersisted;
        }
    }
    public List<LaunchHistoryRecord> GetRecent(TimeSpan window, DateTime nowUtc)
    {
        try
        {
            // The cutoff is inclusive: with a 1h window at 12:00, a launch started exactly at
            // 11:00 is returned.
            var cutoff = nowUtc - window;
            lock (_lock)
            {
                // The read flag is ignored here, so a transient read failure shows up as no recent
                // launches.
                var file = LoadLocked(out _);
                return file.Launches
                    .Where(r => r.StartedUtc >= cutoff)
                    .OrderByDescending(r => r.StartedUtc)
                    .Select(Clone)
                    .ToList();
            }
        }
        catch
        { return new List<LaunchHistoryRecord>(); }
    }

    // Newest-first snapshot of ALL records, read under the same _lock as every save path. On a
    // transient read failure LoadLocked degrades to an empty file, so the result is then an empty
    // set with false. The records are cloned so the caller is isolated from later in-place changes.
    public bool TryGetAll(out List<LaunchHistoryRecord> list)
    {
        try
        {
            lock (_lock)
            {
                var file = LoadLocked(out var safeToRead);
                list = file.Launches
                    .OrderByDescending(r => r.StartedUtc)
                    .Select(Clone)
                    .ToList();
                return safeToRead;
            }
        }
        catch
        {
            list = new List<LaunchHistoryRecord>();
            return false;
        }
    }

    private static void TrimRing(LaunchHistoryFile file)
    {
        // Example: with 21 records of which 3 bounced, all 18 non-bounced ones are kept plus the 2
        // newest bounced; the oldest bounced one is dropped.
        if (file.Launches.Count <= MaxRecords) return;
        var kept = file.Launches
            .OrderBy(r => r.Bounced)                 // non-bounced records preferred for retention
            .ThenByDescending(r => r.StartedUtc)
            .Take(MaxRecords)
            .ToList();
        file.Launches = kept;
    }

    // A named mutex so BeginLaunch/MarkSurvived/MarkBounced exclude each other across processes
    // and across separately-constructed instances.
    private static T WithCrossProcessGate<T>(string filePath, Func<T> mutate)
    {
        Mutex? mutex = null;
        var acquired = false;
        try
        { mutex = new Mutex(false, MutexName); }
        catch
        { mutex = null; }
        var waitStatus = "mutex-unavailable";
        if (mutex != null)
        {
            // ONLY AbandonedMutexException is proceed-anyway. A wait TIMEOUT means a live owner
            // still holds the gate, so we do NOT own the mutex — proceed with the mutation but
            // skip the guarded ReleaseMutex below, or a timeout could release a mutex this
            // instance never acquired, inverting the exclusion guarantee.
            try { acquired = mutex.WaitOne(MutexWaitMs); waitStatus = "wait-timeout"; }
            catch (AbandonedMutexException) { acquired = true; /* proceeding anyway */ }
            catch { acquired = false; waitStatus = "wait-threw"; }
        }
        // Exactly one line per process for this degrade (process-latched); re-logging every
        // later degrade would only add noise. The gate is best-effort hardening, not a
        // correctness barrier.
        if (!acquired && Interlocked.Exchange(ref _degradeLogged, 1) == 0)
            CoreDiagnostics.Log("LAUNCH_HISTORY",
                $"Cross-process gate not obtained ({waitStatus}) for '{filePath}' — proceeding " +
                "unsynchronized. Latched for this process; further degrades are not re-logged.");
        try { return mutate(); }
        finally
        {
            if (mutex != null)
            {
                // ReleaseMutex only when this call owns it; Dispose runs either way to free the
                // handle.
                if (acquired) { try { mutex.ReleaseMutex(); } catch { } }
                mutex.Dispose();
            }
        }
    }

    private LaunchHistoryFile LoadLocked(out bool safeToPersist)
    {
        // safeToPersist distinguishes a GENUINE empty file (normal first run / ENOENT -> empty
        // file, true) from a TRANSIENT read failure (mid-swap sharing violation / AV lock -> empty
        // file, false). A survive/bounce caller must NOT persist on the transient case or it would
        // permanently zero the ring buffer; whole-file corruption degrades to a fresh history and
        // must not strand the future clean-survival signal.
        safeToPersist = true;
        try
        {
            if (!File.Exists(_filePath)) return new LaunchHistoryFile();
            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json)) return new LaunchHistoryFile();
            var file = JsonSerializer.Deserialize<LaunchHistoryFile>(json, JsonDefaults.ReadOptions);
            if (file == null) return new LaunchHistoryFile();
            // Null entries and a missing array are normalized, so callers iterate Launches without
            // null checks.
            file.Launches = file.Launches?.Where(r => r != null).ToList() ?? new List<LaunchHistoryRecord>();
            return file;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Transient lock (sharing violation / AV) — degrade to an empty file for THIS read,
            // but flag unsafe so the caller skips its persist instead of destroying the real file.
            safeToPersist = false;
            CoreDiagnostics.Log("LH_READ_RETRY", "launch-history read failed transiently ("
                + ex.GetType().Name + "); skipping this update to preserve recent history");
            return new LaunchHistoryFile();
        }
        catch
        {
            // Any other failure, such as malformed JSON, leaves safeToPersist true, so the next
            // write replaces the damaged file.
            return new LaunchHistoryFile();
        }
    }

    private bool PersistLocked(LaunchHistoryFile file)
    {
        // Serialization sits outside the try; if it throws, the exception reaches the caller's
        // catch, where BeginLaunch swallows it and the Mark* methods report NotPersisted.
        var serialized = JsonSerializer.Serialize(file, JsonDefaults.Options);
        try
        {
            FileHelper.AtomicWrite(_filePath, serialized);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            CoreDiagnostics.Log("LH_WRITE_RETRY", "launch-history write failed ("
                + ex.GetType().Name + "); update not persisted");
            return false;
        }
    }

    /// <summary>
    /// Field-by-field copy; a new member on LaunchHistoryRecord must be added here or snapshots
    /// will silently drop it.
    /// </summary>
    private static LaunchHistoryRecord Clone(LaunchHistoryRecord source)
    {
        return new LaunchHistoryRecord
        {
            LaunchId = source.LaunchId,
            Version = source.Version,
            StartedUtc = source.StartedUtc,
            Pid = source.Pid,
            SurvivedUtc = source.SurvivedUtc,
            Bounced = source.Bounced
        };
    }
}

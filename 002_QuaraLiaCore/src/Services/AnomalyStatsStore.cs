using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Persisted, per-user float of Desktop anomalies (anomaly readout). Two independent ledgers,
/// never conflated:
///
///   1. All-time rollup — a single counter set merged per run, plus one total per source;
///      a re-registered run only adds what grew since its last recorded figure.
///   2. Event-identity ledger — distinct persisted event keys per kind, recorded first-seen-only
///      across every desktop window + relaunch, with no day/month/year rollover. History
///      survives by the disk record being the source of truth.
///
/// Module-specific store: owns its own JSON file. Shared store primitives are used rather than
/// re-implemented: cross-process lock = <see cref="CrossProcessStoreLock"/>, atomic write =
/// <see cref="FileHelper.AtomicWrite"/>. State under <c>%LOCALAPPDATA%</c> (machine-local, not
/// synced between machines). Corrupt-store recovery copies the file to <c>.corrupt</c> and
/// continues empty.
///
/// Marker discipline: snapshots capture the all-time counters + per-kind distincts at marker time;
/// the user can label them. Markers are labeled POINTS IN TIME — they do not reset the all-time rollup.
/// </summary>
public class AnomalyStatsStore
{
    private static readonly string DefaultDir = Path.Combine(
        QuaraLia.Core.Infrastructure.AppPaths.StateRoot, "QuaraLia", "secretary");
    private readonly string _dir;
    private readonly string _path;
    private readonly object _lock = new();
    private readonly CrossProcessStoreLock _storeLock;

    /// <summary>Source name of the in-process (desktop) recorder.</summary>
    public const string InProcessSource = "desktop";

    /// <summary>Bound recent runs per <i>source</i> (desktop, vps:&lt;node&gt;).</summary>
    internal const int MaxRunsPerSource = 10;
    /// <summary>Bound marker history. Per-kind distincts ride every marker, so this stays modest.</summary>
    private const int MaxMarkers = 50;
    /// <summary>Per-kind bound on the persisted seen-event-key index. Drops oldest only.</summary>
    internal const int MaxSeenEventKeysPerKind = 1000;
    /// <summary>Internal type-scope separator inside a persisted seen-event key.</summary>
    private const char KeyKindSep = ':';
    /// <summary>Separator between the parts hashed into a stable event key.</summary>
    private const char SepChar = '\u001F';

    private AnomalyStatsDocument _doc = new();

    /// <summary>The REAL user profile remains the default. Tests pass an explicit directory.</summary>
    public AnomalyStatsStore(string? dirOverride = null)
    {
        _dir = dirOverride ?? DefaultDir;
        _path = Path.Combine(_dir, "anomaly-stats.json");
        _storeLock = new CrossProcessStoreLock(_path, "ANOMALY_STATS", 34);
        Load();
    }

    public string StatsPath => _path;

    /// <summary>True when the cross-process lock is running without real exclusion. The UI
    /// surfaces a tiny visible note alongside the readout.</summary>
    public bool Unsynchronized => _storeLock.Unsynchronized;

    /// <summary>Merges the latest RUNNING totals of a recording run into the all-time rollup and
    /// the source's own total.
    ///
    /// The delta is measured against the larger of the caller's known previous totals and the
    /// run's last recorded figure. For a foreign source negative deltas count as zero; for the
    /// in-process source a negative delta (a reset) counts the current value instead.</summary>
    public bool MergeRun(string runId, DateTime startedUtc, AnomalyCounters current, AnomalyCounters? knownPrevious = null, string source = InProcessSource)
    {
        ArgumentException.ThrowIfNullOrEmpty(source);
        lock (_lock)
        {
            using (_storeLock.Acquire())
            {
                // The lock is shared by every process using this file. Reloading inside it means
                // the delta below is measured against the latest on-disk figures, not a stale
                // in-memory copy.
                if (!ReloadLocked()) return false; // unreadable-but-present file: never clobber a backup

                var existing = _doc.Runs.FirstOrDefault(r => string.Equals(r.RunId, runId, StringComparison.Ordinal));
                // The baseline is the larger of the caller's previous totals and the run's last
                // recorded counters. For example, if the recorded Hits is 7, the caller passes 5
                // and the current value is 10, the delta is 3. That way a re-sent flush never
                // counts the same growth twice.
                var baseline = knownPrevious is null
                    ? (existing?.Counters ?? AnomalyCounters.Zero)
                    : knownPrevious.Max(existing?.Counters ?? AnomalyCounters.Zero);
                var delta = current.Subtract(baseline);

                bool foreign = !string.Equals(source, InProcessSource, StringComparison.Ordinal);
                // A negative delta is handled by source. Say current Hits is 4 and the baseline is
                // 10, so the delta is -6. For a foreign source that adds 0; for the desktop it
                // adds 4, taken as growth since a reset.
                delta = foreign ? ClampNegativeToZero(delta) : ClampNegativeToCurrent(delta, current);
                _doc.AllTime = _doc.AllTime.Add(delta);
                FoldIntoSourceLocked(source, delta);

                var now = DateTime.UtcNow;
                // A foreign source records no less than its baseline; the in-process run
                // records its current totals as they stand.
                var recorded = foreign ? current.Max(baseline) : current;
                // The caller's startedUtc is rewritten on every merge, and LastFlushUtc is always
                // now. LastFlushUtc is the ordering key for the per-source trim.
                var record = new AnomalyRunRecord(runId, startedUtc, now, recorded, source);
                if (existing is not null)
                {
                    var idx = _doc.Runs.IndexOf(existing);
                    // Replacing in place keeps one record per run id. Adding it again would
                    // duplicate the run and halve its share of the per-source bound.
                    _doc.Runs[idx] = record;
                }
                else _doc.Runs.Add(record);

                // Set only once, on the first successful mutation of this document.
                _doc.FirstWriteUtc ??= now;
                _doc.LastWriteUtc = now;

                // Bound per SOURCE — a frequently flushing desktop can no longer evict every
                // VPS run by rolling the global list.
                if (_doc.Runs.Count > MaxRunsPerSource)
                    _doc.Runs = _doc.Runs.GroupBy(r => r.Source, StringComparer.Ordinal)
                        .SelectMany(g => g.OrderByDescending(r => r.LastFlushUtc).Take(MaxRunsPerSource))
                        .OrderByDescending(r => r.LastFlushUtc).ToList();

                // If the save fails, the rollup change must not linger in _doc. Otherwise a later
                // save, or a Read that cannot reload, would show counts that never reached disk.
                if (PersistJson(SerializeLocked())) return true;
                DiscardUnpersistedMutationLocked();
                return false;
            }
        }
    }

    /// <summary>Records ONE event identity into its kind bucket, first-seen-only across every
    /// surface, recording window, and relaunch. The persisted event key embeds the kind so the
    /// same id can be tracked independently per kind; the check runs against the disk record,
    /// not any within-session cache.</summary>
    public bool Record(string scope, AnomalyLedgerKind kind, string identity, string? detail = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(scope);
        ArgumentException.ThrowIfNullOrEmpty(identity);
        // The enum member name feeds both the hash and the prefix. Renaming a member makes every
        // earlier identity of that kind count as new.
        var kindName = kind.ToString();
        // Canonical key: hash of scope + kind + identity, stored with a kind prefix. A bare
        // hash without the prefix also counts as already seen.
        var canonicalKey = StableEventKey(scope, kindName, identity);
        // The stored form is "Kind:" plus 24 hex characters.
        var scopedKey = kindName + KeyKindSep + canonicalKey;
        lock (_lock)
        {
            using (_storeLock.Acquire())
            {
                if (!ReloadLocked()) return false; // unreadable-but-present file: never clobber a backup
                // The check also looks for the bare hash, so a key held without the kind prefix
                // still blocks a recount.
                if (_doc.SeenEventKeys.Contains(scopedKey) || _doc.SeenEventKeys.Contains(canonicalKey)) return false;   // already counted (any earlier session)
                _doc.SeenEventKeys.Add(scopedKey);
                // Eviction runs after the add. The new key is last in the list, so it survives
                // while the per-kind bound is at least 1.
                EvictSeenEventKeysLocked(kindName);

                var now = DateTime.UtcNow;
                var bucket = _doc.EventKinds.FirstOrDefault(t => string.Equals(t.Kind, kindName, StringComparison.Ordinal));
                if (bucket is null)
                {
                    bucket = new AnomalyKindTally { Kind = kindName };
                    _doc.EventKinds.Add(bucket);
                }
                // Distinct only ever grows. An identity whose key has been evicted from the index
                // will be counted again if it reappears.
                bucket.Distinct++;
                bucket.LastUtc = now;
                // An empty or null detail keeps the previous LastDetail.
                if (!string.IsNullOrEmpty(detail)) bucket.LastDetail = detail;

                _doc.FirstWriteUtc ??= now;
                _doc.LastWriteUtc = now;

                if (PersistJson(SerializeLocked())) return true;
                DiscardUnpersistedMutationLocked();
                return false;
            }
        }
    }

    /// <summary>Adds a user-labeled point-in-time marker carrying the all-time counters + every kind's
    /// distincts. Markers do not reset the all-time rollup.</summary>
    public AnomalyStatsMarker? AddMarker(string? label)
    {
        lock (_lock)
        {
            using (_storeLock.Acquire())
            {
                if (!ReloadLocked()) return null; // unreadable-but-present file: never clobber a backup

                var now = DateTime.UtcNow;
                 var marker = new AnomalyStatsMarker(
                    now,
                    label,
                    _doc.AllTime,
                    _doc.EventKinds.Select(t => new AnomalyKindMark(t.Kind, t.Distinct)).ToList());
                _doc.Markers.Add(marker);

                if (_doc.Markers.Count > MaxMarkers)
                    _doc.Markers = _doc.Markers.OrderByDescending(m => m.AtUtc).Take(MaxMarkers).ToList();

                _doc.FirstWriteUtc ??= now;
                _doc.LastWriteUtc = now;

                if (!PersistJson(SerializeLocked()))
                {
                    DiscardUnpersistedMutationLocked();
                    return null;
                }
                return marker;
            }
        }
    }

    /// <summary>Read-only snapshot (monitor / UI).
    ///
    /// The returned document is a DETACHED COPY — mutating its lists never reaches
    /// <c>_doc</c>; only the mutation methods above persist.</summary>
    public AnomalyStatsDocument Read()
    {
        lock (_lock)
        {
            // The reload result is ignored here. If the file is present but unreadable, the
            // snapshot shows the last state this instance loaded or wrote. Tallies are copied
            // because Record increments them in place.
            using (_storeLock.Acquire()) { ReloadLocked(); return SnapshotLocked(); }
        }
    }

    /// <summary>Adds the delta into the source's own all-time bucket, creating it on first use.</summary>
    private void FoldIntoSourceLocked(string source, AnomalyCounters delta)
    {
        var idx = _doc.AllTimeBySource.FindIndex(s => string.Equals(s.Source, source, StringComparison.Ordinal));
        if (idx >= 0)
            _doc.AllTimeBySource[idx] = _doc.AllTimeBySource[idx] with { Counters = _doc.AllTimeBySource[idx].Counters.Add(delta) };
        else
            _doc.AllTimeBySource.Add(new AnomalySourceTotal(source, delta));
    }

    /// <summary>Foreign-source path: exact per-counter negative→0.</summary>
    private static AnomalyCounters ClampNegativeToZero(AnomalyCounters delta) =>
        new(Math.Max(0, delta.Ticks), Math.Max(0, delta.Hits), Math.Max(0, delta.Distinct),
            Math.Max(0, delta.UiHits), Math.Max(0, delta.ContextHits), Math.Max(0, delta.DiskHits),
            Math.Max(0, delta.ConfirmedHits), Math.Max(0, delta.UnconfirmedHits));

    /// <summary>In-process (desktop) path: exact per-counter negative→the corresponding CURRENT
    /// value, unchanged positive deltas — a negative delta means the current counters were reset.</summary>
    private static AnomalyCounters ClampNegativeToCurrent(AnomalyCounters delta, AnomalyCounters current) =>
        new(delta.Ticks < 0 ? current.Ticks : delta.Ticks,
            delta.Hits < 0 ? current.Hits : delta.Hits,
            delta.Distinct < 0 ? current.Distinct : delta.Distinct,
            delta.UiHits < 0 ? current.UiHits : delta.UiHits,
            delta.ContextHits < 0 ? current.ContextHits : delta.ContextHits,
            delta.DiskHits < 0 ? current.DiskHits : delta.DiskHits,
            delta.ConfirmedHits < 0 ? current.ConfirmedHits : delta.ConfirmedHits,
            delta.UnconfirmedHits < 0 ? current.UnconfirmedHits : delta.UnconfirmedHits);

    /// <summary>Drops only the oldest keys <i>per kind</i> so a prefix-busy kind cannot evict
    /// another kind's history. List order is append order.</summary>
    private void EvictSeenEventKeysLocked(string kindName)
    {
        // The separator is part of the prefix, so kind "A" does not match keys of a kind named
        // "AB".
        var prefix = kindName + KeyKindSep;
        // A zero or negative overflow leaves the loop below without removing anything.
        var overflow = _doc.SeenEventKeys.Count(k => k.StartsWith(prefix, StringComparison.Ordinal))
                       - MaxSeenEventKeysPerKind;
        int i = 0;
        while (i < _doc.SeenEventKeys.Count && overflow > 0)
        {
            if (_doc.SeenEventKeys[i].StartsWith(prefix, StringComparison.Ordinal))
            {
                // The index is not advanced after a removal, because the next key has shifted into
                // slot i.
                _doc.SeenEventKeys.RemoveAt(i);
                overflow--;
            }
            else i++;
        }
    }

    private static string StableEventKey(string scope, string kind, string identity)
    {
        // Unit separators between the parts stop "ab"+"c" and "a"+"bc" from hashing the same.
        var basis = scope + SepChar + kind + SepChar + identity;
        // Only the first 12 of the 32 SHA-256 bytes are kept, which gives 24 uppercase hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis))[..12]);
    }

    /// <summary>caller-holds-lock.</summary>
    private AnomalyStatsDocument SnapshotLocked() => new()
    {
        AllTime = _doc.AllTime,
        AllTimeBySource = _doc.AllTimeBySource.ToList(),
        FirstWriteUtc = _doc.FirstWriteUtc,
        LastWriteUtc = _doc.LastWriteUtc,
        Runs = _doc.Runs.ToList(),
        Markers = _doc.Markers.ToList(),
        EventKinds = _doc.EventKinds.Select(t => new AnomalyKindTally
        {
            Kind = t.Kind,
            Distinct = t.Distinct,
            LastUtc = t.LastUtc,
            LastDetail = t.LastDetail
        }).ToList(),
        SeenEventKeys = _doc.SeenEventKeys.ToList()
    };

    private void Load()
    {
        // Abandoned temp files are swept only here, at construction.
        lock (_lock) { SweepAbandonedTempsLocked(); ReloadLocked(); }
    }

    /// <summary>Opportunistic per-lock-holder sweep (caller-holds-lock).</summary>
    private void SweepAbandonedTempsLocked()
    {
        FileHelper.SweepAbandonedTemps(_path);
    }

    private string SerializeLocked() => JsonSerializer.Serialize(_doc, AnomalyStatsDocumentJsonContext.Default.AnomalyStatsDocument);

    private bool PersistJson(string json)
    {
        try
        {
            // Any write exception is logged and becomes false. Callers then discard their
            // in-memory change.
            FileHelper.AtomicWrite(_path, json);
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("ANOMALY_STATS", $"Save failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Reloads from disk; caller-holds-lock.
    ///
    /// CRITICAL DATA SAFETY: a transient read failure (SHARING VIOLATION / file lock the
    /// instant a writer replaces the file, or permission) must NEVER be confused with
    /// corruption. Backup + reset ONLY on genuine parse failure. One retry after ~0.1s
    /// clears the transient case without backing up a good store.
    ///
    /// Returns false ONLY when a file EXISTS but cannot be read — i.e. legitimate
    /// data we could not obtain. Callers then return without mutating, so the next save
    /// cannot overwrite an unread-but-good file.</summary>
    private bool ReloadLocked()
    {
        // Only the delay of 0 causes a sleep. A first IO failure waits 100 ms and retries once,
        // and a second failure returns false.
        foreach (var delay in new[] { 0, 100, 300 })
        {
            try
            {
                // A missing file leaves _doc as it is, and the next write recreates the file.
                if (!File.Exists(_path)) return true;          // genuinely fresh machine
                // Test seam only: called once per attempt right before the read. Production
                // leaves this null; a test swaps it to a retryable-IOException provider so the
                // retry loop and fail-closed return are exercised deterministically.
                if (ReadFaultHookForTests?.Invoke() == true)
                    throw new IOException("simulated transient read failure (test seam)");
                var json = File.ReadAllText(_path);
                // A JSON null literal yields an empty document rather than a null _doc.
                _doc = JsonSerializer.Deserialize(json, AnomalyStatsDocumentJsonContext.Default.AnomalyStatsDocument) ?? new AnomalyStatsDocument();
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Transient — retry; NEVER treat as corruption. Do NOT back up a readable-soon file.
                if (delay == 0) { Thread.Sleep(100); continue; }
                CoreDiagnostics.Log("ANOMALY_STATS", $"Reload unavailable (transient, no backup taken): {ex.Message}");
                return false;   // fail closed: leave the (possibly good) file untouched
            }
            catch (Exception ex)
            {
                // Genuine corruption (parse failure / unexpected content): back up, start empty.
                CoreDiagnostics.Log("ANOMALY_STATS", $"Load failed: {ex.Message}");
                try
                {
                    var backup = _path + ".corrupt";
                    // Overwrite keeps only the most recent corrupt copy.
                    File.Copy(_path, backup, overwrite: true);
                    CoreDiagnostics.Log("ANOMALY_STATS", $"Corrupt file backed up to {backup}");
                }
                catch { }
                _doc = new AnomalyStatsDocument();
                return true; // recoverable: fresh/defaulted document, safe to write
            }
        }
        return true;
    }

    /// <summary>Drops a mutation whose save FAILED so a later successful save cannot persist it.
    /// The caller must already hold <c>_lock</c>.
    /// 1. File absent: reset <c>_doc</c> to a fresh document.
    /// 2. File readable: <c>_doc</c> is the disk content again.
    /// 3. File present but unreadable: fall back to a fresh document.</summary>
    private void DiscardUnpersistedMutationLocked()
    {
        if (!File.Exists(_path))
        {
            // With no file there is nothing to restore, so the discarded change cannot survive.
            _doc = new AnomalyStatsDocument();
            return;
        }

        if (!ReloadLocked())
        {
            // If the file cannot be read, a fresh document replaces the mutated one. The next
            // successful reload restores the disk state.
            _doc = new AnomalyStatsDocument();
        }
    }

    /// <summary>Test-only fault-injection seam. Invoked once per read attempt in
    /// <see cref="ReloadLocked"/>, just before <c>File.ReadAllText</c> would run. Default null;
    /// a test swaps it to a retryable-IOException provider to assert the retry loop fires.</summary>
    internal Func<bool>? ReadFaultHookForTests = null;
}

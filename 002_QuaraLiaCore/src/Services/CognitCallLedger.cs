using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// The on-disk shape of one day's file: a single MUTABLE list. Read-modify-write: read this,
/// mutate, write back.
/// </summary>
public sealed class CognitCallDayFile
{
    public List<CognitCallRecord> Calls { get; set; } = [];
}

/// <summary>
/// The Cognit metrics ledger. A passive, bounded record of queued-path calls; it makes no
/// decision and takes no action. Readers derive durations and outcome counts from it; the
/// ledger itself only remembers what it was handed.
///
/// <para><b>Durability.</b> Every write is a read-modify-write under a cross-process lock and
/// goes through <see cref="FileHelper.AtomicWrite"/>. A failed write drops one record, never
/// the file. A transient read failure is retried once and never treated as corruption; a day
/// file that cannot be parsed is copied aside to <c>.corrupt</c> before that day starts
/// fresh.</para>
/// </summary>
public sealed class CognitCallLedger
{
    /// <summary>No day file may carry more records than this. Bounds the file size.</summary>
    internal const int MaxRecordsPerDay = 20_000;

    /// <summary>
    /// No query reaches further back than this many days. Bounds the scan:
    /// <see cref="LoadSince"/> clamps an older lower bound to this horizon.
    /// </summary>
    internal const int MaxLookbackDays = 366;

    private readonly string _dir;

    /// <summary>Returned by <see cref="ReadDay"/> when the file exists but could not be read.</summary>
    private static readonly CognitCallDayFile Unavailable = new();

    /// <summary>The default store location, beside <c>secretary-jobs</c> / <c>cognits.json</c>.</summary>
    public static string DefaultStoreDir => Path.Combine(AppPaths.StateRoot, "QuaraLia", "secretary", "cognit-calls");

    /// <summary>
    /// Fires after a call is recorded, with the record's Cognit id. Subscribers use it to
    /// drop cached snapshots.
    /// </summary>
    internal event Action<string>? CallRecorded;

    /// <summary>Injected so retention is testable. Defaults to the wall clock (UTC).</summary>
    internal Func<DateTime> NowUtc = static () => DateTime.UtcNow;

    /// <summary>
    /// Create a ledger rooted at <paramref name="dirOverride"/>. Defaults to
    /// <see cref="DefaultStoreDir"/>.
    /// </summary>
    public CognitCallLedger(string? dirOverride = null) => _dir = dirOverride ?? DefaultStoreDir;

    /// <summary>The resolved store directory. Read-only; for diagnostics and tests.</summary>
    public string StoreDir => _dir;

    /// <summary>
    /// Append one record. Day-bucketed on the record's own timestamp; rotates by itself.
    ///
    /// <para>The ledger is written from more than one process, so the read-modify-write runs
    /// under a <see cref="CrossProcessStoreLock"/> on the day file.</para>
    /// </summary>
    /// <returns><c>true</c> when the record was written.</returns>
    public bool Record(CognitCallRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The bucket is the UTC date of the record's own timestamp, not of the clock. So a file
        // only ever holds one day's records, and the scans can treat older files as holding
        // strictly older records.
        var day = DateOnly.FromDateTime(record.TimestampUtc.ToUniversalTime());
        var path = DayPath(day);
        var gate = new CrossProcessStoreLock(path, "COGNIT_LEDGER");
        var wrote = false;
        using (gate.Acquire())
        {
            // Under the gate: every write is a read-modify-write, and a .tmp abandoned by a
            // contender that died mid-write must not survive into the next write.
            FileHelper.SweepAbandonedTemps(path);
            // If the file could not be parsed, ReadDay has already copied it aside and returned an
            // empty day. The write below then replaces the day with only this record.
            var doc = ReadDay(path);
            if (ReferenceEquals(doc, Unavailable))
            {
                CoreDiagnostics.Log("COGNIT_LEDGER", "Save skipped: day file unavailable");
                return false;
            }
            doc.Calls.Add(record);
            // Trimming runs before every write, so a saved file never exceeds MaxRecordsPerDay. If
            // the added record is older than all 20,000 others, the record itself is the one
            // dropped.
            TrimDay(doc);
            try
            {
                // This sits inside the try so a failure to create the directory is logged and
                // counted as a lost record, like a failed write, instead of throwing.
                Directory.CreateDirectory(_dir);
                FileHelper.AtomicWrite(path, JsonSerializer.Serialize(doc, CognitCallLedgerJsonContext.Default.CognitCallDayFile));
                wrote = true;
            }
            catch (Exception ex)
            {
                // A lost record is telemetry loss, never a routing failure.
                CoreDiagnostics.Log("COGNIT_LEDGER", "Save failed: " + ex.Message);
                wrote = false;
            }
        }
        // The return value and the event both follow the write. A record that was not saved raises
        // no CallRecorded.
        if (wrote)
        {
            // AFTER the gate releases, so a subscriber that reads the ledger again does not
            // contend with the lock this call still holds.
            CallRecorded?.Invoke(record.CognitId);
        }
        return wrote;
    }

    /// <summary>
    /// On-disk window scan.
    ///
    /// <para>
    /// The lower bound is clamped to <see cref="MaxLookbackDays"/> days before today; a
    /// request reaching further back is answered from that horizon onward.
    /// </para>
    /// </summary>
    /// <returns>Every record at-or-after <paramref name="sinceUtc"/>, calls and late answers both.</returns>
    public IReadOnlyList<CognitCallRecord> LoadSince(DateTime sinceUtc)
    {
        var since = sinceUtc.ToUniversalTime();
        var todayOnly = DateOnly.FromDateTime(NowUtc());
        // One extra day ahead: the injected clock can sit a hair behind a record's own
        // timestamp, and a record dated "tomorrow" must not fall outside the scan.
        var upper = todayOnly.AddDays(1);
        // The day of `since` is read whole. The per-record filter below drops the part of that day
        // before `since`.
        var lower = DateOnly.FromDateTime(since);
        var floor = todayOnly.AddDays(-MaxLookbackDays);
        // A `since` two years back therefore scans only from today minus 366 days.
        if (lower < floor)
        {
            lower = floor;
        }
        // This happens only when `since` is more than a day ahead of the clock.
        if (lower > upper) { return []; }

        var found = new List<CognitCallRecord>();
        // This reads up to 368 day files: the 366 days back, today and tomorrow. A missing day
        // costs only an existence check.
        for (var day = lower; day <= upper; day = day.AddDays(1))
        {
            foreach (var record in ReadDay(DayPath(day)).Calls)
            {
                if (record.TimestampUtc.ToUniversalTime() >= since) { found.Add(record); }
            }
        }
        found.Sort(static (a, b) => a.TimestampUtc.CompareTo(b.TimestampUtc));
        return found;
    }

    /// <summary>
    /// The most recent <paramref name="limit"/> records, newest first, across every day the
    /// window still covers. Bounded by <see cref="MaxLookbackDays"/>.
    /// </summary>
    public IReadOnlyList<CognitCallRecord> LoadRecent(int limit)
    {
        if (limit <= 0) { return []; }
        // This value is tomorrow, not today. Offsets 0 through 367 cover tomorrow back to today
        // minus 366 days, the same span LoadSince scans.
        var todayOnly = DateOnly.FromDateTime(NowUtc()).AddDays(1);
        var collected = new List<CognitCallRecord>();
        // Walk newest-first. A busy day alone can exceed `limit`, so older days are only
        // read when the newer ones came up short.
        for (var offset = 0; offset <= MaxLookbackDays + 1; offset++)
        {
            collected.AddRange(ReadDay(DayPath(todayOnly.AddDays(-offset))).Calls);
            // Stopping early is sound because day files are bucketed by record timestamp, so every
            // older file holds only older records.
            if (collected.Count >= limit) { break; }
        }
        return collected.OrderByDescending(static c => c.TimestampUtc).Take(limit).ToList();
    }

    private string DayPath(DateOnly day) => Path.Combine(_dir, $"cognit-calls-{day:yyyy-MM-dd}.json");

    /// <summary>
    /// Cap a day's record count. Keeps the MOST RECENT <see cref="MaxRecordsPerDay"/> and
    /// drops the oldest  -  a retention decision, so the newest data wins.
    /// </summary>
    private static void TrimDay(CognitCallDayFile doc)
    {
        if (doc.Calls.Count <= MaxRecordsPerDay) { return; }
        // For example, 20,005 records drop the 5 oldest. The survivors are re-sorted ascending by
        // timestamp.
        doc.Calls = doc.Calls
            .OrderByDescending(static c => c.TimestampUtc)
            .Take(MaxRecordsPerDay)
            .OrderBy(static c => c.TimestampUtc)
            .ToList();
    }

    /// <summary>Missing file is normal  -  empty day. Unreadable day is logged and empty: a
    /// lost ledger's history, never a failed routing.</summary>
    private static CognitCallDayFile ReadDay(string path)
    {
        // One retry: a concurrent writer can briefly hold or be replacing the file. A transient
        // IO hiccup here must NOT be treated as corruption -- that path copies a .corrupt backup
        // and returns an EMPTY day, which a recording caller then writes over the destination.
        // Only a parse failure is real corruption.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (!File.Exists(path)) { return new CognitCallDayFile(); }
                // The `??` covers a file whose whole JSON content is null.
                return JsonSerializer.Deserialize(File.ReadAllText(path), CognitCallLedgerJsonContext.Default.CognitCallDayFile)
                       ?? new CognitCallDayFile();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A persistently locked file costs one extra 100 ms sleep per read. For a scan of
                // many days, that cost applies to each file it hits.
                if (attempt == 0) { Thread.Sleep(100); continue; }   // one retry, then give up WITHOUT a backup
                CoreDiagnostics.Log("COGNIT_LEDGER", "Read unavailable (transient, no backup taken): " + ex.Message);
                return Unavailable;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("COGNIT_LEDGER", "Corrupt day file: " + ex.Message);
                // Copy, do not move: the corrupt content stays available for review. The next
                // Record() write then replaces `path`, starting that day fresh.
                try { File.Copy(path, path + ".corrupt", overwrite: true); CoreDiagnostics.Log("COGNIT_LEDGER", "Corrupt file backed up to " + path + ".corrupt"); }
                catch { /* best-effort */ }
                return new CognitCallDayFile();
            }
        }
    }
}

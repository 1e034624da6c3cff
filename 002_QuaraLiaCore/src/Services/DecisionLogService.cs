using System.IO;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Per-project decision log — prevents repetitive dialogue on settled topics.
/// Sits in front of RAG as a lightweight reminder.
/// Storage: %LOCALAPPDATA%/QuaraLia/decision-log/decisions.json
/// Cross-process: CrossProcessStoreLock — see the same contract in
/// SecretaryJournalService. Writers block on the lock; readers only try it and
/// serve the in-memory copy when it is busy.
/// </summary>
public class DecisionLogService
{
    private static readonly string DefaultDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "decision-log");

    private readonly string _dir;
    private readonly string _path;
    private readonly CrossProcessStoreLock _storeLock;
    /// <summary>
    /// When set and returning true, each read attempt in ReloadLocked throws an IOException, which
    /// drives the retry and transient-failure path.
    /// </summary>
    internal Func<bool>? ReadFaultHookForTests;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced wholesale on every verified reload, and only read or changed under _lock. AddEntry
    /// keeps it newest-first by inserting at the front.
    /// </summary>
    private List<DecisionEntry> _entries = [];

    /// <summary>
    /// MinValue makes the first reader's archive pass due immediately.
    /// </summary>
    private DateTime _lastArchiveCheck = DateTime.MinValue;
    private static readonly TimeSpan ArchiveCheckInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Cap on non-archived entries. On add, the newest stay active and the rest are archived.
    /// </summary>
    private const int MaxActiveEntries = 50;

    public DecisionLogService(string? dirOverride = null)
    {
        _dir = dirOverride ?? DefaultDir;
        _path = Path.Combine(_dir, "decisions.json");
        _storeLock = new CrossProcessStoreLock(_path, "DECISION_LOG");
        // The instance is not usable until this has run. If the file is unreadable, the list stays
        // empty here, and writers re-read before writing anyway.
        Load();
    }

    /// <summary><see cref="CrossProcessStoreLock.Unsynchronized"/>.</summary>
    public bool Unsynchronized => _storeLock.Unsynchronized;

    /// <summary>
    /// Add a decision entry. Auto-archives oldest if over MaxActiveEntries. Returns the created entry,
    /// OR null if it could not be durably recorded (lock-contended / persist-failed) —
    /// callers must treat null as "not logged", never as a logged decision.
    /// </summary>
    public DecisionEntry? AddEntry(string projectPath, string? chatId, string decision,
        string? reason, List<string>? tags, int ttlDays = 30)
    {
        // Canonicalize project path so preamble matching and search survive
        // relative/short path forms.
        var normalizedPath = Path.GetFullPath(projectPath);
        var entry = new DecisionEntry
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            ProjectPath = normalizedPath,
            ChatId = chatId,
            Decision = decision,
            Reason = reason ?? "",
            Tags = tags ?? [],
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddDays(ttlDays),
            IsArchived = false
        };

        lock (_lock)
        {
            // Writers block on the cross-process lock and hold it through the re-read and the
            // write, so no other process can write between them.
            using var gate = _storeLock.Acquire();
            // Unverified in-memory copy: writing it back wipes every other
            // process's history beyond retry.
            if (!ReloadLocked())
            {
                CoreDiagnostics.Log("DECISION_LOG",
                    "Decisions unreadable — entry NOT recorded (writing an unverified copy could truncate the log).");
                return null;
            }
            // Expiry runs before the insert, so this call never archives the new entry, even with
            // ttlDays 0 or less. The next pass archives such an entry.
            ArchiveExpiredLocked();
            _entries.Insert(0, entry);

            // Relies on newest-first order among active entries. With 51 active after the insert,
            // the 51st, the oldest, is archived.
            var active = _entries.Where(e => !e.IsArchived).ToList();
            if (active.Count > MaxActiveEntries)
            {
                // Archive the oldest beyond cap
                foreach (var old in active.Skip(MaxActiveEntries))
                    old.IsArchived = true;
            }

            // Serialized and written while both locks are still held.
            if (!PersistJson(SerializeLocked()))
            {
                // Not durable → not logged. Roll the appended entry back so memory does not
                // claim a decision the disk never saw.
                DiscardUnpersistedMutationLocked();
                CoreDiagnostics.Log("DECISION_LOG",
                    "Add FAILED to persist (entry dropped): " + decision[..Math.Min(decision.Length, 60)]);
                return null;
            }
        }

        // Logged outside the lock, with only the first 60 characters of the decision.
        CoreDiagnostics.Log("DECISION_LOG", "Added: " + decision[..Math.Min(decision.Length, 60)]);
        return entry;
    }

    /// <summary>
    /// Search decisions by keyword overlap. Returns matching entries ranked by keyword hits.
    /// </summary>
    public List<DecisionEntry> Search(string query, string? projectPath = null, bool includeArchived = false)
    {
        // Split on spaces only. Every keyword must occur in the decision, the reason or a tag,
        // case-insensitively. Results are newest-first, at most 20.
        var keywords = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A blank query returns nothing rather than everything, and skips the disk refresh.
        if (keywords.Length == 0) return [];

        // Same canonical form that AddEntry stores, compared case-insensitively.
        var normalizedPath = projectPath != null ? Path.GetFullPath(projectPath) : null;

        lock (_lock)
        {
            // Reader freshness (THIRD_PARTY item 2): a MCP, running with --passive, flushes through
            // the SAME locked refresh as PreambleBuilder, before any early-out. Best-effort only — a
            // busy lock here must not make a search fail, so it searches the in-memory copy then.
            RefreshForReadLocked();
            return _entries
                .Where(e => includeArchived || !e.IsArchived)
                .Where(e => normalizedPath == null ||
                       string.Equals(e.ProjectPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                .Where(e => keywords.All(k =>
                    e.Decision.Contains(k, StringComparison.OrdinalIgnoreCase) ||
                    (e.Reason?.Contains(k, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    e.Tags.Any(t => t.Contains(k, StringComparison.OrdinalIgnoreCase))))
                .OrderByDescending(e => e.CreatedAt)
                .Take(20)
                .ToList();
        }
    }

    /// <summary>
    /// Best-effort reader refresh: when the store lock is free, re-read from disk and run the
    /// rate-limited archive pass; when it is busy, keep serving the in-memory copy.
    /// Caller holds _lock.
    /// </summary>
    private void RefreshForReadLocked()
    {
        // Non-blocking. A busy lock means the caller gets the current in-memory list, possibly
        // stale, and no archive pass runs.
        if (!_storeLock.TryAcquire(out var gate)) return;
        using (gate)
        {
            // A failed reload yields null, so no archive pass or rewrite happens over an
            // unverified copy.
            var json = ReloadLocked() ? ArchiveExpiredIfDueLocked() : null;
            CommitArchiveLocked(json);
        }
    }

    /// <summary>
    /// List active (non-archived) decisions, optionally filtered by project.
    /// </summary>
    public List<DecisionEntry> ListActive(string? projectPath = null, bool includeArchived = false)
    {
        var normalizedPath = projectPath != null ? Path.GetFullPath(projectPath) : null;

        lock (_lock)
        {
            // Same uniform freshness flush as Search/PreambleBuilder (THIRD_PARTY item 2).
            RefreshForReadLocked();
            return _entries
                .Where(e => includeArchived || !e.IsArchived)
                .Where(e => normalizedPath == null ||
                       string.Equals(e.ProjectPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.CreatedAt)
                .ToList();
        }
    }

    /// <summary>
    /// Build a preface block for ClaudeChatRunner — last N active decisions for the project.
    /// </summary>
    public string? BuildPreambleSection(string projectPath)
    {
        // Checked before GetFullPath, which throws on an empty or whitespace path.
        if (string.IsNullOrWhiteSpace(projectPath)) return null;
        var normalizedPath = Path.GetFullPath(projectPath);

        List<DecisionEntry> recent;
        lock (_lock)
        {
            // Same flush as Search/ListActive: the preamble path now reaches this store with no
            // caller-side refresh of its own (PreambleBuilder dropped its double Reload()), so this
            // locked re-read is what keeps an MCP-written decision visible to a new chat.
            RefreshForReadLocked();
            // At most the 15 newest active entries of this exact project.
            recent = _entries
                .Where(e => !e.IsArchived)
                .Where(e => string.Equals(e.ProjectPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.CreatedAt)
                .Take(15)
                .ToList();
        }

        // Returns null, not an empty block, when the project has no active decisions.
        if (recent.Count == 0) return null;

        var sb = new StringBuilder();
        sb.AppendLine("<decision-log>");
        sb.AppendLine("## Recent Decisions");
        sb.AppendLine("Previously settled topics — do not re-discuss unless user brings them up.\n");

        foreach (var d in recent)
        {
            // Whole UTC days, truncated: 23 hours reads "today", 47 hours reads "1d ago".
            var age = DateTime.UtcNow - d.CreatedAt;
            var ageStr = age.Days == 0 ? "today" : $"{age.Days}d ago";
            // Every stored text goes through PreambleSanitizer before it lands inside the tagged
            // block.
            sb.Append($"- [{ageStr}] {PreambleSanitizer.Sanitize(d.Decision)}");
            if (!string.IsNullOrEmpty(d.Reason))
                sb.Append($" (reason: {PreambleSanitizer.Sanitize(d.Reason)})");
            if (d.Tags.Count > 0)
                sb.Append($" [{string.Join(", ", d.Tags.Select(PreambleSanitizer.Sanitize))}]");
            sb.AppendLine();
        }

        sb.Append("</decision-log>");
        return sb.ToString();
    }

    /// <summary>Archive expired entries and cap total. Caller must hold _lock and have reloaded.
    /// Returns true when something was archived.</summary>
    private bool ArchiveExpiredLocked()
    {
        var changed = false;
        var now = DateTime.UtcNow;
        // An ExpiresAt equal to now already counts as expired.
        foreach (var e in _entries.Where(e => !e.IsArchived && e.ExpiresAt <= now))
        {
            e.IsArchived = true;
            changed = true;
        }

        // Hard cap: if too many entries total, remove oldest archived ones
        if (_entries.Count(e => e.IsArchived) > 200)
        {
            _entries = _entries.Where(e => !e.IsArchived)
                .Concat(_entries.Where(e => e.IsArchived).OrderByDescending(e => e.CreatedAt).Take(200))
                .ToList();
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Run the archive pass at most once per <see cref="ArchiveCheckInterval"/>. The pass
    /// re-serializes the WHOLE store under the cross-process lock, and every
    /// reader used to force it: each new chat → BuildPreambleSection, each MCP call → Search /
    /// ListActive. That made the common read path an epoch-marker write + full-store rewrite; after
    /// one the sweep found nothing left to archive, so the freeze was pure waste. Archival is
    /// time-driven and safety only needs writers kept off unverified memory (ReloadLocked), so the
    /// maintenance rewrite is best-effort and rate-limited — never a precondition for serving a
    /// decision or recording one. Caller holds _lock and the store lock. Returns the serialized new
    /// state only when it actually changed.
    /// </summary>
    private string? ArchiveExpiredIfDueLocked()
    {
        var now = DateTime.UtcNow;
        // Not yet due, so no sweep and no write.
        if (now - _lastArchiveCheck < ArchiveCheckInterval)
            return null;
        if (!ArchiveExpiredLocked())
        {
            // Only an empty sweep stamps the time here. A changed sweep is stamped by
            // CommitArchiveLocked once it has been written.
            _lastArchiveCheck = now; // nothing expired — no rewrite needed, just rest until due
            return null;
        }
        return SerializeLocked();
    }

    /// <summary>Finish a changed maintenance rewrite. Failed → drop the
    /// phantom archival rather than leak unpersisted state into memory; _lastArchiveCheck stays put so the
    /// pass isn't disarmed for the whole interval by one transient failure.</summary>
    private void CommitArchiveLocked(string? jsonToWrite)
    {
        // Null means not due, nothing changed, or the reload failed.
        if (jsonToWrite == null) return;
        if (PersistJson(jsonToWrite))
            _lastArchiveCheck = DateTime.UtcNow;
        else
            DiscardUnpersistedMutationLocked();
    }

    private void Load()
    {
        lock (_lock)
        {
            // Tmp files from a crash, unconditionally and right where they appear.
            FileHelper.SweepAbandonedTemps(_path);
            // The result is ignored, so an unreadable file still lets construction finish with the
            // list as it stands.
            ReloadLocked();
        }
    }

    /// <summary>The failed/unpublished mutation is still `_entries` (unwritten, or only ever in a
    /// file this process never published because the pre-write re-read was unverified). Disk is
    /// the truth again: if a verified file exists, adopt it; if there is no usable file at all,
    /// leave nothing rather than a phantom.</summary>
    private void DiscardUnpersistedMutationLocked()
    {
        // No file means disk holds no entries, so memory holds none either.
        if (!File.Exists(_path))
        {
            _entries = [];
            return;
        }
        // An unverified re-read leaves no trustworthy copy, so the list is cleared rather than
        // kept with the unwritten change.
        if (!ReloadLocked())
            _entries = [];
    }

    private string SerializeLocked()
        => JsonSerializer.Serialize(_entries, JsonDefaults.Options);

    /// <summary>The single failure-checked durable write (FileHelper owns the atomic replace).
    /// False on any persist failure.</summary>
    private bool PersistJson(string json)
    {
        try
        {
            FileHelper.AtomicWrite(_path, json);
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("DECISION_LOG", "Save failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Re-read `_entries` from disk, keeping the in-memory copy on a transient read failure
    /// (it must never parse as corruption). Returns false when there is no
    /// verified read — callers writing then must not proceed over an unverified copy.
    /// </summary>
    private bool ReloadLocked()
    {
        // At most two attempts, with one retry after 100 ms on an IO or access error.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // A missing file counts as a verified read but leaves the in-memory list
                // unchanged. A writer then persists that list as the new file.
                if (!File.Exists(_path))
                    return true;
                if (ReadFaultHookForTests?.Invoke() == true)
                    throw new IOException("simulated transient read failure (test seam)");
                var json = File.ReadAllText(_path);
                // A file holding JSON null loads as an empty list.
                _entries = JsonSerializer.Deserialize<List<DecisionEntry>>(json, JsonDefaults.ReadOptions) ?? [];
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The first IO failure sleeps and retries. The second keeps the in-memory copy and
                // reports no verified read.
                if (attempt == 0) { Thread.Sleep(100); continue; }
                CoreDiagnostics.Log("DECISION_LOG",
                    "Reload unavailable (transient, no backup taken): " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, such as unparseable JSON, is treated as corruption. The bytes
                // are copied aside, the list is emptied and the read is reported as verified, so
                // the next write replaces the file.
                CoreDiagnostics.Log("DECISION_LOG", "Load failed: " + ex.Message);
                // Recovery valve (v1.10.1): preserve the unparseable bytes.
                try
                {
                    var backupPath = _path + ".corrupt";
                    // overwrite: true keeps only the latest corrupt copy. A failing copy is
                    // ignored.
                    File.Copy(_path, backupPath, overwrite: true);
                    CoreDiagnostics.Log("DECISION_LOG", "Corrupt file backed up to " + backupPath);
                }
                catch { }
                _entries = [];
                return true;
            }
        }
    }
}

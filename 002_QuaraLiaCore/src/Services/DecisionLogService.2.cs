/*
 * Keeps a per-user list of project decisions in a JSON file under the application data folder,
 * which other processes may also write. Every public method takes _lock and first calls
 * ReloadIfStaleLocked, so the in-memory list matches any newer file on disk. It then archives
 * expired entries and writes back through PersistJson, recording the resulting write time in
 * _lastDiskWrite so its own saves are not later reloaded as outside changes. AddEntry archives and
 * saves on every call, while the read methods archive at most once per ArchiveCheckInterval and
 * save only when that pass changed something. BuildPreambleSection turns the newest active entries
 * for one project into a tagged text block.
 */
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public class DecisionLogService
{
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuaraLia", "decision-log");

    private static readonly string LogPath = Path.Combine(LogDir, "decisions.json");

    /// <summary>
    /// Cap on unarchived entries: after an insert, AddEntry archives every active entry past this
    /// count in list order, so with 51 active entries the 51st in the list becomes archived.
    /// </summary>
    private const int MaxActiveEntries = 50;
    private readonly object _lock = new();
    /// <summary>
    /// Kept newest-first because AddEntry inserts at index 0; Load, ReloadIfStaleLocked and the
    /// archive cap replace the whole list, so read or change it only inside _lock.
    /// </summary>
    private List<DecisionEntry> _entries = [];

    /// <summary>
    /// Throttles archive scans — avoids O(N) passes on every Search/List call.
    /// </summary>
    private static readonly TimeSpan ArchiveCheckInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// MinValue makes the first read call after construction run the archive pass at once.
    /// </summary>
    private DateTime _lastArchiveCheck = DateTime.MinValue;
    /// <summary>
    /// Last file write time this instance has loaded or produced; ReloadIfStaleLocked rereads the
    /// file only when it is newer than this.
    /// </summary>
    private DateTime _lastDiskWrite = DateTime.MinValue;

    public DecisionLogService()
    {
        Load();
    }

    public DecisionEntry AddEntry(string projectPath, string chatId, string decision, string reason, List<string> tags, int ttlDays = 30)
    {
        // The full path is what the other methods compare against, ignoring case, so relative and
        // absolute inputs for the same folder match.
        var normalizedPath = Path.GetFullPath(projectPath);
        // Id is the first 12 characters of a dash-free GUID; ExpiresAt is ttlDays after now, so a
        // ttlDays of 0 or less makes the entry expire on the next archive pass.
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
            // Reloading before the insert makes the save build on the latest file instead of
            // overwriting another process's newer entries with a stale list.
            ReloadIfStaleLocked();
            ArchiveExpiredLocked();
            _entries.Insert(0, entry);

            // Auto-archive oldest active entries beyond MaxActiveEntries
            var activeCount = _entries.Where(e => !e.IsArchived).ToList();
            // The count covers the new entry too, so entries pushed past the cap are archived
            // rather than removed and stay reachable with includeArchived.
            if (activeCount.Count > MaxActiveEntries)
            {
                foreach (var old in activeCount.Skip(MaxActiveEntries))
                    old.IsArchived = true;
            }

            // A failed save leaves _lastDiskWrite unchanged, and the entry then lives only in
            // memory until a later successful save.
            var persisted = PersistJson(SerializeLocked());
            if (persisted is { } mtime) _lastDiskWrite = mtime;
        }

        // The log line carries at most the first 60 characters of the decision.
        CoreDiagnostics.Log("DECISION_LOG", $"Added: {decision[..Math.Min(decision.Length, 60)]}");
        return entry;
    }

    public List<DecisionEntry> Search(string query, string? projectPath = null, bool includeArchived = false)
    {
        // Keywords are space-separated; a query that holds only spaces returns an empty result.
        var keywords = query.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (keywords.Length == 0)
            return [];

        var normalizedPath = projectPath != null ? Path.GetFullPath(projectPath) : null;

        List<DecisionEntry> results;
        lock (_lock)
        {
            ReloadIfStaleLocked();
            var dirty = ArchiveExpiredIfDueLocked();
            // An entry matches only if every keyword appears, ignoring case, in its decision, its
            // reason or any tag: for "cache redis", both words must be found somewhere. Only the
            // 20 newest matches are returned.
            results = _entries
                .Where(e => includeArchived || !e.IsArchived)
                .Where(e => normalizedPath == null || string.Equals(e.ProjectPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                .Where(e => keywords.All(k =>
                    e.Decision.Contains(k, StringComparison.OrdinalIgnoreCase) ||
                    (e.Reason?.Contains(k, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    e.Tags.Any(t => t.Contains(k, StringComparison.OrdinalIgnoreCase))))
                .OrderByDescending(e => e.CreatedAt)
                .Take(20)
                .ToList();
            // The list is saved only when the throttled archive pass changed it; dirty already
            // holds the serialized JSON.
            if (dirty != null) { var m = PersistJson(dirty); if (m is { } mt) _lastDiskWrite = mt; }
        }
        return results;
    }

    /// <summary>List entries with optional full archive; without it, archived filtered out.</summary>
    public List<DecisionEntry> ListActive(string? projectPath = null, bool includeArchived = false)
    {
        var normalizedPath = projectPath != null ? Path.GetFullPath(projectPath) : null;

        List<DecisionEntry> results;
        lock (_lock)
        {
            ReloadIfStaleLocked();
            var dirty = ArchiveExpiredIfDueLocked();
            // Same filters as Search without keywords and with no limit on the count.
            results = _entries
                .Where(e => includeArchived || !e.IsArchived)
                .Where(e => normalizedPath == null || string.Equals(e.ProjectPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.CreatedAt)
                .ToList();
            if (dirty != null) { var m = PersistJson(dirty); if (m is { } mt) _lastDiskWrite = mt; }
        }
        return results;
    }

    /// <summary>Returns formatted decision log section for preamble injection, or null if empty.</summary>
    public string? BuildPreambleSection(string projectPath)
    {
        // Blank paths return null before any path resolution, lock or file access.
        if (string.IsNullOrWhiteSpace(projectPath))
            return null;

        var normalizedPath = Path.GetFullPath(projectPath);

        List<DecisionEntry> recent;
        StringBuilder sb;
        lock (_lock)
        {
            ReloadIfStaleLocked();
            var dirty = ArchiveExpiredIfDueLocked();
            // Only active entries whose path equals this project's path are used, and only the 15
            // newest of them.
            recent = _entries
                .Where(e => !e.IsArchived && string.Equals(e.ProjectPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.CreatedAt)
                .Take(15)
                .ToList();
            if (dirty != null) { var m = PersistJson(dirty); if (m is { } mt) _lastDiskWrite = mt; }
        }

        // Returns null rather than an empty block, so callers can omit the section.
        if (recent.Count == 0)
            return null;

        sb = new StringBuilder();
        sb.AppendLine("<decision-log>");
        sb.AppendLine("## Recent Decisions");
        sb.AppendLine("Previously settled topics — do not re-discuss unless user brings them up.\n");
        foreach (var e in recent)
        {
            // Age is counted in whole days, rounded down: 23 hours shows "today" and 47 hours
            // shows "1d ago".
            var age = DateTime.UtcNow - e.CreatedAt;
            var ageStr = age.Days == 0 ? "today" : $"{age.Days}d ago";
            // The decision, the reason and each tag pass through PreambleSanitizer before they
            // enter the block.
            sb.Append($"- [{ageStr}] {Infrastructure.PreambleSanitizer.Sanitize(e.Decision)}");
            if (!string.IsNullOrEmpty(e.Reason))
                sb.Append($" (reason: {Infrastructure.PreambleSanitizer.Sanitize(e.Reason)})");
            if (e.Tags.Count > 0)
                sb.Append($" [{string.Join(", ", e.Tags.Select(Infrastructure.PreambleSanitizer.Sanitize))}]");
            sb.AppendLine();
        }
        sb.Append("</decision-log>");

        return sb.ToString();
    }

    /// <summary>
    /// Returns true when it archived an expired entry or trimmed archived ones, which tells callers
    /// the list needs saving; an entry whose ExpiresAt equals now counts as expired.
    /// </summary>
    private bool ArchiveExpiredLocked()
    {
        var now = DateTime.UtcNow;
        var changed = false;
        foreach (var entry in _entries.Where(e => !e.IsArchived && e.ExpiresAt <= now))
        {
            entry.IsArchived = true;
            changed = true;
        }
        // Cap archived entries — keep at most 200
        var archived = _entries.Count(e => e.IsArchived);
        // Past 200 archived entries, the rebuilt list holds all active entries first, then the 200
        // newest archived ones, and the older archived entries are dropped.
        if (archived > 200)
        {
            _entries = _entries
                .Where(e => !e.IsArchived)
                .Concat(_entries.Where(e => e.IsArchived).OrderByDescending(e => e.CreatedAt).Take(200))
                .ToList();
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Returns null when less than five minutes have passed since the last check or when nothing
    /// changed, and otherwise the serialized list for the caller to persist. The timer resets even
    /// when nothing changed.
    /// </summary>
    private string? ArchiveExpiredIfDueLocked()
    {
        var nowUtc = DateTime.UtcNow;
        if (nowUtc - _lastArchiveCheck < ArchiveCheckInterval)
            return null;
        _lastArchiveCheck = nowUtc;
        if (!ArchiveExpiredLocked())
            return null;
        return SerializeLocked();
    }

    private void Load()
    {
        lock (_lock)
        {
            if (!File.Exists(LogPath))
            {
                _entries = [];
                return;
            }

            // Remove a temp file left behind by an interrupted save.
            try { var tmpPath = LogPath + ".tmp"; if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }

            try
            {
                var json = File.ReadAllText(LogPath);
                // A JSON body of null becomes an empty list.
                _entries = JsonSerializer.Deserialize<List<DecisionEntry>>(json, JsonDefaults.ReadOptions) ?? [];
                // Recording the file time here stops the first ReloadIfStaleLocked from reading
                // the same file again.
                _lastDiskWrite = File.GetLastWriteTimeUtc(LogPath);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("DECISION_LOG", $"Load failed: {ex.Message}");
                // Keep a copy of the unreadable file before starting over with an empty log.
                try
                {
                    var corruptPath = LogPath + ".corrupt";
                    File.Copy(LogPath, corruptPath, true);
                    CoreDiagnostics.Log("DECISION_LOG", $"Corrupt file backed up to {corruptPath}");
                }
                catch { }
                // File.Copy with overwrite set replaces any earlier .corrupt copy, so only the
                // latest unreadable file is kept.
                _entries = [];
            }
        }
    }

    private string SerializeLocked() => JsonSerializer.Serialize(_entries, JsonDefaults.Options);

    /// <summary>
    /// Atomic write: the new content goes to a `.tmp` file first, which then replaces
    /// the live file. Returns the file's write time, or null when the save failed.
    /// </summary>
    private DateTime? PersistJson(string json)
    {
        try
        {
            // The folder is created here because Load does not create it.
            Directory.CreateDirectory(LogDir);
            var tmpPath = LogPath + ".tmp";
            File.WriteAllText(tmpPath, json);
            File.Move(tmpPath, LogPath, true);
            // The time is read back from disk rather than taken from the clock, so it compares
            // exactly with what ReloadIfStaleLocked reads later.
            return File.GetLastWriteTimeUtc(LogPath);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("DECISION_LOG", $"Save failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Refreshes <see cref="_entries"/> from disk when another process has written a newer
    /// version. Must be called inside <c>lock(_lock)</c> before every read or in-memory mutation.
    /// </summary>
    private void ReloadIfStaleLocked()
    {
        try
        {
            if (!File.Exists(LogPath))
                return;
            var lwt = File.GetLastWriteTimeUtc(LogPath);
            // A time equal to or older than _lastDiskWrite means the file is this instance's own
            // last save or one it has already loaded.
            if (lwt <= _lastDiskWrite)
                return;
            var json = File.ReadAllText(LogPath);
            _entries = JsonSerializer.Deserialize<List<DecisionEntry>>(json, JsonDefaults.ReadOptions) ?? [];
            _lastDiskWrite = lwt;
        }
        catch (Exception ex)
        {
            // On failure the in-memory list stays as it was, and the caller goes on with it.
            CoreDiagnostics.Log("DECISION_LOG", $"ReloadIfStale failed: {ex.Message}");
        }
    }
}

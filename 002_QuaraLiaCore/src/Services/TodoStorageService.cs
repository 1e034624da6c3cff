using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Per-tab todo persistence: &lt;StateRoot&gt;\QuaraLia\todos\&lt;tabId&gt;.json
///
/// Each file is a JSON envelope (schemaVersion 2) around the items list.
/// Single-tab writes are atomic and serialised by a cross-process store lock.
/// </summary>
public class TodoStorageService
{
    private static readonly string DefaultTodosDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "todos");
    private readonly string _todosDir;
    private readonly object _fileLock = new();
    /// <summary>
    /// The key ignores case, so ids that differ only in case share one lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, CrossProcessStoreLock> _storeLocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The cross-process lock for a todo store, keyed by the store path
    /// (<c>Path.Combine(_todosDir, tabId + ".json")</c>). Per-instance cache so each
    /// lock's failure state is shared across calls.
    /// </summary>
    private CrossProcessStoreLock GetStoreLock(string tabId)
        => _storeLocks.GetOrAdd(Path.Combine(_todosDir, tabId + ".json"),
            p => new CrossProcessStoreLock(p, "TODO"));

    /// <summary>
    /// True when any of this instance's store locks reports it is unsynchronized.
    /// </summary>
    public bool Unsynchronized => _storeLocks.Values.Any(l => l.Unsynchronized);

    /// <summary>
    /// A CreateDirectory failure is only logged, so the constructor itself does not throw.
    /// </summary>
    public TodoStorageService()
    {
        _todosDir = DefaultTodosDir;
        try { Directory.CreateDirectory(_todosDir); }
        catch (Exception ex) { CoreDiagnostics.Log("TODO", $"CreateDirectory failed: {ex.Message}"); }
    }

    public TodoStorageService(string dirOverride)
    {
        _todosDir = dirOverride;
        try { Directory.CreateDirectory(_todosDir); }
        catch (Exception ex) { CoreDiagnostics.Log("TODO", $"CreateDirectory failed: {ex.Message}"); }
    }

    public bool FileExists(string tabId)
    {
        if (!IsValidId(tabId)) return false;
        lock (_fileLock)
            return File.Exists(Path.Combine(_todosDir, tabId + ".json"));
    }

    /// <summary>
    /// Lenient reader: a missing file, a null document or a corrupt file all give an empty list. It
    /// takes only the in-process lock, not the store lock.
    /// </summary>
    public List<TodoItem> Load(string tabId)
    {
        if (!IsValidId(tabId)) return [];
        var path = Path.Combine(_todosDir, tabId + ".json");
        lock (_fileLock)
        {
            if (!File.Exists(path)) return [];
            try
            {
                var json = File.ReadAllText(path);
                var doc = JsonSerializer.Deserialize<TodoFile>(json, JsonDefaults.ReadOptions);
                return doc?.Items ?? [];
            }
            catch (Exception ex)
            {
                // Log, back up the corrupt file so its data survives for inspection, and
                // move on — never silently overwrite bad data.
                CoreDiagnostics.Log("TODO", $"Load failed for {tabId}: {ex.Message}");
                try
                {
                    // The backup stem holds ".corrupt-" and a millisecond UTC stamp. The dot fails
                    // IsValidId, so no tab ever loads the backup, and PurgeOrphans matches it
                    // later. Moving the file aside keeps the old bytes before any later Save
                    // writes fresh content.
                    var bak = Path.Combine(_todosDir, tabId + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".json");
                    File.Move(path, bak);
                    CoreDiagnostics.Log("TODO", $"Backed up corrupt {tabId}.json -> {Path.GetFileName(bak)}");
                }
                catch (Exception backupEx) { CoreDiagnostics.Log("TODO", $"Backup of corrupt {tabId}.json failed: {backupEx.Message}"); }
                // Empty is returned even when the backup fails, and in that case the corrupt file
                // stays in place.
                return [];
            }
        }
    }

    /// <summary>
    /// Strict, exception-raising reader used by the mutation paths. Unlike <see cref="Load"/>,
    /// raises on a parse failure so a Save can never regress an existing, valid file with
    /// a resurrected empty list.
    /// </summary>
    public List<TodoItem> LoadStrict(string tabId)
    {
        if (!IsValidId(tabId)) return [];
        var path = Path.Combine(_todosDir, tabId + ".json");
        lock (_fileLock)
        {
            // A missing file is a valid empty list, not an error.
            if (!File.Exists(path)) return [];
            try
            {
                var json = File.ReadAllText(path);
                var doc = JsonSerializer.Deserialize<TodoFile>(json, JsonDefaults.ReadOptions);
                // A file holding JSON null also throws. I/O errors propagate unwrapped, because
                // only JsonException is converted.
                return doc?.Items ?? throw new InvalidOperationException(
                    $"Failed to read existing todo file for tab '{tabId}'");
            }
            catch (JsonException)
            {
                throw new InvalidOperationException(
                    $"Failed to read existing todo file for tab '{tabId}'");
            }
        }
    }

    public void Save(string tabId, List<TodoItem> items)
    {
        if (!IsValidId(tabId)) return;
        // This is checked before any lock is taken, so an oversized list never touches the file.
        // 1000 items are allowed and 1001 throw.
        if (items.Count > 1000)
            throw new InvalidOperationException($"Todo list for tab '{tabId}' exceeds 1000-item limit ({items.Count} items).");

        var path = Path.Combine(_todosDir, tabId + ".json");
        // An empty list deletes the file instead of writing an empty envelope. This branch catches
        // nothing, so a failed delete propagates without being logged.
        if (items.Count == 0)
        {
            // Empty list → remove the file.
            lock (_fileLock)
            using (GetStoreLock(tabId).Acquire())
            {
                if (File.Exists(path)) File.Delete(path);
            }
            OnChanged?.Invoke(tabId);
            return;
        }

        try
        {
            // Serialising before taking the locks keeps the hold short. Every path takes _fileLock
            // first and then the store lock. Reversing the order in one path could deadlock two
            // threads of this instance.
            var json = JsonSerializer.Serialize(new TodoFile { SchemaVersion = 2, Items = items }, JsonDefaults.Options);
            lock (_fileLock)
            using (GetStoreLock(tabId).Acquire())
            {
                FileHelper.AtomicWrite(path, json);
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TODO", $"Save failed for {tabId}: {ex.Message}");
            // The exception is rethrown so callers see the failure. OnChanged fires only after a
            // successful write.
            throw;
        }
        OnChanged?.Invoke(tabId);
    }

    /// <summary>
    /// Check-and-add under one held cross-process lock: the cap check and the add both work
    /// on a fresh read, so concurrent adders cannot each pass a stale cap check and overshoot
    /// <paramref name="maxCount"/>. Returns the added item, or null when the cap is already
    /// reached or the add failed.
    /// </summary>
    public TodoItem? AddItemAtomic(string tabId, TodoItem item, int maxCount)
    {
        if (!IsValidId(tabId) || item == null) return null;
        var changed = false;
        try
        {
            lock (_fileLock)
            using (GetStoreLock(tabId).Acquire())
            {
                var items = ReadStrictLocked(tabId);
                // A maxCount of zero or below always returns null. Returning inside the using
                // releases both locks and skips OnChanged.
                if (items.Count >= maxCount) return null;
                items.Add(item);
                WriteLocked(tabId, items);
                changed = true;
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TODO", $"AddItemAtomic failed for '{tabId}': {ex.Message}");
            return null;
        }
        if (changed) OnChanged?.Invoke(tabId);
        return item;
    }

    /// <summary>
    /// Read-modify-write delete under the cross-process store lock with a fresh read, so a
    /// peer instance's just-written todos are preserved.
    /// </summary>
    public bool RemoveItemAtomic(string tabId, Guid id)
    {
        if (!IsValidId(tabId)) return false;
        var changed = false;
        try
        {
            lock (_fileLock)
            using (GetStoreLock(tabId).Acquire())
            {
                var items = ReadStrictLocked(tabId);
                // Every item with this id is removed. If none match, the method returns false
                // without writing. Removing the last item deletes the file.
                if (items.RemoveAll(i => i.Id == id) == 0) return false;
                WriteLocked(tabId, items);
                changed = true;
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TODO", $"RemoveItemAtomic failed for '{tabId}': {ex.Message}");
            return false;
        }
        if (changed) OnChanged?.Invoke(tabId);
        return true;
    }

    /// <summary>
    /// The caller must already hold _fileLock and this tab's store lock.
    /// </summary>
    private List<TodoItem> ReadStrictLocked(string tabId)
    {
        var path = Path.Combine(_todosDir, tabId + ".json");
        if (!File.Exists(path)) return [];
        try
        {
            var json = File.ReadAllText(path);
            var doc = JsonSerializer.Deserialize<TodoFile>(json, JsonDefaults.ReadOptions);
            return doc?.Items ?? throw new InvalidOperationException(
                $"Failed to read existing todo file for tab '{tabId}'");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException(
                $"Failed to read existing todo file for tab '{tabId}'");
        }
    }

    /// <summary>
    /// Same rule as Save: an empty list deletes the file. The caller holds both locks.
    /// </summary>
    private void WriteLocked(string tabId, List<TodoItem> items)
    {
        var path = Path.Combine(_todosDir, tabId + ".json");
        if (items.Count == 0)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        var json = JsonSerializer.Serialize(new TodoFile { SchemaVersion = 2, Items = items }, JsonDefaults.Options);
        FileHelper.AtomicWrite(path, json);
    }

    public void Delete(string tabId)
    {
        if (!IsValidId(tabId)) return;
        var path = Path.Combine(_todosDir, tabId + ".json");
        try
        {
            lock (_fileLock)
            using (GetStoreLock(tabId).Acquire())
            {
                if (File.Exists(path)) File.Delete(path);
            }
        }
        catch (Exception ex) { CoreDiagnostics.Log("TODO", $"Delete failed for {tabId}: {ex.Message}"); return; }
        // Fired only when the delete did not throw, which includes the case where no file existed.
        OnChanged?.Invoke(tabId);
    }

    /// <summary>
    /// Deletes corrupt-file backups (<c>*.corrupt-*.json</c>) older than 30 days.
    /// Returns the number of files removed.
    /// </summary>
    public int PurgeOrphans(IEnumerable<string> aliveTabIds)
    {
        if (!Directory.Exists(_todosDir)) return 0;

        var removed = 0;
        // Backups from the last 30 days are kept. A failure on one file is logged and the scan
        // continues.
        var graceCutoff = DateTime.UtcNow - TimeSpan.FromDays(30);
        foreach (var file in Directory.EnumerateFiles(_todosDir, "*.json"))
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            // Live tab stems pass IsValidId and so contain no dot. That means only backups can
            // match here.
            if (!stem.Contains(".corrupt-")) continue;
            try
            {
                if (File.GetLastWriteTimeUtc(file) >= graceCutoff) continue;
                // Deleting takes only the in-process lock.
                lock (_fileLock) { File.Delete(file); }
                removed++;
            }
            catch (Exception ex) { CoreDiagnostics.Log("TODO", $"PurgeOrphans corrupt-backup {Path.GetFileName(file)}: {ex.Message}"); }
        }
        return removed;
    }

    /// <summary>
    /// Read path mirroring the per-tab validation in Load/LoadStrict — every
    /// <c>*.json</c> stem must pass <see cref="IsValidId"/> (rejects invalid ids, names with
    /// <c>.</c>, and <c>.todo-migration</c>) and non-empty lists only.
    /// A malformed/unreadable file is skipped with a diagnostic instead of aborting the
    /// whole enumeration.
    /// </summary>
    public Dictionary<string, List<TodoItem>> LoadAll()
    {
        var todos = new Dictionary<string, List<TodoItem>>();
        if (!Directory.Exists(_todosDir)) return todos;
        lock (_fileLock)
        {
            foreach (var file in Directory.EnumerateFiles(_todosDir, "*.json"))
            {
                var tabId = Path.GetFileNameWithoutExtension(file);
                // Lenient like Load, but a corrupt file is only logged, not backed up. Tabs with
                // empty lists are left out of the result.
                if (!IsValidId(tabId)) continue;
                try
                {
                    // File may have been deleted between enumerate + read.
                    if (!File.Exists(file)) continue;
                    var json = File.ReadAllText(file);
                    var doc = JsonSerializer.Deserialize<TodoFile>(json, JsonDefaults.ReadOptions);
                    var items = doc?.Items ?? [];
                    if (items.Count > 0) todos[tabId] = items;
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("TODO", $"LoadAll read failed for {Path.GetFileName(file)}: {ex.Message}");
                }
            }
        }
        return todos;
    }

    /// <summary>
    /// Whitelist of acceptable file-name components. Blocks path traversal, dot-file
    /// games, and exposure of auxiliary files in the todos directory such as
    /// <c>.todo-migration</c> (used to coordinate the one-shot project-path backfill).
    /// Ids must be shorter than 256 characters.
    /// </summary>
    public static bool IsValidId(string id) =>
        !string.IsNullOrEmpty(id)
        && id.Length < 256
        && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>Event with the tabId of the affected tab.</summary>
    public event Action<string>? OnChanged;
}

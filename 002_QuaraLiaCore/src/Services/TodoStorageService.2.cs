using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// SDD-1077: Per-tab todo-list persistence. Files live at
/// %AppData%/QuaraLia/todos/{tabId}.json.
/// </summary>
public class TodoStorageService
{
    /// <summary>AD-6 / C-3: default base path for todo files. Callers that do not
    /// pass an explicit base directory get a service rooted here.</summary>
    private static readonly string DefaultTodosDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "QuaraLia", "todos");

    /// <summary>
    /// C-3: the todos directory is resolved per-instance rather than once at type
    /// init, so the base can be injected (e.g. by tests) without relying on the
    /// host-process APPDATA.
    /// </summary>
    private readonly string _todosDir;

    /// <summary>Fires after save or delete with the tab ID that changed.</summary>
    public event Action<string>? OnChanged;

    private readonly object _fileLock = new();

    /// <summary>Default storage rooted at %AppData%/QuaraLia/todos.</summary>
    public TodoStorageService() : this(DefaultTodosDir) { }

    /// <summary>C-3: storage rooted at the supplied tabs/todos base directory.</summary>
    public TodoStorageService(string dirOverride)
    {
        _todosDir = dirOverride;
        // Failure is logged, not thrown, so the service can still be built. Later reads then find
        // no files, and a Save will throw from the write.
        try { Directory.CreateDirectory(_todosDir); }
        catch (Exception ex) { Services.CoreDiagnostics.Log("TODO", $"CreateDirectory failed: {ex.Message}"); }
    }

    /// <summary>SDD-1065: does a todo file exist for this tab?</summary>
    public bool FileExists(string tabId)
    {
        if (!IsValidId(tabId)) return false;
        lock (_fileLock)
            return File.Exists(Path.Combine(_todosDir, $"{tabId}.json"));
    }

    public List<TodoItem> Load(string tabId)
    {
        if (!IsValidId(tabId)) return new();
        var path = Path.Combine(_todosDir, $"{tabId}.json");
        lock (_fileLock)
        {
            if (!File.Exists(path)) return new();
            try
            {
                var json = File.ReadAllText(path);
                // A literal "null" document or a missing Items array yields an empty list rather
                // than an error.
                return JsonSerializer.Deserialize<TodoFile>(json, JsonDefaults.ReadOptions)?.Items ?? new();
            }
            catch (Exception ex)
            {
                Services.CoreDiagnostics.Log("TODO", $"Load failed for {tabId}: {ex.Message}");
                // P034: preserve corrupt file as .corrupt-{ts}.json before wiping
                try
                {
                    // The millisecond UTC timestamp keeps repeated failures for the same tab from
                    // colliding on a backup name. The name keeps the .json extension so
                    // PurgeOrphans can find it and expire it.
                    var corruptPath = Path.Combine(_todosDir, $"{tabId}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmssfff}.json");
                    // Moving the file aside means the next Load sees no file and returns empty
                    // instead of failing again. If the move fails, the damaged file stays in place
                    // and each later Load logs again.
                    File.Move(path, corruptPath);
                    Services.CoreDiagnostics.Log("TODO", $"Backed up corrupt {tabId}.json -> {Path.GetFileName(corruptPath)}");
                }
                catch (Exception backupEx)
                {
                    Services.CoreDiagnostics.Log("TODO", $"Backup of corrupt {tabId}.json failed: {backupEx.Message}");
                }
                return new();
            }
        }
    }

    /// <summary>
    /// SDD-1124-fw: strict load — reads the tab's todo JSON and propagates parse errors
    /// rather than returning an empty list. Throws <see cref="InvalidOperationException"/>
    /// on malformed JSON, null result, or null Items.
    /// Returns an empty list only when the file does not exist.
    /// </summary>
    public List<TodoItem> LoadStrict(string tabId)
    {
        if (!IsValidId(tabId)) return new();
        var path = Path.Combine(_todosDir, $"{tabId}.json");
        lock (_fileLock)
        {
            if (!File.Exists(path)) return new();
            try
            {
                var json = File.ReadAllText(path);
                var items = JsonSerializer.Deserialize<TodoFile>(json, JsonDefaults.ReadOptions)?.Items;
                if (items is null)
                    throw new InvalidOperationException($"Failed to read existing todo file for tab '{tabId}'");
                return items;
            }
            catch (JsonException)
            {
                // Only JsonException is wrapped here. I/O errors from ReadAllText reach the caller
                // unchanged, and unlike Load this method never moves the file aside.
                throw new InvalidOperationException($"Failed to read existing todo file for tab '{tabId}'");
            }
        }
    }

    public void Save(string tabId, List<TodoItem> items)
    {
        if (!IsValidId(tabId)) return;
        // The 1000-item cap is checked before the empty-list branch and before any file access, so
        // an oversized list leaves the existing file untouched.
        if (items.Count > 1000)
            throw new InvalidOperationException($"Todo list for tab '{tabId}' exceeds 1000-item limit ({items.Count} items).");

        var path = Path.Combine(_todosDir, $"{tabId}.json");
        // An empty list deletes the file instead of writing an envelope, so "no file" and "no
        // items" mean the same thing to FileExists and LoadAll.
        if (items.Count == 0)
        {
            lock (_fileLock)
            {
                if (File.Exists(path)) File.Delete(path);
            }
            OnChanged?.Invoke(tabId);
            return;
        }

        try
        {
            var envelope = new TodoFile { SchemaVersion = 2, Items = items };
            var json = JsonSerializer.Serialize(envelope, JsonDefaults.Options);
            // Serialization happens outside the lock so the lock is held only for the write
            // itself.
            lock (_fileLock)
                FileHelper.AtomicWrite(path, json);
        }
        catch (Exception ex)
        {
            Services.CoreDiagnostics.Log("TODO", $"Save failed for {tabId}: {ex.Message}");
            throw;
        }
        // OnChanged is raised outside the lock and only after a successful write. A failed save
        // rethrows before any notification is sent.
        OnChanged?.Invoke(tabId);
    }

    public void Delete(string tabId)
    {
        if (!IsValidId(tabId)) return;
        var path = Path.Combine(_todosDir, $"{tabId}.json");
        try
        {
            lock (_fileLock)
            {
                if (File.Exists(path)) File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Services.CoreDiagnostics.Log("TODO", $"Delete failed for {tabId}: {ex.Message}");
            // A failed delete returns without raising OnChanged, so listeners hear only about
            // changes that actually happened.
            return;
        }
        OnChanged?.Invoke(tabId);
    }

    /// <summary>
    /// C-3: deletes todo files whose tabId is not in <paramref name="aliveTabIds"/>.
    /// SDD-1116: <c>.corrupt-{ts}.json</c> backups older than 30 days are removed
    /// as well, regardless of whether their tab is still alive.
    /// </summary>
    public int PurgeOrphans(IEnumerable<string> aliveTabIds)
    {
        if (!Directory.Exists(_todosDir)) return 0;
        var alive = new HashSet<string>(aliveTabIds, StringComparer.OrdinalIgnoreCase);
        int purged = 0;
        var purgeCutoff = DateTime.UtcNow - TimeSpan.FromDays(30);
        foreach (var file in Directory.EnumerateFiles(_todosDir, "*.json"))
        {
            // File name format: {id}.json or {id}.corrupt-{ts}.json
            var name = Path.GetFileNameWithoutExtension(file);
            // Backups are checked before the id check below, because their names contain dots and
            // would fail IsValidId. They are removed by age only, never by whether their tab is
            // still alive.
            if (name.Contains(".corrupt-"))
            {
                try
                {
                    // SDD-1116: expire aged backups. The age gate drives only this
                    // branch; clean active files below carry no timestamp.
                    if (File.GetLastWriteTimeUtc(file) < purgeCutoff)
                    {
                        lock (_fileLock)
                            File.Delete(file);
                        purged++;
                    }
                }
                catch (Exception ex)
                {
                    Services.CoreDiagnostics.Log("TODO", $"PurgeOrphans corrupt-backup {Path.GetFileName(file)}: {ex.Message}");
                }
                continue;
            }
            // Invalid names are skipped rather than deleted, so stray files in the folder survive.
            // Id matching is case-insensitive here, so "Tab1.json" counts as alive when "tab1" is
            // passed.
            if (!IsValidId(name) || alive.Contains(name)) continue;
            try
            {
                lock (_fileLock)
                    File.Delete(file);
                purged++;
            }
            catch (Exception ex)
            {
                Services.CoreDiagnostics.Log("TODO", $"PurgeOrphans delete {Path.GetFileName(file)}: {ex.Message}");
            }
        }
        return purged;
    }

    /// <summary>
    /// C-3: reads all non-empty todo files under this storage instance from disk.
    /// Returns a dictionary of tabId -> list of items; tabs with zero items are omitted.
    /// </summary>
    public Dictionary<string, List<QuaraLia.Core.Models.TodoItem>> LoadAll()
    {
        var result = new Dictionary<string, List<QuaraLia.Core.Models.TodoItem>>();

        if (!Directory.Exists(_todosDir)) return result;

        lock (_fileLock)
        {
            foreach (var file in Directory.EnumerateFiles(_todosDir, "*.json"))
            {
                var tabId = Path.GetFileNameWithoutExtension(file);
                // Backup files fail this check because of the dot in their names, so they never
                // show up as tabs.
                if (!IsValidId(tabId)) continue;

                try
                {
                    // This re-check covers a file that was enumerated but deleted before it was
                    // read. The lock guards only this instance, not other processes.
                    if (!File.Exists(file)) continue;
                    var json = File.ReadAllText(file);
                    var items = JsonSerializer.Deserialize<TodoFile>(json, JsonDefaults.ReadOptions)?.Items
                                ?? new List<QuaraLia.Core.Models.TodoItem>();
                    if (items.Count > 0)
                        result[tabId] = items;
                }
                catch (Exception ex)
                {
                    Services.CoreDiagnostics.Log("TODO", $"LoadAll read failed for {Path.GetFileName(file)}: {ex.Message}");
                }
            }
        }
        return result;
    }

    private static bool IsValidId(string? id)
    {
        // Ids of 256 or more characters are rejected. Only letters, digits, '-' and '_' pass, so
        // an id can never hold a path separator or a dot. That keeps every path inside _todosDir
        // and keeps ".corrupt-" backup names from passing as tab ids.
        if (string.IsNullOrEmpty(id) || id.Length >= 256) return false;
        // [A-Za-z0-9_-] only.
        return id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
    }
}

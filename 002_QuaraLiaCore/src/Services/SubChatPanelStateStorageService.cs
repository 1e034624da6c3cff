using System.IO;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Persists the SubChat tree panel state per tab as schema-versioned JSON
/// under the state root in <c>QuaraLia\subchat-panel\*.json</c>.
///
/// Atomic write uses <see cref="FileHelper.AtomicWrite"/>. Corrupt files
/// are backed up to <c>{tabId}.corrupt-{ts}.json</c> and treated as a
/// fresh tab — the panel still opens, the user sees a clean slate, and
/// a follow-up Save creates a new valid file.
/// </summary>
public class SubChatPanelStateStorageService
{
    private readonly string _stateDir;
    private readonly object _fileLock = new();

    private static readonly string DefaultStateDir = Path.Combine(
        AppPaths.StateRoot, "QuaraLia", "subchat-panel");

    // Default ctor used by DI / production.
    public SubChatPanelStateStorageService()
    {
        _stateDir = DefaultStateDir;
        try { Directory.CreateDirectory(_stateDir); }
        catch (Exception ex) { CoreDiagnostics.Log("SUBPANEL", $"CreateDirectory failed: {ex.Message}"); }
    }

    // Test ctor — caller supplies a per-test directory (typically tempdir)
    // so test runs do not collide with each other or with the user's
    // production state.
    public SubChatPanelStateStorageService(string dirOverride)
    {
        _stateDir = dirOverride;
        try { Directory.CreateDirectory(_stateDir); }
        catch (Exception ex) { CoreDiagnostics.Log("SUBPANEL", $"CreateDirectory failed: {ex.Message}"); }
    }

    /// <summary>
    /// Load the persisted state for a tab. Returns a fresh empty state when
    /// the file is missing or corrupt (corrupt files are backed up first).
    /// </summary>
    public SubChatPanelState Load(string tabId)
    {
        // An invalid tab id gets a fresh state and never touches disk.
        if (!IsValidId(tabId)) return new SubChatPanelState();
        string path = Path.Combine(_stateDir, $"{tabId}.json");
        // The lock covers both the read and the corrupt-file move, so a Save cannot land between a
        // failed parse and the backup.
        lock (_fileLock)
        {
            if (!File.Exists(path)) return new SubChatPanelState();
            try
            {
                string json = File.ReadAllText(path);
                // Schema-embedded wrapper; legacy direct-shape files fail the
                // deserialize and route to the catch block.
                var file = JsonSerializer.Deserialize<SubChatPanelStateFile>(
                    json, JsonDefaults.ReadOptions);
                // A file holding the JSON literal null deserializes to null and yields a fresh
                // state without a backup.
                return file?.State ?? new SubChatPanelState();
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SUBPANEL", $"Load failed for {tabId}: {ex.Message}");
                try
                {
                    // The millisecond suffix keeps repeated backups of the same tab from
                    // colliding.
                    string suffix = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                    string backup = Path.Combine(_stateDir, $"{tabId}.corrupt-{suffix}.json");
                    // Moving the file away means the next Load finds no file and returns a fresh
                    // state quietly.
                    File.Move(path, backup);
                    CoreDiagnostics.Log("SUBPANEL", $"Backed up corrupt {tabId}.json -> {Path.GetFileName(backup)}");
                }
                catch (Exception backupEx)
                {
                    CoreDiagnostics.Log("SUBPANEL", $"Backup of corrupt {tabId}.json failed: {backupEx.Message}");
                }
                // A fresh state is returned even when the backup failed; the corrupt file then
                // stays in place and fails again on each Load.
                return new SubChatPanelState();
            }
        }
    }

    /// <summary>
    /// Persist the state for a tab atomically.
    /// Rethrows on failure so the caller can log or surface it; the panel
    /// itself keeps running with its in-memory state.
    /// </summary>
    public void Save(string tabId, SubChatPanelState state)
    {
        // An invalid id is ignored silently, while real write failures rethrow.
        if (!IsValidId(tabId)) return;
        string path = Path.Combine(_stateDir, $"{tabId}.json");
        try
        {
            // Load expects this wrapper; a bare state object would be treated as corrupt.
            var file = new SubChatPanelStateFile { SchemaVersion = 1, State = state };
            string json = JsonSerializer.Serialize(file, JsonDefaults.Options);
            // Only the write is under the lock; serialization runs outside it.
            lock (_fileLock) { FileHelper.AtomicWrite(path, json); }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("SUBPANEL", $"Save failed for {tabId}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Startup sweep: delete every persisted <c>{tabId}.json</c> whose stem
    /// is NOT in <paramref name="aliveTabIds"/>, plus corrupt-backups older
    /// than 30 days. Returns the count removed.
    ///
    /// Never call this with an incomplete set — a partial live set would
    /// delete legitimate state. Ids are path-traversal-safe via
    /// <see cref="IsValidId"/>, so unknown names cannot escape the state dir.
    /// </summary>
    public int PurgeOrphans(IEnumerable<string> aliveTabIds)
    {
        if (!Directory.Exists(_stateDir)) return 0;
        // Duplicate and differently cased live ids collapse into one entry.
        var alive = new HashSet<string>(aliveTabIds, StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        var cutoff = DateTime.UtcNow - TimeSpan.FromDays(30);

        foreach (var file in Directory.EnumerateFiles(_stateDir, "*.json"))
        {
            string stem = Path.GetFileNameWithoutExtension(file);

            // This must run before IsValidId: backup stems contain '.', which IsValidId rejects,
            // so they would otherwise be skipped forever.
            if (stem.Contains(".corrupt-"))
            {
                // Corrupt-backups are never re-read (the next Load reads
                // {id}.json, not its backups), so aging them out after 30 days
                // bounds disk growth. Worst case is a deleted forensic backup.
                try {
                    if (File.GetLastWriteTimeUtc(file) < cutoff) {
                        lock (_fileLock) { File.Delete(file); }
                        removed++;
                    }
                }
                catch (Exception ex) { CoreDiagnostics.Log("SUBPANEL", $"PurgeOrphans corrupt-backup {Path.GetFileName(file)}: {ex.Message}"); }
                continue;
            }

            // Stems that Save could never have produced are left alone rather than deleted.
            if (!IsValidId(stem) || alive.Contains(stem)) continue;
            try
            {
                lock (_fileLock) { File.Delete(file); }
                removed++;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SUBPANEL", $"PurgeOrphans delete {Path.GetFileName(file)}: {ex.Message}");
            }
        }
        return removed;
    }

    /// <summary>
    /// Sanitize tabId to prevent path traversal. Mirrors
    /// <c>SubChatHistoryService.IsValidId</c>.
    /// </summary>
    private static bool IsValidId(string? id)
    {
        if (string.IsNullOrEmpty(id) || id.Length >= 256) return false;
        return id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
    }
}

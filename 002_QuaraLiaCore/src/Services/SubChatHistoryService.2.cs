using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Persists closed sub-chat conversations to disk so they survive Hub restarts
/// and can be viewed in the Archive tab. Each closed session is DPAPI-encrypted
/// at rest to prevent plaintext conversation data from being stolen.
/// </summary>
public class SubChatHistoryService
{
    private readonly string _historyDir;
    private readonly object _fileLock = new();

    public SubChatHistoryService(string? rootDir = null)
    {
        // Safe directory for sub-chat history
        _historyDir = rootDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaraLia", "subchat-history");
        // CreateDirectory does nothing if the folder already exists, so a shared root is fine.
        Directory.CreateDirectory(_historyDir);
    }

    /// <summary>
    /// Save a closed sub-chat session to disk (DPAPI encrypted) atomically.
    /// </summary>
    public void Save(SubChatHistoryEntry entry)
    {
        if (!IsValidId(entry.SessionId))
        {
            // An invalid id is logged and dropped instead of throwing, so callers closing a
            // session never fail here.
            CoreDiagnostics.Log("SUBCHAT_SAVE", $"Skipped invalid SessionId '{entry.SessionId}'");
            return;
        }
        var finalPath = Path.Combine(_historyDir, $"{entry.SessionId}.dat");
        try
        {
            lock (_fileLock)
            {
                // DATA-LOSS GUARD: if we are about to save an entry with NO messages, check whether
                // a previous save wrote a version with content. If so, MERGE the existing messages in
                // so we never destructively overwrite history with an empty list.
                var finalEntry = entry;
                // An empty message list can come from a session closed before its messages were
                // filled in. In that case the stored messages are kept and only the metadata from
                // the new entry is written.
                if (entry.Messages.Count == 0)
                {
                    // Load takes no lock of its own, so calling it while holding _fileLock cannot
                    // block. Holding the lock keeps the read, merge and write as one step against
                    // Delete and PurgeOlderThan.
                    var existing = Load(entry.SessionId);
                    if (existing != null && existing.Messages is { Count: > 0 })
                    {
                        CoreDiagnostics.Log("SUBCHAT_SAVE", $"Merged {entry.SessionId}: kept {existing.Messages.Count} existing messages, took metadata from new entry");
                        finalEntry = new SubChatHistoryEntry
                        {
                            SessionId = entry.SessionId,
                            ParentChatId = entry.ParentChatId,
                            Type = entry.Type,
                            Title = entry.Title,
                            ProjectPath = entry.ProjectPath,
                            Status = entry.Status,
                            CreatedAt = entry.CreatedAt,
                            ClosedAt = entry.ClosedAt,
                            EscalationMessage = entry.EscalationMessage,
                            Messages = existing.Messages,
                        };
                    }
                }
                var json = JsonSerializer.Serialize(finalEntry, JsonDefaults.Options);
                var encrypted = DpapiCrypto.Protect(Encoding.UTF8.GetBytes(json));
                // The bytes are DPAPI-protected for the current user profile, so another Windows
                // account cannot read the file back.
                FileHelper.AtomicWriteBytes(finalPath, encrypted);   // write-temp → rename, no partial files
            }
        }
        catch (Exception ex)
        {
            // Write failures are logged and swallowed. Callers cannot tell a failed save from a
            // successful one.
            CoreDiagnostics.Log("SUBCHAT_SAVE", $"Failed to write {Path.GetFileName(finalPath)}: {ex.Message}");
        }
    }

    /// <summary>
    /// Load a single sub-chat history entry by sessionId. Returns null if file doesn't exist.
    /// </summary>
    public SubChatHistoryEntry? Load(string sessionId)
    {
        if (!IsValidId(sessionId))
        {
            return null;
        }
        var finalPath = Path.Combine(_historyDir, $"{sessionId}.dat");
        if (File.Exists(finalPath))
        {
            return LoadFromDat(finalPath);
        }
        // Legacy fallback: try .json for unmigrated old files
        var legacyPath = Path.Combine(_historyDir, $"{sessionId}.json");
        // Legacy files are plain JSON. They are read without decryption and normalized to UTC on
        // every load, and are not rewritten here.
        if (!File.Exists(legacyPath))
        {
            return null;
        }

        try
        {
            var entry = JsonSerializer.Deserialize<SubChatHistoryEntry>(File.ReadAllText(legacyPath), JsonDefaults.Options);
            if (entry != null)
            {
                MigrateTimestampsToUtc(entry);
            }
            return entry;
        }
        catch { return null; }
    }

    /// <summary>
    /// List all closed sub-chats, newest first. Returns summaries without full messages.
    /// </summary>
    public List<SubChatHistorySummary> ListClosed(string? parentChatId, string? projectPath, int limit = 50)
    {
        // Caps the page size. For example, 0 becomes 1 and 500 becomes 200.
        limit = Math.Clamp(limit, 1, 200);
        var results = new List<SubChatHistorySummary>();
        var seenCount = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // First: load .dat files (encrypted)
        foreach (var file in Directory.EnumerateFiles(_historyDir, "*.dat"))
        {
            try
            {
                var entry = LoadFromDat(file);
                if (entry == null)
                {
                    continue;
                }

                // .dat files are read first. A session that also has a legacy .json is shown from
                // the encrypted copy, and ids are compared without regard to case.
                if (!seenCount.Add(entry.SessionId))
                {
                    continue;
                }

                results.Add(ToSummary(entry));
            }
            catch { /* skip corrupted */ }
        }

        // Legacy fallback: load .json files that don't have a .dat counterpart
        foreach (var file in Directory.EnumerateFiles(_historyDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var entry = JsonSerializer.Deserialize<SubChatHistoryEntry>(json, JsonDefaults.Options);
                if (entry == null)
                {
                    continue;
                }

                MigrateTimestampsToUtc(entry);
                if (!seenCount.Add(entry.SessionId))
                {
                    continue; // already loaded from .dat
                }

                results.Add(ToSummary(entry));
            }
            catch { /* skip corrupted */ }
        }

        IEnumerable<SubChatHistorySummary> filtered = results;
        if (!string.IsNullOrEmpty(parentChatId))
        {
            filtered = filtered.Where(s => string.Equals(s.ParentChatId, parentChatId, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrEmpty(projectPath))
        {
            filtered = filtered.Where(s => string.Equals(s.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase));
        }

        // Filters run before Take, so the limit counts only matching entries. Entries with no
        // ClosedAt sort last.
        return filtered.OrderByDescending(s => s.ClosedAt).Take(limit).ToList();
    }

    /// <summary>
    /// Delete a history entry by sessionId.
    /// </summary>
    public void Delete(string sessionId)
    {
        if (!IsValidId(sessionId))
        {
            return;
        }
        lock (_fileLock)
        {
            var finalPath = Path.Combine(_historyDir, $"{sessionId}.dat");
            if (File.Exists(finalPath))
            {
                // Both the .dat and the legacy .json are removed, so a deleted session does not
                // come back from its legacy copy in ListClosed.
                File.Delete(finalPath);
            }
            var legacyPath = Path.Combine(_historyDir, $"{sessionId}.json");
            if (File.Exists(legacyPath))
            {
                File.Delete(legacyPath);
            }
        }
    }

    /// <summary>
    /// Deletes closed sub-chat history files older than <paramref name="days"/> days.
    /// Returns the number of files deleted. Logs failures via CoreDiagnostics.
    /// </summary>
    public int PurgeOlderThan(int days)
    {
        // Zero or a negative value purges nothing instead of deleting every file.
        if (days <= 0)
        {
            return 0;
        }

        // The constructor creates the folder, but it may have been removed since then. Enumerating
        // a missing folder would throw.
        if (!Directory.Exists(_historyDir))
        {
            return 0;
        }

        // Age comes from the file's last write time, not from ClosedAt. With days = 30, a file
        // last written more than 30 days before now is removed. Re-saving an entry resets its age.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        var deleted = 0;
        var filesToDelete = new List<string>();

        // Collect candidates from .dat and .json
        foreach (var file in Directory.EnumerateFiles(_historyDir, "*.dat"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    filesToDelete.Add(file);
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SUBCHAT_PURGE", $"Failed to check {Path.GetFileName(file)}: {ex.Message}");
            }
        }

        foreach (var file in Directory.EnumerateFiles(_historyDir, "*.json"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    filesToDelete.Add(file);
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SUBCHAT_PURGE", $"Failed to check {Path.GetFileName(file)}: {ex.Message}");
            }
        }

        foreach (var file in filesToDelete)
        {
            try
            {
                lock (_fileLock)
                {
                    // The write time is checked again under the lock. A Save between collection
                    // and deletion refreshes the file, and that file must survive.
                    if (File.Exists(file) && File.GetLastWriteTimeUtc(file) < cutoff)
                    {
                        File.Delete(file);
                        deleted++;
                    }
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SUBCHAT_PURGE", $"Failed to delete {Path.GetFileName(file)}: {ex.Message}");
            }
        }

        return deleted;
    }

    // --- Internal ---

    private static bool IsValidId(string id)
    {
        // The id becomes a file name, so only letters, digits, '-' and '_' are allowed. With no
        // dots or separators the name cannot leave _historyDir or take another extension. The
        // limit is fewer than 256 characters.
        return !string.IsNullOrEmpty(id)
               && id.Length < 256
               && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
    }

    /// <summary>
    /// Returns null instead of throwing for any read, decrypt or parse failure, so one bad file
    /// never breaks a listing. An empty result from Unprotect also counts as a failure.
    /// </summary>
    private static SubChatHistoryEntry? LoadFromDat(string path)
    {
        try
        {
            var encrypted = File.ReadAllBytes(path);
            var jsonBytes = DpapiCrypto.Unprotect(encrypted);
            if (jsonBytes.Length == 0)
            {
                return null;     // decryption failed or file is corrupt
            }
            var json = Encoding.UTF8.GetString(jsonBytes);
            var entry = JsonSerializer.Deserialize<SubChatHistoryEntry>(json, JsonDefaults.Options);
            if (entry != null)
            {
                MigrateTimestampsToUtc(entry);
            }
            return entry;
        }
        catch
        {
            // Unprotect fails for a file written under another user profile, and such a file
            // simply reads as missing.
            return null;     // corrupted file, wrong user profile, or deserialization error
        }
    }

    // ---- Timestamp normalization helpers ----

    /// <summary>Normalize timestamps in a loaded history entry to UTC. Timestamps persisted earlier as
    /// bare Local or Unspecified DateTimes had no offset info in the round-trip.</summary>
    private static void MigrateTimestampsToUtc(SubChatHistoryEntry entry)
    {
        entry.CreatedAt = EnsureUtc(entry.CreatedAt);
        entry.ClosedAt = EnsureUtc(entry.ClosedAt);
        foreach (var msg in entry.Messages)
        {
            msg.Timestamp = EnsureUtc(msg.Timestamp);
        }
    }

    /// <summary>
    /// Converts a DateTime to UTC based on its Kind.
    /// </summary>
    private static DateTime EnsureUtc(DateTime dt) => dt.Kind switch
    {
        DateTimeKind.Utc     => dt,
        DateTimeKind.Local   => dt.ToUniversalTime(),
        // Unspecified (bare DateTime): assume Local for backwards compatibility with older entries,
        // then convert. This produces correct UTC instead of just stamping `Utc` and showing local time.
        _                    => (dt == default
                                    ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                                    : DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime())
    };

    private static SubChatHistorySummary ToSummary(SubChatHistoryEntry entry) => new()
    {
        SessionId = entry.SessionId,
        Title = entry.Title,
        Type = entry.Type,
        ParentChatId = entry.ParentChatId,
        ProjectPath = entry.ProjectPath,
        ClosedAt = entry.ClosedAt == default ? entry.ClosedAt : entry.ClosedAt.ToLocalTime(),
        Status = entry.Status,
        MessageCount = entry.Messages.Count,
    };
}

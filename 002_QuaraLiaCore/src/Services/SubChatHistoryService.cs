using System.IO;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

/// <summary>
/// Persistence for closed sub-chats, encrypted with the local secret protector.
/// Files stored under the state root in QuaraLia\subchat-history\*.dat
/// </summary>
public class SubChatHistoryService
{
    private readonly string _historyDir;
    private readonly ILocalSecretProtector _protector;
    private readonly object _fileLock = new();

    public SubChatHistoryService(string? rootDir = null, ILocalSecretProtector? protector = null)
    {
        _protector = protector ?? LocalSecretProtector.CreateDefault();
        // The directory is created up front because the Directory.EnumerateFiles calls below would
        // throw if it were missing.
        _historyDir = rootDir ?? Path.Combine(AppPaths.StateRoot, "QuaraLia", "subchat-history");
        Directory.CreateDirectory(_historyDir);
    }

    /// <summary>
    /// Save a closed sub-chat to history.
    /// All messages are persisted without compaction.
    /// </summary>
    public void Save(SubChatHistoryEntry entry)
    {
        // The id becomes the file name, so an id that fails validation is logged and dropped
        // without throwing.
        if (!IsValidId(entry.SessionId))
        {
            CoreDiagnostics.Log("SUBCHAT_SAVE", $"Skipped invalid SessionId '{entry.SessionId}'");
            return;
        }

        // Saves always write .dat. A legacy .json with the same id stays on disk but is shadowed,
        // because Load checks .dat first.
        string filePath = Path.Combine(_historyDir, $"{entry.SessionId}.dat");

        try
        {
            // The lock spans the merge read and the write, so two Saves of one id through this
            // instance cannot interleave read-merge-write.
            lock (_fileLock)
            {
                var toSave = entry;

                // Defensive: if caller has no messages but an existing file does,
                // preserve the existing messages and overlay the new metadata.
                // This guards against any path that constructs an empty entry and
                // saves it by accident (e.g. close-without-prior-persist).
                if (entry.Messages.Count == 0)
                {
                    // Load takes no lock itself, so calling it while _fileLock is held is fine.
                    var existing = Load(entry.SessionId);
                    if (existing != null && existing.Messages is { Count: > 0 })
                    {
                        CoreDiagnostics.Log("SUBCHAT_SAVE", $"Merged {entry.SessionId}: kept {existing.Messages.Count} existing messages, took metadata from new entry");
                        // Only the properties listed here survive a merge save; a property added
                        // to the entry must also be copied here or it is lost.
                        toSave = new SubChatHistoryEntry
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
                            Messages = existing.Messages
                        };
                    }
                }

                // The order is serialize, then UTF-8, then protect. LoadFromDat undoes these in
                // reverse.
                string json = JsonSerializer.Serialize(toSave, JsonDefaults.Options);
                var bytes = _protector.Protect(Encoding.UTF8.GetBytes(json));
                FileHelper.AtomicWriteBytes(filePath, bytes);
            }
        }
        catch (Exception ex)
        {
            // Write failures reach only the log; the caller gets no exception.
            CoreDiagnostics.Log("SUBCHAT_SAVE", $"Failed to write {Path.GetFileName(filePath)}: {ex.Message}");
        }
    }

    /// <summary>Load a specific sub-chat entry by session ID. Reads the
    /// encrypted .dat, decrypts via the platform secret protector, returns
    /// deserialized entry or null if not found. Falls back to .json for
    /// transparent migration.</summary>
    public SubChatHistoryEntry? Load(string sessionId)
    {
        if (!IsValidId(sessionId)) return null;

        string filePath = Path.Combine(_historyDir, $"{sessionId}.dat");
        // When a .dat exists, its result is final: a .dat that cannot be decrypted returns null
        // without falling back to the .json.
        if (File.Exists(filePath)) return LoadFromDat(filePath);

        filePath = Path.Combine(_historyDir, $"{sessionId}.json");
        if (!File.Exists(filePath)) return null;

        try
        {
            // Legacy .json transcripts are plaintext and bypass the protector.
            string json = File.ReadAllText(filePath);
            var entry = JsonSerializer.Deserialize<SubChatHistoryEntry>(json, JsonDefaults.Options);
            if (entry != null) MigrateTimestampsToUtc(entry);
            return entry;
        }
        catch { return null; }
    }

    /// <summary>List closed sub-chats, optionally filtered by parent or project.</summary>
    public List<SubChatHistorySummary> ListClosed(string? parentChatId, string? projectPath, int limit = 50)
    {
        // Out-of-range limits are pulled into range, e.g. 0 becomes 1 and 500 becomes 200.
        limit = Math.Clamp(limit, 1, 200);

        var summaries = new List<SubChatHistorySummary>();
        // .dat files are enumerated first, so when both formats hold the same SessionId (compared
        // case-insensitively), the .dat copy wins.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in Directory.EnumerateFiles(_historyDir, "*.dat"))
        {
            try
            {
                var entry = LoadFromDat(file);
                if (entry == null) continue;
                // Deduplication keys on the SessionId stored inside the entry, not on the file
                // name.
                if (!seenIds.Add(entry.SessionId)) continue;
                summaries.Add(ToSummary(entry));
            }
            catch { /* skip corrupt */ }
        }

        foreach (var file in Directory.EnumerateFiles(_historyDir, "*.json"))
        {
            try
            {
                string json = File.ReadAllText(file);
                var entry = JsonSerializer.Deserialize<SubChatHistoryEntry>(json, JsonDefaults.Options);
                if (entry == null) continue;

                MigrateTimestampsToUtc(entry);

                if (!seenIds.Add(entry.SessionId)) continue;

                summaries.Add(ToSummary(entry));
            }
            catch { /* skip corrupt */ }
        }

        IEnumerable<SubChatHistorySummary> filtered = summaries;

        // A null or empty filter means that filter is not applied.
        if (!string.IsNullOrEmpty(parentChatId))
            filtered = filtered.Where(s => string.Equals(s.ParentChatId, parentChatId, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(projectPath))
            filtered = filtered.Where(s => string.Equals(s.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase));

        // The sort runs on the local-time ClosedAt produced by ToSummary, so the limit keeps the
        // most recently closed entries.
        return filtered.OrderByDescending(s => s.ClosedAt).Take(limit).ToList();
    }

    /// <summary>Every persisted history entry that names NO owner (empty
    /// ParentChatId). Covers the encrypted .dat files and any legacy plaintext
    /// .json transcripts, deduplicated by SessionId (a .json never shadows its
    /// .dat). Each tuple carries the ProjectPath the entry recorded.</summary>
    internal IEnumerable<(string SessionId, string ProjectPath)> EnumerateOrphans()
    {
        // The result is a fully built list, so callers can Save entries while iterating without
        // disturbing a live directory enumeration.
        var results = new List<(string SessionId, string ProjectPath)>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in Directory.EnumerateFiles(_historyDir, "*.dat"))
        {
            try
            {
                var entry = LoadFromDat(file);
                if (entry == null) continue;
                if (!seenIds.Add(entry.SessionId)) continue;
                if (string.IsNullOrEmpty(entry.ParentChatId))
                    results.Add((entry.SessionId, entry.ProjectPath));
            }
            catch { /* skip corrupt */ }
        }

        foreach (var file in Directory.EnumerateFiles(_historyDir, "*.json"))
        {
            try
            {
                string json = File.ReadAllText(file);
                var entry = JsonSerializer.Deserialize<SubChatHistoryEntry>(json, JsonDefaults.Options);
                if (entry == null) continue;
                // Timestamps are not migrated here, because only the id and project path are
                // returned.
                if (!seenIds.Add(entry.SessionId)) continue;
                if (string.IsNullOrEmpty(entry.ParentChatId))
                    results.Add((entry.SessionId, entry.ProjectPath));
            }
            catch { /* skip corrupt */ }
        }

        return results;
    }

    /// <summary>Delete a sub-chat history entry. Removes both the encrypted .dat
    /// and any legacy plaintext .json transcript.</summary>
    public void Delete(string sessionId)
    {
        if (!IsValidId(sessionId)) return;

        // Unlike Save, file errors in Delete propagate to the caller.
        lock (_fileLock)
        {
            string datPath = Path.Combine(_historyDir, $"{sessionId}.dat");
            if (File.Exists(datPath)) File.Delete(datPath);

            string jsonPath = Path.Combine(_historyDir, $"{sessionId}.json");
            if (File.Exists(jsonPath)) File.Delete(jsonPath);
        }
    }

    /// <summary>
    /// Delete closed sub-chat history entries whose file was modified earlier
    /// than now - <paramref name="days"/>. Both .dat and legacy .json files
    /// are considered. Returns the count removed. <paramref name="days"/><=0
    /// returns 0 immediately (safety).
    /// </summary>
    public int PurgeOlderThan(int days)
    {
        if (days <= 0) return 0;
        if (!Directory.Exists(_historyDir)) return 0;

        // Age is measured by file write time, not ClosedAt, so any re-save, such as an owner
        // backfill, restarts an entry's clock.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        int removed = 0;

        // Collect candidates first (file system enumeration), then mutate
        // under the lock one-by-one so ongoing writes complete cleanly.
        var candidates = new List<string>();
        foreach (var file in Directory.EnumerateFiles(_historyDir, "*.dat"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                    candidates.Add(file);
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
                    candidates.Add(file);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SUBCHAT_PURGE", $"Failed to check {Path.GetFileName(file)}: {ex.Message}");
            }
        }

        foreach (var file in candidates)
        {
            try
            {
                lock (_fileLock)
                {
                    // The age is checked again under the lock: a Save between the scan and this
                    // point refreshes the write time, and the file is kept.
                    if (File.Exists(file) && File.GetLastWriteTimeUtc(file) < cutoff)
                    {
                        File.Delete(file);
                        removed++;
                    }
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SUBCHAT_PURGE", $"Failed to delete {Path.GetFileName(file)}: {ex.Message}");
            }
        }

        return removed;
    }

    /// <summary>
    /// Sanitize sessionId to prevent path traversal.
    /// Only allow alphanumeric, dashes, underscores; max 255 chars.
    /// </summary>
    private static bool IsValidId(string? id)
    {
        // Empty ids are rejected, and so are ids of 256 characters or more, so 255 is the longest
        // accepted.
        if (string.IsNullOrEmpty(id) || id.Length >= 256) return false;
        // '.', '/' and '\' are all rejected, so no id can form ".." or a separator.
        // char.IsLetterOrDigit also admits non-ASCII letters.
        return id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
    }

    private SubChatHistoryEntry? LoadFromDat(string path)
    {
        byte[] cipher;
        // An unreadable file is reported as absent rather than thrown.
        try { cipher = File.ReadAllBytes(path); }
        catch { return null; }

        try
        {
            var plainBytes = _protector.Unprotect(cipher);
            // An empty plaintext is treated as no entry.
            if (plainBytes.Length == 0) return null;
            string json = Encoding.UTF8.GetString(plainBytes);
            var entry = JsonSerializer.Deserialize<SubChatHistoryEntry>(json, JsonDefaults.Options);
            if (entry != null) MigrateTimestampsToUtc(entry);
            return entry;
        }
        catch
        {
            // A cross-platform carry that is NOT an IML\x01 envelope cannot be decrypted
            // by this host's protector — the expected, non-fatal outcome for a legacy
            // Windows DPAPI blob copied to Linux/Mac. Name it once rather than failing
            // silently, so the orphan transcript is diagnosable.
            if (!OperatingSystem.IsWindows() && !AesGcmLocalSecretProtector.IsEnvelope(cipher))
            {
                CoreDiagnostics.Log("SUBCHAT_LOAD",
                    $"Cannot decrypt {Path.GetFileName(path)} on this platform / wrong key — not an IML\\x01 envelope (likely a Windows DPAPI .dat carried to a non-Windows host). Transcript dropped.");
            }
            // Every decrypt or parse failure yields null; only the non-Windows, non-envelope case
            // is logged.
            return null;
        }
    }

    /// <summary>
    /// Convert legacy local-Kind persisted timestamps to UTC so the
    /// downstream <c>ToLocalTime()</c> read sees the right wall-clock.
    /// Pre-fix entries land here transparently on first read; the next
    /// save round writes the file back in UTC ISO, fully migrating it.
    /// </summary>
    private static void MigrateTimestampsToUtc(SubChatHistoryEntry entry)
    {
        entry.CreatedAt = EnsureUtc(entry.CreatedAt);
        entry.ClosedAt = EnsureUtc(entry.ClosedAt);
        foreach (var m in entry.Messages)
            m.Timestamp = EnsureUtc(m.Timestamp);
    }

    private static DateTime EnsureUtc(DateTime dt)
    {
        // An Unspecified value is read as local wall-clock time. The default value only gets the
        // Utc kind, so the "unset" sentinel is not shifted by the local offset.
        return dt.Kind switch
        {
            DateTimeKind.Utc => dt,
            DateTimeKind.Local => dt.ToUniversalTime(),
            _ => dt == default
                ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                : DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime()
        };
    }

    private static SubChatHistorySummary ToSummary(SubChatHistoryEntry entry) => new()
    {
        SessionId = entry.SessionId,
        Title = entry.Title,
        Type = entry.Type,
        ParentChatId = entry.ParentChatId,
        ProjectPath = entry.ProjectPath,
        ClosedAt = entry.ClosedAt != default ? entry.ClosedAt.ToLocalTime() : entry.ClosedAt,
        Status = entry.Status,
        MessageCount = entry.Messages.Count
    };
}

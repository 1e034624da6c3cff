using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// File-backed store for per-(profile,window) limit-interrupt latches. One JSON file per chat
/// under a caller-supplied directory (daemon picks the state dir so the test seam can override).
/// Non-singleton, non-static: the only global thing in sight is the default directory string.
/// </summary>
public class LimitInterruptLatchStore
{
    /// <summary>
    /// Latches for chats missing from the alive snapshot survive this many days after their last
    /// write before PurgeOrphans deletes them.
    /// </summary>
    public const int OrphanGraceDays = 7;

    private static readonly string DefaultStateDir = Path.Combine(
        AppPaths.StateRoot, "QuaraLia", "limit-interrupt");

    private readonly string _stateDir;
    private readonly ILocalSecretProtector _protector;
    private readonly object _fileLock = new();

    public LimitInterruptLatchStore(ILocalSecretProtector? protector = null)
        : this(DefaultStateDir, protector) { }

    /// <summary>Test seam: point the store at a custom state directory.</summary>
    public LimitInterruptLatchStore(string dirOverride, ILocalSecretProtector? protector = null)
    {
        _stateDir = dirOverride;
        // With no protector passed, a default one is built, so Save always encrypts and Load
        // always tries to decrypt first.
        _protector = protector ?? LocalSecretProtector.CreateDefault(null);
        // A failure here is only logged; later calls then fail one by one and log or return their
        // empty result.
        try { Directory.CreateDirectory(_stateDir); }
        catch (Exception e) { CoreDiagnostics.Log("LIMITLATCH", $"CreateDirectory failed: {e.Message}"); }
    }

    public bool Exists(string chatId)
    {
        if (!IsValidId(chatId)) return false;
        // Checks presence only, so a file that would fail to decrypt or parse still counts.
        try { return File.Exists(Path.Combine(_stateDir, chatId + ".json")); } // lgtm[cs/path-injection] chatId validated by IsValidId (ChatIdPattern)
        catch (Exception e) { CoreDiagnostics.Log("LIMITLATCH", $"Exists failed for {chatId}: {e.Message}"); return false; }
    }

    public bool HasAnyLatches()
    {
        try
        {
            // A missing or unreadable directory reports false rather than throwing.
            return Directory.Exists(_stateDir)
                && Directory.EnumerateFiles(_stateDir, "*.json")
                    .Any(f => IsValidId(Path.GetFileNameWithoutExtension(f)));
        }
        catch (Exception e) { CoreDiagnostics.Log("LIMITLATCH", $"HasAnyLatches failed: {e.Message}"); return false; }
    }

    public LimitInterruptLatch? Load(string chatId)
    {
        if (!IsValidId(chatId)) return null;
        var path = Path.Combine(_stateDir, chatId + ".json"); // lgtm[cs/path-injection] chatId validated by IsValidId (ChatIdPattern)
        // The lock is per instance, so two stores on the same directory do not exclude each other.
        lock (_fileLock)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var content = File.ReadAllBytes(path);
                // An empty file means no latch and is left in place, not quarantined.
                if (content.Length == 0) return null;
                byte[] bytes;
                // If Unprotect throws, the raw bytes are parsed as JSON; a file that is neither
                // encrypted nor valid JSON ends in the JsonException branch.
                try { bytes = _protector.Unprotect(content); }
                catch { bytes = content; /* Legacy plaintext latch. */ }
                return JsonSerializer.Deserialize<LimitInterruptLatch>(Encoding.UTF8.GetString(bytes), JsonDefaults.ReadOptions);
            }
            catch (JsonException je)
            {
                // Genuinely corrupt: quarantine so the NEXT Load finds no file and returns null
                // instead of re-throwing forever.
                CoreDiagnostics.Log("LIMITLATCH", $"Load failed for {chatId}: {je.Message}");
                try
                {
                    // Use milliseconds to prevent same-second collisions
                    var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                    var backup = Path.Combine(_stateDir, $"{chatId}.corrupt-{timestamp}.json"); // lgtm[cs/path-injection] chatId validated
                    // The backup keeps the ".json" extension, so PurgeOrphans still enumerates it,
                    // and its ".corrupt-" stem routes it to 30-day retention.
                    File.Move(path, backup);
                    // set LastWriteTimeUtc so PurgeOrphans' 30-day retention is meaningful
                    try { File.SetLastWriteTimeUtc(backup, DateTime.UtcNow); } catch { }
                    CoreDiagnostics.Log("LIMITLATCH", $"Backed up corrupt {chatId}.json -> {Path.GetFileName(backup)}");
                }
                catch (Exception be) { CoreDiagnostics.Log("LIMITLATCH", $"Backup of corrupt {chatId}.json failed: {be.Message}"); }
                // Null is returned even if the move failed, in which case the next Load meets the
                // same file again.
                return null;
            }
            catch (Exception e)
            {
                // Transient I/O (AV lock, locked read): do NOT quarantine — a good latch would be
                // destroyed by a one-off transient read failure. Just return null.
                CoreDiagnostics.Log("LIMITLATCH", $"Load failed for {chatId} (not quarantined): {e.Message}");
                return null;
            }
        }
    }

    public void Save(string chatId, LimitInterruptLatch latch)
    {
        if (!IsValidId(chatId))
        {
            CoreDiagnostics.Log("LIMITLATCH", $"Save skipped: invalid chat id '{chatId}'");
            return;
        }
        var path = Path.Combine(_stateDir, chatId + ".json"); // lgtm[cs/path-injection] chatId validated by IsValidId (ChatIdPattern)
        // Unlike Load and Delete, failures are rethrown after logging, so callers learn the latch
        // was not stored.
        try
        {
            // Stamp the authoritative path identity into the file so a stray copy restores to the
            // right chat.
            var stamped = latch with { ChatId = chatId };
            var json = JsonSerializer.Serialize(stamped, JsonDefaults.Options);
            var plain = Encoding.UTF8.GetBytes(json);
            var encrypted = _protector.Protect(plain);
            // Only the encrypted bytes are written.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
            // Serialization and encryption stay outside the lock, so readers wait only for the
            // write.
            lock (_fileLock) { FileHelper.AtomicWriteBytes(path, encrypted); }
        }
        catch (Exception e) { CoreDiagnostics.Log("LIMITLATCH", $"Save failed for {chatId}: {e.Message}"); throw; }
    }

    public void Delete(string chatId)
    {
        if (!IsValidId(chatId)) return;
        var path = Path.Combine(_stateDir, chatId + ".json"); // lgtm[cs/path-injection] chatId validated by IsValidId (ChatIdPattern)
        // A missing file is a no-op; errors are logged, never thrown.
        try { lock (_fileLock) { if (File.Exists(path)) File.Delete(path); } } // lgtm[cs/path-injection] chatId validated by IsValidId (ChatIdPattern)
        catch (Exception e) { CoreDiagnostics.Log("LIMITLATCH", $"Delete failed for {chatId}: {e.Message}"); }
    }

    /// <summary>
    /// Sweep the store: delete corrupt-backup files older than 30 days and any valid-chat-id latch whose
    /// chat wasn't confirmed alive for at least <see cref="OrphanGraceDays"/> days. ALWAYS walks the
    /// directory (so the .corrupt-* retention works even with zero latches); only consults the
    /// alive-snapshot when it's non-null.
    /// Returns the count of files deleted.
    /// </summary>
    public int PurgeOrphans(IEnumerable<string>? aliveChatIds)
    {
        if (!Directory.Exists(_stateDir)) return 0; // lgtm[cs/path-injection] _stateDir is the store root, no user input
        // A null snapshot disables orphan deletion; an empty one marks every latch orphaned,
        // subject to the grace period. Matching ignores case.
        var alive = aliveChatIds == null ? null : new HashSet<string>(aliveChatIds, StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        // Both cutoffs are taken once, so every file is judged against the same instant.
        var corruptCutoff = DateTime.UtcNow - TimeSpan.FromDays(30);
        var cutoff = DateTime.UtcNow - TimeSpan.FromDays(OrphanGraceDays);
        foreach (var file in Directory.EnumerateFiles(_stateDir, "*.json"))
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            // corrupt backups obey the time-based 30-day retention only.
            if (stem.Contains(".corrupt-"))
            {
                try
                {
                    // This uses the timestamp set when the file was quarantined, not the time
                    // embedded in its name.
                    if (File.GetLastWriteTimeUtc(file) < corruptCutoff)
                    {
                        lock (_fileLock) { File.Delete(file); }
                        removed++;
                    }
                }
                catch (Exception e) { CoreDiagnostics.Log("LIMITLATCH", $"PurgeOrphans corrupt-backup {Path.GetFileName(file)}: {e.Message}"); }
                continue;
            }
            // Other names are never deleted.
            if (!IsValidId(stem)) continue;
            if (alive == null || alive.Contains(stem)) continue;
            try
            {
                // Only purge when the file has been sitting unchanged for > OrphanGraceDays.
                if (File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                lock (_fileLock) { File.Delete(file); }
                removed++;
            }
            catch (Exception e) { CoreDiagnostics.Log("LIMITLATCH", $"PurgeOrphans delete {Path.GetFileName(file)}: {e.Message}"); }
        }
        return removed;
    }

    /// <summary>
    /// Every public entry point checks ids here before building a path.
    /// </summary>
    private static bool IsValidId(string? id) =>
        !string.IsNullOrEmpty(id) && Validation.ChatIdPattern.IsMatch(id);
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

/// <summary>
/// Per-chat project briefs (roadmap_new.md Part B - "notifier = project secretary"):
/// one JSON file per chatId under
/// <c>%LOCALAPPDATA%\IBraveLor\chat-brief\</c> (the name is PINNED for back-compat — see
/// <see cref="DefaultStateDir"/>).
///
/// WHY a directory of one-file-per-chat (and NOT a multi-chat store folded into the key —
/// the BW dir-as-key lesson): each brief is an atomic-replace write to its own file, and
/// reads touch exactly one file. A folded multi-chat record is corruption-class: one chat's
/// save would rewrite a map keyed by chatId, and a crash mid-write could torch every
/// project's brief at once. Here a crash touches only the file being written.
///
/// Same posture as <see cref="ChatIssueStorageService"/>: fail-soft reads (missing or
/// corrupt file → null for that chat so one bad file cannot take the whole store down),
/// atomic writes (temp file + rename, so a reader never sees a half-written file), and a
/// deletion path driven by chat registration lifecycle.
/// </summary>
public class ChatBriefStorageService
{
    private static readonly string DefaultStateDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "chat-brief");

    /// <summary>
    /// Grace window before a chat-brief file whose chat is no longer in mobile-chats.json is
    /// purged. Prevents a brief in-flight at the moment its chat was unregistered
    /// (<see cref="ChatBriefService"/> still writing) from being swept.
    /// </summary>
    public const int OrphanGraceDays = 7;

    private readonly string _stateDir;
    private readonly ILocalSecretProtector _protector;

    /// <summary>Production default; <paramref name="protector"/> secures local project context at rest.</summary>
    public ChatBriefStorageService(ILocalSecretProtector? protector = null) : this(DefaultStateDir, protector) { }

    /// <summary>
    /// File-lock discipline — OPTION (b), an EXCEPTION to the codebase-default. Every public
    /// method here is sub-millisecond by construction: one-file model, O(1) reads/writes.
    /// The set of registered chats is NOT bounded — registrations accumulate without bound (mobile task
    /// files reference several chatIds each, and PurgeOrphans only removes files) — but the
    /// work is NOT O(chat count): BriefExists/Load/Save are single-file operations. So lock and
    /// return on the calling thread; Task.Run here would flood the pool with no parallelism win.
    /// </summary>
    private readonly object _fileLock = new();

    /// <summary>Test hook + custom-layout seam: persist under an explicit directory.</summary>
    public ChatBriefStorageService(string dirOverride, ILocalSecretProtector? protector = null)
    {
        _stateDir = dirOverride;
        // Without a protector the default one is created, so Save always encrypts.
        _protector = protector ?? LocalSecretProtector.CreateDefault();
        try { Directory.CreateDirectory(_stateDir); }
        catch (Exception ex) { CoreDiagnostics.Log("CHATBRIEF", $"CreateDirectory failed: {ex.Message}"); }
    }

    public bool BriefExists(string chatId)
    {
        // Ids must match ChatIdPattern before they are combined into a file path; anything else
        // reads as "no brief".
        if (!IsValidId(chatId)) return false;
        try
        {
            // Checked without the lock, so a file that is mid-quarantine or mid-delete may report
            // either way.
            return File.Exists(Path.Combine(_stateDir, chatId + ".json"));
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CHATBRIEF", $"BriefExists failed for {chatId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Loads the brief for one chat; null when the chat has no brief yet (the common case —
    /// not an error). Fail-soft: an unparseable file is quarantined at load time (renamed to
    /// `{chatId}.corrupt-{UTC timestamp}.json` so the original filename is freed for
    /// future writes) and null is returned.
    /// </summary>
    public ChatBrief? Load(string chatId)
    {
        if (!IsValidId(chatId)) return null;
        var path = Path.Combine(_stateDir, chatId + ".json");
        lock (_fileLock)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var bytes = File.ReadAllBytes(path);
                // A zero-byte file reads as "no brief" and is left in place, not quarantined.
                if (bytes.Length == 0) return null;
                byte[] jsonBytes;
                // If decryption fails, the bytes are parsed as plain UTF-8 JSON, which reads files
                // stored unencrypted. A file that neither decrypts nor parses as JSON ends in the
                // JsonException branch and is quarantined.
                try { jsonBytes = _protector.Unprotect(bytes); }
                catch { jsonBytes = bytes; }
                // A file holding only JSON null also yields null.
                return JsonSerializer.Deserialize<ChatBrief>(Encoding.UTF8.GetString(jsonBytes), JsonDefaults.ReadOptions);
            }
            catch (JsonException ex)
            {
                CoreDiagnostics.Log("CHATBRIEF", $"Load failed for {chatId}: {ex.Message}");
                // UNIFY corrupt-file rename strategy: move the unreadable file aside ONCE,
                // stamped, so the original filename is freed for a future Save. Hide flags and
                // brief caches are display-state / cache entries — worst case one cache miss
                // that gets written fresh on the next generation.
                try
                {
                    var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                    // The backup keeps a .json extension, so PurgeOrphans enumerates it and ages
                    // it out through its ".corrupt-" stem.
                    var backup = Path.Combine(_stateDir, chatId + ".corrupt-" + stamp + ".json");
                    File.Move(path, backup);
                    // Stamp the quarantine time so PurgeOrphans ages the backup from now.
                    try { File.SetLastWriteTimeUtc(backup, DateTime.UtcNow); }
                    catch { }
                    CoreDiagnostics.Log("CHATBRIEF", $"Backed up corrupt {chatId}.json -> {Path.GetFileName(backup)}");
                }
                catch (Exception bex)
                {
                    CoreDiagnostics.Log("CHATBRIEF", $"Backup of corrupt {chatId}.json failed: {bex.Message}");
                }
                return null;
            }
            catch (Exception ex)
            {
                // Non-JSON failures, such as a locked file or an I/O error, leave the file where
                // it is so a later Load can retry.
                CoreDiagnostics.Log("CHATBRIEF", $"Load failed for {chatId} (not quarantined): {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>Persist the brief for one chat. chatId is taken from the argument, not from
    /// brief.ChatId, so a result serialized before ChatId was patched still lands correctly.</summary>
    public void Save(string chatId, ChatBrief brief)
    {
        // An invalid id returns without writing and without throwing.
        if (!IsValidId(chatId)) return;
        var path = Path.Combine(_stateDir, chatId + ".json");
        try
        {
            // Builds a fresh object with ChatId taken from the argument; a SchemaVersion of zero
            // or less is stored as 1.
            var normalized = new ChatBrief
            {
                ChatId = chatId,
                Sections = brief.Sections,
                GeneratedAt = brief.GeneratedAt,
                GeneratedAtSeq = brief.GeneratedAtSeq,
                Model = brief.Model,
                SchemaVersion = brief.SchemaVersion <= 0 ? 1 : brief.SchemaVersion,
            };
            var json = JsonSerializer.Serialize(normalized, JsonDefaults.Options);
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            // Encryption runs before the lock is taken, so only the file write is serialised. The
            // plaintext byte copy is zeroed once it has been protected.
            var protectedBytes = _protector.Protect(jsonBytes);
            CryptographicOperations.ZeroMemory(jsonBytes);
            lock (_fileLock)
            {
                FileHelper.AtomicWriteBytes(path, protectedBytes);
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CHATBRIEF", $"Save failed for {chatId}: {ex.Message}");
            // Rethrown after logging so ChatBriefService can wrap it together with the generated
            // brief.
            throw;
        }
    }

    public void Delete(string chatId)
    {
        if (!IsValidId(chatId)) return;
        var path = Path.Combine(_stateDir, chatId + ".json");
        try
        {
            lock (_fileLock)
            {
                if (File.Exists(path)) File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            // Delete failures are only logged, and callers never see them.
            CoreDiagnostics.Log("CHATBRIEF", $"Delete failed for {chatId}: {ex.Message}");
        }
    }

    /// <summary>
    /// O(1) existence probe (one File.Exists per *.json) - the tray's brief-generation gate, polled
    /// every 5s. Deliberately does NOT deserialize: a corrupt-but-present file still counts, which is
    /// the BriefExists posture (a corrupt file is quarantined on the next Load; re-generating over it
    /// would only waste a control-model call). Lock-free: the only writer is Save's atomic
    /// temp-file-then-rename, so a reader sees only complete files and File.Exists cannot tear.
    /// </summary>
    public bool HasAnyBriefs()
    {
        try
        {
            // Only names whose stem is a valid id count, and the files are never opened.
            return Directory.Exists(_stateDir)
                && Directory.EnumerateFiles(_stateDir, "*.json")
                    .Any(f => IsValidId(Path.GetFileNameWithoutExtension(f)));
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CHATBRIEF", $"HasAnyBriefs failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Purges chat-brief files whose chatId is absent from <paramref name="aliveChatIds"/>.
    /// A grace window (<see cref="OrphanGraceDays"/> days, judged on file mtime) protects a brief
    /// whose generation was mid-flight at the moment its chat was unregistered — the service
    /// still WRITES after the registry purge, and an unconditional sweep would re-create the
    /// orphan the next time a brief was generated for a now-gone chat. Corrupt-quarantined
    /// backups (`.corrupt-{ts}.json`) follow the ChatIssueStorageService.PurgeOrphans
    /// exception: kept for 30 days, then removed too.
    /// </summary>
    /// <returns>Count of files deleted.</returns>
    public int PurgeOrphans(IEnumerable<string>? aliveChatIds)
    {
        if (!Directory.Exists(_stateDir)) return 0;
        // With a null list no live brief is deleted and only aged corrupt backups are purged. Id
        // comparison ignores case.
        var alive = aliveChatIds is null
            ? null
            : new HashSet<string>(aliveChatIds, StringComparer.OrdinalIgnoreCase);

        int deleted = 0;
        // Backups age out after 30 days, while orphaned briefs age out after OrphanGraceDays (7).
        var cutoff = DateTime.UtcNow - TimeSpan.FromDays(30);
        var orphanCutoff = DateTime.UtcNow - TimeSpan.FromDays(OrphanGraceDays);
        foreach (var path in Directory.EnumerateFiles(_stateDir, "*.json"))
        {
            var name = Path.GetFileName(path);
            var stem = Path.GetFileNameWithoutExtension(path);

            // Corrupt-quarantined backups are inspect-only, never my data — drop only once
            // old, mirroring the log-purge exception in ChatIssueStorageService.
            if (stem.Contains(".corrupt-"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoff)
                    {
                        lock (_fileLock)
                        {
                            File.Delete(path);
                        }
                        deleted++;
                    }
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("CHATBRIEF", $"PurgeOrphans corrupt-backup {name}: {ex.Message}");
                }
                continue;
            }

            // Not an id-named file at all — never mine to touch.
            if (!IsValidId(stem)) continue;
            if (alive is null || alive.Contains(stem)) continue;

            try
            {
                // Grace window: a brief may have been generated in the same instant its chat
                // was unregistered. Judged on mtime — Save rewrites the file on every
                // generation, so mtime tracks "last time this brief evidently cost tokens".
                if (File.GetLastWriteTimeUtc(path) >= orphanCutoff) continue;
                // The lock is taken per delete, not around the whole sweep, so Save and Load on
                // other chats interleave with the purge.
                lock (_fileLock)
                {
                    File.Delete(path);
                }
                deleted++;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("CHATBRIEF", $"PurgeOrphans delete {name}: {ex.Message}");
            }
        }
        return deleted;
    }

    private static bool IsValidId(string? id) =>
        !string.IsNullOrEmpty(id) && Validation.ChatIdPattern.IsMatch(id);
}

using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;
using static QuaraLia.Core.Infrastructure.Validation;

namespace QuaraLia.Core.Services;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    AllowTrailingCommas = true,
    ReadCommentHandling = JsonCommentHandling.Skip)]
[JsonSerializable(typeof(Dictionary<string, long>))]
internal partial class SecretaryCursorJsonContext : JsonSerializerContext
{
}

/// <summary>
/// Per-chat dedup cursor for the iml secretary: the highest observation
/// sequence number the secretary has already examined for each chat.
///
/// Persists to <c>cursors.json</c> under the state root through
/// <see cref="FileHelper.AtomicWrite"/>, and serializes readers and writers
/// across processes through a shared <see cref="CrossProcessStoreLock"/>.
/// </summary>
public class SecretaryCursorStore
{
    private readonly string _dir;
    private readonly string _path;
    private readonly CrossProcessStoreLock _storeLock;
    private readonly object _lock = new();
    private Dictionary<string, long> _cursors = new(StringComparer.Ordinal);

    public SecretaryCursorStore(string? dirOverride = null)
    {
        _dir = dirOverride ?? DefaultDir;
        _path = Path.Combine(_dir, "cursors.json");
        // Shared cross-process sidecar lock: serializes this store's readers
        // with every writer below.
        _storeLock = new CrossProcessStoreLock(_path, "SECRETARY_CURSOR", 5);
        // The reload result is ignored, so construction never fails on an unreadable file. The map
        // just starts empty.
        Load();
    }

    /// <summary>
    /// True once the shared cross-process lock has latched unsynchronized for
    /// this process.
    /// </summary>
    public bool Unsynchronized => _storeLock.Unsynchronized;

    private static readonly string DefaultDir =
        Path.Combine(AppPaths.StateRoot, "QuaraLia", "secretary");

    /// <summary>
    /// Returns the cursor (last examined sequence number) for <paramref name="chatId"/>.
    /// A chat that has no cursor yet, or an invalid chat id, reads as 0.
    /// </summary>
    public long GetCursor(string chatId)
    {
        // Ids that fail ChatIdPattern read as 0 without taking either lock or touching the file.
        if (!ChatIdPattern.IsMatch(chatId))
            return 0L;

        lock (_lock)
        {
            using var storeLock = _storeLock.Acquire();
            // The reload result is ignored here. On a read failure the map keeps its previous
            // contents, so the cursor returned is the last value loaded.
            ReloadLocked();
            return _cursors.TryGetValue(chatId, out var c) ? c : 0L;
        }
    }

    /// <summary>
    /// Read-only snapshot of every chat's persisted cursor.
    /// </summary>
    public IReadOnlyDictionary<string, long> GetAllCursors()
    {
        lock (_lock)
        {
            using var storeLock = _storeLock.Acquire();
            ReloadLocked();
            // Returns a copy so that later reloads, which replace _cursors, never show through to
            // the caller.
            return new Dictionary<string, long>(_cursors, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Monotonically advances the cursor for <paramref name="chatId"/> to
    /// <paramref name="seq"/> if and only if <paramref name="seq"/> is greater
    /// than the current value; never moves it backward.
    /// </summary>
    public void AdvanceCursor(string chatId, long seq)
    {
        if (!ChatIdPattern.IsMatch(chatId))
            return;

        lock (_lock)
        {
            using var storeLock = _storeLock.Acquire();
            // Reload before the monotonic decision: a peer process may have
            // advanced this chat since our last look.
            if (!ReloadLocked())
                return; // transient read failure — no state change
            var current = _cursors.TryGetValue(chatId, out var c) ? c : 0L;
            // An equal sequence number is a no-op and does not write the file.
            if (seq <= current)
                return;
            _cursors[chatId] = seq;
            // Persist while holding the lock and roll the in-memory map back to
            // the disk truth when the write fails, so an unpersisted cursor can
            // never be written later as a side effect.
            if (!PersistJson(SerializeLocked()))
            {
                DiscardUnpersistedMutationLocked();
                CoreDiagnostics.Log("SECRETARY_CURSOR", $"Advance FAILED to persist (rolled back to disk): chat={chatId} seq={seq}");
            }
        }
    }

    /// <summary>
    /// Owner-gated reset of one chat's cursor to an EXPLICIT sequence number:
    /// unlike <see cref="AdvanceCursor"/> this is deliberately NON-monotonic — it
    /// sets the cursor to <paramref name="seq"/> exactly (negative values are
    /// clamped to 0). A chat with no existing cursor record gets one created.
    /// Persisted under the same lock + rollback discipline as
    /// <see cref="AdvanceCursor"/>: a failed write rolls the map back to disk
    /// truth and reports failure.
    /// </summary>
    public bool RewindCursor(string chatId, long seq)
    {
        if (!ChatIdPattern.IsMatch(chatId))
            return false;
        if (seq < 0)
            seq = 0;

        lock (_lock)
        {
            using var storeLock = _storeLock.Acquire();
            if (!ReloadLocked())
                return false;
            // Set unconditionally, so this may lower the cursor. Rewinding to 0 still stores an
            // entry rather than removing it.
            _cursors[chatId] = seq;
            if (!PersistJson(SerializeLocked()))
            {
                DiscardUnpersistedMutationLocked();
                CoreDiagnostics.Log("SECRETARY_CURSOR", $"Rewind FAILED to persist (rolled back to disk): chat={chatId} seq={seq}");
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Rollback after a FAILED persist: restore the in-memory map from the file
    /// truth (the prior persisted snapshot, or empty when none has ever
    /// persisted). Must be called under <see cref="_lock"/>.
    /// </summary>
    private void DiscardUnpersistedMutationLocked()
    {
        if (!File.Exists(_path))
        {
            _cursors = new Dictionary<string, long>(StringComparer.Ordinal);
            return;
        }

        // If the file cannot be read back, the map is emptied rather than keeping the value that
        // failed to persist.
        if (!ReloadLocked())
            _cursors = new Dictionary<string, long>(StringComparer.Ordinal);
    }

    private void Load()
    {
        lock (_lock)
        {
            // Crash recovery on the startup path: sweep atomic-write temps left
            // behind by a prior process before the first read.
            FileHelper.SweepAbandonedTemps(_path);
            ReloadLocked();
        }
    }

    // The whole map is small (one entry per chat); a full-file rewrite via
    // atomic temp-file + rename keeps it simple.
    //
    // Callers must hold _lock; they persist the result while still holding it.
    private string SerializeLocked() =>
        JsonSerializer.Serialize(_cursors, SecretaryCursorJsonContext.Default.DictionaryStringInt64);

    /// <summary>
    /// Every exception is caught and reported as false, so callers can roll back instead of
    /// unwinding.
    /// </summary>
    private bool PersistJson(string json)
    {
        try
        {
            FileHelper.AtomicWrite(_path, json);
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("SECRETARY_CURSOR", $"Save failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Re-reads the on-disk map into memory. Must be called under <see cref="_lock"/>.
    /// True when the file is accounted (loaded, absent → unchanged, or corrupt →
    /// empty). False ONLY when the file exists but stays unreadable after one
    /// retry: no state change and no backup copy.
    /// Only a genuinely parse-corrupt file is treated as empty (with a
    /// .corrupt backup) — a read failure must never be mistaken for corruption.
    /// </summary>
    // Test seam: when a test installs it, ReloadLocked throws IOException while it
    // returns true — simulating a transient read failure. With no hook set,
    // behaviour is pure file content.
    internal Func<bool>? ReadFaultHookForTests;

    private bool ReloadLocked()
    {
        const int maxAttempts = 2;
        // Two attempts with a 100 ms pause between them, so a persistent read fault costs about
        // 100 ms before returning false.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                // An absent file leaves _cursors untouched. Entries loaded before the file
                // disappeared stay in memory.
                if (!File.Exists(_path))
                    return true; // genuine first run — nothing to load

                if (ReadFaultHookForTests?.Invoke() == true)
                    throw new IOException("simulated transient read failure (test seam)");

                var loaded = JsonSerializer.Deserialize(
                    File.ReadAllText(_path),
                    SecretaryCursorJsonContext.Default.DictionaryStringInt64);
                // A file containing JSON null loads as an empty map. The copy pins the Ordinal
                // comparer.
                _cursors = loaded is null
                    ? new Dictionary<string, long>(StringComparer.Ordinal)
                    : new Dictionary<string, long>(loaded, StringComparer.Ordinal);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A transient read fault (e.g. a peer process replacing the file via
                // atomic overwrite) must NOT silently zero the cursors. One bounded
                // retry; a persistent failure is reported, not hidden.
                if (attempt == 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                CoreDiagnostics.Log("SECRETARY_CURSOR", $"Reload unavailable (transient, no backup taken): {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SECRETARY_CURSOR", $"Load failed: {ex.Message}");
                // Back up a genuinely corrupt file rather than silently losing it.
                try
                {
                    var backupPath = _path + ".corrupt";
                    // Overwrite keeps only the most recent corrupt copy.
                    File.Copy(_path, backupPath, overwrite: true);
                    CoreDiagnostics.Log("SECRETARY_CURSOR", $"Corrupt file backed up to {backupPath}");
                }
                catch
                {
                    // Backup is best effort.
                }

                _cursors = new Dictionary<string, long>(StringComparer.Ordinal);
                return true;
            }
        }
        return false;
    }
}

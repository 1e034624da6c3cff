using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The "is this chat already open somewhere?" signal, shared across processes. Every QuaraLia process
/// writes the set of chats it currently has open (its node id = <see cref="QuaraLia.Messenger.MessengerService.NodeId"/>)
/// to one small file in the user-profile state dir; any process can ask
/// <see cref="IsOpenElsewhere"/> before it would write to a chat — the right-panel auto-suggestion, the
/// per-message relevance check, and <c>chat/send</c>. Cooperative by contract, like the rest of the mesh:
/// a process that never publishes is simply assumed not open (suggestions + sends proceed normally), and
/// a publisher can always overwrite any lock. Each owner's set carries a heartbeat; an entry older than
/// <see cref="StaleAfter"/> is dead (a crashed process leaves one behind) and ignored on read, so the
/// marking self-clears within <see cref="StaleAfter"/> without waiting for the process to exit. Serialized
/// in-process (one dedicated lock) and across processes (<see cref="CrossProcessStoreLock"/> → the
/// controller's <c>file.lock</c> / <c>file.unlock</c> methods).
/// </summary>
public sealed class OpenChatPresenceStore : IDisposable
{
    /// <summary>How long an owner's entry stays fresh without a heartbeat.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    private readonly string _filePath;
    private readonly Func<DateTime> _clock;
    private readonly CrossProcessStoreLock _storeLock;

    private bool _disposed;
    private readonly object _lock = new();
    // The owner this instance last published for; IsOpenElsewhere leaves its own entry out.
    private string? _publishedOwnerId;

    public OpenChatPresenceStore(string? rootDir = null, Func<DateTime>? clock = null)
    {
        // By default every process resolves the same file under the shared state root, so they all
        // see one presence document. A caller-supplied rootDir replaces that location.
        var dir = rootDir ?? System.IO.Path.Combine(AppPaths.StateRoot, "QuaraLia", "mesh");
        _filePath = System.IO.Path.Combine(dir, "open-chats.json");
        // The injectable clock lets staleness be driven without real waiting. The default is UTC,
        // matching the HeartbeatUtc values it is compared against.
        _clock = clock ?? (() => DateTime.UtcNow);
        // The lock is keyed on the presence file path, so every process using this file contends
        // on the same lock.
        _storeLock = new CrossProcessStoreLock(_filePath, "PRESENCE", 5);
    }

    /// <summary>
    /// Set <paramref name="ownerId"/>'s open chat list, stamping a fresh heartbeat. Pass an empty/null
    /// list (or call <see cref="Clear"/>) when the owner has nothing open. Blocks until the cross-process
    /// lock is held, so the set + heartbeat is a single atomic write — a concurrent reader never observes
    /// a fresh heartbeat paired with a stale set.
    /// </summary>
    public void Publish(string ownerId, IReadOnlyList<string> openChatIds)
    {
        // A null or empty owner is a silent no-op, since no later Clear could address such an
        // entry.
        if (string.IsNullOrEmpty(ownerId)) return;
        _publishedOwnerId = ownerId;
        MutateExclusive(doc =>
        {
            // The whole entry is replaced, so chats closed since the last publish drop out. Ids
            // are de-duplicated ordinally and empties are dropped, e.g. ["a","a",""] is stored as
            // ["a"].
            doc.Owners[ownerId] = new OwnerEntry
            {
                HeartbeatUtc = _clock(),
                OpenChatIds = (openChatIds ?? Array.Empty<string>()).Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList(),
            };
            // This always writes, because even an unchanged set needs the fresh heartbeat.
            return true;
        });
    }

    /// <summary>Drop <paramref name="ownerId"/>'s entry (its UI is quitting / nothing is open any more).
    /// Blocks until the cross-process lock is held.</summary>
    public void Clear(string ownerId)
    {
        if (string.IsNullOrEmpty(ownerId)) return;
        // Remove returns false for an absent owner, so nothing is written in that case.
        MutateExclusive(doc => doc.Owners.Remove(ownerId), blocking: true);
    }

    /// <summary>True when some OTHER process has <paramref name="chatId"/> listed as open and that process
    /// holds a fresh heartbeat. Always false for a null/empty <paramref name="chatId"/>.</summary>
    public bool IsOpenElsewhere(string? chatId)
    {
        if (string.IsNullOrEmpty(chatId)) return false;
        return ReadFreshOpenChatIds(_publishedOwnerId).Contains(chatId, StringComparer.Ordinal);
    }

    /// <summary>Every chat id open in some process whose heartbeat is fresh (union across owners). Opportunistically
    /// rewrites the file to drop stale owners found along the way. Never throws — a corrupt or mid-rename file reads
    /// as "nothing open" (empty), so a read failure degrades to "not marked open" rather than blocking a send.
    /// The chats of <paramref name="exceptOwnerId"/> are left out of the union.</summary>
    public IReadOnlyList<string> ReadFreshOpenChatIds(string? exceptOwnerId = null)
    {
        PresenceDoc doc;
        try { doc = ReadDoc(); }
        catch { return Array.Empty<string>(); } // transient read/parse hiccup (e.g. mid atomic-rename) → nothing open
        var owners = doc?.Owners;
        if (owners is null || owners.Count == 0) return Array.Empty<string>();

        var now = _clock();
        var fresh = new HashSet<string>(StringComparer.Ordinal);
        var staleOwners = new List<string>();
        foreach (var (owner, entry) in owners)
        {
            // A null entry (an owner mapped to JSON null) counts as stale, so the sweep removes
            // it.
            if (entry is null) { staleOwners.Add(owner); continue; }
            // The boundary is inclusive: an entry exactly 30 s old is still fresh. A heartbeat
            // ahead of this clock gives a negative difference and also counts as fresh.
            if (now - entry.HeartbeatUtc <= StaleAfter)
            {
                if (owner == exceptOwnerId) continue;
                foreach (var id in entry.OpenChatIds ?? new List<string>()) if (!string.IsNullOrEmpty(id)) fresh.Add(id);
            }
            else staleOwners.Add(owner);
        }

        // Self-healing sweep: drop owners whose heartbeat lapsed. Only when something is actually stale.
        if (staleOwners.Count > 0)
        {
            try
            {
                // The document is reread under the lock and the age is rechecked with the same
                // `now`. An owner that republished after the first read therefore survives the
                // sweep.
                MutateExclusive(d =>
                {
                    var removed = false;
                    foreach (var owner in staleOwners)
                        if (d.Owners.TryGetValue(owner, out var inDoc) && (inDoc is null || now - inDoc.HeartbeatUtc > StaleAfter))
                            removed |= d.Owners.Remove(owner);
                    // False means another process already swept these owners, so the write is
                    // skipped.
                    return removed;
                }, blocking: false); // opportunistic — skip if the lock is busy
            }
            catch { /* best-effort: a swallowed exception from the cleanup must not fail the read */ }
        }
        return fresh.ToList();
    }

    /// <summary>Read → mutate → atomic-write, all under BOTH the in-process lock and the cross-process lock.
    /// When <paramref name="blocking"/> is true (<see cref="Publish"/>/<see cref="Clear"/>) the cross-process lock
    /// blocks; when false (the stale sweep) it is skipped if busy. An unreadable file is treated as empty. The write
    /// happens only when <paramref name="body"/> returns true. Never throws — presence is advisory, so a write failure
    /// is just logged and the caller proceeds.</summary>
    private void MutateExclusive(Func<PresenceDoc, bool> body, bool blocking = true)
    {
        lock (_lock)
        {
            // After Dispose, every mutation is a silent no-op, while reads still work.
            if (_disposed) return;
            IDisposable? guard;
            if (blocking)
            {
                guard = _storeLock.Acquire();
            }
            else if (!_storeLock.TryAcquire(out guard))
            {
                return; // another process holds the lock; the sweep is opportunistic
            }
            using (guard)
            {
                try
                {
                    PresenceDoc doc;
                    // A corrupt file is rewritten from an empty document, losing other owners'
                    // entries until they next publish.
                    try { doc = ReadDoc() ?? new PresenceDoc(); }
                    catch { doc = new PresenceDoc(); }
                    if (body(doc))
                    {
                        var json = JsonSerializer.Serialize(doc, JsonDefaults.Options);
                        FileHelper.AtomicWrite(_filePath, json);
                    }
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("PRESENCE", $"presence write failed ({ex.GetType().Name}: {ex.Message}) — skipped.");
                }
            }
        }
    }

    private PresenceDoc? ReadDoc()
    {
        if (!File.Exists(_filePath)) return null;
        // Match the rest of the app's atomic-file reads: let another process keep reading/writing rename-and-all.
        string json;
        using (var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(fs, Encoding.UTF8))
            json = reader.ReadToEnd();
        // An empty or whitespace-only file reads as no document rather than a parse error.
        if (string.IsNullOrWhiteSpace(json)) return null;
        return JsonSerializer.Deserialize<PresenceDoc>(json, JsonDefaults.ReadOptions);
    }

    /// <inheritdoc cref="CrossProcessStoreLock.Unsynchronized"/>
    public bool Unsynchronized => _storeLock.Unsynchronized;

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
        }
    }

    private sealed class OwnerEntry
    {
        [JsonPropertyName("heartbeatUtc")] public DateTime HeartbeatUtc { get; set; }
        [JsonPropertyName("openChatIds")] public List<string> OpenChatIds { get; set; } = new();
    }

    private sealed class PresenceDoc
    {
        [JsonPropertyName("owners")] public Dictionary<string, OwnerEntry> Owners { get; set; } = new(StringComparer.Ordinal);
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The chat store: one file per chat, <c>&lt;id&gt;.dat</c> in the history folder, holding the
/// chat's <see cref="ChatHistoryEntry"/> as JSON (sealed with the local secret protector when one
/// is given). Messages get a per-chat increasing <c>Seq</c> on save, so readers can ask for
/// "everything after seq N". Writes go to a temp file that then replaces the chat file.
/// </summary>
public sealed class ChatHistoryService
{
    private const string ChatFileSuffix = ".dat";
    private const string OwnershipBackupDirName = "pre-headless-backup";

    private static readonly string DefaultHistoryDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "history");

    private readonly ILocalSecretProtector? _protector;
    private readonly object _writeLock = new();
    private readonly Dictionary<string, (DateTime Stamp, ChatHistorySummary Summary)> _summaryCache = new(StringComparer.Ordinal);

    public ChatHistoryService(ILocalSecretProtector? protector = null, string? historyDir = null)
    {
        _protector = protector;
        HistoryDir = historyDir ?? DefaultHistoryDir;
    }

    public string HistoryDir { get; }

    /// <summary>A chat id names a file: letters, digits, '-' and '_' only, under 256 characters.</summary>
    public static bool IsValidId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length < 256 && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');

    private string ChatFile(string id) => Path.Combine(HistoryDir, id + ChatFileSuffix);

    public bool Exists(string id) => IsValidId(id) && File.Exists(ChatFile(id));

    // ── Writes ──

    /// <summary>
    /// Stores the chat. Messages without a seq get the next ones after the highest seen; a default
    /// UpdatedAt becomes now, and a default CreatedAt takes the first message's time.
    /// </summary>
    public void Save(ChatHistoryEntry entry)
    {
        if (!IsValidId(entry.Id)) throw new ArgumentException($"Invalid chat id '{entry.Id}'.", nameof(entry));
        lock (_writeLock)
        {
            long last = Math.Max(entry.LastAssignedSeq, entry.Messages.Count > 0 ? entry.Messages.Max(m => m.Seq) : 0L);
            foreach (var m in entry.Messages)
                if (m.Seq <= 0) m.Seq = ++last;
            entry.LastAssignedSeq = last;
            if (entry.UpdatedAt == default) entry.UpdatedAt = DateTime.Now;
            if (entry.CreatedAt == default) entry.CreatedAt = entry.Messages.Count > 0 ? entry.Messages[0].Timestamp : entry.UpdatedAt;
            WriteFile(entry);
        }
    }

    /// <summary>Stores a chat pulled from the cloud as it came; false when its id cannot name a file.</summary>
    public bool SaveFromSync(ChatHistoryEntry entry)
    {
        if (!IsValidId(entry.Id)) return false;
        lock (_writeLock) WriteFile(entry);
        return true;
    }

    private void WriteFile(ChatHistoryEntry entry)
    {
        Directory.CreateDirectory(HistoryDir);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(entry, JsonDefaults.Options);
        if (_protector != null) bytes = _protector.Protect(bytes);
        var path = ChatFile(entry.Id);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    public void Delete(string id)
    {
        if (!IsValidId(id)) return;
        lock (_writeLock)
        {
            File.Delete(ChatFile(id));
            _summaryCache.Remove(id);
        }
    }

    /// <summary>
    /// Before the headless host first writes into the store, copies the chat files once into
    /// <c>pre-headless-backup</c>, so the desktop's own history can be restored.
    /// </summary>
    public void EnsureHeadlessOwnershipBackup()
    {
        var backup = Path.Combine(HistoryDir, OwnershipBackupDirName);
        if (Directory.Exists(backup) || !Directory.Exists(HistoryDir)) return;
        lock (_writeLock)
        {
            var tmp = backup + ".tmp";
            Directory.CreateDirectory(tmp);
            foreach (var file in Directory.EnumerateFiles(HistoryDir, "*" + ChatFileSuffix))
                File.Copy(file, Path.Combine(tmp, Path.GetFileName(file)), overwrite: true);
            Directory.Move(tmp, backup);
            CoreDiagnostics.Log("HISTORY", $"ownership backup written to {backup}");
        }
    }

    // ── Reads ──

    public ChatHistoryEntry? Load(string id) => LoadWithStatus(id).Entry;

    public (ChatHistoryEntry? Entry, ChatLoadStatus Status) LoadWithStatus(string id)
    {
        if (!Exists(id)) return (null, ChatLoadStatus.Absent);
        try
        {
            var bytes = File.ReadAllBytes(ChatFile(id));
            if (_protector != null) bytes = _protector.Unprotect(bytes);
            var entry = JsonSerializer.Deserialize<ChatHistoryEntry>(bytes, JsonDefaults.Options);
            if (entry == null) return (null, ChatLoadStatus.Damaged);
            entry.Messages ??= new List<ChatMessage>();
            return (entry, ChatLoadStatus.Ok);
        }
        catch (FileNotFoundException)
        {
            return (null, ChatLoadStatus.Absent);
        }
        catch (Exception ex) when (ex is JsonException or IOException or CryptographicException or UnauthorizedAccessException)
        {
            CoreDiagnostics.Log("HISTORY", $"chat '{id}' could not be read: {ex.Message}");
            return (null, ChatLoadStatus.Damaged);
        }
    }

    /// <summary>Metadata of every stored chat, newest first.</summary>
    public List<ChatHistorySummary> ListAll()
    {
        var list = new List<ChatHistorySummary>();
        if (!Directory.Exists(HistoryDir)) return list;
        foreach (var file in Directory.EnumerateFiles(HistoryDir, "*" + ChatFileSuffix))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            if (!IsValidId(id)) continue;
            var stamp = File.GetLastWriteTimeUtc(file);
            lock (_summaryCache)
            {
                if (_summaryCache.TryGetValue(id, out var cached) && cached.Stamp == stamp)
                {
                    list.Add(cached.Summary);
                    continue;
                }
            }
            var entry = Load(id);
            if (entry == null) continue;
            var summary = new ChatHistorySummary
            {
                Id = entry.Id,
                Title = entry.Title,
                ProjectPath = entry.ProjectPath,
                CreatedAt = entry.CreatedAt,
                UpdatedAt = entry.UpdatedAt,
                MessageCount = entry.Messages.Count,
                TeamRole = entry.TeamRole,
                IsGeneral = entry.IsGeneral,
            };
            lock (_summaryCache) _summaryCache[id] = (stamp, summary);
            list.Add(summary);
        }
        return list.OrderByDescending(s => s.UpdatedAt).ToList();
    }

    /// <summary>The highest message seq of the chat (0 when it has none or is absent).</summary>
    public long GetMaxSeq(string id)
    {
        var entry = Load(id);
        if (entry == null) return 0;
        return Math.Max(entry.LastAssignedSeq, entry.Messages.Count > 0 ? entry.Messages.Max(m => m.Seq) : 0L);
    }

    /// <summary>The messages whose seq is above <paramref name="sinceSeq"/>, in order.</summary>
    public List<ChatMessage> GetMessagesSince(string id, long sinceSeq) => GetMessagesSinceWithTotal(id, sinceSeq).Messages;

    public (List<ChatMessage> Messages, long Total) GetMessagesSinceWithTotal(string id, long sinceSeq)
    {
        var entry = Load(id);
        if (entry == null) return (new List<ChatMessage>(), 0);
        return (entry.Messages.Where(m => m.Seq > sinceSeq).ToList(), entry.Messages.Count);
    }

    /// <summary>Messages after <paramref name="sinceSeq"/>, the chat's message count and its head state.</summary>
    public (List<ChatMessage> Messages, long Total, ChatHeadMeta? Head) GetMessagesSinceWithHead(string id, long sinceSeq)
    {
        var entry = Load(id);
        if (entry == null) return (new List<ChatMessage>(), 0, null);
        return (entry.Messages.Where(m => m.Seq > sinceSeq).ToList(), entry.Messages.Count, HeadOf(entry));
    }

    /// <summary>The newest <paramref name="limit"/> messages and the chat's message count.</summary>
    public (List<ChatMessage> Messages, long Total) LoadTailWithTotal(string id, int limit)
    {
        var entry = Load(id);
        if (entry == null) return (new List<ChatMessage>(), 0);
        var skip = Math.Max(0, entry.Messages.Count - Math.Max(0, limit));
        return (entry.Messages.Skip(skip).ToList(), entry.Messages.Count);
    }

    /// <summary>The chat's head state; <paramref name="headOnly"/> asks for no message bodies (this store reads the chat whole).</summary>
    public ChatHeadMeta? GetHeadMeta(string id, bool headOnly)
    {
        var entry = Load(id);
        return entry == null ? null : HeadOf(entry);
    }

    private static ChatHeadMeta HeadOf(ChatHistoryEntry entry) =>
        new(Math.Max(entry.LastAssignedSeq, entry.Messages.Count > 0 ? entry.Messages.Max(m => m.Seq) : 0L),
            entry.RunningContextSummary, entry.LastSummarizedIndex);

    /// <summary>
    /// A cheap stamp of the chat file (size and write time): equal stamps mean the stored body has
    /// not changed, so a sync pass can skip loading it. Null when the chat is absent.
    /// </summary>
    public string? TryGetSyncStamp(string id)
    {
        if (!IsValidId(id)) return null;
        var info = new FileInfo(ChatFile(id));
        if (!info.Exists) return null;
        return $"{info.Length:x}-{info.LastWriteTimeUtc.Ticks:x}";
    }

    // ── Store hygiene ──

    /// <summary>
    /// The live segment files of a segmented chat directory (<c>&lt;id&gt;.chat</c>). This store keeps
    /// every chat whole in one file, so there is no segment list: null, and hygiene leaves such
    /// directories alone.
    /// </summary>
    public IReadOnlyList<string>? TryReadLiveSegmentNames(string chatId) => null;

    /// <summary>
    /// Compares a migrated remnant with the live chat: Matched when the live chat loads whole and
    /// holds every message (by seq and text) the remnant holds.
    /// </summary>
    public MigratedVerdict VerifyMigratedReplacement(string chatId, string remnantPath)
    {
        var live = Load(chatId);
        ChatHistoryEntry? old;
        try
        {
            var bytes = File.ReadAllBytes(remnantPath);
            if (_protector != null) bytes = _protector.Unprotect(bytes);
            old = JsonSerializer.Deserialize<ChatHistoryEntry>(bytes, JsonDefaults.Options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or CryptographicException or UnauthorizedAccessException)
        {
            return MigratedVerdict.Unreadable;
        }
        if (live is null || old is null) return MigratedVerdict.Unreadable;
        var liveMessages = live.Messages.Select(m => (m.Seq, m.Text)).ToHashSet();
        return old.Messages.All(m => liveMessages.Contains((m.Seq, m.Text))) ? MigratedVerdict.Matched : MigratedVerdict.Mismatched;
    }

    /// <summary>
    /// Lists monoliths to split into segments. This store keeps chats whole by design, so it has
    /// no conversion to make: the result names no candidates.
    /// </summary>
    public MonolithConversionResult ConvertOversizedMonoliths(bool apply) => new() { Applied = apply };

    /// <summary>The canonical JSON a chat is synced as, and the SHA-256 of it (hex).</summary>
    public static (string Serialized, string ContentHash) SerializeForSync(ChatHistoryEntry entry)
    {
        var json = JsonSerializer.Serialize(entry, JsonDefaults.Options);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
        return (json, hash);
    }
}

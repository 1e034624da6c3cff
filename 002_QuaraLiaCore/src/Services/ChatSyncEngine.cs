using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Sync;

namespace QuaraLia.Core.Services;

/// <summary>
/// Syncs chat history between local and cloud.
/// Handles discovery, deletion, and chat sync with decision-based logic.
/// </summary>
public sealed class ChatSyncEngine
{
    private const string ChatSyncStateFileName = "chat-sync-state.json";

    private readonly Func<HttpMethod, string, HttpRequestMessage> _authBuilder;
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;
    private readonly string _baseUrl;
    private readonly ChatHistoryService _chatHistory;
    private readonly string _machineName;
    private readonly string _appDataDir;
    private readonly Action<string>? _onProgress;
    private readonly Action<Exception>? _onError;
    // Opt-in seam for the headless daemon's edit fence — see SyncEngine for
    // the same full design note. Checked just before the cloud pull's local
    // write so a chat headless just edited isn't clobbered by the sync it
    // triggers itself.
    private readonly Func<string, bool>? _isLocallyOwnedByHeadless;

    public ChatSyncEngine(
        Func<HttpMethod, string, HttpRequestMessage> authBuilder,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
        string baseUrl,
        ChatHistoryService chatHistory,
        string machineName,
        string appDataDir,
        Action<string>? onProgress = null,
        Action<Exception>? onError = null,
        Func<string, bool>? isLocallyOwnedByHeadless = null)
    {
        _authBuilder = authBuilder;
        _send = send;
        _baseUrl = baseUrl;
        _chatHistory = chatHistory;
        _machineName = machineName;
        _appDataDir = appDataDir;
        _onProgress = onProgress;
        _onError = onError;
        _isLocallyOwnedByHeadless = isLocallyOwnedByHeadless;
    }

    /// <summary>
    /// Reads are case-insensitive and writes use camelCase, so the state file and wire JSON both
    /// round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>Pure loader; a missing/corrupt file yields an empty map.</summary>
    internal static ChatSyncStateMap LoadChatSyncStateFrom(string path)
    {
        // An empty map makes every chat look unsynced. Chats whose hash matches the cloud are
        // skipped, and chats that differ and exist in the cloud become Conflicts.
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<ChatSyncStateMap>(File.ReadAllText(path), _jsonOptions) ?? new ChatSyncStateMap();
        }
        catch { }
        return new ChatSyncStateMap();
    }

    /// <summary>Pure saver; persistence failures leave sync state to be recomputed next pass.</summary>
    internal static void SaveChatSyncStateTo(string path, ChatSyncStateMap map)
    {
        try
        {
            // Atomic temp→replace: a crash mid-write must not strand sync state.
            var json = JsonSerializer.Serialize(map, _jsonOptions);
            // Any failure is swallowed, and the pins are rebuilt on a later pass.
            FileHelper.AtomicWrite(path, json);
        }
        catch { }
    }

    /// <summary>Test seam: redirect the pinned ChatHistory state path.</summary>
    internal void SetChatSyncStatePathForTests(string path) => _chatSyncStatePathOverride = path;
    private string? _chatSyncStatePathOverride;
    /// <summary>
    /// The override exists for tests; otherwise the file lives in the app data directory.
    /// </summary>
    private string ChatSyncStatePath => _chatSyncStatePathOverride
        ?? Path.Combine(_appDataDir, ChatSyncStateFileName);
    internal ChatSyncStateMap LoadChatSyncState() => LoadChatSyncStateFrom(ChatSyncStatePath);
    internal void SaveChatSyncState(ChatSyncStateMap map) => SaveChatSyncStateTo(ChatSyncStatePath, map);

    /// <summary>Record a deletion tombstone; drops the live per-chat state entry.</summary>
    internal static void RecordDeletionTombstone(ChatSyncStateMap state, string chatId)
    {
        state.Chats.TryGetValue(chatId, out var prior);
        // With no pinned entry the tombstone records version 0, so any cloud copy at version 1 or
        // more is pulled back by ReconcileChats.
        long version = prior?.LastSyncedVersion ?? 0;
        state.Deleted[chatId] = new ChatDeletionTombstone
        {
            DeletedAtVersion = version,
            DeletedAtUtc = DateTime.UtcNow,
            OwnerMachine = prior?.OwnerMachine,
        };
        state.Chats.Remove(chatId);
    }

    /// <summary>
    /// Record a deletion that happened outside the background loop (e.g. on
    /// explicit user action). Drops live per-chat state so the absence
    /// reconcile in ReconcileChats doesn't misfire.
    /// </summary>
    public void RecordLocalDeletion(string chatId)
    {
        if (string.IsNullOrEmpty(chatId)) return;
        var state = LoadChatSyncState();
        RecordDeletionTombstone(state, chatId);
        SaveChatSyncState(state);
    }

    /// <summary>
    /// Synchronous reconciliation decision function — unit-testable in isolation.
    /// Handles deletion sync: local state mirrors cloud via absence detection.
    /// </summary>
    internal static IReadOnlyList<ChatSyncDecision> ReconcileChats(
        IEnumerable<LocalChatInfo> local,
        IReadOnlyDictionary<string, ChatSyncListItem> cloud,
        ChatSyncStateMap state,
        string thisMachine)
    {
        var decisions = new List<ChatSyncDecision>();
        var localUuids = new HashSet<string>();

        foreach (var l in local)
        {
            localUuids.Add(l.ChatId);
            state.Chats.TryGetValue(l.ChatId, out var entry);
            bool localChanged = entry == null || l.LocalHash != entry.LastSyncedContentHash;
            // The cloud counts as changed only when its version is strictly above the pinned one,
            // taking 0 when nothing is pinned. A never-synced chat at cloud version 1 or more is
            // always cloud-changed.
            bool cloudChanged = cloud.TryGetValue(l.ChatId, out var c)
                                && c.Version > (entry?.LastSyncedVersion ?? 0);

            // Identical content is skipped whatever the versions say, and the pinned state is left
            // untouched.
            if (cloud.TryGetValue(l.ChatId, out var cloudItem) && l.LocalHash == cloudItem.ContentHash)
            {
                decisions.Add(new ChatSyncDecision(l.ChatId, ChatSyncAction.Skip));
                continue;
            }

            // With no pinned owner, this machine becomes the owner.
            if (localChanged && !cloudChanged)
                decisions.Add(new ChatSyncDecision(l.ChatId, ChatSyncAction.Push, entry?.OwnerMachine ?? thisMachine));
            else if (cloudChanged && !localChanged)
                decisions.Add(new ChatSyncDecision(l.ChatId, ChatSyncAction.Pull, c!.OwnerMachine));
            else if (localChanged && cloudChanged)
                decisions.Add(new ChatSyncDecision(l.ChatId, ChatSyncAction.Conflict, entry?.OwnerMachine ?? thisMachine, ConflictNotice: true));
            else
                decisions.Add(new ChatSyncDecision(l.ChatId, ChatSyncAction.Skip));
        }

        // Any chat present locally is live, so its tombstone goes. This runs before the cloud
        // loop, so a chat that is still local is never treated as deleted.
        foreach (var uuid in localUuids)
        {
            state.Deleted.Remove(uuid);
        }

        foreach (var kvp in cloud)
        {
            if (!localUuids.Contains(kvp.Key))
            {
                // A cloud-only chat with a tombstone is skipped while its cloud version is at most
                // the version recorded at deletion, and pulled back once the cloud is newer. For
                // example, with a tombstone at 7, cloud version 7 is skipped and version 8 is
                // pulled and the tombstone dropped.
                if (state.Deleted.TryGetValue(kvp.Key, out var tomb))
                {
                    if (kvp.Value.Version <= tomb.DeletedAtVersion)
                        continue;
                    state.Deleted.Remove(kvp.Key);
                }
                decisions.Add(new ChatSyncDecision(kvp.Key, ChatSyncAction.Pull, kvp.Value.OwnerMachine));
            }
        }

        // Tombstones for ids the cloud no longer lists are pruned, since nothing remains for them
        // to suppress. An empty cloud listing therefore clears every tombstone.
        if (state.Deleted.Count > 0)
        {
            var toRemove = new List<string>();
            foreach (var uuid in state.Deleted.Keys)
            {
                if (!cloud.ContainsKey(uuid))
                    toRemove.Add(uuid);
            }
            foreach (var uuid in toRemove)
                state.Deleted.Remove(uuid);
        }

        return decisions;
    }

    // ── Test seam: request-size safeguards ──────────────────────────────
    internal void SetSizeCapsForTests(int pushCap, int pullCap, int compressThreshold)
    {
        _maxPushEnvelopeBytesOverride = pushCap;
        _maxPulledChatBytesOverride = pullCap;
        _compressionThresholdBytesOverride = compressThreshold;
    }

    /// <summary>
    /// Test seam: 4-arg variant that also overrides the TrimToFit size cap.
    /// </summary>
    internal void SetSizeCapsForTests(int pushCap, int pullCap, int compressThreshold, int trimCap)
    {
        SetSizeCapsForTests(pushCap, pullCap, compressThreshold);
        _syncTrimCapBytesOverride = trimCap;
    }

    private int? _maxPushEnvelopeBytesOverride;
    private int? _maxPulledChatBytesOverride;
    private int? _compressionThresholdBytesOverride;
    private int? _syncTrimCapBytesOverride;

    /// <summary>
    /// Each cap uses its test override when one is set, and the constant otherwise.
    /// </summary>
    private int MaxPushEnvelopeBytesEffective => _maxPushEnvelopeBytesOverride.GetValueOrDefault(MaxPushEnvelopeBytes);
    private int MaxPulledChatBytesEffective => _maxPulledChatBytesOverride.GetValueOrDefault(MaxPulledChatBytes);
    private int CompressionThresholdBytesEffective => _compressionThresholdBytesOverride.GetValueOrDefault(CompressionThresholdBytes);
    private int SyncTrimCapBytesEffective => _syncTrimCapBytesOverride.GetValueOrDefault(SyncTrimCapBytes);

    public async Task SyncChatHistoryAsync(CancellationToken ct)
    {
        var cloud = await ListCloudChatsAsync(ct).ConfigureAwait(false);

        var local = new List<LocalChatInfo>();
        var localEntries = new Dictionary<string, ChatHistoryEntry>(StringComparer.Ordinal);
        var localSizes = new Dictionary<string, int>(StringComparer.Ordinal);
        var localStamps = new Dictionary<string, string>(StringComparer.Ordinal);
        var state = LoadChatSyncState();
        foreach (var info in _chatHistory.ListAll())
        {
            ct.ThrowIfCancellationRequested();

            // The stamp is read before Load and read again after it. It is committed only when
            // both reads match, so a write landing between them cannot pin a stamp for content
            // that was never hashed.
            var bodyStamp = _chatHistory.TryGetSyncStamp(info.Id);

            // Discovery hash fast-path: stamp file matches pinned state → skip Load.
            if (info.TeamRole == null
                && bodyStamp is not null
                && state.Chats.TryGetValue(info.Id, out var pinnedEntry)
                && !string.IsNullOrEmpty(pinnedEntry.SyncBodyStamp)
                && pinnedEntry.SyncBodyStamp == bodyStamp
                && !string.IsNullOrEmpty(pinnedEntry.LastSyncedContentHash))
            {
                // The pinned hash stands in for the local hash, so ReconcileChats sees no local
                // change. Such chats are not put in localEntries.
                local.Add(new LocalChatInfo(info.Id, pinnedEntry.LastSyncedContentHash, info.UpdatedAt));
                continue;
            }

            var entry = _chatHistory.Load(info.Id);
            if (entry is null) continue;

            // Leaving a partial chat out of the local view makes ReconcileChats treat it as
            // cloud-only, so the cloud copy is pulled.
            if (entry.IsPartial)
            {
                CoreDiagnostics.Log("HISTORY_PARTIAL",
                    $"Sync: chat {entry.Id} loaded PARTIAL — excluded from the local view so the cloud copy is pulled, not overwritten.");
                continue;
            }

            if (entry.TeamRole != null) continue;

            var (serialized, contentHash) = ChatHistoryService.SerializeForSync(entry);
            local.Add(new LocalChatInfo(entry.Id, contentHash, entry.UpdatedAt));
            localEntries[entry.Id] = entry;

            // Record the serialized size for per-chat failure diagnostics.
            localSizes[entry.Id] = Encoding.UTF8.GetByteCount(serialized);

            // Capture the body stamp from the SAME Load() so executor can commit
            // it as state.Chats[id].SyncBodyStamp — durable skip on next cycle.
            var stampNow = _chatHistory.TryGetSyncStamp(info.Id);
            var stampToCommit = (bodyStamp is not null && bodyStamp == stampNow) ? bodyStamp : null;
            if (stampToCommit is not null)
                localStamps[entry.Id] = stampToCommit;

            // Durably commit the stamp self-heal: a content-stable chat that
            // pushed but failed its stamp write must not be reloaded every cycle.
            if (stampToCommit is not null
                && state.Chats.TryGetValue(entry.Id, out var healEntry)
                && healEntry.LastSyncedContentHash == contentHash)
                healEntry.SyncBodyStamp = stampToCommit;
        }

        // ReconcileChats also edits state.Deleted, and the save below persists that.
        var decisions = ReconcileChats(local, cloud, state, _machineName);
        int pushFailures;
        int attempted;
        try
        {
            (pushFailures, attempted) = await ExecuteChatSyncDecisionsAsync(
                decisions, localEntries, state, ct, localSizes, localStamps).ConfigureAwait(false);
        }
        finally
        {
            // State is saved even when execution throws or is cancelled, so pins from steps that
            // already finished are kept.
            SaveChatSyncState(state);
        }

        // The count covers failed pulls and conflicts as well as pushes.
        if (pushFailures > 0)
            throw new InvalidOperationException(
                $"{pushFailures} of {attempted} attempted chat(s) failed to sync (see per-chat errors); " +
                "the rest of the batch was not abandoned.");
    }

    /// <summary>
    /// Fast push of a single chat after a local change, without the full
    /// discovery scan of SyncChatHistoryAsync.
    /// </summary>
    public async Task SyncSingleChatAsync(string chatId, CancellationToken ct)
    {
        // The id is rejected early because it becomes part of a file name and a request path.
        if (string.IsNullOrEmpty(chatId) || !IsSafePathSegment(chatId)) return;

        // Headless fence: see SyncEngine.SyncSingleProjectAsync — headless
        // is authoritative for its own chat, this must not race its edit.
        if (_isLocallyOwnedByHeadless?.Invoke(chatId) == true) return;

        // The stamp is read before Load and compared after it. The stamp is pinned only if nothing
        // wrote in between.
        var postStamp = _chatHistory.TryGetSyncStamp(chatId);
        var entry = _chatHistory.Load(chatId);
        if (entry is null) return;
        if (entry.IsPartial)
        {
            CoreDiagnostics.Log("HISTORY_PARTIAL",
                $"Sync: refusing the cheap push of chat {chatId} — it loaded PARTIAL and would truncate the cloud copy.");
            return;
        }
        if (entry.TeamRole != null) return; // team chats stay local

        var state = LoadChatSyncState();
        state.Chats.TryGetValue(chatId, out var prior);

        var canonical = ChatHistoryService.SerializeForSync(entry);
        // An unchanged hash costs no network call.
        if (prior != null && string.Equals(prior.LastSyncedContentHash, canonical.ContentHash, StringComparison.Ordinal))
            return; // nothing changed since last pin

        var owner = prior?.OwnerMachine ?? _machineName;

        var bodyStampNow = _chatHistory.TryGetSyncStamp(chatId);
        var bodyStampPin = postStamp is not null && postStamp == bodyStampNow
            ? postStamp
            : null;
        try
        {
            await PushChatAsync(entry, owner, state, ct, bodyStampPin).ConfigureAwait(false);
        }
        finally
        {
            // Persist even a failed push so any state already recorded is kept.
            SaveChatSyncState(state);
        }
    }

    /// <summary>
    /// Pull of a single chat the user has open, so an external edit shows up
    /// without waiting for the full chat-history cycle. A failed pull is
    /// returned (not swallowed) so the caller can surface degraded-sync state.
    /// </summary>
    public async Task<bool> PullSingleChatAsync(string chatId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(chatId) || !IsSafePathSegment(chatId)) return false;

        // No ownership fence here: this is the editor's own foreground
        // convergence pull. PullChatAsync's own fence still prevents the write.
        var state = LoadChatSyncState();
        try
        {
            return await PullChatAsync(chatId, state, ct).ConfigureAwait(false);
        }
        finally
        {
            // State is saved even when the pull fails or throws.
            SaveChatSyncState(state);
        }
    }

    internal async Task<Dictionary<string, ChatSyncListItem>> ListCloudChatsAsync(CancellationToken ct)
    {
        var req = _authBuilder(HttpMethod.Get, _baseUrl + "/chats");
        var resp = await _send(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"List chats failed: HTTP {(int)resp.StatusCode}");

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var list = JsonSerializer.Deserialize<List<ChatSyncListItem>>(json, _jsonOptions);
        var map = new Dictionary<string, ChatSyncListItem>(StringComparer.Ordinal);
        // A null list gives an empty map. ReconcileChats then sees no cloud chats, and every
        // tombstone is pruned.
        if (list != null)
        {
            foreach (var item in list)
            {
                if (string.IsNullOrEmpty(item.ChatId)) continue;
                // Empty or unsafe ids are dropped here, so they never reach ReconcileChats. When
                // an id is listed twice, the later item wins.
                if (!IsSafePathSegment(item.ChatId)) continue;
                map[item.ChatId] = item;
            }
        }
        return map;
    }

    const int MaxDetailedFailureReports = 5;

    /// <summary>
    /// Execute Chat sync decisions with resilience.
    /// Returns (FailedCount, AttemptedCount) so the caller can not only tell
    /// that something was skipped but how big the batch was.
    /// </summary>
    internal async Task<(int FailedCount, int AttemptedCount)> ExecuteChatSyncDecisionsAsync(
        IReadOnlyList<ChatSyncDecision> decisions,
        IReadOnlyDictionary<string, ChatHistoryEntry> localEntries,
        ChatSyncStateMap state,
        CancellationToken ct,
        IReadOnlyDictionary<string, int>? localSizes = null,
        IReadOnlyDictionary<string, string>? localStamps = null)
    {
        int pushed = 0, pulled = 0, conflicts = 0;
        int failed = 0;
        int attempted = 0;
        foreach (var d in decisions)
        {
            ct.ThrowIfCancellationRequested();
            var stepStarted = System.Diagnostics.Stopwatch.GetTimestamp();

            // Headless fence on the push paths: a Push or Conflict ships the
            // local file. Headless is authoritative for chats it owns, so skip them.
            if ((d.Action == ChatSyncAction.Push || d.Action == ChatSyncAction.Conflict)
                && _isLocallyOwnedByHeadless?.Invoke(d.ChatId) == true)
                continue;

            // Chats taken through the stamp fast path have decisions but no entry in localEntries.
            // A Push or Conflict for one is skipped without being counted, not marked as failed.
            if ((d.Action == ChatSyncAction.Push || d.Action == ChatSyncAction.Conflict) &&
                !localEntries.ContainsKey(d.ChatId))
                continue;

            // Skip decisions are never counted as attempted.
            if (d.Action != ChatSyncAction.Skip) attempted++;

            try
            {
                switch (d.Action)
                {
                    case ChatSyncAction.Push:
                        if (localEntries.TryGetValue(d.ChatId, out var pushEntry))
                        {
                            if (await PushChatAsync(pushEntry, d.OwnerMachine ?? _machineName, state, ct,
                                localStamps?.GetValueOrDefault(pushEntry.Id)).ConfigureAwait(false)) pushed++;
                            else failed++;
                        }
                        else failed++;
                        break;

                    case ChatSyncAction.Pull:
                        if (await PullChatAsync(d.ChatId, state, ct).ConfigureAwait(false)) pulled++;
                        else failed++;
                        break;

                    // A conflict is settled by pushing this machine's copy over the cloud one. The
                    // notice is raised whether or not that push succeeds.
                    case ChatSyncAction.Conflict:
                        if (localEntries.TryGetValue(d.ChatId, out var conflictEntry))
                        {
                            if (await PushChatAsync(conflictEntry, d.OwnerMachine ?? _machineName, state, ct,
                                localStamps?.GetValueOrDefault(conflictEntry.Id)).ConfigureAwait(false)) conflicts++;
                            else failed++;
                        }
                        else failed++;
                        if (d.ConflictNotice)
                            ReportSafely(new InvalidOperationException(
                                $"Sync conflict in chat '{d.ChatId}' — kept this machine's copy; use Sync Now in " +
                                $"Settings to resolve."));
                        break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                failed++;
                // The first five failures are reported in detail, the sixth produces one summary
                // notice, and any after that only add to the count.
                if (failed <= MaxDetailedFailureReports)
                {
                    var elapsedMs = System.Diagnostics.Stopwatch.GetElapsedTime(stepStarted).TotalMilliseconds;
                    ReportSafely(new Exception(
                        $"Chat sync step failed for '{d.ChatId}' ({d.Action}{DescribeLocalSize(d.ChatId, localEntries, localSizes)}, {elapsedMs:F0} ms): {ex.Message}", ex));
                }
                else if (failed == MaxDetailedFailureReports + 1)
                {
                    ReportSafely(new Exception(
                        $"Chat sync: more than {MaxDetailedFailureReports} chats failed in this run — " +
                        $"further per-chat detail suppressed (see the run summary for the total)."));
                }
            }
        }
        _onProgress?.Invoke($"Chat history synced ({pushed} pushed, {pulled} pulled, {conflicts} conflicts" +
            (failed > 0 ? $", {failed} failed" : string.Empty) + ").");
        return (failed, attempted);
    }

    private void ReportSafely(Exception error)
    {
        // A throwing error callback must not abort the sync loop.
        try { _onError?.Invoke(error); } catch { }
    }

    private static string DescribeLocalSize(
        string chatId,
        IReadOnlyDictionary<string, ChatHistoryEntry> localEntries,
        IReadOnlyDictionary<string, int>? localSizes)
    {
        if (localSizes is not null && localSizes.TryGetValue(chatId, out var bytes))
            return $", {bytes} local bytes";
        // Without a recorded size the entry is serialized again. Any failure yields an empty
        // string so the report still goes out.
        if (!localEntries.TryGetValue(chatId, out var entry)) return string.Empty;
        try
        {
            var ser = ChatHistoryService.SerializeForSync(entry).Serialized;
            return $", {Encoding.UTF8.GetByteCount(ser)} local bytes";
        }
        catch { return string.Empty; }
    }

    internal async Task<bool> PushChatAsync(
        ChatHistoryEntry entry, string? ownerMachine, ChatSyncStateMap state, CancellationToken ct,
        string? bodyStamp = null)
    {
        // The pinned identity hash is the content hash of the full local chat;
        // the envelope built below may be compressed and/or trimmed for transport.
        string rawHash = ChatHistoryService.SerializeForSync(entry).ContentHash;
        byte[] upload(ChatHistoryEntry e)
        {
            var canonicalJson = ChatHistoryService.SerializeForSync(e).Serialized;
            // A null result from MaybeCompress means the canonical JSON is sent as is.
            var body = SyncPayloadCompression.MaybeCompress(canonicalJson, CompressionThresholdBytesEffective) ?? canonicalJson;
            var tmp = Encoding.UTF8.GetBytes(body);
            string hash;
            try
            {
                // The envelope hash covers the body exactly as sent. PullChatAsync re-checks it
                // against ContentJson before decompressing.
                hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(tmp));
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(tmp);
            }
            return JsonSerializer.SerializeToUtf8Bytes(new ChatSyncPushRequest
            {
                ChatId = e.Id,
                OwnerMachine = ownerMachine,
                LastWriterMachine = _machineName,
                ContentJson = body,
                ContentHash = hash,
                Title = e.Title,
                ProjectName = ExtractLeafProjectName(e.ProjectPath),
                AwaitingUser = e.PendingControl != null,
                ClientUpdatedAt = e.UpdatedAt
            }, _jsonOptions);
        }
        // TrimToFit measures candidates by full envelope size, and each measured buffer is zeroed
        // straight away.
        int uploadSize(ChatHistoryEntry e)
        {
            var sized = upload(e);
            try
            {
                return sized.Length;
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(sized);
            }
        }

        var bodyBytes = upload(entry);
        // Transport TrimToFit: drop the oldest messages until the envelope fits
        // the trim cap — an OUTBOUND-only trim (the local file is never modified).
        if (bodyBytes.Length > SyncTrimCapBytesEffective)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bodyBytes);
            var (sent, _, fitFeasible) = SyncTrimmer.TrimToFit(
                entry,
                CompressionThresholdBytesEffective,
                SyncTrimCapBytesEffective,
                uploadSize);
            var sentEntry = sent;
            if (!fitFeasible)
            {
                _onError?.Invoke(new Exception(
                    $"Chat '{entry.Id}' too large to sync even after trimming oldest messages " +
                    $"(newest message alone exceeds {SyncTrimCapBytesEffective} bytes)."));
                // An infeasible trim leaves the pinned state untouched, so the chat is retried on
                // every pass.
                return false;
            }
            // Re-encode the trimmed chat with the same upload path as an untrimmed one.
            bodyBytes = upload(sentEntry);
        }
        try
        {
            // With the default caps an envelope reaching this point is at most 94,371,840 bytes,
            // under the 157,220,864-byte push cap (150 MiB minus 64 KiB). The check still bounds
            // envelopes when the caps are overridden.
            if (bodyBytes.Length > MaxPushEnvelopeBytesEffective)
            {
                _onError?.Invoke(new Exception(
                    $"Chat '{entry.Id}' too large to sync ({bodyBytes.Length} envelope bytes, max {MaxPushEnvelopeBytesEffective})."));
                return false;
            }

            var req = _authBuilder(HttpMethod.Post, _baseUrl + "/chats");
            var content = new ByteArrayContent(bodyBytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            req.Content = content;

            var resp = await _send(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _onError?.Invoke(new Exception($"Failed to push chat '{entry.Id}': HTTP {(int)resp.StatusCode}"));
                return false;
            }

            var respJson = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var data = JsonSerializer.Deserialize<ChatSyncPushResponse>(respJson, _jsonOptions);
            // A response body that deserializes to null fails the push without any reported error
            // and leaves state unchanged.
            if (data == null)
                return false;

            // The whole entry is replaced. SyncBodyStamp is null when the stamp moved during the
            // load, which forces a full Load next pass.
            state.Chats[entry.Id] = new ChatSyncEntryState
            {
                LastSyncedVersion = data.Version,
                LastSyncedContentHash = rawHash,
                OwnerMachine = ownerMachine,
                LastWriterMachine = _machineName,
                SyncBodyStamp = bodyStamp
            };
            return true;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bodyBytes);
        }
    }

    internal async Task<bool> PullChatAsync(string chatId, ChatSyncStateMap state, CancellationToken ct)
    {
        // The id is checked again here because it goes into the request path and the local file
        // name.
        if (!IsSafePathSegment(chatId)) { _onError?.Invoke(new Exception("Rejected an unsafe chat id received from the server.")); return false; }

        var req = _authBuilder(HttpMethod.Get, $"{_baseUrl}/chats/{Uri.EscapeDataString(chatId)}");
        var resp = await _send(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            _onError?.Invoke(new Exception($"Failed to pull chat '{chatId}': HTTP {(int)resp.StatusCode}"));
            return false;
        }

        // Wire bytes are bounded before any parsing.
        var json = await ReadCappedStringAsync(resp.Content, MaxPulledChatBytesEffective, ct).ConfigureAwait(false);
        if (json is null)
        {
            _onError?.Invoke(new Exception($"Pulled chat '{chatId}' response too large (max {MaxPulledChatBytesEffective} bytes) — rejected."));
            return false;
        }

        var data = JsonSerializer.Deserialize<ChatSyncPullResponse>(json, _jsonOptions);
        if (data == null)
            return false;

        var rawBodyBytes = Encoding.UTF8.GetBytes(data.ContentJson);
        try
        {
            var recomputedDataHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(rawBodyBytes));
            // Verification uses the received body, which may still be compressed, and happens
            // before decompression.
            if (!string.Equals(recomputedDataHash, data.ContentHash, StringComparison.Ordinal))
            {
                _onError?.Invoke(new Exception($"Hash mismatch for chat '{chatId}': expected {data.ContentHash}, got {recomputedDataHash}"));
                return false;
            }

            // The decompressed output gets the same ceiling as the wire body.
            var resolvedBody = DecompressCapped(data.ContentJson, MaxPulledChatBytesEffective);
            if (resolvedBody is null)
            {
                _onError?.Invoke(new Exception($"Pulled chat '{chatId}' decompressed past the {MaxPulledChatBytesEffective}-byte ceiling — rejected as a decompression bomb."));
                return false;
            }

            ChatHistoryEntry? pulled;
            try { pulled = JsonSerializer.Deserialize<ChatHistoryEntry>(resolvedBody, QuaraLia.Core.Infrastructure.JsonDefaults.Options); }
            catch { pulled = null; }
            if (pulled is null) return false;

            // A response whose embedded id differs from the requested one would otherwise be saved
            // over the wrong chat file.
            if (!string.Equals(pulled.Id, chatId, StringComparison.Ordinal))
            {
                _onError?.Invoke(new Exception(
                    $"Pulled chat '{chatId}' carried mismatched embedded id '{pulled.Id}' — rejected."));
                return false;
            }

            // When the headless fence holds, the local write is skipped but the pin below is still
            // recorded.
            if (_isLocallyOwnedByHeadless?.Invoke(chatId) != true &&
                !_chatHistory.SaveFromSync(pulled))
            {
                _onError?.Invoke(new Exception($"Rejected chat '{chatId}': id failed local write validation."));
                return false;
            }

            // The pin is the hash of the decompressed body, not of the wire body checked above.
            var rawBodyBytesForHash = Encoding.UTF8.GetBytes(resolvedBody);
            string rawHash;
            try { rawHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(rawBodyBytesForHash)); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(rawBodyBytesForHash); }
            // No SyncBodyStamp is set, so the next discovery pass loads this chat in full.
            state.Chats[chatId] = new ChatSyncEntryState
            {
                LastSyncedVersion = data.Version,
                LastSyncedContentHash = rawHash,
                OwnerMachine = data.OwnerMachine,
                LastWriterMachine = data.LastWriterMachine
            };
            return true;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(rawBodyBytes);
        }
    }

    /// <summary>
    /// Client-side size ceilings for pushed envelopes, pulled chats, the
    /// compression threshold and the transport trim cap.
    /// </summary>
    private const int MaxPushEnvelopeBytes = 150 * 1024 * 1024 - 64 * 1024;
    /// <summary>
    /// 300 MiB minus 64 KiB is 314,507,264 bytes. The same ceiling bounds both the wire read and
    /// the decompressed output.
    /// </summary>
    internal const int MaxPulledChatBytes = 300 * 1024 * 1024 - 64 * 1024;
    /// <summary>
    /// 4 MiB minus 64 KiB is 4,128,768 bytes, and it is passed to MaybeCompress as the threshold.
    /// </summary>
    private const int CompressionThresholdBytes = 4 * 1024 * 1024 - 64 * 1024;
    /// <summary>
    /// 90 MiB is 94,371,840 bytes.
    /// </summary>
    private const int SyncTrimCapBytes = 90 * 1024 * 1024;

    /// <summary>
    /// Read an HTTP response's text body WITHOUT trusting <c>Content-Length</c>:
    /// streams the body into a buffer and aborts the moment the running total
    /// exceeds <paramref name="maxBytes"/> (reject). A server can return an
    /// arbitrarily large body, honest or chunked; <c>ReadAsStringAsync</c> would
    /// buffer the lot, the exact unbounded allocation this cap exists to prevent.
    /// </summary>
    private static async Task<string?> ReadCappedStringAsync(HttpContent content, int maxBytes, CancellationToken ct)
    {
        // Fast path: an honest Content-Length over the cap is rejected without
        // reading a single byte. A lying/absent header falls through to the
        // streaming guard below, which is the authoritative bound.
        if (content.Headers.ContentLength is { } declared && declared > maxBytes)
            return null;

        var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (stream)
        using (var sink = new MemoryStream())
        {
            var chunk = new byte[81920];
            try
            {
                int read;
                while ((read = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), ct).ConfigureAwait(false)) > 0)
                {
                    // The check runs before each write, so the buffer never exceeds maxBytes. A
                    // body of exactly maxBytes is accepted.
                    if (sink.Length + read > maxBytes) return null;
                    sink.Write(chunk, 0, read);
                }
                // GetBuffer avoids a copy, and the length bounds the decode to the bytes actually
                // written.
                return Encoding.UTF8.GetString(sink.GetBuffer(), 0, (int)sink.Length);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(chunk);
                // Only the written region is zeroed, because the spare capacity never held
                // response data.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                    sink.GetBuffer().AsSpan(0, (int)sink.Length));
            }
        }
    }

    /// <summary>
    /// Inflate a gzip-wrapped pull (see SyncPayloadCompression.MaybeCompress) with
    /// a hard ceiling on RESULT BYTES, not compressed input. Returns null if the
    /// output would exceed <paramref name="maxOutputBytes"/>; a body that is not a
    /// gzip wrapper or fails to inflate is returned as-is.
    /// </summary>
    private static string? DecompressCapped(string dataJson, int maxOutputBytes)
    {
        if (string.IsNullOrEmpty(dataJson)) return dataJson;
        string b64;
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            var root = doc.RootElement;
            // Only an object with "__cmp" equal to "gzip" and a string "b64" is inflated. Any
            // other body, including plain chat JSON, passes through unchanged.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("__cmp", out var cmpEl) ||
                cmpEl.ValueKind != JsonValueKind.String ||
                cmpEl.GetString() != "gzip" ||
                !root.TryGetProperty("b64", out var b64El) ||
                b64El.ValueKind != JsonValueKind.String)
                return dataJson;
            var s = b64El.GetString();
            if (string.IsNullOrEmpty(s)) return dataJson;
            b64 = s;
        }
        catch { return dataJson; }

        var buf = new byte[81920];
        // Own its lifetime so the (up to 300 MB) buffer is released on every exit path.
        using var sink = new MemoryStream();
        try
        {
            using var src = new MemoryStream(Convert.FromBase64String(b64));
            using var gz = new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress);
            int read;
            while ((read = gz.Read(buf, 0, buf.Length)) > 0)
            {
                // For example, with the default 314,507,264-byte ceiling, a tiny gzip that
                // inflates past it is rejected on the read that would cross it.
                if (sink.Length + read > maxOutputBytes) return null;
                sink.Write(buf, 0, read);
            }
            return Encoding.UTF8.GetString(sink.GetBuffer(), 0, (int)sink.Length);
        }
        catch
        {
            // Bad base64 or a corrupt gzip stream returns the original text, which then has to
            // deserialize as a chat on its own.
            return dataJson;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(buf);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                sink.GetBuffer().AsSpan(0, (int)sink.Length));
        }
    }

    private static bool IsSafePathSegment(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment)) return false;
        // ".." is rejected anywhere in the segment, so "a..b" fails as well.
        if (segment.Contains("..") || segment.Contains('/') || segment.Contains('\\')) return false;
        if (segment.Contains('\0')) return false;
        if (FileNameRules.IsReservedDeviceName(segment)) return false; // reserved device names cannot be created
        if (FileNameRules.ContainsInvalidChar(segment)) return false;
        return true;
    }

    /// <summary>
    /// Map the on-disk project path to its leaf folder name, which the cloud
    /// uses to group chats by project. Returns null for an empty path or a
    /// bare drive root.
    /// </summary>
    private static string? ExtractLeafProjectName(string? projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath)) return null;
        // For example, "C:\Work\Proj\" gives "Proj". "C:\" trims to "C:", which ends in ':' and
        // yields null, and "/" trims to empty and also yields null.
        var trimmed = projectPath.TrimEnd('/', '\\');
        var lastSep = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        var leaf = lastSep >= 0 ? trimmed[(lastSep + 1)..] : trimmed;
        if (string.IsNullOrEmpty(leaf) || leaf.EndsWith(':')) return null;
        return leaf;
    }

}

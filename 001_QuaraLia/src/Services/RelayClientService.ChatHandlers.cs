/*
 * Handles the relay's chat commands: sending a message, cancelling a reply, starting a new session
 * and listing saved sessions. A send is checked and its attachments and media references are
 * parsed, and then it takes one of two paths. A message for a named chat goes through
 * `_sendToSessionAction` on a background task, and sends to the same chat are serialised by a
 * per-chat semaphore. Any other message claims the single `_isActiveProcessing` flag, starts a new
 * safety-timer source and generation number, and hands off to `ProcessActiveSendAsync`. Replies go
 * out through `SendResponse`, and later progress is pushed as `chat.*` events.
 */
using QuaraLia.Core.Models;

namespace QuaraLia.Services;

public sealed partial class RelayClientService
{
    /// <summary>
    /// Checks run in a fixed order: account switch, CLI present, text, length, attachments, media,
    /// then chatId syntax. Any failure sends a failed response and returns before anything is
    /// echoed. The method itself always returns a completed task, and the slow work is moved onto
    /// the thread pool.
    /// </summary>
    private Task HandleChatSend(string? id, System.Text.Json.JsonElement? payload)
    {
        // Block sends during account switch — session dirs are moving to temp backup
        if (_accountService?.IsSwitching == true)
        {
            SendResponse(id, false, null, "Account switch in progress, please wait");
            return Task.CompletedTask;
        }

        if (_cli == null)
        {
            SendResponse(id, false, null, "CLI not available");
            return Task.CompletedTask;
        }

        // Use TryGetProperty for safe extraction (Document lifetime from callback may be unreliable)
        string? text = payload.HasValue && payload.Value.TryGetProperty("text", out var te) ? te.GetString() : null;
        string? msgId = payload.HasValue && payload.Value.TryGetProperty("msgId", out var me) ? me.GetString() : null;
        string? targetChatId = payload.HasValue && payload.Value.TryGetProperty("chatId", out var ce) ? ce.GetString() : null;

        // Text is required even when attachments are present, so a message with only attachments
        // is rejected here.
        if (string.IsNullOrEmpty(text))
        {
            SendResponse(id, false, null, "Empty message");
            return Task.CompletedTask;
        }

        if (text.Length > MaxMessageLength)
        {
            SendResponse(id, false, null, $"Message too large ({text.Length} chars, max {MaxMessageLength})");
            return Task.CompletedTask;
        }

        // Extract base64 attachments if present
        List<RawAttachment>? attachments = null;
        // A missing, non-array or empty `attachments` field leaves `attachments` null and is not
        // an error.
        if (payload.HasValue && payload.Value.TryGetProperty("attachments", out var attsEl) && attsEl.ValueKind == System.Text.Json.JsonValueKind.Array && attsEl.GetArrayLength() > 0)
        {
            // The count limit rejects the whole message, while problems with single entries below
            // only skip that entry.
            if (attsEl.GetArrayLength() > 10)
            {
                SendResponse(id, false, null, $"Too many attachments ({attsEl.GetArrayLength()}, max 10)");
                return Task.CompletedTask;
            }
            attachments = new List<RawAttachment>();
            var skippedAttachments = new List<string>();
            long totalBase64Len = 0;
            // The array is copied to a list so that the index `i` can be used to name every
            // remaining entry when the total cap is hit.
            var attArray = attsEl.EnumerateArray().ToList();
            for (int i = 0; i < attArray.Count; i++)
            {
                var att = attArray[i];
                string? name = att.TryGetProperty("name", out var ne) ? ne.GetString() : null;
                string? rawData = att.TryGetProperty("data", out var de) ? de.GetString() : null;
                // An entry without a name or data is skipped, and it is reported as "unknown" when
                // the name is missing.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(rawData))
                {
                    skippedAttachments.Add(name ?? "unknown");
                    continue;
                }
                string data = rawData;
                // A data URI prefix is stripped, so "data:image/png;base64,AAAA" becomes "AAAA". A
                // data URI without the marker is skipped, because what follows would not be
                // base64.
                if (rawData.StartsWith("data:", StringComparison.Ordinal))
                {
                    int idx = rawData.IndexOf(";base64,", StringComparison.Ordinal);
                    if (idx >= 0)
                    {
                        data = rawData.Substring(idx + ";base64,".Length);
                    }
                    else
                    {
                        // The name is cut to 100 characters in the log, because the client
                        // supplies it.
                        DiagnosticLogger.Log("RELAY_ATTACHMENT_ERROR", $"Data URI without ;base64, marker for '{name!.Substring(0, Math.Min(name.Length, 100))}'");
                        skippedAttachments.Add(name);
                        continue;
                    }
                }
                // The per-item cap applies to the base64 text after the prefix is stripped. An
                // item skipped here does not count toward the running total.
                if (data.Length > 15000000)
                {
                    DiagnosticLogger.Log("RELAY_ATTACHMENT_ERROR", $"Attachment '{name!.Substring(0, Math.Min(name.Length, 100))}' too large ({data.Length} base64 chars, max 15000000)");
                    skippedAttachments.Add(name);
                    continue;
                }
                // The item that crosses the cap is counted before the check and dropped along with
                // every later entry, even small ones. For example, items of 14M, 14M and 14M chars
                // give totals of 14M, 28M and 42M, so the third is dropped and the loop stops.
                totalBase64Len += data.Length;
                if (totalBase64Len > 40000000L)
                {
                    DiagnosticLogger.Log("RELAY_ATTACHMENT_ERROR", "Total attachment payload exceeded 40000000 base64 chars, dropping remaining attachments");
                    for (int j = i; j < attArray.Count; j++)
                    {
                        string skipName = attArray[j].TryGetProperty("name", out var sn) ? sn.GetString() ?? "unknown" : "unknown";
                        skippedAttachments.Add(skipName);
                    }
                    break;
                }
                // `type` is optional and stays null when it is absent.
                string? type = att.TryGetProperty("type", out var te2) ? te2.GetString() : null;
                attachments.Add(new RawAttachment(name!, data, type));
            }
            // Skipped entries only raise a warning, and the message still goes ahead with the
            // attachments that remain.
            if (skippedAttachments.Count > 0)
                Send("chat.warning", new { text = $"{skippedAttachments.Count} attachment(s) skipped: {string.Join(", ", skippedAttachments)}" });
            // An empty list is turned into null, so later code treats "all skipped" the same as
            // "none sent".
            if (attachments.Count == 0) attachments = null;
        }

        // Extract v2 media metadata references — resolved later, before the send
        List<MediaAttachmentRef>? mediaRefs = null;
        // Media references are parsed only when a resolver is set; otherwise the `media` field is
        // ignored.
        if (_mediaResolver != null)
        {
            if (payload.HasValue && payload.Value.TryGetProperty("media", out var mediaEl)
                && mediaEl.ValueKind == System.Text.Json.JsonValueKind.Array
                && mediaEl.GetArrayLength() > 0)
            {
                // This limit is counted separately from base64 attachments, so one message can
                // carry up to 10 of each.
                if (mediaEl.GetArrayLength() > 10)
                {
                    SendResponse(id, false, null, $"Too many attachments ({mediaEl.GetArrayLength()}, max 10)");
                    return Task.CompletedTask;
                }
                var refs = new List<MediaAttachmentRef>();
                foreach (var item in mediaEl.EnumerateArray())
                {
                    // Malformed media items are dropped silently, unlike attachments, which
                    // produce a warning.
                    if (item.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    if (!item.TryGetProperty("mediaId", out var mId) || mId.ValueKind != System.Text.Json.JsonValueKind.String) continue;
                    var mediaId = mId.GetString();
                    if (string.IsNullOrEmpty(mediaId)) continue;
                    string? fileName = item.TryGetProperty("fileName", out var fEl)
                        && fEl.ValueKind == System.Text.Json.JsonValueKind.String
                        ? fEl.GetString()
                        : null;
                    // Only a JSON `true` counts, so a string "true" or the number 1 is read as
                    // false.
                    bool isScreenshot = item.TryGetProperty("isScreenshot", out var sEl)
                        && sEl.ValueKind == System.Text.Json.JsonValueKind.True;
                    // A missing file name becomes an empty string, and the echo code below leaves
                    // such refs out of the name list.
                    refs.Add(new MediaAttachmentRef { MediaId = mediaId, FileName = fileName ?? string.Empty, IsScreenshot = isScreenshot, LocalPath = string.Empty });
                }
                if (refs.Count > 0) mediaRefs = refs;
            }
        }

        // Validate targetChatId syntax before use; reject malformed names
        if (!string.IsNullOrEmpty(targetChatId) && !IsValidChatId(targetChatId))
        {
            SendResponse(id, false, null, "Invalid chatId");
            return Task.CompletedTask;
        }

        // Check if targeting a background session (e.g., team chat)
        var sendToSession = _sendToSessionAction;
        // The targeted path needs both a chatId and a send action. A chatId without an action
        // falls through to the main path, which echoes into the active tab's chat instead.
        if (!string.IsNullOrEmpty(targetChatId) && sendToSession != null)
        {
            // Success is answered before the send runs. Later failures reach the client only as
            // `chat.error` and `chat.messageReverted` events.
            SendResponse(id, true, null, null);

            // Echo user message via Send() so it reaches Android via _clients
            var targetedAttachNames = new List<string>();
            if (attachments != null)
                targetedAttachNames.AddRange(attachments.Select(a => a.Name));
            if (mediaRefs != null)
                targetedAttachNames.AddRange(mediaRefs.Where(m => !string.IsNullOrEmpty(m.FileName)).Select(m => m.FileName));
            // Null rather than an empty array is sent when no names exist.
            var targetedEchoNames = targetedAttachNames.Count > 0 ? targetedAttachNames.ToArray() : null;
            // A failed echo is ignored here, and the send still goes ahead.
            try { Send("chat.userMessage", new { text, msgId, chatId = targetChatId, attachments = targetedEchoNames }); } catch { }

            // After disposal no background send starts, even though the success response and echo
            // have already gone out.
            if (_disposed != 0) return Task.CompletedTask;

            var rawAttsForTargeted = attachments;
            var mediaRefsForTargeted = mediaRefs;
            // One semaphore per chatId is created on first use and then reused. Sends to the same
            // chat run one at a time, while different chats proceed in parallel.
            var sessionLock = _targetedSendLocks.GetOrAdd(targetChatId, _ => new SemaphoreSlim(1, 1));
            Task.Run(async () =>
            {
                bool attachmentsQueued = false;
                List<QuaraLia.Core.Models.FileAttachment>? base64Attachments = null;
                if (rawAttsForTargeted != null)
                {
                    // Attachments are materialised before the lock is taken. Entries that fail
                    // only produce a warning, and the rest are still sent. Clearing
                    // `rawAttsForTargeted` drops this closure's reference to the base64 strings.
                    var (materialized, failedNames) = MaterializeAttachments(rawAttsForTargeted);
                    base64Attachments = materialized;
                    rawAttsForTargeted = null;
                    if (failedNames.Count > 0)
                        TrySend("chat.warning", new { text = $"{failedNames.Count} attachment(s) failed to process" });
                }

                // Resolve v2 media refs outside the session lock
                List<QuaraLia.Core.Models.FileAttachment>? resolvedMedia = null;
                if (_mediaResolver != null && mediaRefsForTargeted != null && mediaRefsForTargeted.Count > 0)
                {
                    try
                    {
                        // Resolving is capped at 30 seconds. On timeout or error the send
                        // continues without resolved media instead of failing.
                        using var resolveCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                        resolvedMedia = await _mediaResolver(mediaRefsForTargeted, resolveCts.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogger.Log("RELAY_MEDIA", $"Targeted media resolve failed, sending text-only: {ex.GetType().Name}: {ex.Message}");
                    }
                    DiagnosticLogger.Log("RELAY_MEDIA",
                        $"Targeted send: {mediaRefsForTargeted.Count} ref(s) arrived, {resolvedMedia?.Count ?? 0} resolved");
                }

                // Materialised and resolved attachments are merged into one list, and carrier refs
                // are built from the incoming refs and whatever was resolved.
                var attachments = CombineAttachments(base64Attachments, resolvedMedia);
                var carrierRefs = BuildRelayCarrierRefs(mediaRefsForTargeted, resolvedMedia);

                try
                {
                    // Waits at most 5 minutes behind earlier sends to the same chat. On timeout
                    // the temp files are removed and an error is sent, but no revert is sent.
                    if (!await sessionLock.WaitAsync(TimeSpan.FromMinutes(5)).ConfigureAwait(false))
                    {
                        DiagnosticLogger.Log("RELAY_TARGETED_SEND", $"Timed out waiting for session lock on {targetChatId}");
                        CleanupAttachmentTempFiles(base64Attachments);
                        TrySend("chat.error", new { text = "Session is busy, please try again later", msgId, chatId = targetChatId });
                        return;
                    }
                }
                catch (ObjectDisposedException)
                {
                    // A disposed lock ends the send quietly after cleanup, with no event to the
                    // client.
                    DiagnosticLogger.Log("RELAY_TARGETED_SEND", $"Session lock disposed for {targetChatId}");
                    CleanupAttachmentTempFiles(base64Attachments);
                    return;
                }

                var provider = _sessionCliProvider;

                // A result of true means aborted or failed, and false means normal completion.
                // `RunContinuationsAsynchronously` keeps the awaiting code below from running
                // inline on the thread that raises the CLI event.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                CancellationTokenRegistration? disposeReg = null;
                CancellationTokenRegistration? projectSwitchReg = null;
                QuaraLia.Core.Abstractions.IChatBackend? sessionCli;
                try
                {
                    sessionCli = provider != null ? await provider(targetChatId).ConfigureAwait(false) : null;
                    // Cancelling the service's token ends the wait as aborted, so disposal does
                    // not leave this task waiting until its timeout.
                    var ct = Volatile.Read(ref _cts);
                    if (ct != null) disposeReg = ct.Token.Register(() => tcs.TrySetResult(true));
                    // Per-send token cancelled on project switch
                    var projectSwitchCts = _targetedSendCts;
                    // `_targetedSendCts` is read once here, so this send stays tied to the source
                    // that was current at this moment.
                    projectSwitchReg = projectSwitchCts.Token.Register(() => tcs.TrySetResult(true));
                }
                catch (Exception ex)
                {
                    // The lock is already held at this point, so it must be released here along
                    // with the registrations. Otherwise later sends to this chat would wait out
                    // the full 5 minutes.
                    disposeReg?.Dispose();
                    projectSwitchReg?.Dispose();
                    try { sessionLock.Release(); } catch (ObjectDisposedException) { }
                    CleanupAttachmentTempFiles(base64Attachments);
                    var setupError = string.IsNullOrWhiteSpace(ex.Message) ? "Send failed" : ex.Message;
                    TrySend("chat.error", new { text = setupError, msgId, chatId = targetChatId });
                    TrySend("chat.messageReverted", new { text, msgId, chatId = targetChatId });
                    return;
                }

                // Event handler references for cleanup on unsubscribe
                Action<string>? hText = null, hThink = null, hFile = null, hErr = null;
                // The handlers are kept in variables so that `finally` can unsubscribe these exact
                // delegates and leave other subscribers alone.
                Action<string, string, string>? hTool = null, hToolRes = null;
                Action<QuaraLia.Core.Models.ResultData>? hDone = null;
                Action? hBlockStart = null;
                Action<string, int, int, int>? hMsgStart = null;

                if (sessionCli != null)
                {
                    var sid = targetChatId;
                    hText = t => TrySend("chat.textDelta", new { text = t, chatId = sid });
                    hThink = t => TrySend("chat.thinkingDelta", new { text = t, chatId = sid });
                    hTool = (name, uid, input) => TrySend("chat.toolUse", new { name, uid, input, chatId = sid });
                    hToolRes = (name, uid, content) => TrySend("chat.toolResult", new { name, uid, content, chatId = sid });
                    // Text block start forwarding
                    hBlockStart = () => TrySend("chat.textBlockStart", new { chatId = sid });
                    // messageStarted forwarding
                    hMsgStart = (model, inp, cRead, cCreate) => TrySend("chat.messageStarted", new { model, inputTokens = inp, cacheRead = cRead, cacheCreate = cCreate, chatId = sid });
                    hFile = path =>
                    {
                        // An empty path is still forwarded as a change event, just without a path.
                        if (string.IsNullOrEmpty(path)) { TrySend("chat.fileChanged", new { chatId = sid }); return; }
                        string wd = sessionCli.WorkingDirectory;
                        // A path under the working directory is made relative: with wd "C:\proj",
                        // "C:\proj\src\a.cs" becomes "src\a.cs". The separator check stops
                        // "C:\project2\x" from matching "C:\proj", so that path and any path
                        // outside wd are reduced to the file name "x". A path equal to wd gives
                        // "".
                        string rel = !string.IsNullOrEmpty(wd) && path.StartsWith(wd, StringComparison.OrdinalIgnoreCase) && (path.Length == wd.Length || path[wd.Length] == System.IO.Path.DirectorySeparatorChar || path[wd.Length] == System.IO.Path.AltDirectorySeparatorChar)
                            ? path.Substring(wd.Length).TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                            : System.IO.Path.GetFileName(path);
                        TrySend("chat.fileChanged", new { path = rel, chatId = sid });
                    };
                    // `OnCompleted` resolves as not aborted. `OnError` forwards the message and
                    // resolves as aborted, which suppresses `chat.completed` below.
                    hDone = _ => tcs.TrySetResult(false);
                    hErr = msg => { TrySend("chat.error", new { text = msg, chatId = sid }); tcs.TrySetResult(true); };

                    // Subscribing before `sendToSession` runs means events raised while the send
                    // is in progress are already forwarded.
                    sessionCli.OnTextDelta += hText;
                    sessionCli.OnThinkingDelta += hThink;
                    sessionCli.OnToolUseStarted += hTool;
                    sessionCli.OnToolResult += hToolRes;
                    sessionCli.OnTextBlockStart += hBlockStart;
                    sessionCli.OnMessageStarted += hMsgStart;
                    sessionCli.OnFileChanged += hFile;
                    sessionCli.OnCompleted += hDone;
                    sessionCli.OnError += hErr;
                }

                try
                {
                    // When the message was queued, the session now owns the attachment temp files,
                    // so `finally` must not delete them.
                    var (error, queued) = await sendToSession(targetChatId, text, attachments, carrierRefs).ConfigureAwait(false);
                    attachmentsQueued = queued;
                    if (queued)
                        TrySend("chat.info", new { text = "Session is busy, message queued", msgId, chatId = targetChatId });

                    // An error means the message never reached the session. Setting the result
                    // keeps the state consistent, and `finally` does the cleanup.
                    if (error != null)
                    {
                        TrySend("chat.error", new { text = error, msgId, chatId = targetChatId });
                        // Revert the optimistically rendered ghost bubble — message never reached the session
                        TrySend("chat.messageReverted", new { text, msgId, chatId = targetChatId });
                        tcs.TrySetResult(true);
                        return;
                    }

                    if (sessionCli != null)
                    {
                        // The wait for completion is capped at 5 minutes. On timeout the result is
                        // set to aborted and an error is sent, so no `chat.completed` follows.
                        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                        using var reg = timeout.Token.Register(() =>
                        {
                            DiagnosticLogger.Log("RELAY_TARGETED_SEND", $"Timeout waiting for CLI completion on session {targetChatId}");
                            tcs.TrySetResult(true);
                            TrySend("chat.error", new { text = "Response timed out — CLI may be stuck", chatId = targetChatId });
                        });

                        var aborted = await tcs.Task.ConfigureAwait(false);
                        // The tab's cached messages are invalidated whatever the outcome, because
                        // the session may have changed either way.
                        InvalidateTabMessagesCache(targetChatId);
                        if (!aborted)
                            TrySend("chat.completed", new { aborted = false, chatId = targetChatId });
                        return;
                    }

                    // No CLI handlers could be wired; the message was delivered into the session's queue.
                    InvalidateTabMessagesCache(targetChatId);
                    // Without a CLI to listen to, completion is reported as soon as the send
                    // returns, not when the reply finishes.
                    TrySend("chat.completed", new { aborted = false, chatId = targetChatId });
                }
                catch (Exception ex)
                {
                    // Empty ex.Message would surface as literal "null" in the relay error UI — substitute a generic reason.
                    var relayError = string.IsNullOrWhiteSpace(ex.Message) ? "Send failed" : ex.Message;
                    // A thrown send is handled like a returned error: an error event plus a revert
                    // of the message already shown.
                    TrySend("chat.error", new { text = relayError, msgId, chatId = targetChatId });
                    TrySend("chat.messageReverted", new { text, msgId, chatId = targetChatId });
                    tcs.TrySetResult(true);
                }
                finally
                {
                    // `finally` runs on every path after the lock was acquired. It unsubscribes,
                    // disposes registrations, releases the lock while tolerating disposal, and
                    // deletes temp files unless the session queued them.
                    if (sessionCli != null)
                    {
                        if (hText != null) sessionCli.OnTextDelta -= hText;
                        if (hThink != null) sessionCli.OnThinkingDelta -= hThink;
                        if (hTool != null) sessionCli.OnToolUseStarted -= hTool;
                        if (hToolRes != null) sessionCli.OnToolResult -= hToolRes;
                        if (hBlockStart != null) sessionCli.OnTextBlockStart -= hBlockStart;
                        if (hMsgStart != null) sessionCli.OnMessageStarted -= hMsgStart;
                        if (hFile != null) sessionCli.OnFileChanged -= hFile;
                        if (hDone != null) sessionCli.OnCompleted -= hDone;
                        if (hErr != null) sessionCli.OnError -= hErr;
                    }

                    disposeReg?.Dispose();
                    projectSwitchReg?.Dispose();
                    try { sessionLock.Release(); } catch (ObjectDisposedException) { }
                    if (!attachmentsQueued) CleanupAttachmentTempFiles(base64Attachments);
                }
            });
            return Task.CompletedTask;
        }

        // Reject if already processing (reset on CLI disconnect — see OnCliDisconnected)
        if (Interlocked.CompareExchange(ref _isActiveProcessing, 1, 0) != 0)
        {
            // The flag is claimed atomically from 0 to 1, so a second main send that arrives while
            // one is running is rejected rather than queued.
            SendResponse(id, false, null, "Already processing a message");
            return Task.CompletedTask;
        }

        // With no handler the flag just claimed must be released again, or every later main send
        // would be rejected.
        var handler = OnRemoteMessageReceived;
        if (handler == null)
        {
            Interlocked.Exchange(ref _isActiveProcessing, 0);
            _activeProcessingChatId = null;
            SendResponse(id, false, null, "No message handler registered");
            return Task.CompletedTask;
        }

        // Advance processing generation — the callback checks this before resetting
        // _isActiveProcessing, preventing a stale callback from releasing the lock
        // after the safety timer has already reset it and a new message arrived.
        int gen = Interlocked.Increment(ref _processingGeneration);

        // Safety timer: reset _isActiveProcessing if the callback never fires
        var newCts = new CancellationTokenSource();
        // A new safety-timer source is swapped in, and the old one is cancelled only after the
        // echo succeeds or in the failure branch below.
        var oldCts = Interlocked.Exchange(ref _safetyTimerCts, newCts);

        // Respond immediately so the caller isn't blocked (WS receive loop must keep pumping)
        SendResponse(id, true, null, null);

        // Echo into the chat of the currently active tab
        var tabs = _tabsProvider;
        // The active tab is the one whose `Item3` is true, and its `Item1` is the chatId. With no
        // provider or no active tab, `echoChatId` is null.
        string? echoChatId = tabs?.Invoke().FirstOrDefault(t => t.Item3).Item1;
        _activeProcessingChatId = echoChatId;

        var attachNames = new List<string>();
        if (attachments != null)
            attachNames.AddRange(attachments.Select(a => a.Name));
        if (mediaRefs != null)
            attachNames.AddRange(mediaRefs.Where(m => !string.IsNullOrEmpty(m.FileName)).Select(m => m.FileName));
        var echoNames = attachNames.Count > 0 ? attachNames.ToArray() : null;
        // Unlike the targeted path, an echo failure here aborts the send and undoes all the state
        // set up above.
        try { Send("chat.userMessage", new { text, msgId, chatId = echoChatId, attachments = echoNames }); }
        catch (Exception ex)
        {
            OnError?.Invoke($"Relay echo failed: {ex.Message}");
            // Roll back the optimistic ghost bubble — echo never reached the relay
            TrySend("chat.messageReverted", new { text, msgId, chatId = echoChatId });
            // `_safetyTimerCts` is cleared only if it still holds `newCts`, so a source swapped in
            // by a later send is not overwritten.
            Interlocked.CompareExchange(ref _safetyTimerCts, null, newCts);
            CancelAndDispose(newCts);
            CancelAndDispose(oldCts);
            Interlocked.Exchange(ref _isActiveProcessing, 0);
            _activeProcessingChatId = null;
            return Task.CompletedTask;
        }

        // The previous send's safety timer is cancelled only once this send is committed.
        CancelAndDispose(oldCts);

        // Process off the WebSocket receive loop
        var timerCt = newCts.Token;
        var rawAttsForActive = attachments;
        var mediaRefsForActive = mediaRefs;
        // `newCts`, its token and `gen` are passed so the processing task can tell whether its own
        // reset of the flag still applies.
        _ = Task.Run(() => ProcessActiveSendAsync(handler, text, msgId, echoChatId, rawAttsForActive, mediaRefsForActive, newCts, timerCt, gen));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the main CLI, or a session CLI when a chatId is given. A targeted cancel leaves the
    /// main processing flag and safety timer untouched.
    /// </summary>
    private async Task HandleChatCancel(string? id, System.Text.Json.JsonElement? payload)
    {
        // Use the caller's CLI if the payload identifies a target chat so we don't
        // stop the main CLI when the relay UI is cancelling a non-foreground chat.
        var cli = _cli;
        if (cli == null)
        {
            SendResponse(id, false, null, "CLI not available");
            return;
        }

        string? targetChatId = payload.HasValue && payload.Value.TryGetProperty("chatId", out var chatEl) ? chatEl.GetString() : null;
        if (!string.IsNullOrEmpty(targetChatId))
        {
            var provider = _sessionCliProvider;
            if (provider != null)
            {
                // If the provider returns no CLI for the chat, `cli` stays the main CLI.
                var sessionCli = await provider(targetChatId).ConfigureAwait(false);
                if (sessionCli != null) cli = sessionCli;
            }
        }

        // Only cancel the safety timer and release the processing lock for the main
        // CLI cancel. Targeted cancels (team chat etc.) must not release the main lock.
        if (string.IsNullOrEmpty(targetChatId))
            CancelSafetyTimers();

        try
        {
            // The processing state is reset only after the stop completes, or in the catch, so
            // that a failed stop does not leave sends blocked.
            await cli.StopSessionAsync();
            // Only reset the main processing state for main CLI cancels. Targeted
            // cancels send chat.completed below.
            if (string.IsNullOrEmpty(targetChatId))
            {
                Interlocked.Exchange(ref _isActiveProcessing, 0);
                _activeProcessingChatId = null;
            }
            // Signal completion so the relay client resets its UI state.
            // For targeted cancels we must tag the chatId here so
            // the relay can release its echo-hold and dispatch queued peer messages.
            if (!string.IsNullOrEmpty(targetChatId))
            {
                // `aborted = true` tells the relay the reply was cut off, not finished.
                TrySend("chat.completed", new { aborted = true, chatId = targetChatId });
            }
            SendResponse(id, true, null, null);
        }
        catch (Exception ex)
        {
            // Even a failed main cancel releases the flag, so later sends are not rejected.
            if (string.IsNullOrEmpty(targetChatId))
            {
                Interlocked.Exchange(ref _isActiveProcessing, 0);
                _activeProcessingChatId = null;
            }
            OnError?.Invoke($"Cancel error: {ex.Message}");
            SendResponse(id, false, null, "Cancel failed");
        }
    }

    /// <summary>
    /// Stops any running reply and then resets the session, so the next send starts fresh.
    /// </summary>
    private async Task HandleChatNewSession(string? id)
    {
        var cli = _cli;
        if (cli == null)
        {
            SendResponse(id, false, null, "CLI not available");
            return;
        }

        try
        {
            await cli.StopSessionAsync();
            // The reset happens after the stop has completed, not while a reply may still be
            // running.
            cli.ResetSessionSync(); // force re-init on next send
            SendResponse(id, true, null, null);
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"NewSession error: {ex.Message}");
            SendResponse(id, false, null, "New session failed");
        }
    }

    /// <summary>
    /// A missing history store is answered as success with an empty list, not as an error.
    /// </summary>
    private void HandleSessionList(string? id)
    {
        var store = _chatHistory;
        if (store == null)
        {
            SendResponse(id, true, new { sessions = Array.Empty<object>() }, null);
            return;
        }

        try
        {
            // Sessions with a team role are left out. `updatedAt` uses the round-trip "o" format,
            // so the timestamp keeps its full precision and offset.
            var sessions = store.ListAll()
                .Where(s => s.TeamRole == null) // Same filter as TeamHistoryHandler.EnrichSummary
                .Select(s => new
                {
                    id = s.Id,
                    title = s.Title,
                    updatedAt = s.UpdatedAt.ToString("o"),
                    messageCount = s.MessageCount
                })
                .ToArray();

            SendResponse(id, true, new { sessions }, null);
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"SessionList error: {ex.Message}");
            SendResponse(id, false, null, "Session list failed");
        }
    }
}

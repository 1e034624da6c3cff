/*
 * Part of a partial class that carries JSON envelopes over a WebSocket between a remote client and
 * local handlers. Outgoing messages are serialized by Send into a channel read under _lock, and
 * SendLoop drains that channel onto the socket as one text frame per message. Incoming JSON goes
 * to HandleIncomingMessage, which reads type, id and payload, then dispatches by type to a
 * handler; most replies return through SendResponse carrying the request id. Push methods go
 * through TrySend so send failures become OnError reports. Static helpers merge attachment lists,
 * build carrier refs and delete temp files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using QuaraLia.Core.Services;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Services;

/// <summary>
/// WebSocket client that connects to QuaraLia Relay cloud server.
/// Allows the phone (Android app) to send messages to the desktop AI brain and receive responses.
/// </summary>
public sealed partial class RelayClientService : IDisposable
{
    /// <summary>
    /// Runs until the channel completes, the token is cancelled or the socket leaves the Open
    /// state. Cancellation ends it silently, and any other exception is reported through OnError
    /// and also ends the loop.
    /// </summary>
    private async Task SendLoop(ClientWebSocket ws, Channel<string> ch, CancellationToken ct)
    {
        try
        {
            await foreach (var message in ch.Reader.ReadAllAsync(ct))
            {
                // Breaking here leaves any messages still queued in the channel unsent.
                if (ws.State != WebSocketState.Open) break;
                // Only the log is shortened. For example, a 500-character message is logged as its
                // first 200 characters plus "...", but it is still sent in full.
                var preview = message.Length > 200 ? message[..200] + "..." : message;
                DiagnosticLogger.Log("RELAY_SEND", preview);
                // The whole message goes out as a single frame, so the receiver never sees a
                // partial text message.
                var bytes = Encoding.UTF8.GetBytes(message);
                await ws.SendAsync(new ArraySegment<byte>(bytes),
                    WebSocketMessageType.Text, endOfMessage: true, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            OnError?.Invoke($"Relay send error: {ex.Message}");
        }
    }

    /// <summary>
    /// Cancel runs before Dispose so anything watching the token sees cancellation. Errors are
    /// swallowed, so calling this on an already disposed source does not throw.
    /// </summary>
    private static void CancelAndDispose(CancellationTokenSource? cts)
    {
        if (cts == null) return;
        try { cts.Cancel(); cts.Dispose(); }
        catch (Exception) { }
    }

    /// <summary>Delete temp files saved for attachments after a relay turn completes.</summary>
    private static void CleanupAttachmentTempFiles(List<FileAttachment>? attachments)
    {
        // A null list is a no-op. Each delete has its own try, so one locked or missing file does
        // not stop the rest.
        if (attachments == null) return;
        foreach (var att in attachments)
        {
            try { if (File.Exists(att.FilePath)) File.Delete(att.FilePath); } catch { }
        }
    }

    /// <summary>Merge media-attachment resolved FileAttachments with regular base64 attachments.</summary>
    private static List<FileAttachment>? CombineAttachments(List<FileAttachment>? base64, List<FileAttachment>? media)
    {
        // When one side is empty, the other list instance is returned as is, not copied. For
        // example, null base64 and two media items returns the media list itself. Otherwise base64
        // items come first, then media.
        if (media == null || media.Count == 0) return base64;
        if (base64 == null || base64.Count == 0) return media;
        var combined = new List<FileAttachment>(base64.Count + media.Count);
        combined.AddRange(base64);
        combined.AddRange(media);
        return combined;
    }

    /// <summary>Build the outgoing carrier-ref list (mediaId + resolved local file path) from parsed refs and resolved media.</summary>
    private static List<MediaAttachmentRef>? BuildRelayCarrierRefs(
        List<MediaAttachmentRef>? parsedRefs,
        List<FileAttachment>? resolvedMedia)
    {
        // Callers get null rather than an empty list when there is nothing to carry.
        if (parsedRefs == null || parsedRefs.Count == 0) return null;
        var refs = new List<MediaAttachmentRef>(parsedRefs.Count);
        foreach (var r in parsedRefs)
        {
            // Refs whose MediaId is not a parsable GUID are dropped without any report.
            if (!Guid.TryParse(r.MediaId, out _)) continue;
            // Matching is a linear search per ref that takes the first match. A ref with no
            // resolved file still gets added, with an empty LocalPath.
            var localPath = resolvedMedia?.FirstOrDefault(a => a.MediaId == r.MediaId)?.FilePath ?? string.Empty;
            refs.Add(new MediaAttachmentRef { MediaId = r.MediaId, FileName = r.FileName, IsScreenshot = r.IsScreenshot, LocalPath = localPath });
        }
        // For example, three refs with one non-GUID id yield a list of two. If all ids are
        // invalid, the result is null.
        return refs.Count > 0 ? refs : null;
    }

    /// <summary>
    /// Deletes leftover files in the QuaraLia relay-attachments temp folder whose last write time
    /// is more than an hour old. All errors are swallowed, so this never throws.
    /// </summary>
    private static void CleanupOrphanedAttachmentFiles()
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "QuaraLia", "relay-attachments");
            if (!Directory.Exists(dir)) return;
            // For example, at 12:00 UTC, files last written before 11:00 UTC are removed and newer
            // ones are kept.
            var cutoff = DateTime.UtcNow.AddHours(-1);
            foreach (var f in Directory.EnumerateFiles(dir))
                try { if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Wraps the payload in an envelope of type, optional id and a Unix millisecond timestamp.
    /// After disposal it does nothing. Callers that must not throw go through TrySend, which
    /// catches exceptions raised here.
    /// </summary>
    private void Send(string type, object? payload = null, string? id = null)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var envelope = new { type, id, timestamp = now, payload };
        var json = JsonSerializer.Serialize(envelope, JsonDefaults.RelayPascalEnumOptions);
        Channel<string>? ch;
        // Reads the current channel reference under _lock, then writes to it outside the lock.
        lock (_lock) { ch = _sendChannel; }
        // TryWrite returns false when the channel cannot accept the item right now. The message is
        // then dropped and reported, never retried.
        if (!ch!.Writer.TryWrite(json))
            OnError?.Invoke($"Relay send queue full, message dropped: {type}");
    }

    private void SendResponse(string? requestId, bool success, object? data = null, string? error = null)
    {
        // The request id is placed both inside the payload and in the envelope id, so the client
        // can match the reply either way.
        Send("response", new { requestId, success, data, error }, requestId);
    }

    /// <summary>Clear leaked processing state when the relay WebSocket dies mid-request.</summary>
    internal void ReportSendFailure(string error)
    {
        // The flag is reset atomically before the chat id is cleared. The phone is then told
        // through TrySend, which cannot throw back into the caller.
        Interlocked.Exchange(ref _isActiveProcessing, 0);
        _activeProcessingChatId = null;
        TrySend("chat.error", new { text = error });
    }

    /// <summary>Fire-and-forget Send wrapper: a dead WebSocket must not abort the calling request handler.</summary>
    private void TrySend(string eventName, object payload)
    {
        try
        {
            // Any exception from Send, such as a serialization error, is turned into an OnError
            // report instead of propagating.
            Send(eventName, payload);
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Relay send '{eventName}' failed: {ex.Message}");
        }
    }

/// <summary>Push a thinking event to the phone for real-time display.</summary>
    internal void PushThinkingEvent(ThinkingEvent evt, string chatId)
{
    // The event type is sent as its enum name, and the timestamp uses the round-trip "o" format so
    // the client can parse it exactly.
    TrySend("chat.thinkingEvent", new
    {
        type = evt.Type.ToString(),
        caseId = evt.CaseId,
        summary = evt.Summary,
        variant = evt.Variant,
        sources = evt.Sources,
        timestamp = evt.Timestamp.ToString("o"),
        chatId
    });
}

    /// <summary>Push a user message event to the phone for live chat sync.</summary>
    internal void PushUserMessage(string text, string chatId, System.Collections.Generic.List<FileAttachment>? attachments = null)
    {
        // Generate stable ID so Vue can deduplicate optimistic bubble vs broadcast
        var messageId = Guid.NewGuid().ToString("N");
        // Only file names are sent, not file contents. Null attachments give a null
        // attachmentNames field.
        var attachmentNames = attachments?.Select(a => a.FileName).ToArray();
        TrySend("chat.userMessage", new { text, messageId, chatId, attachmentNames });
    }

    private async Task HandleIncomingMessage(string json)
    {
        // Declared outside the try so the catch block can still address its failure reply to the
        // request.
        string? id = null;
        try
        {
            // Malformed JSON throws here. The catch below then replies with a null id, because
            // none was read yet.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Both camelCase and PascalCase keys are accepted. A non-string value makes GetString
            // throw, which lands in the catch.
            var type = root.TryGetProperty("type", out var t) || root.TryGetProperty("Type", out t)
                ? t.GetString() : null;
            id = root.TryGetProperty("id", out var i) || root.TryGetProperty("Id", out i)
                ? i.GetString() : null;
            // The payload stays null when absent, and handlers receive that null directly.
            JsonElement? payload = root.TryGetProperty("payload", out var p) || root.TryGetProperty("Payload", out p)
                ? p : null;

            // Awaited handlers finish before this method returns, so such commands are processed
            // one after another by whoever awaits this method.
            switch (type)
            {
                case "relay.ping":
                    // The pong carries no id or payload.
                    Send("relay.pong");
                    break;

                case "chat.send":
                    await HandleChatSend(id, payload);
                    break;

                case "chat.cancel":
                    await HandleChatCancel(id, payload);
                    break;

                case "chat.newSession":
                    await HandleChatNewSession(id);
                    break;

                case "session.list":
                    HandleSessionList(id);
                    break;

                case "chat.restoreSession":
                    HandleRestoreSession(id, payload);
                    break;

                case "chat.listTabs":
                    HandleListTabs(id);
                    break;

                case "chat.switchTab":
                    await HandleSwitchTab(id, payload);
                    break;

                case "chat.getTabMessages":
                    await HandleGetTabMessages(id, payload);
                    break;

                case "team.getState":
                    HandleTeamGetState(id);
                    break;

                case "team.addTask":
                    HandleTeamAddTask(id, payload);
                    break;

                case "team.pauseResume":
                    HandleTeamPauseResume(id, payload);
                    break;

                case "team.answerQuestion":
                    HandleTeamAnswerQuestion(id, payload);
                    break;

                case "team.approvePlan":
                    HandleTeamApprovePlan(id, payload);
                    break;

                case "team.cancelTask":
                    HandleTeamCancelTask(id, payload);
                    break;

                case "team.retryTask":
                    HandleTeamRetryTask(id, payload);
                    break;

                case "team.deleteTask":
                    HandleTeamDeleteTask(id, payload);
                    break;

                case "team.promoteProposal":
                    HandleTeamPromoteProposal(id, payload);
                    break;

                case "inbox.list":
                    HandleInboxList(id, payload);
                    break;
                case "inbox.cancel":
                    HandleInboxCancel(id, payload);
                    break;
                case "inbox.listAll":
                    HandleInboxListAll(id);
                    break;
                case "inbox.dismiss":
                    HandleInboxDismiss(id, payload);
                    break;

                // --- Explorer & Diff handlers ---

                case "explorer.readFile":
                    await HandleReadFile(id, payload);
                    break;

                case "explorer.getTree":
                    HandleGetTree(id, payload);
                    break;

                case "explorer.writeFile":
                    await HandleWriteFile(id, payload);
                    break;

                case "diff.get":
                    await HandleDiffGet(id, payload);
                    break;

                // --- Notepad handlers ---

                case "notepad.get":
                    HandleNotepadGet(id, payload);
                    break;

                case "notepad.save":
                    HandleNotepadSave(id, payload);
                    break;

                case "notepad.list":
                    HandleNotepadList(id);
                    break;

                // --- Deploy handlers ---

                case "deploy.listScripts":
                    HandleDeployListScripts(id);
                    break;

                case "deploy.run":
                {
                    // Fire-and-forget: don't block the relay receive loop during long-running deploys.
                    var deployTask = HandleDeployRun(id, payload);
                    // The deploy task is tracked in _activeHandlers, and its continuation removes
                    // it once it finishes. Its exceptions are not caught by this method's catch
                    // block.
                    lock (_handlerLock) _activeHandlers.Add(deployTask);
                    // ExecuteSynchronously makes the removal run on the thread that completes the
                    // deploy task.
                    _ = deployTask.ContinueWith(_ => { lock (_handlerLock) _activeHandlers.Remove(deployTask); }, TaskContinuationOptions.ExecuteSynchronously);
                    break;
                }

                case "deploy.cancel":
                    HandleDeployCancel(id, payload);
                    break;

                // --- Knowledge Base handlers ---

                case "kb.list":
                    HandleKbList(id);
                    break;

                case "kb.get":
                    HandleKbGet(id, payload);
                    break;

                // --- Settings handlers ---

                case "settings.get":
                    HandleSettingsGet(id);
                    break;

                case "settings.update":
                    HandleSettingsUpdate(id, payload);
                    break;

                // --- Usage handler ---

                case "usage.get":
                    HandleUsageGet(id);
                    break;

                // --- Schedule handlers (MeshScheduleService, registered on the mesh router by the host) ---

                case "schedule.create":
                // All four schedule commands share one forwarding call, which passes the original
                // type string along.
                case "schedule.list":
                case "schedule.update":
                case "schedule.cancel":
                    ForwardToMesh(id, type, payload);
                    break;

                // --- Anomaly reporting handler ---
                case "anomaly.report":
                    HandleAnomalyReport(id, payload);
                    break;

                // --- SubChat / Ref Chat handlers ---

                case "subchat.list":
                    await HandleSubChatListAsync(id);
                    break;

                // --- State snapshot handler ---
                case "state.getSnapshot":
                    await HandleStateSnapshotAsync(id);
                    break;

                default:
                    // The unrecognized type is echoed back. A missing type produces "Unknown
                    // command: " with nothing after it.
                    SendResponse(id, false, error: $"Unknown command: {type}");
                    break;
            }
        }
        catch (Exception ex)
        {
            // The exception text goes only to OnError. The client receives just a generic failure
            // message with the request id.
            OnError?.Invoke($"Command handler error: {ex.Message}");
            SendResponse(id, false, error: "Internal error processing command");
        }
    }
}

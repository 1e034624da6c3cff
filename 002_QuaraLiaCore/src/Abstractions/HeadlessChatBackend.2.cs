/*
 * Connects a UI-facing chat interface to a remote chat session that runs over a shared
 * command-and-event connection. Outgoing calls read the current session id under a lock, build
 * JSON params and send a command, mostly without waiting; SendCommandSafeAsync turns any failure
 * into OnError. Incoming event frames are filtered by session id and translated into typed events.
 * EnsureSessionAsync creates the session id lazily behind a semaphore, and it is cleared on
 * disconnect, on reconnect and on a working-directory change. A CLI conversation id taken from
 * completed messages is kept so that a reconnect can resume it.
 */
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Abstractions;

/// <summary>
/// Device-side chat backend for the headless engine: an <see cref="IChatBackend"/>
/// that drives a Mac session over the shared headless connection owned by
/// <see cref="HeadlessConnectionPool"/>.
///
/// This backend owns NO TCP connection and NO reconnect loop — all of that lives
/// in the pool's shared connection. What remains here is the chat wire
/// surface: lazily obtain a Mac `chat.newSession`, forward text/cancel/control-
/// response as headless commands, and translate headless event frames back into
/// the typed <see cref="IChatBackend"/> event surface the UI observes.
/// </summary>
public sealed class HeadlessChatBackend : IChatBackend, IDisposable
{
    /// <summary>
    /// Not owned here: Dispose only unsubscribes from this connection and never closes it.
    /// </summary>
    private readonly ISharedHeadlessConnection _conn;
    /// <summary>
    /// Serializes session creation so that concurrent sends cannot each create a remote session; it
    /// is a semaphore because creation awaits network calls, and a lock cannot be held across an
    /// await.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);
    /// <summary>
    /// Guards every mutable session field and both request-id sets; it is held only for short reads
    /// and writes, never across an await or while events are raised.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// If this changes while a session is live, the next EnsureSessionAsync ends that session and
    /// creates one for the new directory.
    /// </summary>
    private string _workingDirectory;
    private readonly string _claudeExePath;
    private string _modelOverride;
    private string _effortLevel;

    // Mac chat session state. Dropped together across a connection loss and
    // recreated on the next send against the reconnected worker.
    private string _meshSessionId;
    /// <summary>
    /// The directory the current _meshSessionId was created for; comparing it with
    /// _workingDirectory is how a directory change is detected.
    /// </summary>
    private string _sessionWorkingDirectory;
    /// <summary>
    /// The CLI conversation id, set by RestoreSession or by a message.completed frame that carries
    /// cliSessionId, and exposed through SessionId.
    /// </summary>
    private string _cliSessionId;
    /// <summary>
    /// The directory in effect when _cliSessionId was last learned; OnConnectionRestored resumes
    /// that conversation only if this still matches.
    /// </summary>
    private string _cliSessionWorkingDirectory;
    /// <summary>
    /// Used once: the next successful session creation clears it.
    /// </summary>
    private string _restoreCliSessionId;
    /// <summary>
    /// Volatile so that event handlers on connection threads see Dispose without taking the lock.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked; 1 means an error has already been
    /// raised for the current drop, and a reconnect resets it to 0.
    /// </summary>
    private int _dropErrorRaised;

    /// <summary>
    /// Ids of pending AskUserQuestion prompts; SendControlResponse checks membership here to pick
    /// the wire payload.
    /// </summary>
    private readonly HashSet<string> _questionRequestIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending tool-permission request ids, removed when answered or superseded.
    /// </summary>
    private readonly HashSet<string> _controlRequestIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Subscribes to the connection at once, so the connection holds a reference to this backend
    /// until Dispose unsubscribes.
    /// </summary>
    public HeadlessChatBackend(ISharedHeadlessConnection conn, string workingDirectory, string claudeExePath,
                               string modelOverride, string effortLevel)
    {
        _conn = conn;
        _workingDirectory = workingDirectory;
        _claudeExePath = claudeExePath;
        _modelOverride = modelOverride;
        _effortLevel = effortLevel;

        // Frames can arrive before any session exists; OnClientEvent drops them while
        // _meshSessionId is null.
        _conn.OnEvent += OnClientEvent;
        _conn.OnDisconnected += OnConnectionDropped;
        _conn.OnReconnected += OnConnectionRestored;
    }

    // ── Events ────────────────────────────────────────────────────────
    public event Action OnTextBlockStart;
    public event Action<string> OnTextDelta;
    public event Action<string> OnThinkingDelta;
    public event Action<string, string, string> OnToolUseStarted;
    public event Action<string, string, string> OnToolResult;
    public event Action<ResultData> OnCompleted;
    public event Action<string> OnError;
    public event Action<string, string, string, JsonElement> OnControlRequest;
    public event Action<string> OnFileChanged;
    public event Action<string, int, int, int> OnMessageStarted;
    public event Action<int, int, int?, double, string> OnApiRetry;
    public event Action OnRateLimitDetected;
    public event Action<string> OnCompactionDetected;
    public event Action<string> OnSystemNotification;
    public event Action OnAuthenticationError;
    public event Action<string, string, List<string>> OnSessionStarted;
    public event Action<int> OnStreamStalled;
    public event Action OnStreamResumed;

    // ── IChatBackend properties ───────────────────────────────────────
    public string ModelOverride
    {
        get { lock (_lock) return _modelOverride; }
        set
        {
            string sid;
            // Stores the value and captures the session id in one lock, so the setModel command
            // targets the session that was live when the value was set.
            lock (_lock) { _modelOverride = value; sid = _meshSessionId; }
            // With no live session the value is only stored, and EnsureSessionAsync sends it as
            // chat.setModel once a session is created; a null or empty value is never sent.
            if (sid != null && !string.IsNullOrEmpty(value))
                FireSessionCommand("chat.setModel", sid, w => w.WriteString("model", value));
        }
    }

    public string WorkingDirectory
    {
        get { lock (_lock) return _workingDirectory; }
        set { lock (_lock) _workingDirectory = value; }
    }

    public string SessionId
    {
        // Returns the CLI conversation id, not the remote chat session id; it stays null until
        // RestoreSession or the first message.completed that carries cliSessionId.
        get { lock (_lock) return _cliSessionId; }
    }

    public bool IsProcessRunning
    {
        // True only when a remote session id is held and the shared connection also reports itself
        // connected.
        get { lock (_lock) return _meshSessionId != null && _conn.IsConnected; }
    }

    /// <summary>Path of the CLI executable this backend was created with.</summary>
    public string ClaudeExePath => _claudeExePath;

    /// <summary>Effort level setting held by this backend.</summary>
    public string EffortLevel
    {
        get { lock (_lock) return _effortLevel; }
        set { lock (_lock) _effortLevel = value; }
    }

    // ── IChatBackend methods ──────────────────────────────────────────
    public bool SendMessage(string text, List<FileAttachment> attachments = null)
    {
        // IChatBackend contract: synchronous "accepted" result. Returning false
        // would tell the UI the message wasn't sent and trigger a retry that
        // duplicates it. Always return true and fire-and-forget the async
        // send; any failure after acceptance surfaces via OnError, matching the
        // callback-only failure contract.
        _ = SendMessageAsync(text);
        return true;
    }

    /// <summary>
    /// Gets or creates the session, then sends chat.send; exceptions from session creation,
    /// including ObjectDisposedException, go to OnError, while chat.send failures are reported
    /// inside SendCommandSafeAsync.
    /// </summary>
    private async Task SendMessageAsync(string text)
    {
        try
        {
            // Uses no cancellation token, so neither the gate wait nor session creation can be
            // cancelled from here.
            string sid = await EnsureSessionAsync(default).ConfigureAwait(false);
            await SendChatAsync(sid, text).ConfigureAwait(false);
        }
        catch (Exception ex) { RaiseError("Headless chat.send failed: " + ex.Message); }
    }

    /// <summary>
    /// Does nothing when no session is live; no local state changes, because the end of the turn
    /// arrives later as events.
    /// </summary>
    public void Cancel()
    {
        string sid;
        lock (_lock) sid = _meshSessionId;
        if (sid != null) FireSessionCommand("chat.cancel", sid);
    }

    /// <summary>
    /// Returns false only when no session is live; true means the response was queued, not
    /// acknowledged, and send failures surface through OnError.
    /// </summary>
    public bool SendControlResponse(string requestId, string behavior, string updatedInputJson = null,
                                   string toolUseId = null, string errorMessage = null)
    {
        string sid;
        bool isQuestion;
        lock (_lock)
        {
            // The classification relies on HandleAskUserQuestion having recorded the id; any id
            // not in the question set goes through the controlResponse path.
            isQuestion = _questionRequestIds.Contains(requestId);
            sid = _meshSessionId;
        }
        if (sid == null) return false;

        if (isQuestion)
        {
            // AskUserQuestion prompts travel on the dedicated answerQuestion
            // payload: allow extracts the answers, decline carries the message.
            JsonElement? answers = HeadlessWireHelpers.ExtractAnswers(updatedInputJson);
            JsonElement p = HeadlessWireHelpers.BuildParams(w =>
            {
                // The answerQuestion payload carries only the question id and no sessionId.
                w.WriteString("questionId", requestId);
                if (answers.HasValue) { w.WritePropertyName("answers"); answers.Value.WriteTo(w); }
                else { w.WriteBoolean("decline", true); if (errorMessage != null) w.WriteString("errorMessage", errorMessage); }
            });
            _ = SendCommandSafeAsync("chat.answerQuestion", p);
        }
        else
        {
            // Optional fields are left out rather than written as JSON null.
            JsonElement p = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sid);
                w.WriteString("requestId", requestId);
                w.WriteString("behavior", behavior);
                if (updatedInputJson != null) w.WriteString("updatedInputJson", updatedInputJson);
                if (toolUseId != null) w.WriteString("toolUseId", toolUseId);
                if (errorMessage != null) w.WriteString("errorMessage", errorMessage);
            });
            _ = SendCommandSafeAsync("chat.controlResponse", p);
        }

        // The prompt is answered — drop it from the superseded-tracking sets.
        lock (_lock)
        {
            // Removing from both sets is harmless when the id is in only one of them.
            _questionRequestIds.Remove(requestId);
            _controlRequestIds.Remove(requestId);
        }
        return true;
    }

    // ── Session management ────────────────────────────────────────────
    public void RestoreSession(string sessionId)
    {
        // SessionId reports the new value at once, but it takes effect only when a session is next
        // created; a live session is not replaced.
        lock (_lock)
        {
            _restoreCliSessionId = sessionId;
            _cliSessionId = sessionId;
        }
    }

    /// <summary>
    /// Returns at once; StopSessionAsync clears the local session fields before its first await, so
    /// callers see no session immediately.
    /// </summary>
    public void StopSession() => _ = StopSessionAsync();

    public async Task StopSessionAsync()
    {
        string sid;
        lock (_lock)
        {
            // Clearing first means OnClientEvent drops late events from the ending session, and
            // the next send creates a new session; _cliSessionId is kept.
            sid = _meshSessionId;
            _meshSessionId = null;
            _sessionWorkingDirectory = null;
        }
        if (sid == null) return;
        JsonElement p = HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", sid));
        await SendCommandSafeAsync("chat.endSession", p).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the remote side to rebuild context on the same session; the local ids are unchanged.
    /// </summary>
    public void ClearSessionForContextRebuild()
    {
        string sid;
        lock (_lock) sid = _meshSessionId;
        if (sid != null) FireSessionCommand("chat.rebuildContext", sid);
    }

    /// <summary>
    /// Returns before the command is sent, and the session id is kept.
    /// </summary>
    public void ResetSessionSync()
    {
        string sid;
        lock (_lock) sid = _meshSessionId;
        if (sid != null) FireSessionCommand("chat.resetSession", sid);
    }

    public Task<string> RunOneShotAsync(string prompt, string systemPrompt = null, CancellationToken ct = default)
        => RunOneShotAsync(prompt, systemPrompt, null, ct);

    /// <summary>
    /// May create a session, then awaits the chat.oneShot reply; unlike the fire-and-forget
    /// commands, exceptions propagate to the caller, and a non-ok reply or a missing string text
    /// yields an empty string.
    /// </summary>
    public async Task<string> RunOneShotAsync(string prompt, string systemPrompt, string modelCliValue,
                                              CancellationToken ct = default)
    {
        // The caller's token covers the gate wait and session creation as well as the command.
        string sid = await EnsureSessionAsync(ct).ConfigureAwait(false);
        JsonElement p = HeadlessWireHelpers.BuildParams(w =>
        {
            w.WriteString("sessionId", sid);
            w.WriteString("text", prompt);
            if (systemPrompt != null) w.WriteString("systemPrompt", systemPrompt);
            if (modelCliValue != null) w.WriteString("model", modelCliValue);
        });
        JsonElement resp = await _conn.SendCommandAsync("chat.oneShot", p, ct).ConfigureAwait(false);
        if (HeadlessWireHelpers.IsOk(resp)
            && resp.TryGetProperty("data", out var data)
            && data.TryGetProperty("text", out var txt) && txt.ValueKind == JsonValueKind.String)
            return txt.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Blocks the calling thread while it waits for the reply; a missing session, a failure, a
    /// timeout or a non-string snapshot all return null and are only logged, never sent to OnError.
    /// </summary>
    public string GetFileSnapshot(string filePath)
    {
        string sid;
        lock (_lock) sid = _meshSessionId;
        if (sid == null) return null;
        try
        {
            JsonElement p = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sid);
                w.WriteString("filePath", filePath);
            });
            // The token cancels after two seconds; a resulting cancellation exception is caught
            // below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            JsonElement resp = _conn.SendCommandAsync("chat.getFileSnapshot", p, cts.Token).GetAwaiter().GetResult();
            if (HeadlessWireHelpers.IsOk(resp)
                && resp.TryGetProperty("data", out var data)
                && data.TryGetProperty("snapshot", out var snap) && snap.ValueKind == JsonValueKind.String)
                return snap.GetString();
            return null;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", "Headless chat.getFileSnapshot failed: " + ex.Message);
            return null;
        }
    }

    public void ClearFileSnapshots()
    {
        string sid;
        lock (_lock) sid = _meshSessionId;
        if (sid != null) FireSessionCommand("chat.clearFileSnapshots", sid);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unsubscribing first stops event forwarding and drop/reconnect handling before the
        // session is ended.
        _conn.OnEvent -= OnClientEvent;
        _conn.OnDisconnected -= OnConnectionDropped;
        _conn.OnReconnected -= OnConnectionRestored;

        string sid;
        // The id is taken out under the lock; a creation that is still in flight is handled by the
        // disposed check in EnsureSessionAsync.
        lock (_lock) { sid = _meshSessionId; _meshSessionId = null; }
        if (sid != null)
        {
            JsonElement p = HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", sid));
            // Not awaited, so Dispose returns before endSession is answered.
            _ = SendCommandSafeAsync("chat.endSession", p);
        }
    }

    // ── Session creation ──────────────────────────────────────────────

    /// <summary>
    /// Returns the Mac chat <c>sessionId</c> for the current working directory,
    /// creating one on first use (or after a directory change / connection loss).
    /// </summary>
    private async Task<string> EnsureSessionAsync(CancellationToken ct)
    {
        // Fast path that skips the semaphore when a session already exists for the current
        // directory.
        lock (_lock)
        {
            if (_meshSessionId != null && _sessionWorkingDirectory == _workingDirectory)
                return _meshSessionId;
        }

        // After the gate is acquired the state is read again, because another caller may have
        // created the session while this one waited.
        await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string wd, existing, sessionWd, restore, model;
            lock (_lock)
            {
                wd = _workingDirectory;
                existing = _meshSessionId;
                sessionWd = _sessionWorkingDirectory;
                restore = _restoreCliSessionId;
                model = _modelOverride;
            }
            // For example, with two sends at once the first creates session S; the second waits,
            // then reads S with a matching directory and returns S.
            if (existing != null && sessionWd == wd)
                return existing;

            // Working directory changed: retire the stale sid before creating a
            // fresh one, so only one session ever drives this client.
            if (existing != null)
            {
                // Cleared before the endSession await so that events from the old session are
                // ignored during the swap.
                lock (_lock) { _meshSessionId = null; _sessionWorkingDirectory = null; }
                await SendCommandSafeAsync("chat.endSession",
                    HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", existing))).ConfigureAwait(false);
            }

            // A restore id is used only when no session existed; for example,
            // RestoreSession("abc") followed by the first send issues session.resume with
            // cliSessionId abc, whereas a directory change always starts a new chat.
            string id = await CreateMeshSessionAsync(wd, existing == null ? restore : null, ct).ConfigureAwait(false);
            bool orphaned;
            lock (_lock)
            {
                // Dispose may have run during the await; if so, the new id is not stored, the new
                // session is ended, and the caller receives ObjectDisposedException.
                orphaned = _disposed;
                if (!orphaned)
                {
                    _meshSessionId = id;
                    _sessionWorkingDirectory = wd;
                    _restoreCliSessionId = null;
                }
            }
            if (orphaned)
            {
                await SendCommandSafeAsync("chat.endSession",
                    HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", id))).ConfigureAwait(false);
                throw new ObjectDisposedException(nameof(HeadlessChatBackend));
            }

            // Applies a model set before the session existed; a failure here is reported through
            // OnError and is not thrown.
            if (!string.IsNullOrEmpty(model))
            {
                await SendCommandSafeAsync("chat.setModel",
                    HeadlessWireHelpers.BuildParams(w => { w.WriteString("sessionId", id); w.WriteString("model", model); }))
                    .ConfigureAwait(false);
            }
            return id;
        }
        finally { _sessionGate.Release(); }
    }

    /// <summary>
    /// Creates the Mac-side chat session over the shared connection:
    /// <c>chat.newSession</c>, or <c>session.resume</c> when restoring a CLI
    /// conversation.
    /// </summary>
    private async Task<string> CreateMeshSessionAsync(string wd, string restore, CancellationToken ct)
    {
        string method;
        JsonElement p;
        if (restore != null)
        {
            method = "session.resume";
            p = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("cliSessionId", restore);
                if (wd != null) w.WriteString("workingDirectory", wd);
            });
        }
        else
        {
            method = "chat.newSession";
            p = HeadlessWireHelpers.BuildParams(w =>
            {
                if (wd != null) w.WriteString("workingDirectory", wd);
                // Only new sessions request forwarded control requests, which arrive as
                // control.request frames for HandleControlRequest; the resume params omit this
                // flag.
                w.WriteBoolean("forwardControlRequests", true);
            });
        }
        JsonElement resp = await _conn.SendCommandAsync(method, p, ct).ConfigureAwait(false);
        // A non-ok reply throws with the extracted error; a JSON null sessionId throws below, and
        // GetProperty throws if data or sessionId is absent.
        if (!HeadlessWireHelpers.IsOk(resp)) throw new InvalidOperationException(HeadlessWireHelpers.ExtractError(resp, method));
        return resp.GetProperty("data").GetProperty("sessionId").GetString()
               ?? throw new InvalidOperationException("Headless '" + method + "' returned no sessionId.");
    }

    /// <summary>
    /// The returned task does not fault, because SendCommandSafeAsync catches and reports every
    /// failure.
    /// </summary>
    private Task SendChatAsync(string sessionId, string text)
    {
        JsonElement p = HeadlessWireHelpers.BuildParams(w => { w.WriteString("sessionId", sessionId); w.WriteString("text", text); });
        return SendCommandSafeAsync("chat.send", p);
    }

    // ── Connection lifecycle ──────────────────────────────────────────

    /// <summary>
    /// The shared headless connection dropped (reconnect is the pool's job, not
    /// this backend's). Retire the old Mac session so the next send mints a
    /// fresh one against the reconnected worker, and surface a user-visible
    /// error since the in-flight turn was interrupted.
    /// </summary>
    private void OnConnectionDropped(Exception ex)
    {
        if (_disposed) return;
        lock (_lock)
        {
            // With no live session there is no turn to interrupt, so no error is raised and the
            // flag is left unchanged.
            if (_meshSessionId == null) return;   // nothing live was using it
            _meshSessionId = null;
            _sessionWorkingDirectory = null;
        }
        // Only the first report for a drop raises an error; SendCommandSafeAsync checks the same
        // flag while disconnected, so a drop plus failed commands give a single error.
        if (Interlocked.Exchange(ref _dropErrorRaised, 1) == 0)
            RaiseError("Headless connection lost — the turn was interrupted.");
    }

    /// <summary>
    /// The pool's client reconnected. Keep the chat UI alive: the next send
    /// recreates the Mac session. Resume CLI history only for a conversation
    /// held for the current working directory; otherwise start fresh.
    /// </summary>
    private void OnConnectionRestored()
    {
        if (_disposed) return;
        // Re-arms the one-error-per-drop flag for the next drop.
        Interlocked.Exchange(ref _dropErrorRaised, 0);
        lock (_lock)
        {
            // Cleared unconditionally, so no session id from before the reconnect survives it.
            _meshSessionId = null;
            _sessionWorkingDirectory = null;
            // For example, if conversation C was learned in /a and the directory is still /a, the
            // next send resumes C; if the directory is now /b, chat.newSession is used instead.
            if (_cliSessionId != null && _cliSessionWorkingDirectory == _workingDirectory)
                _restoreCliSessionId = _cliSessionId;
        }
    }

    // ── Client event → IChatBackend event mapping ─────────────────────

    private void OnClientEvent(HeadlessEventFrame frame)
    {
        if (_disposed) return;
        lock (_lock)
        {
            // Frames for other sessions on the shared connection, or for an ended session, are
            // ignored; events are raised after the lock is released.
            if (_meshSessionId == null || frame.SessionId != _meshSessionId) return;
        }
        JsonElement p = frame.Payload;
        // Frames with methods not listed below are ignored.
        switch (frame.Method)
        {
            case "text.delta":
                OnTextDelta?.Invoke(HeadlessWireHelpers.Str(p, "text"));
                break;
            case "thinking.delta":
                OnThinkingDelta?.Invoke(HeadlessWireHelpers.Str(p, "text"));
                break;
            case "text.block.start":
                OnTextBlockStart?.Invoke();
                break;
            case "tool.use.started":
                OnToolUseStarted?.Invoke(HeadlessWireHelpers.Str(p, "toolName"),
                                         HeadlessWireHelpers.Str(p, "toolUseId"),
                                         HeadlessWireHelpers.Str(p, "input"));
                break;
            case "tool.use.completed":
                OnToolResult?.Invoke(HeadlessWireHelpers.Str(p, "toolName"),
                                     HeadlessWireHelpers.Str(p, "toolUseId"),
                                     HeadlessWireHelpers.Str(p, "content"));
                break;
            case "message.started":
                OnMessageStarted?.Invoke(HeadlessWireHelpers.Str(p, "model"),
                                         HeadlessWireHelpers.Int(p, "inputTokens"),
                                         HeadlessWireHelpers.Int(p, "cacheReadTokens"),
                                         HeadlessWireHelpers.Int(p, "cacheCreationTokens"));
                break;
            case "api.retry":
                OnApiRetry?.Invoke(HeadlessWireHelpers.Int(p, "attempt"),
                                   HeadlessWireHelpers.Int(p, "maxRetries"),
                                   HeadlessWireHelpers.OptInt(p, "errorStatus"),
                                   HeadlessWireHelpers.Dbl(p, "retryDelayMs"),
                                   HeadlessWireHelpers.Str(p, "error"));
                break;
            case "compaction.detected":
                OnCompactionDetected?.Invoke(HeadlessWireHelpers.Str(p, "message"));
                break;
            case "system.notification":
                OnSystemNotification?.Invoke(HeadlessWireHelpers.Str(p, "message"));
                break;
            case "file.changed":
                OnFileChanged?.Invoke(HeadlessWireHelpers.Str(p, "filePath"));
                break;
            case "session.started":
                HandleSessionStarted(p);
                break;
            case "ratelimit.detected":
                OnRateLimitDetected?.Invoke();
                break;
            case "authentication.error":
                OnAuthenticationError?.Invoke();
                break;
            case "stream.stalled":
                OnStreamStalled?.Invoke(HeadlessWireHelpers.Int(p, "seconds"));
                break;
            case "stream.resumed":
                OnStreamResumed?.Invoke();
                break;
            case "message.completed":
                HandleMessageCompleted(p);
                break;
            case "error.raised":
                OnError?.Invoke(HeadlessWireHelpers.Str(p, "message"));
                break;
            case "ask.user.question":
                HandleAskUserQuestion(p);
                break;
            case "control.request":
                HandleControlRequest(p);
                break;
            case "question.superseded":
                // Removes the prompt from tracking only; the UI is not notified here.
                lock (_lock) _questionRequestIds.Remove(HeadlessWireHelpers.Str(p, "questionId"));
                break;
            case "control.request.superseded":
                lock (_lock) _controlRequestIds.Remove(HeadlessWireHelpers.Str(p, "requestId"));
                break;
        }
    }

    private void HandleSessionStarted(JsonElement p)
    {
        string cliSid;
        // Reports the CLI conversation id if one is known, otherwise the remote session id,
        // otherwise an empty string.
        lock (_lock) cliSid = _cliSessionId ?? _meshSessionId ?? "";
        var tools = new List<string>();
        // Only string entries of a tools array are kept; a missing or non-array value gives an
        // empty list.
        if (p.TryGetProperty("tools", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var t in arr.EnumerateArray()) if (t.ValueKind == JsonValueKind.String) tools.Add(t.GetString() ?? "");
        OnSessionStarted?.Invoke(cliSid, HeadlessWireHelpers.Str(p, "model"), tools);
    }

    private void HandleMessageCompleted(JsonElement p)
    {
        // When present, the CLI id is stored together with the directory of the session that
        // produced it, which makes a resume after reconnect possible.
        string cliSid = HeadlessWireHelpers.OptStr(p, "cliSessionId");
        if (cliSid != null)
        {
            lock (_lock) { _cliSessionId = cliSid; _cliSessionWorkingDirectory = _sessionWorkingDirectory; }
        }
        string model = HeadlessWireHelpers.OptStr(p, "model");
        // True only for a JSON true literal; an absent field or any other value means false.
        bool isError = p.TryGetProperty("isError", out var ie) && ie.ValueKind == JsonValueKind.True;
        string text = HeadlessWireHelpers.Str(p, "text");
        int inTok = 0, outTok = 0;
        if (p.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
        {
            inTok = HeadlessWireHelpers.Int(u, "inputTokens");
            outTok = HeadlessWireHelpers.Int(u, "outputTokens");
        }
        // Fills only the CLI id (which may be null), model, token counts, error flag and text;
        // every other numeric field is zero.
        OnCompleted?.Invoke(new ResultData(cliSid, model, inTok, outTok, 0, 0, 0, 0, 0, 0, 0, isError, null, text, null));
    }

    private void HandleAskUserQuestion(JsonElement p)
    {
        string qid = HeadlessWireHelpers.Str(p, "questionId");
        // Recorded before the event is raised, so a handler that answers immediately is still
        // treated as answering a question.
        lock (_lock) _questionRequestIds.Add(qid);
        // Uses the fixed tool name AskUserQuestion and an empty tool-use id, and passes the whole
        // payload as the input.
        OnControlRequest?.Invoke(qid, "AskUserQuestion", "", p);
    }

    private void HandleControlRequest(JsonElement p)
    {
        string reqId = HeadlessWireHelpers.Str(p, "requestId");
        // Recorded before OnControlRequest is raised, so a handler that answers synchronously
        // finds the id and SendControlResponse can remove it.
        lock (_lock) _controlRequestIds.Add(reqId);
        // Forward the tool input element if present, otherwise the whole payload.
        JsonElement input = p.TryGetProperty("input", out var inp) ? inp : p;
        OnControlRequest?.Invoke(reqId,
                                 HeadlessWireHelpers.Str(p, "toolName"),
                                 HeadlessWireHelpers.Str(p, "toolUseId"),
                                 input);
    }

    private void FireSessionCommand(string method, string sessionId, Action<Utf8JsonWriter> extra = null)
    {
        // Every session command puts sessionId first, and the optional writer adds further fields
        // after it.
        JsonElement p = HeadlessWireHelpers.BuildParams(w => { w.WriteString("sessionId", sessionId); extra?.Invoke(w); });
        _ = SendCommandSafeAsync(method, p);
    }

    /// <summary>
    /// Catches every exception so callers can discard the task; a non-ok reply always raises
    /// OnError, while exceptions raise it whenever connected, or only once per drop while
    /// disconnected.
    /// </summary>
    private async Task SendCommandSafeAsync(string method, JsonElement @params)
    {
        try
        {
            JsonElement resp = await _conn.SendCommandAsync(method, @params).ConfigureAwait(false);
            if (!HeadlessWireHelpers.IsOk(resp))
            {
                string err = HeadlessWireHelpers.ExtractError(resp, method);
                CoreDiagnostics.Log("MESH", err);
                RaiseError(err);
            }
        }
        catch (Exception ex)
        {
            string msg = "Headless '" + method + "' failed: " + ex.Message;
            CoreDiagnostics.Log("MESH", msg);
            // While disconnected, raise at most one error per drop (shared with
            // OnConnectionDropped) instead of one per failed command.
            if (_conn.IsConnected) RaiseError(msg);
            else if (Interlocked.Exchange(ref _dropErrorRaised, 1) == 0) RaiseError(msg);
        }
    }

    private void RaiseError(string message)
    {
        // Handler exceptions are swallowed so that a failing UI handler cannot break the send path
        // or the event dispatch.
        try { OnError?.Invoke(message); } catch { /* don't let UI errors leak back */ }
    }
}

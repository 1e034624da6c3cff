/*
 * Adapts one chat session to a shared headless connection. Each instance lazily opens a
 * server-side session, sends turns and control replies as JSON commands, and turns incoming event
 * frames for its own session id into the chat backend's events. EnsureSessionAsync is the only
 * place a session id is stored; it runs under a semaphore and records the id, its working
 * directory and any pending resume id under _lock, which the other members read before sending.
 * Connection drop and restore clear the session id so the next send recreates it, resuming the
 * last CLI session id when it belongs to the same working directory. Most verbs go fire-and-forget
 * through SendCommandSafeAsync, which reports failures via OnError with at most one
 * exception-driven error per connection drop, and HeadlessWireHelpers builds params and reads
 * result fields with empty, zero or null defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Abstractions
{
    /// <summary>
    /// <see cref="ICliChatBackend"/> over a shared headless connection
    /// (<see cref="ISharedHeadlessConnection"/>). One instance = one chat
    /// session (one <c>chat.*</c> umbilical session in the shared
    /// <c>mesh.headless</c> process). The ViewModel shape is identical to
    /// the CLI-process backend: it still streams deltas and handles control
    /// requests — but each turn goes over the shared connection, so many
    /// concurrent chats share one CLI runtime instead of each owning a process.
    /// </summary>
    public sealed class HeadlessCliBackend : ICliChatBackend
    {
        /// <summary>
        /// Shared with other backends: this class only subscribes to its events and sends commands
        /// through it, and Dispose unsubscribes without closing it.
        /// </summary>
        private readonly ISharedHeadlessConnection _conn;
        /// <summary>
        /// Fixed for the instance's lifetime and compared against _sessionWorkingDirectory and
        /// _cliSessionWorkingDirectory to decide whether an existing session or CLI session id may
        /// be reused.
        /// </summary>
        private readonly string _workingDirectory;
        private readonly string _claudeExePath;
        /// <summary>
        /// These read-only options are written into every session.resume and chat.newSession by
        /// WriteConstructionParams, so they apply only when a session is created.
        /// </summary>
        private readonly string? _systemPrompt;
        private readonly bool _appendSystemPrompt;
        private readonly IReadOnlyList<string>? _disallowedTools;
        private readonly bool _dangerouslySkipPermissions;

        /// <summary>
        /// Guarded by _lock: the setter pushes a change live to a running session and
        /// WriteConstructionParams also uses it for sessions created later.
        /// </summary>
        private string? _modelOverride;
        /// <summary>
        /// Null means no server session; set only in EnsureSessionAsync and cleared by stop,
        /// dispose, drop, restore or a working-directory change, always under _lock.
        /// </summary>
        private string? _meshSessionId;        // current umbilical session
        /// <summary>
        /// Working directory the current session was created for; EnsureSessionAsync reuses the
        /// session only while this equals _workingDirectory.
        /// </summary>
        private string? _sessionWorkingDirectory;
        private string? _cliSessionId;         // last CLI session id seen (claudeSessionId)
        private string? _cliSessionWorkingDirectory; // workingDirectory the CLI session belongs to
        /// <summary>
        /// Consumed by the next session created when no previous session existed, and cleared once
        /// that new id has been stored.
        /// </summary>
        private string? _restoreCliSessionId;  // pending resume on next session create

        /// <summary>
        /// Volatile so event handlers running on other threads see disposal without taking _lock;
        /// EnsureSessionAsync also re-reads it under _lock after the create roundtrip.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Held across the awaited end and create roundtrips, which the plain _lock cannot span.
        /// </summary>
        private readonly SemaphoreSlim _sessionGate = new(1, 1);
        /// <summary>
        /// Guards the mutable session fields and both request-id sets; it is released before any
        /// await and before events are raised.
        /// </summary>
        private readonly object _lock = new();

        // requestId correlation, mirroring CliChatBackend._questionRequestIds
        // / _controlRequestIds.
        private readonly HashSet<string> _questionRequestIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Filled by incoming events and emptied by SendControlResponse or a superseded event;
        /// SendControlResponse routes a reply by membership in _questionRequestIds, treating any
        /// other id as a permission request.
        /// </summary>
        private readonly HashSet<string> _controlRequestIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked: the first drop error sets it to 1 and
        /// OnConnectionRestored resets it to 0, so exception-driven failures during the same outage
        /// raise nothing more.
        /// </summary>
        private int _dropErrorRaised;

        /// <summary>
        /// Stores the options and subscribes to the connection immediately; no server session
        /// exists until SendMessage or RunOneShotAsync needs one.
        /// </summary>
        public HeadlessCliBackend(
            ISharedHeadlessConnection conn,
            string workingDirectory,
            string claudeExePath = "claude",
            string? model = null,
            bool dangerouslySkipPermissions = false,
            IReadOnlyList<string>? disallowedTools = null,
            string? systemPrompt = null,
            bool appendSystemPrompt = true)
        {
            _conn = conn;
            _workingDirectory = workingDirectory;
            _claudeExePath = claudeExePath;
            _modelOverride = model;
            _dangerouslySkipPermissions = dangerouslySkipPermissions;
            _disallowedTools = disallowedTools;
            _systemPrompt = systemPrompt;
            _appendSystemPrompt = appendSystemPrompt;

            // Frames for every session on the connection arrive here; OnClientEvent filters them
            // by this instance's session id.
            _conn.OnEvent += OnClientEvent;
            _conn.OnDisconnected += OnConnectionDropped;
            _conn.OnReconnected += OnConnectionRestored;
        }

        #region ICliChatBackend events

        /// <summary>
        /// Events are raised outside _lock from connection callbacks and ConfigureAwait(false)
        /// continuations, so handlers run on whatever thread delivered the frame or completed the
        /// command.
        /// </summary>
        public event Action<string>? OnTextDelta;
        public event Action<string>? OnThinkingDelta;
        public event Action<string, string, string>? OnToolUseStarted;
        public event Action<string, string, string>? OnToolResult;
        public event Action<ResultData>? OnCompleted;
        public event Action<string>? OnError;
        public event Action<string, string, string, JsonElement>? OnControlRequest;
        public event Action? OnTextBlockStart;
        public event Action<string>? OnFileChanged;
        public event Action<string, string, List<string>>? OnSessionStarted;
        public event Action? OnRateLimitDetected;
        public event Action? OnAuthenticationError;
        public event Action<int>? OnStreamStalled;
        public event Action? OnStreamResumed;
        public event Action<string, int, int, int>? OnMessageStarted;
        public event Action<int, int, int?, double, string?>? OnApiRetry;
        public event Action<string>? OnCompactionDetected;
        public event Action<string>? OnSystemNotification;

        #endregion

        #region ICliChatBackend state

        /// <summary>
        /// Last CLI session id reported by message.completed or set by RestoreSession; it outlives
        /// individual mesh sessions and is cleared only by rebuild and reset.
        /// </summary>
        public string? CliSessionId
        {
            get { lock (_lock) return _cliSessionId; }
        }

        /// <summary>
        /// True while the shared connection is alive and this chat still
        /// holds an umbilical session on it. There is no per-chat process
        /// any more — the shared <c>mesh.headless</c> process is the process.
        /// </summary>
        public bool IsProcessAlive
        {
            get
            {
                lock (_lock)
                {
                    // Both checks are needed: a drop or restore clears the id, and the connection
                    // can be up before any session has been created.
                    return _meshSessionId != null && _conn.IsConnected;
                }
            }
        }

        /// <summary>
        /// No process id is reported, even while IsProcessAlive is true.
        /// </summary>
        public int? ProcessId => null;

        public string? ModelOverride
        {
            get { lock (_lock) return _modelOverride; }
            // Stores the model first, then sends chat.setModel only if a session exists and the
            // value is non-empty; setting null or empty only affects sessions created later.
            set
            {
                string? sid;
                lock (_lock)
                {
                    _modelOverride = value;
                    // The id is copied under the lock so the command is sent after releasing it.
                    sid = _meshSessionId;
                }

                // Mirrors CliChatBackend: if the session is already running,
                // switch live via the mesh-native model command.
                if (sid != null && !string.IsNullOrEmpty(value))
                {
                    FireSessionCommand("chat.setModel", sid, w => w.WriteString("model", value!));
                }
            }
        }

        #endregion

        #region ICliChatBackend methods

        /// <summary>
        /// Returns false only when the connection is down at call time; true means the send was
        /// started, and later failures arrive through OnError instead.
        /// </summary>
        public bool SendMessage(string text)
        {
            if (!_conn.IsConnected)
                return false;

            // Not awaited; SendMessageAsync catches its own exceptions, so nothing escapes the
            // discarded task.
            _ = SendMessageAsync(text);
            return true;
        }

        /// <summary>
        /// Creates the session if needed and then sends the text; a failed create throws into this
        /// catch and becomes one error, while a failed send is reported inside
        /// SendCommandSafeAsync.
        /// </summary>
        private async Task SendMessageAsync(string text)
        {
            try
            {
                var sessionId = await EnsureSessionAsync().ConfigureAwait(false);
                await SendChatAsync(sessionId, text).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RaiseError($"Headless chat.send failed: {ex.Message}");
            }
        }

        /// <summary>
        /// No-op without a session; the cancel is not awaited and a failure surfaces through
        /// OnError.
        /// </summary>
        public void Cancel()
        {
            string? sid;
            lock (_lock) sid = _meshSessionId;
            if (sid != null)
                FireSessionCommand("chat.cancel", sid);
        }

        /// <summary>
        /// Ids recorded from ask.user.question are answered with chat.answerQuestion, all others
        /// with chat.controlResponse carrying the permission fields. Returns false only when
        /// disconnected; the command itself runs in the background.
        /// </summary>
        public bool SendControlResponse(
            string requestId,
            string behavior,
            string? updatedInputJson = null,
            string? toolUseId = null,
            string? errorMessage = null)
        {
            if (!_conn.IsConnected)
                return false;

            bool isQuestion;
            string? sid;
            lock (_lock)
            {
                isQuestion = _questionRequestIds.Contains(requestId);
                sid = _meshSessionId;
            }

            if (isQuestion)
            {
                // AskUserQuestion round-trip: answer (or decline) the awaiting
                // question. The dispatcher takes the <c>answers</c> dictionary
                // directly (not wrapped in updatedInput), so extract it from the
                // CLI-shaped {"questions": ..., "answers": {...}} envelope.
                var answers = HeadlessWireHelpers.ExtractAnswers(updatedInputJson);
                var qpar = HeadlessWireHelpers.BuildParams(w =>
                {
                    w.WriteString("questionId", requestId);
                    if (answers.HasValue)
                    {
                        w.WritePropertyName("answers");
                        answers.Value.WriteTo(w);
                    }
                    else
                    {
                        w.WriteBoolean("decline", true);
                        if (errorMessage != null)
                            w.WriteString("errorMessage", errorMessage);
                    }
                });
                // The question reply carries no sessionId; the server matches it by questionId
                // alone.
                _ = SendCommandSafeAsync("chat.answerQuestion", qpar);
            }
            else
            {
                // Permission round-trip: allow / deny.
                var cpar = HeadlessWireHelpers.BuildParams(w =>
                {
                    // sessionId is left out if the session was cleared between the request and
                    // this reply.
                    if (sid != null)
                        w.WriteString("sessionId", sid);
                    w.WriteString("requestId", requestId);
                    w.WriteString("behavior", behavior);
                    if (updatedInputJson != null)
                        w.WriteString("updatedInputJson", updatedInputJson);
                    if (toolUseId != null)
                        w.WriteString("toolUseId", toolUseId);
                    if (errorMessage != null)
                        w.WriteString("errorMessage", errorMessage);
                });
                _ = SendCommandSafeAsync("chat.controlResponse", cpar);
            }

            // Ids are forgotten as soon as the command is started, whether or not it later
            // succeeds, so a second reply with the same id is sent as a permission response.
            lock (_lock)
            {
                _questionRequestIds.Remove(requestId);
                _controlRequestIds.Remove(requestId);
            }
            return true;
        }

        /// <summary>
        /// Only records the id: the resume happens when EnsureSessionAsync next creates a session
        /// with none existing. Tying it to the construction working directory lets later stops and
        /// reconnects keep queuing it for resume.
        /// </summary>
        public void RestoreSession(string cliSessionId)
        {
            lock (_lock)
            {
                _restoreCliSessionId = cliSessionId;
                _cliSessionId = cliSessionId;
                _cliSessionWorkingDirectory = _workingDirectory;
            }
        }

        /// <summary>
        /// Fire-and-forget; the state is cleared synchronously before the first await, so a send
        /// made right after this call creates a new session.
        /// </summary>
        public void StopSession()
        {
            _ = StopSessionAsync();
        }

        private async Task StopSessionAsync()
        {
            string? sid;
            lock (_lock)
            {
                sid = _meshSessionId;
                _meshSessionId = null;
                _sessionWorkingDirectory = null;
                // Best-effort: remember which CLI session the mesh session
                // was running, so a later EnsureSession can resume the
                // conversation.
                if (_cliSessionId != null && _cliSessionWorkingDirectory == _workingDirectory)
                    _restoreCliSessionId = _cliSessionId;
            }

            // With no session there is nothing to end, so no command is sent.
            if (sid == null)
                return; // nothing to stop — skip the connect roundtrip

            var par = HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", sid));
            await SendCommandSafeAsync("chat.endSession", par).ConfigureAwait(false);
        }

        /// <summary>
        /// Forgets the CLI session id and any pending resume so no later session resumes the old
        /// conversation, then asks the server to rebuild context while keeping the current mesh
        /// session id.
        /// </summary>
        public void ClearSessionForContextRebuild()
        {
            string? sid;
            lock (_lock)
            {
                sid = _meshSessionId;
                _cliSessionId = null;
                _cliSessionWorkingDirectory = null;
                _restoreCliSessionId = null;
            }
            if (sid != null)
                FireSessionCommand("chat.rebuildContext", sid);
        }

        /// <summary>
        /// Clears the same local state as ClearSessionForContextRebuild but sends
        /// chat.resetSession; it returns without waiting for the server's answer.
        /// </summary>
        public void ResetSessionSync()
        {
            string? sid;
            lock (_lock)
            {
                sid = _meshSessionId;
                _cliSessionId = null;
                _cliSessionWorkingDirectory = null;
                _restoreCliSessionId = null;
            }
            if (sid != null)
                FireSessionCommand("chat.resetSession", sid);
        }

        /// <summary>
        /// Unlike the fire-and-forget verbs, this awaits the result and lets exceptions from
        /// session creation or the command reach the caller, including cancellation through ct. A
        /// non-ok result or a missing or non-string text yields an empty string, with no error
        /// event.
        /// </summary>
        public async Task<string> RunOneShotAsync(string prompt, string systemPrompt, string modelCliValue, CancellationToken ct = default)
        {
            var sessionId = await EnsureSessionAsync(ct).ConfigureAwait(false);
            var par = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sessionId);
                w.WriteString("text", prompt);
                // The null checks let callers omit either field even though the parameters are
                // declared non-nullable.
                if (systemPrompt != null)
                    w.WriteString("systemPrompt", systemPrompt);
                if (modelCliValue != null)
                    w.WriteString("model", modelCliValue);
            });
            var result = await _conn.SendCommandAsync("chat.oneShot", par, ct).ConfigureAwait(false);
            if (HeadlessWireHelpers.IsOk(result)
                && result.TryGetProperty("data", out var data)
                && data.TryGetProperty("text", out var text)
                && text.ValueKind == JsonValueKind.String)
            {
                return text.GetString() ?? "";
            }
            return "";
        }

        /// <summary>
        /// Never creates a session; returns null when there is no session, on a non-ok result, on a
        /// missing or non-string snapshot, and on any exception.
        /// </summary>
        public string? GetFileSnapshot(string filePath)
        {
            string? sid;
            lock (_lock) sid = _meshSessionId;
            if (sid == null)
                return null;

            try
            {
                var par = HeadlessWireHelpers.BuildParams(w =>
                {
                    w.WriteString("sessionId", sid);
                    w.WriteString("filePath", filePath);
                });
                // Sync wait with a 2s timeout; on timeout/error return null.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Blocks the calling thread on the command; the 2-second token is passed to
                // SendCommandAsync, and any exception it leads to is caught and logged below.
                var result = _conn.SendCommandAsync("chat.getFileSnapshot", par, cts.Token)
                    .GetAwaiter().GetResult();
                if (HeadlessWireHelpers.IsOk(result)
                    && result.TryGetProperty("data", out var data)
                    && data.TryGetProperty("snapshot", out var snap)
                    && snap.ValueKind == JsonValueKind.String)
                {
                    return snap.GetString();
                }
                return null;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("MESH", $"Headless chat.getFileSnapshot failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// No-op without a session; the clear is not awaited.
        /// </summary>
        public void ClearFileSnapshots()
        {
            string? sid;
            lock (_lock) sid = _meshSessionId;
            if (sid != null)
                FireSessionCommand("chat.clearFileSnapshots", sid);
        }

        /// <summary>
        /// Unsubscribes before ending the session so no new event, drop or restore callbacks reach
        /// this instance; callbacks already in flight are stopped by their own _disposed checks.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // Set before the session id is read, so an EnsureSessionAsync still creating a session
            // sees it and ends that session itself.
            _disposed = true;

            _conn.OnEvent -= OnClientEvent;
            _conn.OnDisconnected -= OnConnectionDropped;
            _conn.OnReconnected -= OnConnectionRestored;

            string? sid;
            lock (_lock)
            {
                sid = _meshSessionId;
                _meshSessionId = null;
            }

            // Best-effort detach of our umbilical session — the shared process
            // stays up for other chats. Dispose-driven teardown stays a single
            // fire-and-forget roundtrip.
            if (sid != null)
            {
                var pars = HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", sid));
                _ = SendCommandSafeAsync("chat.endSession", pars);
            }
        }

        #endregion

        /// <summary>
        /// Returns the current umbilical session id, creating one on the
        /// shared connection if needed. Serialized so concurrent first
        /// sends create exactly one session; if disposal raced session
        /// creation, the fresh session is detached again instead of orphaned.
        /// </summary>
        private async Task<string> EnsureSessionAsync(CancellationToken ct = default)
        {
            // Fast path: the common case needs no gate.
            lock (_lock)
            {
                // Reuse needs a session bound to the current working directory; anything else
                // falls through to the gated path.
                if (_meshSessionId != null && _sessionWorkingDirectory == _workingDirectory)
                    return _meshSessionId;
            }

            // The token bounds only the gate wait and the create command; the endSession sends
            // below do not take it.
            await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                string? wd;
                string? existing;
                string? existingWd;
                string? restore;
                lock (_lock)
                {
                    wd = _workingDirectory;
                    existing = _meshSessionId;
                    existingWd = _sessionWorkingDirectory;
                    restore = _restoreCliSessionId;
                }

                // Re-check under the gate: another waiter may have created it.
                if (existing != null && existingWd == wd)
                    return existing;

                // Working directory changed: detach the stale session before rebinding.
                if (existing != null)
                {
                    // Cleared before the end roundtrip so other readers stop using the stale id
                    // while this awaits.
                    lock (_lock) { _meshSessionId = null; _sessionWorkingDirectory = null; }
                    await SendCommandSafeAsync("chat.endSession",
                        HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", existing)))
                        .ConfigureAwait(false);
                }

                // The pending resume id is used only when there was no previous session; after a
                // working-directory switch a fresh chat.newSession is started instead.
                var id = await CreateMeshSessionAsync(wd, existing == null ? restore : null, ct)
                    .ConfigureAwait(false);

                bool disposedDuringCreate;
                lock (_lock)
                {
                    // Checked under the same lock as the assignment: either Dispose later reads
                    // the new id and ends it, or this sees _disposed and ends the session here, so
                    // one of the two always ends it.
                    disposedDuringCreate = _disposed;
                    if (!disposedDuringCreate)
                    {
                        _meshSessionId = id;
                        _sessionWorkingDirectory = wd;
                        // The pending resume is consumed only on success; a failed create leaves
                        // it for the next attempt.
                        _restoreCliSessionId = null;
                    }
                }

                if (disposedDuringCreate)
                {
                    await SendCommandSafeAsync("chat.endSession",
                        HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", id)))
                        .ConfigureAwait(false);
                    // SendMessageAsync turns this exception into an OnError message, while
                    // RunOneShotAsync passes it to its caller.
                    throw new ObjectDisposedException(nameof(HeadlessCliBackend));
                }

                return id;
            }
            finally
            {
                // Released on every path, including a failed create or cancellation, so later
                // callers are not blocked.
                _sessionGate.Release();
            }
        }

        /// <summary>
        /// Creates the server-side session: resumes the pending CLI session
        /// via <c>session.resume</c>, otherwise starts a fresh one via
        /// <c>chat.newSession</c>.
        /// </summary>
        private async Task<string> CreateMeshSessionAsync(
            string? workDir, string? restore, CancellationToken ct)
        {
            string method;
            JsonElement par;
            // A pending CLI session id selects session.resume; both branches share the same
            // construction params.
            if (restore != null)
            {
                method = "session.resume";
                par = HeadlessWireHelpers.BuildParams(w =>
                {
                    w.WriteString("cliSessionId", restore);
                    if (workDir != null)
                        w.WriteString("workingDirectory", workDir);
                    WriteConstructionParams(w);
                });
            }
            else
            {
                method = "chat.newSession";
                par = HeadlessWireHelpers.BuildParams(w =>
                {
                    if (workDir != null)
                        w.WriteString("workingDirectory", workDir);
                    // Chat sessions own control responses: the umbilical
                    // receives control.request events and answers them via
                    // chat.controlResponse.
                    w.WriteBoolean("forwardControlRequests", true);
                    WriteConstructionParams(w);
                });
            }

            // A non-ok result throws with the server's error message when one is present.
            var result = await _conn.SendCommandAsync(method, par, ct).ConfigureAwait(false);
            if (!HeadlessWireHelpers.IsOk(result))
                throw new InvalidOperationException(HeadlessWireHelpers.ExtractError(result, method));

            // GetProperty throws if data or sessionId is missing, and GetString throws for a
            // non-string value; a JSON null sessionId reaches the throw below.
            var sid = result.GetProperty("data").GetProperty("sessionId").GetString();
            return sid ?? throw new InvalidOperationException(
                $"Headless '{method}' returned no sessionId.");
        }

        /// <summary>
        /// Writes the shared construction params for both session.resume and
        /// chat.newSession.
        /// </summary>
        private void WriteConstructionParams(Utf8JsonWriter w)
        {
            // Read under the lock because the ModelOverride setter can run concurrently; an empty
            // model is omitted exactly like null.
            string? model;
            lock (_lock) model = _modelOverride;
            if (!string.IsNullOrEmpty(model))
                w.WriteString("model", model);
            if (_systemPrompt != null)
                w.WriteString("systemPrompt", _systemPrompt);
            // Callers may start a chat with the appended system prompt
            // turned off — the CLI backend's appendSystemPrompt:false analog.
            w.WriteBoolean("appendSystemPrompt", _appendSystemPrompt);
            // Null omits the field, while an empty list is written as an empty array.
            if (_disallowedTools != null)
            {
                w.WritePropertyName("disallowedTools");
                w.WriteStartArray();
                foreach (var t in _disallowedTools)
                    w.WriteStringValue(t);
                w.WriteEndArray();
            }
            // appendSystemPrompt and dangerouslySkipPermissions are always written, so the server
            // always receives explicit values for them.
            w.WriteBoolean("dangerouslySkipPermissions", _dangerouslySkipPermissions);
        }

        /// <summary>
        /// Only the ok flag of the command result is checked; the turn's content arrives as event
        /// frames through OnClientEvent.
        /// </summary>
        private Task SendChatAsync(string sessionId, string text)
        {
            var par = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sessionId);
                w.WriteString("text", text);
            });
            return SendCommandSafeAsync("chat.send", par);
        }

        // --- shared-connection lifecycle ---

        private void OnConnectionDropped(Exception? ex)
        {
            // A drop while no session is held returns early, so an idle chat gets no error event.
            if (_disposed) return;
            {
                // The umbilical is gone; this backend always rebinds explicitly.
                lock (_lock)
                {
                    if (_meshSessionId == null) return;
                    _meshSessionId = null;
                    _sessionWorkingDirectory = null;
                }

                // One deterministic "chat is dead" event per drop; a turn
                // awaiting ct with no further events can rely on this.
                if (Interlocked.Exchange(ref _dropErrorRaised, 1) == 0)
                    RaiseError("Headless connection lost — the turn was interrupted.");
            }
        }

        /// <summary>
        /// Connection came back with a new umbilical client on the server.
        /// Drop the now-invalid mesh ids; the next op rebinds lazily and the
        /// CLI session id carries the conversation across (<c>session.resume</c>).
        /// </summary>
        private void OnConnectionRestored()
        {
            if (_disposed) return;
            {
                // Re-arms the one-error-per-drop latch for the next outage.
                Interlocked.Exchange(ref _dropErrorRaised, 0);
                lock (_lock)
                {
                    // Clears the session even if no drop handler ran, since ids from the old
                    // connection are not valid on the new one; the CLI session id is queued for
                    // resume only when it belongs to this working directory.
                    _meshSessionId = null;
                    _sessionWorkingDirectory = null;
                    if (_cliSessionId != null && _cliSessionWorkingDirectory == _workingDirectory)
                        _restoreCliSessionId = _cliSessionId;
                }
            }
        }

        // --- event mapping (mirror of CliChatBackend.HandleSdkEvent) ---

        private void OnClientEvent(HeadlessEventFrame frame)
        {
            // Frames for other chats on the shared connection, or for a session already cleared,
            // are ignored; the check holds _lock but the handlers below run outside it.
            if (_disposed) return;
            lock (_lock)
            {
                // Session isolation: a stale session maps to no events.
                if (_meshSessionId == null || frame.SessionId != _meshSessionId)
                    return;
            }

            // The mapped events read fields through HeadlessWireHelpers, so missing or mistyped
            // fields become empty strings, zero or null.
            var p = frame.Payload;

            // Methods not listed here fall through with no effect.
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
                    OnToolUseStarted?.Invoke(
                        HeadlessWireHelpers.Str(p, "toolName"),
                        HeadlessWireHelpers.Str(p, "toolUseId"),
                        HeadlessWireHelpers.Str(p, "input"));
                    break;

                case "tool.use.completed":
                    OnToolResult?.Invoke(
                        HeadlessWireHelpers.Str(p, "toolName"),
                        HeadlessWireHelpers.Str(p, "toolUseId"),
                        HeadlessWireHelpers.Str(p, "content"));
                    break;

                case "message.started":
                    OnMessageStarted?.Invoke(
                        HeadlessWireHelpers.Str(p, "model"),
                        HeadlessWireHelpers.Int(p, "inputTokens"),
                        HeadlessWireHelpers.Int(p, "cacheReadTokens"),
                        HeadlessWireHelpers.Int(p, "cacheCreationTokens"));
                    break;

                case "api.retry":
                    OnApiRetry?.Invoke(
                        HeadlessWireHelpers.Int(p, "attempt"),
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
                {
                    // The question was answered elsewhere; forget its id.
                    var q = HeadlessWireHelpers.Str(p, "questionId");
                    lock (_lock) { _questionRequestIds.Remove(q); }
                    break;
                }

                case "control.request.superseded":
                {
                    // Same bookkeeping as question.superseded, for permission requests.
                    var r = HeadlessWireHelpers.Str(p, "requestId");
                    lock (_lock) { _controlRequestIds.Remove(r); }
                    break;
                }
            }
        }

        private void HandleSessionStarted(JsonElement p)
        {
            // Reports the CLI session id if one is known, else the mesh session id, else an empty
            // string; the payload itself is not used for the id.
            string sid;
            lock (_lock)
                sid = _cliSessionId ?? _meshSessionId ?? ""; // best-effort (CliChatBackend parity)

            var tools = new List<string>();
            // Non-string entries are skipped, and a missing or non-array tools field gives an
            // empty list.
            if (p.TryGetProperty("tools", out var ta) && ta.ValueKind == JsonValueKind.Array)
            {
                foreach (var t in ta.EnumerateArray())
                    if (t.ValueKind == JsonValueKind.String)
                        tools.Add(t.GetString() ?? "");
            }

            OnSessionStarted?.Invoke(sid, HeadlessWireHelpers.Str(p, "model"), tools);
        }

        private void HandleMessageCompleted(JsonElement p)
        {
            // Only a present string cliSessionId updates the stored id; completions without one
            // keep the previous value, so StopSession and reconnects can still resume it.
            var cliSessionId = HeadlessWireHelpers.OptStr(p, "cliSessionId");
            if (cliSessionId != null)
            {
                // Capture under the lock so it can't fuse with a concurrently
                // recreated session's working directory.
                lock (_lock)
                {
                    _cliSessionId = cliSessionId;
                    // Pairs the id with the working directory of the session that produced it,
                    // which later resume checks compare against _workingDirectory.
                    _cliSessionWorkingDirectory = _sessionWorkingDirectory;
                }
            }

            var model = HeadlessWireHelpers.OptStr(p, "model");
            // Only a JSON true counts; false, missing or string values give false.
            bool isError = p.TryGetProperty("isError", out var ie)
                           && ie.ValueKind == JsonValueKind.True;
            var text = HeadlessWireHelpers.Str(p, "text");

            // Token counts stay 0 when usage is absent or not an object; for example usage
            // {"inputTokens":120} gives input 120 and output 0.
            int input = 0, output = 0;
            if (p.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                input = HeadlessWireHelpers.Int(usage, "inputTokens");
                output = HeadlessWireHelpers.Int(usage, "outputTokens");
            }

            // The wire frame carries no cost/duration/turn-count metrics, so
            // they're nulled/zeroed.
            OnCompleted?.Invoke(new ResultData(
                CliSessionId: cliSessionId,
                Model: model,
                InputTokens: input,
                OutputTokens: output,
                CacheCreationInputTokens: 0,
                CacheReadInputTokens: 0,
                DurationMs: 0,
                ApiDurationMs: 0,
                TotalCostUsd: 0,
                NumTurns: 0,
                ContextWindowSize: 0,
                IsError: isError,
                StopReason: null,
                TextContent: text,
                Subtype: null));
        }

        private void HandleAskUserQuestion(JsonElement p)
        {
            // The question id is reused as the control request id, which is how
            // SendControlResponse later recognises the reply as an answer.
            var requestId = HeadlessWireHelpers.Str(p, "questionId");
            lock (_lock) { _questionRequestIds.Add(requestId); }

            // The ViewModel's AskUserQuestion path reads toolInput.questions
            // via TryGetProperty, so pass the whole payload — it already has
            // a `questions` array.
            OnControlRequest?.Invoke(requestId, "AskUserQuestion", "", p);
        }

        private void HandleControlRequest(JsonElement p)
        {
            var requestId = HeadlessWireHelpers.Str(p, "requestId");
            lock (_lock) { _controlRequestIds.Add(requestId); }

            // Without an input field, the whole payload is handed over as the tool input.
            if (!p.TryGetProperty("input", out var input))
                input = p;

            OnControlRequest?.Invoke(
                requestId,
                HeadlessWireHelpers.Str(p, "toolName"),
                HeadlessWireHelpers.Str(p, "toolUseId"),
                input);
        }

        // --- fire-and-forget session commands ---

        private void FireSessionCommand(string method, string sessionId, Action<Utf8JsonWriter>? extra = null)
        {
            // Combines sessionId with any extra fields into one object; chat.setModel, for
            // example, gets {"sessionId":…,"model":…}.
            var par = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sessionId);
                extra?.Invoke(w);
            });
            // Not awaited, but result-checked: a failed verb surfaces through
            // OnError instead of vanishing. Exceptions are caught inside.
            _ = SendCommandSafeAsync(method, par);
        }

        /// <summary>
        /// Never throws: a non-ok result and an exception are both logged and raised through
        /// OnError, and only exceptions while disconnected are limited to one per drop.
        /// </summary>
        private async Task SendCommandSafeAsync(string method, JsonElement @params)
        {
            try
            {
                var result = await _conn.SendCommandAsync(method, @params).ConfigureAwait(false);
                if (!HeadlessWireHelpers.IsOk(result))
                {
                    var msg = HeadlessWireHelpers.ExtractError(result, method);
                    CoreDiagnostics.Log("MESH", msg);
                    RaiseError(msg);
                }
            }
            catch (Exception ex)
            {
                var msg = $"Headless '{method}' failed: {ex.Message}";
                CoreDiagnostics.Log("MESH", msg);

                // When the connection is down, raise at most one error per
                // drop so a turn awaiting the outcome never hangs.
                if (!_conn.IsConnected)
                {
                    if (Interlocked.Exchange(ref _dropErrorRaised, 1) == 0)
                        RaiseError(msg);
                }
                else
                {
                    RaiseError(msg);
                }
            }
        }

        private void RaiseError(string message)
        {
            // Log every delivered backend error so the diagnostics log
            // records exactly what reached the consumer.
            CoreDiagnostics.Log("HEADLESS", $"backend error surfaced: {message}");
            try { OnError?.Invoke(message); } catch { /* never let subscribers break the pump */ }
        }
    }

    /// <summary>
    /// Shared payload/result helpers for the headless backend.
    /// </summary>
    internal static class HeadlessWireHelpers
    {
        /// <summary>
        /// Writes one JSON object through the callback, then parses and clones the root so the
        /// returned element stays valid after the document is disposed; an empty callback yields
        /// {}.
        /// </summary>
        public static JsonElement BuildParams(Action<Utf8JsonWriter> write)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                // The callback must write properties only; the writer throws on a bare value
                // inside the object.
                write(w);
                w.WriteEndObject();
            }
            using var doc = JsonDocument.Parse(ms.ToArray());
            return doc.RootElement.Clone();
        }

        /// <summary>
        /// updatedInputJson shape is CLI protocol ({"questions":…,
        /// "answers":{…}}); the server's answerQuestion verb takes the
        /// answers object directly.
        /// </summary>
        public static JsonElement? ExtractAnswers(string? updatedInputJson)
        {
            // Null or empty input, invalid JSON, a non-object root and a non-object answers field
            // all give null, which the caller treats as a decline.
            if (string.IsNullOrEmpty(updatedInputJson))
                return null;
            try
            {
                using var doc = JsonDocument.Parse(updatedInputJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("answers", out var a)
                    && a.ValueKind == JsonValueKind.Object)
                {
                    // Cloned because the parsed document is disposed when this method returns.
                    return a.Clone();
                }
            }
            catch (JsonException)
            {
            }
            return null;
        }

        /// <summary>
        /// A missing or non-true ok is treated as failure.
        /// </summary>
        public static bool IsOk(JsonElement result)
            => result.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Uses error.message when it is a string: {"error":{"message":"busy"}} for chat.send gives
        /// "Headless 'chat.send' failed: busy"; otherwise only the generic form is returned.
        /// </summary>
        public static string ExtractError(JsonElement result, string method)
        {
            if (result.TryGetProperty("error", out var err)
                && err.ValueKind == JsonValueKind.Object
                && err.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String)
            {
                return $"Headless '{method}' failed: {m.GetString()}";
            }
            return $"Headless '{method}' failed.";
        }

        /// <summary>
        /// Returns an empty string for a non-object, missing or non-string value, while OptStr
        /// returns null in those cases.
        /// </summary>
        public static string Str(JsonElement obj, string name)
            => obj.ValueKind == JsonValueKind.Object
               && obj.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.String
                   ? v.GetString() ?? ""
                   : "";

        public static string? OptStr(JsonElement obj, string name)
            => obj.ValueKind == JsonValueKind.Object
               && obj.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.String
                   ? v.GetString()
                   : null;

        /// <summary>
        /// Numbers that do not fit an Int32 or have a fraction, such as 3.5 or 3000000000, give 0
        /// here and null from OptInt.
        /// </summary>
        public static int Int(JsonElement obj, string name)
            => obj.ValueKind == JsonValueKind.Object
               && obj.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.Number
               && v.TryGetInt32(out var n)
                   ? n
                   : 0;

        public static int? OptInt(JsonElement obj, string name)
            => obj.ValueKind == JsonValueKind.Object
               && obj.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.Number
               && v.TryGetInt32(out var n)
                   ? n
                   : null;

        /// <summary>
        /// Any number convertible to double is returned; non-numbers and missing fields give 0.0.
        /// </summary>
        public static double Dbl(JsonElement obj, string name)
            => obj.ValueKind == JsonValueKind.Object
               && obj.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.Number
               && v.TryGetDouble(out var d)
                   ? d
                   : 0.0;
    }
}

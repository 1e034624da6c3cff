using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Abstractions
{
    /// <summary>
    /// <c>ICliChatBackend</c> adapter that drives a Claude CLI session through the
    /// daemon's headless chat API (<c>chat.*</c> methods on the control plane).
    /// The daemon owns the CLI subprocess; this backend creates/resumes the mesh
    /// session on demand.
    ///
    /// Wire frames arrive on the shared <see cref="ISharedHeadlessConnection"/>'s
    /// thread; this class subscribes to <c>OnEvent</c> and translates each event
    /// into the corresponding <c>ICliChatBackend</c> callback.
    /// </summary>
    public sealed class HeadlessCliBackend : ICliChatBackend, IDisposable
    {
        /// <summary>
        /// Not readonly, because RebindConnection swaps it under _lock.
        /// </summary>
        private ISharedHeadlessConnection _conn;

        // Guards the mutable session/restore/rebind state below — every event
        // handler (connection thread) and ICliChatBackend method (caller thread)
        // mutates these and reads them from other threads.
        private readonly object _lock = new object();
        private readonly string _workingDirectory;
        private readonly string _claudeExePath;
        private readonly string _systemPrompt;
        private readonly bool _appendSystemPrompt;
        private readonly IReadOnlyList<string>? _disallowedTools;
        private readonly bool _dangerouslySkipPermissions;
        private readonly string? _teamRole;

        private string? _modelOverride;
        private string? _meshSessionId;
        private bool _hasEverBeenAlive;
        // The wd the current mesh session was created with; an EnsureSessionAsync
        // call seeing a different wd ends that session and creates one on the new wd.
        private string? _sessionWorkingDirectory;
        private string? _cliSessionId; // last-known real provider session id (for restore)
        private string? _cliSessionWorkingDirectory; // the wd _cliSessionId is bound to
        /// <summary>
        /// Cleared at the first successful session commit.
        /// </summary>
        private string? _restoreCliSessionId; // non-null => next session creation resumes this
        private volatile bool _disposed;
        // EnsureSessionAsync serializes the slow create/resume round-trip so
        // concurrent callers create exactly ONE session.
        private readonly SemaphoreSlim _sessionGate = new(1, 1);
        // "Error already raised" latch: cleared at SendMessage/rebind/reconnect,
        // set by the first drop error.
        private int _dropErrorRaised;

        // Undelivered-send recovery: a chat.send that timed out is stashed here
        // and resent exactly once when the connection is restored. Cleared when
        // any event for the live session arrives (the host is alive again), on
        // Cancel, StopSessionAsync, rebind and give-up.
        private UndeliveredCliTurn? _undeliveredTurn;
        /// <summary>
        /// Set while a resend of the stash is running, so a second resend of the same stash returns
        /// early.
        /// </summary>
        private bool _resendInFlight;
        // SendMessage invalidation counter (guarded by _lock): bumped by
        // SendMessage, Cancel, StopSessionAsync and RebindConnection — an older
        // in-flight send's generation-guarded branch then sees a newer
        // generation and ignores itself.
        private long _currentSendGeneration;

        // Bounded retry of session establishment — at most this many total
        // attempts of the create loop per EnsureSessionAsync call when a
        // supervisor swap supersedes the connection mid-create.
        private const int EnsureSessionMaxAttempts = 3;

        // Permission requests are answered via chat.controlResponse;
        // AskUserQuestion requests via chat.answerQuestion. SendControlResponse
        // routes by which channel the pending request arrived on.
        // Mutated under _lock.
        private readonly HashSet<string> _questionRequestIds = new(StringComparer.Ordinal);
        private readonly HashSet<string> _controlRequestIds = new(StringComparer.Ordinal);

        /// <param name="conn">The shared daemon connection.</param>
        /// <param name="workingDirectory">Claude session's working directory.</param>
        /// <param name="claudeExePath">Path to the claude executable.</param>
        /// <param name="model">Optional model override.</param>
        /// <param name="dangerouslySkipPermissions">Bypass all tool permission checks (use carefully).</param>
        /// <param name="disallowedTools">Tools to block (e.g., ["WebSearch", "WebFetch"]).</param>
        /// <param name="systemPrompt">System prompt text — forwarded on session create/resume.</param>
        /// <param name="appendSystemPrompt">When true (default), system prompt is ADDED to Claude's default; when false, it replaces it.</param>
        /// <param name="teamRole">Optional Agent-Teams role — "lead" or "teammate"; null = Solo. Forwarded on session create/resume.</param>
        public HeadlessCliBackend(
            ISharedHeadlessConnection conn,
            string workingDirectory,
            string claudeExePath = "claude",
            string? model = null,
            bool dangerouslySkipPermissions = false,
            IReadOnlyList<string>? disallowedTools = null,
            string? systemPrompt = null,
            bool appendSystemPrompt = true,
            string? teamRole = null)
        {
            _conn = conn;
            _workingDirectory = workingDirectory;
            _claudeExePath = claudeExePath;
            _modelOverride = model;
            _dangerouslySkipPermissions = dangerouslySkipPermissions;
            _disallowedTools = disallowedTools;
            _systemPrompt = systemPrompt;
            _appendSystemPrompt = appendSystemPrompt;
            _teamRole = teamRole;

            // Subscriptions live until Dispose, or move to the new connection in RebindConnection.
            _conn.OnEvent += OnClientEvent;
            _conn.OnDisconnected += OnConnectionDropped;
            _conn.OnReconnected += OnConnectionRestored;
            _conn.OnGaveUp += OnConnectionGaveUp;
        }

        // ------------------------------------------------------------------
        // ICliChatBackend events
        // ------------------------------------------------------------------

        /// <summary>Fires for each incremental chunk of Claude's text response.</summary>
        public event Action<string>? OnTextDelta;
        /// <summary>Fires for each incremental chunk of Claude's extended thinking content.</summary>
        public event Action<string>? OnThinkingDelta;
        /// <summary>Fires when Claude starts using a tool (toolName, toolUseId, inputJson).</summary>
        public event Action<string, string, string>? OnToolUseStarted;
        /// <summary>Fires when a tool result is received (toolName, toolUseId, outputContent).</summary>
        public event Action<string, string, string>? OnToolResult;
        /// <summary>Fires when the result message arrives (provider session ID, model, token usage).</summary>
        public event Action<ResultData>? OnCompleted;
        /// <summary>Fires when the CLI outputs an error.</summary>
        public event Action<string>? OnError;
        /// <summary>
        /// Substrate transport fault — fires paired with <see cref="OnError"/> for
        /// connection/timeout/host faults.
        /// </summary>
        public event Action<CliTransportFault>? OnTransportFault;
        /// <summary>Fires when Claude requests tool permission: (requestId, toolName, toolUseId, inputElement).</summary>
        public event Action<string, string, string, JsonElement>? OnControlRequest;
        /// <summary>Fires at the start of a new text content block.</summary>
        public event Action? OnTextBlockStart;
        /// <summary>Fires when Claude changes a file on disk: filePath.</summary>
        public event Action<string>? OnFileChanged;
        /// <summary>Fires when the CLI session initializes: (cliSessionId, model, toolNames list).</summary>
        public event Action<string, string?, List<string>>? OnSessionStarted;
        /// <summary>Fires when Claude detects a usage/rate limit.</summary>
        public event Action? OnRateLimitDetected;
        /// <summary>Fires when a 401/403 authentication error from Anthropic is detected.</summary>
        public event Action? OnAuthenticationError;
        /// <summary>Fires when the turn's stream is declared silent past its threshold.</summary>
        public event Action<int>? OnStreamStalled;
        /// <summary>Fires when a previously-stalled turn's stream resumes.</summary>
        public event Action? OnStreamResumed;
        /// <summary>Fires at the start of each API message round-trip: (model, inputTokens, cacheReadTokens, cacheCreationTokens).</summary>
        public event Action<string, int, int, int>? OnMessageStarted;
        /// <summary>Fires when an API request fails and is about to be retried: (attempt, maxRetries, errorStatus, retryDelayMs, errorMessage).</summary>
        public event Action<int, int, int?, double, string>? OnApiRetry;
        /// <summary>Fires when Claude compacts the conversation context mid-turn.</summary>
        public event Action<string>? OnCompactionDetected;
        /// <summary>Fires for each Claude task-lifecycle line.</summary>
        public event Action<string>? OnSystemNotification;

        /// <summary>Background task started.</summary>
        public event Action<CliBackgroundTask>? OnBackgroundTaskStarted;
        /// <summary>Background task progress: (taskId, toolUses, tokens, durationMs, lastToolName).</summary>
        public event Action<string, int?, int?, double?, string?>? OnBackgroundTaskProgress;
        /// <summary>Background task updated: (taskId, statusDetail, execState).</summary>
        public event Action<string, string?, string?>? OnBackgroundTaskUpdated;
        /// <summary>Background task notification.</summary>
        public event Action<string, string, string, string?, string?>? OnBackgroundTaskNotification;
        /// <summary>Fires when the active background-task set changes.</summary>
        public event Action<IReadOnlyList<CliBackgroundTask>>? OnBackgroundTasksChanged;

        // ------------------------------------------------------------------
        // Properties
        // ------------------------------------------------------------------

        /// <summary>The Claude Code session ID.</summary>
        public string? CliSessionId { get { lock (_lock) { return _cliSessionId; } } }

        /// <summary>True when the daemon connection is alive AND a mesh session exists.</summary>
        public bool IsProcessAlive { get { lock (_lock) { return _meshSessionId != null && _conn.IsConnected; } } }
        /// <summary>True once a mesh session has been created, even if it died since.</summary>
        public bool HasEverBeenAlive { get { lock (_lock) { return _hasEverBeenAlive; } } }

        /// <summary>
        /// The LIVE connection (read under <c>_lock</c> — a supervisor swap can replace
        /// it via <see cref="RebindConnection"/>). Never null once constructed.
        /// </summary>
        internal ISharedHeadlessConnection Connection { get { lock (_lock) { return _conn; } } }
        /// <summary>True once <see cref="Dispose"/> has run.</summary>
        internal bool IsDisposed => _disposed;

        public int? ProcessId => null; // Node process is shared, not per-project.

        /// <summary>
        /// Model override — sent to the live session via <c>chat.setModel</c> when one exists.
        /// </summary>
        public string? ModelOverride
        {
            get { lock (_lock) { return _modelOverride; } }
            set
            {
                string? sid;
                // The session id is captured under the lock, and the command is sent outside it.
                lock (_lock) { _modelOverride = value; sid = _meshSessionId; }
                // A null or empty value only updates the field. Nothing is sent, and later creates
                // omit the model.
                if (sid != null && !string.IsNullOrEmpty(value))
                    FireSessionCommand("chat.setModel", sid, w => w.WriteString("model", value));
            }
        }

        private void RearmDropErrorLatch()
            => Interlocked.Exchange(ref _dropErrorRaised, 0);

        // ------------------------------------------------------------------
        // Control methods
        // ------------------------------------------------------------------

        /// <summary>Send a user message to Claude (fire-and-forget, events arrive asynchronously). Rebuilds the session if stale after a reconnect.</summary>
        public bool SendMessage(string text, IReadOnlyList<FileAttachment>? attachments = null, bool autoStart = true)
        {
            // When disconnected this returns false before minting ids or bumping the generation,
            // so nothing is stashed or resent.
            if (!_conn.IsConnected) return false;
            // Re-arming here lets a drop during this new send surface its error once more.
            RearmDropErrorLatch();
            // The frameId is "cmd-" plus the first 8 hex digits of a new Guid (for example
            // "cmd-3f2a9c1b"), and idem is a full 32-digit hex Guid. Both are minted once per user
            // action and reused by any resend.
            var frameId = "cmd-" + Guid.NewGuid().ToString("N")[..8];
            var idem = Guid.NewGuid().ToString("N");
            long generation;
            // New send → every older in-flight send's eventual timeout is ignorable.
            lock (_lock)
            {
                generation = ++_currentSendGeneration;
            }
            // Fire-and-forget. True means only that the send was dispatched, and failures arrive
            // through OnError and OnTransportFault.
            _ = SendMessageAsync(text, frameId, idem, generation);
            return true;
        }

        private async Task SendMessageAsync(string text, string frameId, string idem, long generation)
        {
            try
            {
                var sid = await EnsureSessionAsync().ConfigureAwait(false);
                await SendChatAsync(sid, text, frameId, idem).ConfigureAwait(false);
                // Confirmed — a stash for this same frame is obsolete.
                lock (_lock)
                {
                    // Only a stash for this same frame is cleared. A stash left by a different
                    // send stays pending.
                    if (_undeliveredTurn != null && _undeliveredTurn.FrameId == frameId)
                        _undeliveredTurn = null;
                }
            }
            catch (ObjectDisposedException) { } // Dispose raced an in-flight send
            catch (HeadlessTimeoutException)
            {
                // Host not responding — non-delivery is NOT proven by the timeout
                // itself. Stash for exactly-once resend on reconnect, unless a
                // newer send/cancel already superseded this one.
                lock (_lock)
                {
                    if (generation != _currentSendGeneration) return;
                    // Only one turn is ever stashed, and a newer timed-out send replaces an older
                    // stash.
                    _undeliveredTurn = new(text, frameId, idem);
                }
                CoreDiagnostics.Log("HEADLESS", $"chat.send timed out (host not responding) — stashed for exactly-once resend on reconnect.");
            }
            catch (Exception ex)
            {
                // SendChatAsync swallows its own non-timeout failures, so this branch mainly sees
                // EnsureSessionAsync failures such as a rejected create or lost swap races.
                var msg = "Headless chat.send failed: " + ex.Message;
                RaiseTransportFaultFor("chat.send", ex, msg);
                RaiseError(msg);
            }
        }

        private async Task ResendUndeliveredAsync(UndeliveredCliTurn turn)
        {
            long generation;
            lock (_lock)
            {
                // ReferenceEquals is used rather than record equality, so only this exact stash
                // instance qualifies. A second reconnect that arrives while a resend is running
                // returns here, so the turn is sent at most once at a time.
                if (!ReferenceEquals(_undeliveredTurn, turn) || _resendInFlight) return;
                _resendInFlight = true;
                // Captured before the await. Any SendMessage, Cancel, StopSessionAsync or
                // RebindConnection after this point bumps the counter and silences this resend.
                generation = _currentSendGeneration;
            }
            try
            {
                var sid = await EnsureSessionAsync().ConfigureAwait(false);
                // A newer SendMessage/Cancel that landed during the await
                // supersedes this resend.
                lock (_lock) { if (generation != _currentSendGeneration) return; }
                // The original frameId and idem are reused, so the host sees the resend as the
                // same send.
                await SendChatAsync(sid, turn.Text, turn.FrameId, turn.Idem).ConfigureAwait(false);
                lock (_lock)
                {
                    if (generation == _currentSendGeneration && ReferenceEquals(_undeliveredTurn, turn))
                        _undeliveredTurn = null;
                }
            }
            catch (ObjectDisposedException) { return; }
            catch (HeadlessTimeoutException)
            {
                // Reconnected, but the send still didn't land — stash retained
                // for the next reconnect.
                return;
            }
            catch (Exception ex)
            {
                // A non-timeout failure is reported only if nothing superseded the resend. The
                // stash is dropped so it is never retried again.
                bool raiseError = false;
                lock (_lock)
                {
                    if (generation == _currentSendGeneration)
                    {
                        if (ReferenceEquals(_undeliveredTurn, turn))
                            _undeliveredTurn = null;
                        raiseError = true;
                    }
                }
                if (raiseError)
                {
                    var msg = "Headless chat.send failed: " + ex.Message;
                    RaiseTransportFaultFor("chat.send", ex, msg);
                    RaiseError(msg);
                }
                return;
            }
            finally
            {
                // This also runs on the early superseded return inside the try. A resend that
                // timed out therefore leaves the stash eligible for the next reconnect.
                lock (_lock) _resendInFlight = false;
            }
        }

        /// <summary>Cancel the active request.</summary>
        public void Cancel()
        {
            string? sid;
            lock (_lock)
            {
                sid = _meshSessionId;
                // Cancel expires any in-flight send and drops any stashed turn,
                // so nothing user-cancelled is resent on a later reconnect.
                _undeliveredTurn = null;
                _currentSendGeneration++;
            }
            // The stash and the generation are cleared even when there is no session to cancel.
            if (sid != null) FireSessionCommand("chat.cancel", sid);
        }

        /// <summary>
        /// Send a control response (permission Allow/Deny).
        /// When the requestId arrived via the AskUserQuestion channel
        /// (<see cref="_questionRequestIds"/>), this is a question answer: the answers
        /// are extracted from updatedInputJson and sent via chat.answerQuestion as
        /// {questionId,answers} or, when there are none, {questionId,decline:true}.
        /// Other requests are sent via chat.controlResponse.
        /// </summary>
        public bool SendControlResponse(string requestId, string behavior,
            string? updatedInputJson = null, string? toolUseId = null, string? errorMessage = null)
        {
            if (!_conn.IsConnected) return false;
            bool isQuestion;
            string? sid;
            // Ids found in neither set, whether unknown or superseded, go through the
            // chat.controlResponse branch.
            lock (_lock) { isQuestion = _questionRequestIds.Contains(requestId); sid = _meshSessionId; }

            if (isQuestion)
            {
                var answers = HeadlessWireHelpers.ExtractAnswers(updatedInputJson);
                var params_ = HeadlessWireHelpers.BuildParams(w =>
                {
                    // Question answers carry only the questionId, with no sessionId. The behavior
                    // and toolUseId arguments are not used on this path.
                    w.WriteString("questionId", requestId);
                    if (answers.HasValue)
                    {
                        w.WritePropertyName("answers");
                        answers.Value.WriteTo(w);
                    }
                    else
                    {
                        w.WriteBoolean("decline", true);
                        if (errorMessage != null) w.WriteString("errorMessage", errorMessage);
                    }
                });
                _ = SendCommandSafeAsync("chat.answerQuestion", params_);
            }
            else
            {
                var params_ = HeadlessWireHelpers.BuildParams(w =>
                {
                    // The sessionId is omitted when no live session exists.
                    if (sid != null) w.WriteString("sessionId", sid);
                    w.WriteString("requestId", requestId);
                    w.WriteString("behavior", behavior);
                    if (updatedInputJson != null) w.WriteString("updatedInputJson", updatedInputJson);
                    if (toolUseId != null) w.WriteString("toolUseId", toolUseId);
                    if (errorMessage != null) w.WriteString("errorMessage", errorMessage);
                });
                _ = SendCommandSafeAsync("chat.controlResponse", params_);
            }
            // Each id is removed from both sets once a response is dispatched, whatever its
            // outcome.
            lock (_lock) { _questionRequestIds.Remove(requestId); _controlRequestIds.Remove(requestId); }
            return true;
        }

        /// <summary>
        /// Set the cliSessionId to restore on next mesh session creation.
        /// Pass null to start a fresh session.
        /// </summary>
        public void RestoreSession(string? cliSessionId)
        {
            lock (_lock)
            {
                _restoreCliSessionId = cliSessionId;
                // The reported id is bound to the current wd, so a stop or drop before the first
                // reply still re-arms the resume. message.completed rebinds it later.
                _cliSessionId = cliSessionId;
                _cliSessionWorkingDirectory = _workingDirectory;
            }
        }

        /// <summary>
        /// Swap the underlying daemon connection in place after a supervisor swap.
        /// Discards the dead mesh session id (a new one is created on demand via
        /// EnsureSessionAsync) and keeps the last-known _cliSessionId for the same
        /// wd so the next session create resumes from it. Returns false (no-op)
        /// once disposed or when the connection is unchanged.
        /// </summary>
        internal bool RebindConnection(ISharedHeadlessConnection newConn)
        {
            bool needSessionReestablish;
            lock (_lock)
            {
                // Checked under the lock. Dispose then either completes before a swap or sees the
                // swapped connection when it detaches.
                if (_disposed) return false;
                // Same-connection rebind — nothing to detach/reattach.
                if (ReferenceEquals(_conn, newConn)) return false;
                // Detach from the dead supervisor's events first.
                _conn.OnEvent -= OnClientEvent;
                _conn.OnDisconnected -= OnConnectionDropped;
                _conn.OnReconnected -= OnConnectionRestored;
                _conn.OnGaveUp -= OnConnectionGaveUp;
                _conn = newConn;
                _conn.OnEvent += OnClientEvent;
                _conn.OnDisconnected += OnConnectionDropped;
                _conn.OnReconnected += OnConnectionRestored;
                _conn.OnGaveUp += OnConnectionGaveUp;
                // The dead mesh session is forgotten without chat.endSession, since its connection
                // is gone.
                _meshSessionId = null;
                _sessionWorkingDirectory = null;
                // Any undelivered-send stash from the OLD connection dies with it.
                _undeliveredTurn = null;
                // Expire in-flight sends to the dead channel.
                _currentSendGeneration++;
                // An already-pending restore is kept. Otherwise the last cli id is reused only if
                // it is bound to this wd.
                if (_restoreCliSessionId is null && _cliSessionId != null &&
                    _cliSessionWorkingDirectory == _workingDirectory)
                    _restoreCliSessionId = _cliSessionId;
                // The session is re-established eagerly only when there is something to resume.
                // Otherwise it is created on the next send.
                needSessionReestablish = _restoreCliSessionId != null;
            }
            RearmDropErrorLatch();
            if (needSessionReestablish) _ = ReestablishAfterRebindAsync();
            return true;
        }

        private async Task ReestablishAfterRebindAsync()
        {
            try
            {
                await EnsureSessionAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                RaiseError("Headless rebind establish failed: " + ex.Message);
            }
        }

        /// <summary>End the active mesh session.</summary>
        public void StopSession()
        {
            _ = StopSessionAsync();
        }

        /// <summary>Async variant — ends the mesh session, keeping the cliSessionId for resume.</summary>
        public async Task StopSessionAsync()
        {
            string? sid;
            lock (_lock)
            {
                sid = _meshSessionId;
                _meshSessionId = null;
                _sessionWorkingDirectory = null;
                _undeliveredTurn = null; // belonged to the ended session — never replayed on a later one.
                // Invalidate any in-flight send's eventual-failure branch.
                _currentSendGeneration++;
                // Preserve the cliSessionId for resume — but ONLY within the wd it is
                // bound to.
                if (_cliSessionId != null && _cliSessionWorkingDirectory == _workingDirectory)
                    _restoreCliSessionId = _cliSessionId;
            }
            // Local state has already been reset even when there was no session to end.
            if (sid == null) return;
            var params_ = HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", sid));
            // Failures are reported through OnError by SendCommandSafeAsync, so this await does
            // not throw.
            await SendCommandSafeAsync("chat.endSession", params_).ConfigureAwait(false);
        }

        /// <summary>
        /// Clears the captured cliSessionId so the next EnsureSessionAsync creates a fresh
        /// Claude session, and asks the live session to rebuild its context.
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
            // The live session is kept, and only the resume keys are dropped.
            if (sid != null) FireSessionCommand("chat.rebuildContext", sid);
        }

        /// <summary>
        /// Clear ALL session-identity fields and ask the live session to reset, so
        /// the next spawn does not resume. Never throws — fire-and-forget.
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
            // The same as ClearSessionForContextRebuild except for the command sent to the live
            // session.
            if (sid != null) FireSessionCommand("chat.resetSession", sid);
        }

        /// <summary>
        /// One-shot prompt on the current mesh session via chat.oneShot; returns
        /// its aggregated text, or "" when the daemon returned none.
        /// </summary>
        public async Task<string> RunOneShotAsync(string prompt, string? systemPrompt, string? modelCliValue, CancellationToken ct = default)
        {
            // Creates or resumes a session if none is live. Errors from here and from the send
            // propagate to the caller.
            var sid = await EnsureSessionAsync(ct).ConfigureAwait(false);
            var params_ = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sid);
                w.WriteString("text", prompt);
                if (systemPrompt != null) w.WriteString("systemPrompt", systemPrompt);
                if (modelCliValue != null) w.WriteString("model", modelCliValue);
            });
            var result = await _conn.SendCommandAsync("chat.oneShot", params_, ct).ConfigureAwait(false);
            // Any non-ok result, or a missing or non-string text, yields "".
            if (HeadlessWireHelpers.IsOk(result) && result.TryGetProperty("data", out var data) && data.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                return t.GetString() ?? "";
            return "";
        }

        /// <summary>Returns the pre-edit file snapshot captured by the daemon, or null.</summary>
        public string? GetFileSnapshot(string filePath)
        {
            string? sid;
            lock (_lock) { sid = _meshSessionId; }
            // No session means no wire call.
            if (sid == null) return null;
            try
            {
                var params_ = HeadlessWireHelpers.BuildParams(w =>
                {
                    w.WriteString("sessionId", sid);
                    w.WriteString("filePath", filePath);
                });
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(
                    CancellationToken.None);
                // The 2-second cancel bounds how long the synchronous wait below holds the
                // caller's thread.
                cts.CancelAfter(TimeSpan.FromSeconds(2));
                // Blocks the calling thread. A cancellation or any other failure is logged and
                // becomes null.
                var result = _conn.SendCommandAsync("chat.getFileSnapshot", params_, cts.Token).GetAwaiter().GetResult();
                if (HeadlessWireHelpers.IsOk(result) && result.TryGetProperty("data", out var data) && data.TryGetProperty("content", out var snap) && snap.ValueKind == JsonValueKind.String)
                    return snap.GetString();
                return null;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("MESH", $"Headless chat.getFileSnapshot failed: {ex.Message}");
                return null;
            }
        }

        public void ClearFileSnapshots()
        {
            string? sid;
            lock (_lock) { sid = _meshSessionId; }
            if (sid != null) FireSessionCommand("chat.clearFileSnapshots", sid);
        }

        public void Dispose()
        {
            string? sid;
            lock (_lock)
            {
                // Idempotent, since only the first call detaches and ends the session.
                if (_disposed) return;
                _disposed = true;
                _conn.OnEvent -= OnClientEvent;
                _conn.OnDisconnected -= OnConnectionDropped;
                _conn.OnReconnected -= OnConnectionRestored;
                _conn.OnGaveUp -= OnConnectionGaveUp;
                sid = _meshSessionId;
                // Cleared under the lock together with _disposed, so an in-flight create sees the
                // disposal at its commit point.
                _meshSessionId = null;
            }
            if (sid != null)
            {
                var params_ = HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", sid));
                // Fire-and-forget on the connection the backend was last bound to.
                _ = SendCommandSafeAsync("chat.endSession", params_);
            }
        }

        // ------------------------------------------------------------------
        // Session lifecycle
        // ------------------------------------------------------------------

        private async Task<string> EnsureSessionAsync(CancellationToken ct = default)
        {
            // Fast path (no gate): reuse the live session on the same wd.
            string? existing0;
            string wd0;
            string? sessionWd0;
            lock (_lock) { existing0 = _meshSessionId; wd0 = _workingDirectory; sessionWd0 = _sessionWorkingDirectory; }
            if (existing0 != null &&
                sessionWd0 == wd0) // same wd, reuse the session
                return existing0;

            // WaitAsync is outside the try. A cancelled wait throws before the gate is held, so
            // Release in the finally runs only for a caller that acquired it.
            await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Serialized here: only the first caller creates, later ones
                // re-check and reuse. The connection is captured before the create
                // and re-read afterwards; if a supervisor swap replaced it
                // mid-create, the new session is abandoned with the old connection
                // and the create is retried on the new one, at most
                // EnsureSessionMaxAttempts times.
                int attempt = 1;
                while (true)
                {
                    string? existing;
                    string wd;
                    string? restore;
                    ISharedHeadlessConnection connAtCreate;
                    lock (_lock)
                    {
                        wd = _workingDirectory;
                        existing = _meshSessionId;
                        // This re-check under the gate lets callers that queued behind the first
                        // creator reuse its session rather than create another.
                        if (existing != null && _sessionWorkingDirectory == wd) return existing;
                        restore = _restoreCliSessionId;
                        connAtCreate = _conn;
                    }

                    // Close-previous-then-create when the wd changed, so the old
                    // session does not stay alive in the daemon.
                    if (existing != null)
                    {
                        // The ids are cleared before awaiting chat.endSession. OnClientEvent then
                        // drops late events from the old session instead of forwarding them.
                        lock (_lock)
                        {
                            _meshSessionId = null;
                            _sessionWorkingDirectory = null;
                        }
                        await SendCommandSafeAsync("chat.endSession",
                            HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", existing))).ConfigureAwait(false);
                    }

                    // When the wd changed and an old session was just ended, the new session is
                    // created fresh rather than resumed. The restore key applies only when no
                    // session existed at all.
                    var id = await CreateMeshSessionAsync(wd, existing == null ? restore : null, ct).ConfigureAwait(false);
                    // Commit point: re-read `_conn`. A mismatch means a supervisor
                    // swap happened mid-create; `id` is abandoned with the old
                    // connection (no endSession).
                    bool disposedRace, supersededRace;
                    // The connection and disposal state are re-read here, after the create
                    // round-trip. Disposal wins over a superseded connection, so a disposed
                    // backend never retries.
                    lock (_lock)
                    {
                        disposedRace = _disposed;
                        supersededRace = !disposedRace && !ReferenceEquals(_conn, connAtCreate);
                        if (!disposedRace && !supersededRace)
                        {
                            _meshSessionId = id;
                            _hasEverBeenAlive = true;
                            _sessionWorkingDirectory = wd;
                            _restoreCliSessionId = null; // only the first create restores
                        }
                    }
                    if (disposedRace)
                    {
                        // The session just created has no owner once the backend is disposed. It
                        // is ended here before throwing, so the throw is the only thing callers
                        // see.
                        await SendCommandSafeAsync("chat.endSession",
                            HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", id))).ConfigureAwait(false);
                        throw new ObjectDisposedException("HeadlessCliBackend");
                    }
                    // A superseded create is abandoned without chat.endSession because its
                    // connection is already gone.
                    if (!supersededRace) return id;

                    // Abandon + recreate on the new connection. `_restoreCliSessionId`
                    // was not nulled, so the next iteration resumes the same way.
                    CoreDiagnostics.Log("HEADLESS", $"CLI mesh session created on a connection a supervisor swap superseded mid-create (attempt {attempt}) — session '{id}' abandoned with the old supervisor; recreating on the new connection.");
                    // Attempts count from 1. If three creates in a row are superseded, the third
                    // raises with attempt = 3. The resume key stays set, so a later
                    // EnsureSessionAsync starts over.
                    if (attempt >= EnsureSessionMaxAttempts)
                    {
                        throw new InvalidOperationException(
                            $"Headless CLI session establish lost {attempt} races with supervisor swaps — giving up; " +
                            $"the resume key is preserved, so the next send re-establishes.");
                    }
                    attempt++;
                }
            }
            finally
            {
                _sessionGate.Release();
            }
        }

        private async Task<string> CreateMeshSessionAsync(string? wd, string? restore, CancellationToken ct)
        {
            string method;
            JsonElement? params_;
            // Resume when a restore id was given, otherwise create a new session.
            if (restore != null)
            {
                method = "session.resume";
                params_ = HeadlessWireHelpers.BuildParams(w =>
                {
                    w.WriteString("cliSessionId", restore);
                    if (wd != null) w.WriteString("workingDirectory", wd);
                    WriteConstructionParams(w);
                });
            }
            else
            {
                method = "chat.newSession";
                params_ = HeadlessWireHelpers.BuildParams(w =>
                {
                    if (wd != null) w.WriteString("workingDirectory", wd);
                    // Ask the daemon to forward the CLI's control requests to us.
                    w.WriteBoolean("forwardControlRequests", true);
                    WriteConstructionParams(w);
                });
            }

            // A timeout or transport exception propagates to EnsureSessionAsync and from there to
            // its caller.
            var result = await _conn.SendCommandAsync(method, params_, ct).ConfigureAwait(false);
            if (!HeadlessWireHelpers.IsOk(result))
                throw new InvalidOperationException(HeadlessWireHelpers.ExtractError(result, method));
            // GetProperty throws when data or sessionId is missing, and a JSON null sessionId
            // becomes the exception below.
            var data = result.GetProperty("data");
            return data.GetProperty("sessionId").GetString()
                ?? throw new InvalidOperationException($"Headless '{method}' returned no sessionId.");
        }

        /// <summary>
        /// The model is read under the lock because the ModelOverride setter can change it
        /// concurrently. The other fields are readonly.
        /// </summary>
        private void WriteConstructionParams(Utf8JsonWriter w)
        {
            string? model;
            lock (_lock) { model = _modelOverride; }
            if (!string.IsNullOrEmpty(model)) w.WriteString("model", model);
            if (_systemPrompt != null) w.WriteString("systemPrompt", _systemPrompt);
            // Sent even when no system prompt is set.
            w.WriteBoolean("appendSystemPrompt", _appendSystemPrompt);
            if (_disallowedTools != null)
            {
                w.WritePropertyName("disallowedTools");
                w.WriteStartArray();
                // An empty list is sent as an empty array. A null list leaves the key out.
                foreach (var t in _disallowedTools) w.WriteStringValue(t);
                w.WriteEndArray();
            }
            // Always send the explicit value.
            w.WriteBoolean("dangerouslySkipPermissions", _dangerouslySkipPermissions);
            if (_teamRole != null) w.WriteString("teamRole", _teamRole);
        }

        /// <summary>
        /// Send chat.send under the <b>stable per-send id</b> ({frameId,idem} minted once
        /// per user action by <see cref="SendMessage"/> and carried through resend).
        /// A timeout is rethrown to the caller, which decides about the resend.
        /// </summary>
        private async Task SendChatAsync(string sessionId, string text, string frameId, string idem)
        {
            var params_ = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sessionId);
                w.WriteString("text", text);
            });
            try
            {
                // No caller token is passed. The timeout comes from the connection as
                // HeadlessTimeoutException.
                var result = await _conn.SendCommandAsync("chat.send", params_, default, frameId, idem).ConfigureAwait(false);
                if (!HeadlessWireHelpers.IsOk(result))
                {
                    var msg = HeadlessWireHelpers.ExtractError(result, "chat.send");
                    CoreDiagnostics.Log("MESH", msg);
                    // A rejected chat.send is reported here and returns normally. SendMessageAsync
                    // then treats the frame as answered and drops any stash for it.
                    RaiseHostErrorIfRetryable(result, msg);
                    RaiseError(msg);
                }
            }
            catch (HeadlessTimeoutException)
            {
                // Only a timeout escapes. The caller decides whether to stash the turn or keep it,
                // and every other failure is reported and swallowed below.
                throw;
            }
            catch (Exception ex)
            {
                HandleSendCommandFault("chat.send", ex);
            }
        }

        // ------------------------------------------------------------------
        // Connection lifecycle
        // ------------------------------------------------------------------

        private void OnConnectionDropped(Exception ex)
        {
            if (_disposed) return;
            bool hadSession, undeliveredStashed;
            lock (_lock)
            {
                hadSession = _meshSessionId != null;
                undeliveredStashed = _undeliveredTurn != null;
                // With no session and no stash, a drop loses nothing and raises nothing.
                if (!hadSession && !undeliveredStashed) return;
                _meshSessionId = null;
                _sessionWorkingDirectory = null;
            }
            // A stashed turn is resolved by the reconnect (resend) or give-up
            // notification, not here.
            if (undeliveredStashed) return;
            // The latch lets only the first drop error per connection surface, until a send,
            // rebind or reconnect re-arms it.
            if (Interlocked.Exchange(ref _dropErrorRaised, 1) == 0)
            {
                RaiseTransportFault(new CliTransportFault(TransportFaultKind.ConnectionLost,
                    "Headless connection lost — the turn was interrupted.",
                    Origin: TransportFaultOrigin.AccountBackend));
                RaiseError("Headless connection lost — the turn was interrupted.");
            }
        }

        private void OnConnectionRestored()
        {
            if (_disposed) return;
            // New connection: the next drop may surface once more.
            Interlocked.Exchange(ref _dropErrorRaised, 0);
            UndeliveredCliTurn? resendTurn = null;
            lock (_lock)
            {
                // The daemon's sessions are treated as gone after a reconnect. The next
                // EnsureSessionAsync creates or resumes a session.
                _meshSessionId = null;
                _sessionWorkingDirectory = null;
                // Preserve the cliSessionId ONLY within its own wd.
                if (_cliSessionId != null && _cliSessionWorkingDirectory == _workingDirectory)
                    _restoreCliSessionId = _cliSessionId;
                // The stash is read under the lock. The resend reads it again and runs only if it
                // is still the same instance.
                resendTurn = _undeliveredTurn;
            }
            // Resend asynchronously — never block the supervisor's event handler.
            if (resendTurn != null) _ = ResendUndeliveredAsync(resendTurn);
        }

        // Supervisor-owned give-up: the connection can no longer deliver, so a
        // stashed turn is declared dead and reported once.
        private void OnConnectionGaveUp()
        {
            if (_disposed) return;
            bool hadTurn;
            lock (_lock)
            {
                hadTurn = _undeliveredTurn != null;
                _undeliveredTurn = null;
            }
            // Give-up reports only when a turn was actually stashed, and it shares the drop latch,
            // so at most one error surfaces.
            if (hadTurn && Interlocked.Exchange(ref _dropErrorRaised, 1) == 0)
            {
                RaiseTransportFault(new CliTransportFault(TransportFaultKind.HostTimeout,
                    "Headless host is not responding — the message was not delivered.",
                    Origin: TransportFaultOrigin.AccountBackend));
                RaiseError("Headless host is not responding — the message was not delivered.");
            }
        }

        // ------------------------------------------------------------------
        // Wire frame translation
        // ------------------------------------------------------------------

        private void OnClientEvent(HeadlessEventFrame frame)
        {
            if (_disposed) return;
            // Any event for the live session proves the host is alive, so a
            // stashed turn was delivered after all — drop the stash.
            JsonElement p;
            lock (_lock)
            {
                // Events are dropped when there is no live session or they name another session,
                // including one just ended or abandoned.
                if (_meshSessionId == null || frame.SessionId != _meshSessionId) return;
                // Callbacks below run on the connection thread, outside the lock.
                _undeliveredTurn = null;
            }
            p = frame.Payload;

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
                    // A superseded id no longer counts as a pending question in
                    // SendControlResponse.
                    lock (_lock) _questionRequestIds.Remove(HeadlessWireHelpers.Str(p, "questionId"));
                    break;
                case "control.request.superseded":
                    lock (_lock) _controlRequestIds.Remove(HeadlessWireHelpers.Str(p, "requestId"));
                    break;
            }
        }

        private void HandleSessionStarted(JsonElement p)
        {
            // Reports the known cliSessionId (or the mesh session id) without
            // overwriting _cliSessionId; the authoritative value is captured in
            // HandleMessageCompleted.
            string? localSid;
            // Falls back to the mesh session id and then to "", so subscribers never receive null
            // here.
            lock (_lock) localSid = _cliSessionId ?? _meshSessionId ?? "";

            var tools = new List<string>();
            if (p.TryGetProperty("tools", out var toolsEl) && toolsEl.ValueKind == JsonValueKind.Array)
                foreach (var tool in toolsEl.EnumerateArray())
                    if (tool.ValueKind == JsonValueKind.String) tools.Add(tool.GetString()!);

            OnSessionStarted?.Invoke(localSid, HeadlessWireHelpers.Str(p, "model"), tools);
        }

        private void HandleMessageCompleted(JsonElement p)
        {
            // Capture the AUTHORITATIVE cliSessionId reported by the daemon.
            var cliSid = HeadlessWireHelpers.OptStr(p, "cliSessionId");
            if (cliSid != null)
            {
                // Persists across destroy+revive to drive resume.
                lock (_lock)
                {
                    _cliSessionId = cliSid;
                    // This binds the cli id to the wd of the live session. StopSessionAsync,
                    // OnConnectionRestored and RebindConnection re-arm resume only when this
                    // binding equals _workingDirectory.
                    _cliSessionWorkingDirectory = _sessionWorkingDirectory;
                }
            }
            var model = HeadlessWireHelpers.OptStr(p, "model");

            // Only a JSON true counts as an error. A missing flag or any other value means
            // success.
            bool isError = p.TryGetProperty("isError", out var isErrEl) && isErrEl.ValueKind == JsonValueKind.True;
            var text = HeadlessWireHelpers.Str(p, "text");

            // Token counts default to zero when no `usage` object is present.
            int inputTok = 0, outputTok = 0, cacheRead = 0, cacheCreation = 0, contextWindow = 0;
            int lastCallInput = 0, lastCallCacheRead = 0, lastCallCacheCreation = 0, lastCallOutput = 0;
            if (p.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                inputTok = HeadlessWireHelpers.Int(usage, "inputTokens");
                outputTok = HeadlessWireHelpers.Int(usage, "outputTokens");
                cacheRead = HeadlessWireHelpers.Int(usage, "cacheReadTokens");
                cacheCreation = HeadlessWireHelpers.Int(usage, "cacheCreationTokens");
                contextWindow = HeadlessWireHelpers.Int(usage, "contextWindow");
                lastCallInput = HeadlessWireHelpers.Int(usage, "lastCallInputTokens");
                lastCallCacheRead = HeadlessWireHelpers.Int(usage, "lastCallCacheReadTokens");
                lastCallCacheCreation = HeadlessWireHelpers.Int(usage, "lastCallCacheCreationTokens");
                lastCallOutput = HeadlessWireHelpers.Int(usage, "lastCallOutputTokens");
            }
            OnCompleted?.Invoke(new ResultData(
                cliSid,
                model,
                inputTok, outputTok, cacheRead, cacheCreation, contextWindow,
                lastCallInput, lastCallCacheRead, lastCallCacheCreation, lastCallOutput,
                IsError: isError, RetryTokenDelta: null, ResultText: text));
        }

        private void HandleAskUserQuestion(JsonElement p)
        {
            var requestId = HeadlessWireHelpers.Str(p, "questionId");
            // The id is registered before the callback fires. An answer given synchronously from a
            // subscriber is then already routed as a question.
            lock (_lock) _questionRequestIds.Add(requestId);
            // The whole AskUserQuestion payload is passed as the tool input.
            OnControlRequest?.Invoke(requestId, "AskUserQuestion", "", p);
        }

        private void HandleControlRequest(JsonElement p)
        {
            var requestId = HeadlessWireHelpers.Str(p, "requestId");
            // Registered before the callback for the same reason as question ids.
            lock (_lock) _controlRequestIds.Add(requestId);
            // Falls back to the whole payload when no input object is present.
            var toolInput = p.TryGetProperty("input", out var ti) ? ti : p;
            OnControlRequest?.Invoke(requestId, HeadlessWireHelpers.Str(p, "toolName"), HeadlessWireHelpers.Str(p, "toolUseId"), toolInput);
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private void FireSessionCommand(string method, string sessionId, Action<Utf8JsonWriter>? extra = null)
        {
            var params_ = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sessionId);
                extra?.Invoke(w);
            });
            _ = SendCommandSafeAsync(method, params_);
        }

        private async Task SendCommandSafeAsync(string method, JsonElement @params)
        {
            try
            {
                // _conn is read at send time, so a command issued after a rebind goes to the new
                // connection. This method never throws.
                var result = await _conn.SendCommandAsync(method, @params).ConfigureAwait(false);
                if (!HeadlessWireHelpers.IsOk(result))
                {
                    var msg = HeadlessWireHelpers.ExtractError(result, method);
                    CoreDiagnostics.Log("MESH", msg);
                    RaiseHostErrorIfRetryable(result, msg);
                    // Rejections that are expected for cleanup/config commands
                    // are logged but not surfaced as OnError.
                    if (HeadlessWireHelpers.IsNonFatalCommandRejection(result, method)) return;
                    RaiseError(msg);
                }
            }
            catch (Exception ex)
            {
                HandleSendCommandFault(method, ex);
            }
        }

        // ------------------------------------------------------------------
        // Transport-fault helpers
        // ------------------------------------------------------------------

        private void HandleSendCommandFault(string method, Exception ex)
        {
            var msg = "Headless '" + method + "' failed: " + ex.Message;
            CoreDiagnostics.Log("MESH", msg);
            var fault = ClassifyTransportFault(ex, msg);
            // While disconnected, a fault surfaces at most once per latch. While connected, every
            // fault is reported.
            if (!_conn.IsConnected)
            {
                bool undeliveredStashed;
                lock (_lock) undeliveredStashed = _undeliveredTurn != null;
                // With a stashed send, the supervisor's reconnect (resend) or
                // give-up notification resolves it; don't arm the latch here.
                if (!undeliveredStashed && Interlocked.Exchange(ref _dropErrorRaised, 1) == 0)
                {
                    if (fault != null) RaiseTransportFault(fault);
                    RaiseError(msg);
                }
                return;
            }
            if (fault != null) RaiseTransportFault(fault);
            RaiseError(msg);
        }

        /// <summary>
        /// Checks run in order: disposal of this backend, then timeout, then a lost connection or
        /// any failure while disconnected. Anything else, such as a disposal of another object
        /// while connected, gives null and is reported only through OnError.
        /// </summary>
        private CliTransportFault? ClassifyTransportFault(Exception ex, string msg) =>
            ex is ObjectDisposedException ode && ode.ObjectName == nameof(HeadlessCliBackend)
                ? new CliTransportFault(TransportFaultKind.BackendDisposed, msg, Origin: TransportFaultOrigin.AccountBackend)
                : ex is HeadlessTimeoutException
                    ? new CliTransportFault(TransportFaultKind.HostTimeout, msg, Origin: TransportFaultOrigin.AccountBackend)
                    : ex is HeadlessConnectionLostException || !_conn.IsConnected
                        ? new CliTransportFault(TransportFaultKind.ConnectionLost, msg, Origin: TransportFaultOrigin.AccountBackend)
                        : null;

        private void RaiseTransportFaultFor(string method, Exception ex, string msg)
        {
            var fault = ClassifyTransportFault(ex, msg);
            if (fault != null) RaiseTransportFault(fault);
        }

        private void RaiseHostErrorIfRetryable(JsonElement result, string msg)
        {
            var code = HeadlessWireHelpers.ExtractErrorCode(result);
            // A HostError fault is raised only for codes that MeshErrorCodes marks as retryable
            // host errors. OnError is decided separately by the caller.
            if (MeshErrorCodes.IsRetryableHostError(code))
                RaiseTransportFault(new CliTransportFault(TransportFaultKind.HostError, msg, code, TransportFaultOrigin.AccountBackend));
        }

        private void RaiseTransportFault(CliTransportFault fault)
        {
            CoreDiagnostics.Log("HEADLESS", $"transport fault surfaced: {fault.Kind} — {fault.Message}");
            // This invocation is wrapped in try/catch, whereas the event callbacks in
            // OnClientEvent are not.
            try { OnTransportFault?.Invoke(fault); } catch { /* a subscriber throw must not cascade across the connection thread */ }
        }

        private void RaiseError(string message)
        {
            CoreDiagnostics.Log("HEADLESS", $"backend error surfaced: {message}");
            try { OnError?.Invoke(message); } catch { /* a subscriber throw must not cascade across the connection thread */ }
        }

        /// <summary>
        /// A record has value equality, but every stash check uses ReferenceEquals.
        /// </summary>
        private sealed record UndeliveredCliTurn(string Text, string FrameId, string Idem);
    }
}

/*
 * Connects a chat shell's backend interface to a session hosted by a local daemon over a shared
 * connection. Outbound calls become named JSON commands. Inbound event frames are filtered to the
 * bound session and turned into the interface's events, in daemon seq order. Sends are
 * fire-and-forget: each takes a generation number and waits for EnsureSessionAsync to create,
 * adopt or resume a session under a one-slot semaphore. A turn that times out, or fails while the
 * connection is down, is stashed and resent later. After a connection drop, a restore either runs
 * a reattach driver, which fetches a snapshot and replays missed events, or leaves the session
 * unbound so the next establish resumes by the retained anchor id. _dispatchGate is always taken
 * before _lock; _lock guards all mutable fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Abstractions
{
    /// <summary>
    /// HEADLESS BACKEND. Holds the socket to the LOCAL daemon over
    /// <see cref="ISharedHeadlessConnection"/> (chat + session lifecycle on
    /// <c>chat.*</c>/<c>session.*</c>).
    ///
    /// Reactions surface as the backend's standard <see cref="IChatBackend"/> event
    /// delegates (fired from the dispatch gate in daemon-<c>seq</c>), so the shell's
    /// reaction code runs UNCHANGED. Outbound control actuations (interrupt, decide,
    /// answer) go out as their binary equivalents on the connection — "interrupt" is
    /// <c>chat.cancel</c>, "decide" <c>chat.controlResponse</c>,
    /// "answer the question" <c>chat.answerQuestion</c>.
    ///
    /// Dispatch arrives per session in DAEMON-ASSIGNED <c>seq</c> order. Sends go
    /// fire-and-forget through a semaphore-gated establish task — the shell never
    /// blocks the UI thread on the socket.
    /// </summary>
    public sealed class HeadlessChatBackend : IChatBackend, IDisposable
    {
        // ── Shared daemon connection — rebound by RebindConnection ──
        private ISharedHeadlessConnection _conn;

        /// <summary>
        /// The interface events below are raised from DispatchEvent as matching frames arrive, with
        /// their arguments read from the frame payload; OnError, OnStreamStalled and
        /// OnStreamResumed are also raised by the backend's own connection and send handling.
        /// </summary>
        public event Action? OnTextBlockStart;
        public event Action<string>? OnTextDelta;
        public event Action<string>? OnThinkingDelta;
        public event Action<string, string, string>? OnToolUseStarted;
        public event Action<string, string, string>? OnToolResult;
        public event Action<ResultData>? OnCompleted;
        public event Action<string>? OnError;
        public event Action<string, string, string, System.Text.Json.JsonElement>? OnControlRequest;
        public event Action<string>? OnFileChanged;
        public event Action<string, int, int, int>? OnMessageStarted;
        public event Action<int, int, int?, double, string>? OnApiRetry;
        public event Action? OnRateLimitDetected;
        public event Action<string>? OnCompactionDetected;
        public event Action<string>? OnSystemNotification;
        public event Action? OnAuthenticationError;
        public event Action<string, string, List<string>>? OnSessionStarted;
        // Watchdog timeout seam; headless owns the dispatch gate so it
        // must fire these directly rather than deferring to a wrapped backend.
        public event Action<int>? OnStreamStalled;
        /// <summary>
        /// The stall raised through <see cref="OnStreamStalled"/> has ended.
        /// </summary>
        public event Action? OnStreamResumed;
        /// <summary>
        /// Raised for "user.message" frames; the payload's role becomes the kind argument, and a
        /// missing corr is passed as an empty string.
        /// </summary>
        public event Action<string, string, string, string>? OnForeignUserMessage;   // text, messageId, kind, corr

        /// <summary>Frame id of a local send, raised as the send is issued.</summary>
        public event Action<string>? OnLocalUserMessageSent;
        /// <summary>
        /// Raised only from OnConnectionGaveUp, with the text of the turn that was still stashed
        /// for resend.
        /// </summary>
        public event Action<string>? OnTurnUndelivered;                               // text

        // ── Wire-only power data the headless host derives; not mirrored natively
        // because the native in-process backend exposed no event for it either. ──
        public event Action<CliBackgroundTask>? OnBackgroundTaskStarted { add { } remove { } }
        /// <summary>
        /// Empty accessors: a handler added here is never stored or invoked.
        /// </summary>
        public event Action<string, int?, int?, double?, string?>? OnBackgroundTaskProgress { add { } remove { } }
        public event Action<string, string, string>? OnBackgroundTaskUpdated { add { } remove { } }
        public event Action<string, string, string, string, string?>? OnBackgroundTaskNotification { add { } remove { } }
        public event Action<IReadOnlyList<CliBackgroundTask>>? OnBackgroundTasksChanged { add { } remove { } }

        // ── State ──
        private readonly object _lock = new();
        /// <summary>
        /// One-slot gate shared by EnsureSessionAsync and ReattachAsync, so establishing a new
        /// session and readopting a dropped one never run at the same time.
        /// </summary>
        private readonly SemaphoreSlim _sessionGate = new(1, 1);

        /// <summary>
        /// Applied to every newly established session through chat.setModel, and pushed to a live
        /// session by the ModelOverride setter.
        /// </summary>
        private string? _modelOverride;
        private string _workingDirectory;
        private readonly string _claudeExePath;
        /// <summary>
        /// Non-null only while a session is bound to the current connection; cleared on drop, stop,
        /// rebind, dispose and fallback, which is what makes the next send re-establish.
        /// </summary>
        private string? _meshSessionId;        // the BINARY session id
        private string? _sessionWorkingDirectory;
        /// <summary>
        /// Set by RestoreSession, by message.completed frames and by a reattach snapshot; becomes
        /// the resume id after a drop or rebind, but only when _cliSessionWorkingDirectory matches
        /// the working directory.
        /// </summary>
        private string? _cliSessionId;         // adoption anchor
        private string? _cliSessionWorkingDirectory;  // wd _cliSessionId is valid for
        /// <summary>
        /// Consumed by CreateMeshSessionAsync as the session.resume target and cleared only after
        /// an establish succeeds, so a failed establish retries the same resume.
        /// </summary>
        private string? _restoreCliSessionId;  // next establish resumes by this id
        /// <summary>
        /// Decides between chat.adoptPersisted and chat.newSession when there is no resume id, and
        /// is sent as chatId with a resume.
        /// </summary>
        private string? _canonicalChatId;      // conversation id — adopt the persisted file
        private string? _effortLevel;
        /// <summary>
        /// Taken and cleared by SendMessage, so each list of pending media goes out with exactly
        /// one send.
        /// </summary>
        private IReadOnlyList<MediaAttachmentRef>? _pendingMediaRefs;

        // Reattach bookkeeping ("reattach by session identity" — binary).
        // Re-SELECTIVE: replay seqs already delivered must be dropped.
        private long _lastSeenSeq;
        /// <summary>
        /// Session id saved at a drop and targeted by reattach. While it is set, Cancel buffers, a
        /// failed establish keeps the buffered cancel, and stale reattach results are detected by
        /// comparing against it.
        /// </summary>
        private string? _droppedMeshSessionId;
        private string? _droppedSessionWorkingDirectory;
        // Reattach DRIVER state (reattach ordering).
        private Task? _reattachTask;
        /// <summary>
        /// True from the moment OnConnectionRestored starts ReattachDriverAsync until the driver
        /// loop exits.
        /// </summary>
        private bool _reattachActive;                 // driver running
        /// <summary>
        /// Set when another restore arrives while a driver is running; the driver then runs one
        /// more pass with the restart fields below.
        /// </summary>
        private bool _reattachRestartPending;         // a new drop arrived mid-reattach
        private string? _reattachRestartSessionId;
        private string? _reattachRestartWorkingDirectory;
        /// <summary>
        /// The _lastSeenSeq captured at the later restore; the driver's next pass replays from
        /// here.
        /// </summary>
        private long _reattachRestartSinceSeq;
        private volatile bool _disposed;

        /// <summary>
        /// A turn whose chat.send timed out or failed with the connection down; kept for
        /// ResendUndeliveredAsync and dropped by any non-user frame, Cancel, stop or give-up.
        /// </summary>
        private UndeliveredTurn? _undeliveredTurn;
        /// <summary>
        /// Keeps two resends of the same stash from running at once.
        /// </summary>
        private bool _resendInFlight;
        /// <summary>
        /// Bumped by each SendMessage, Cancel and StopSessionAsync. An async send or resend that
        /// finds a different value after awaiting gives up, so only the newest turn reaches the
        /// wire.
        /// </summary>
        private long _currentSendGeneration;
        // A cancel raised while _meshSessionId is null must be buffered
        // and replayed post-establish; isUser distinguishes a user interrupt.
        private bool _cancelPending;
        /// <summary>
        /// Whether the buffered cancel came from the user; only a user cancel is replayed as
        /// chat.cancel after establish or reattach.
        /// </summary>
        private bool _cancelPendingIsUser;

        // Count of send-initiated EnsureSessionAsync calls in progress; lets Cancel buffer
        // while a session is being established. Guarded by _lock.
        private int _sendEstablishInFlight;

        // Mid-stream replay BUFFER-THEN-SWAP: set around a reattach
        // so OnClientEvent buffers live frames for the same session until the snapshot
        // has been applied.
        private bool _reattachBuffering;
        /// <summary>
        /// The dropped session whose live frames are being buffered; frames for any other session
        /// pass through the normal filter.
        /// </summary>
        private string? _reattachSessionId;

        // Stall latch: set when a drop or a timed-out send raised
        // OnStreamStalled, cleared when OnStreamResumed or the error is raised.
        private bool _streamStalled;
        // Once-per-drop latch for the drop stall / fault error; re-armed by RearmDropErrorLatch.
        private int _dropErrorRaised;

        /// <summary>
        /// Membership decides whether SendControlResponse answers with chat.answerQuestion or
        /// chat.controlResponse; entries are removed on answer or on a question.superseded frame.
        /// </summary>
        private readonly HashSet<string> _questionRequestIds = new(StringComparer.Ordinal);  // AskUserQuestion requests the SHELL answers
        private readonly HashSet<string> _controlRequestIds = new(StringComparer.Ordinal);   // ALL control requests

        // Serialises inbound dispatch so events reach the shell in daemon seq order.
        private readonly object _dispatchGate = new();
        /// <summary>
        /// Frames held while a reattach is buffering, guarded by _lock; ReadoptFromSnapshot replays
        /// those newer than the snapshot, and every other path that ends buffering discards them.
        /// </summary>
        private readonly List<HeadlessEventFrame> _reattachBuffer = new();

        /// <param name="conn">The socket to the local daemon. The SHARED app-wide
        /// connection (<see cref="DaemonHub.Connection"/>); its
        /// lifetime belongs to the hub, which is why <see cref="Dispose"/> must never
        /// close it.</param>
        public HeadlessChatBackend(
            ISharedHeadlessConnection conn,
            string workingDirectory,
            string claudeExePath,
            string? modelOverride,
            string? effortLevel)
        {
            // The constructor only stores settings and subscribes; no session exists until a send,
            // a one-shot or EnsureLiveSessionAsync establishes one.
            _conn = conn;
            _workingDirectory = workingDirectory;
            _claudeExePath = claudeExePath;
            _modelOverride = modelOverride;
            _effortLevel = effortLevel;

            // These four handlers are moved as a set by RebindConnection and removed by Dispose;
            // adding a handler here means updating both places.
            _conn.OnEvent += OnClientEvent;
            _conn.OnDisconnected += OnConnectionDropped;
            _conn.OnReconnected += OnConnectionRestored;
            _conn.OnGaveUp += OnConnectionGaveUp;
        }

        // ═══════════════════════════════════════════════════════════════
        // IChatBackend properties
        // ═══════════════════════════════════════════════════════════════

        public string? ModelOverride { get { lock (_lock) return _modelOverride; }
                           // The new value is always stored. chat.setModel goes out only when a
                           // session is bound and the value is non-empty, so clearing the override
                           // leaves the live session's model unchanged until a new session is
                           // created.
                           set { string? sid; lock (_lock) { _modelOverride = value; sid = _meshSessionId; } if (sid != null && !string.IsNullOrEmpty(value)) FireSessionCommand("chat.setModel", sid, w => w.WriteString("model", value)); } }
        public string WorkingDirectory { get { lock (_lock) return _workingDirectory; }
                           set { lock (_lock) _workingDirectory = value; } }
        public string? SessionId { get { lock (_lock) return _cliSessionId; } }   // getter only; restore routes via RestoreSession
        public string? MeshSessionId { get { lock (_lock) return _meshSessionId; } }     // the BINARY session id
        /// <summary>
        /// Reports a live session only when a binary session is bound and the connection is up; a
        /// dropped session awaiting reattach counts as not running.
        /// </summary>
        public bool IsProcessRunning { get { lock (_lock) return _meshSessionId != null && _conn.IsConnected; } }  // "a live session" — no daemon child process now
        public bool IsLocalDaemon => true;                   // local-daemon headless host
        /// <summary>OWNS the canonical chat file while its session is
        /// LIVE and reachable. <see cref="ISessionBackend.OwnsCanonicalStore"/>.</summary>
        public bool OwnsCanonicalStore
        {
            // True whenever a canonical chat id is set and the connection is up, whether or not a
            // session is bound yet.
            get { lock (_lock) return _canonicalChatId != null && _conn.IsConnected; }
        }
        public string ClaudeExePath => _claudeExePath;      // not meaningful on the headless path, kept for interface
        /// <summary>
        /// Read under _lock because RebindConnection swaps the connection.
        /// </summary>
        internal ISharedHeadlessConnection Connection { get { lock (_lock) return _conn; } } // current daemon connection (changes on RebindConnection)

        public string? EffortLevel { get { lock (_lock) return _effortLevel; }
                           set { lock (_lock) _effortLevel = value; } }

        public string? CanonicalChatId { get { lock (_lock) return _canonicalChatId; }
                           set { lock (_lock) _canonicalChatId = value; } }

        public IReadOnlyList<MediaAttachmentRef>? PendingMediaRefs { get { lock (_lock) return _pendingMediaRefs; }
                           set { lock (_lock) _pendingMediaRefs = value; } }

        private void RearmDropErrorLatch()
        {
            // Setting the latch back to 0 lets the next drop raise its stall, or the next
            // down-time fault raise its error, once more.
            Interlocked.Exchange(ref _dropErrorRaised, 0);
        }

        // ═══════════════════════════════════════════════════════════════
        // IChatBackend — messaging
        // ═══════════════════════════════════════════════════════════════

        public bool SendMessage(string text, List<FileAttachment>? attachments = null, string? cliText = null, bool systemTrigger = false)
        {
            // Only user sends re-arm the latch, so a system-triggered send issued during an outage
            // does not reopen the once-per-drop error.
            if (!systemTrigger)
                RearmDropErrorLatch();
            IReadOnlyList<MediaAttachmentRef>? mediaRefsSnapshot;
            long generation;
            lock (_lock)
            {
                mediaRefsSnapshot = _pendingMediaRefs;
                _pendingMediaRefs = null;
                // The pre-incremented generation identifies this send; a later send, Cancel or
                // stop makes it stale.
                generation = ++_currentSendGeneration;
                // A user send clears any buffered cancel. A system send keeps a buffered user
                // cancel so it can still fire after the session is established, and clears only a
                // non-user one.
                if (!systemTrigger || !_cancelPendingIsUser)
                    _cancelPending = false; // user sends clear; system sends clear only non-user cancels
            }
            // The frame id is "cmd-" plus the first 8 hex digits of a new GUID, and the idem key
            // is a full 32-digit GUID; both travel in any stashed turn, so a resend reuses them.
            var frameId = "cmd-" + Guid.NewGuid().ToString("N")[..8];
            var idem = Guid.NewGuid().ToString("N");
            // Raised synchronously, before any session work, so the shell learns the frame id even
            // if establishment later fails.
            OnLocalUserMessageSent?.Invoke(frameId);
            // The task is discarded on purpose; SendMessageAsync catches its own faults and
            // reports them through events.
            _ = SendMessageAsync(text, mediaRefsSnapshot, cliText, systemTrigger, frameId, idem, generation);
            // Always returns true; delivery problems surface later through OnError,
            // OnStreamStalled or OnTurnUndelivered.
            return true;
        }

        private async Task SendMessageAsync(string text, IReadOnlyList<MediaAttachmentRef>? mediaRefs, string? cliText, bool systemTrigger, string frameId, string idem, long generation)
        {
            try
            {
                string cliSid;
                // The in-flight count lets Cancel buffer while a send is waiting on establishment;
                // the finally keeps the count accurate when establishment throws.
                lock (_lock) _sendEstablishInFlight++;
                try { cliSid = await EnsureSessionAsync(sendInitiated: true).ConfigureAwait(false); }
                finally { lock (_lock) _sendEstablishInFlight--; }

                // A turn superseded during establishment is dropped without a wire send. Example:
                // this send took generation 5, the user cancels (generation becomes 6), and here 5
                // != 6 so it returns.
                lock (_lock) if (generation != _currentSendGeneration) return;
                await SendChatAsync(cliSid, text, mediaRefs, cliText, systemTrigger, frameId, idem).ConfigureAwait(false);
                // Clears the stash only if it still holds this frame, so an older or newer stashed
                // turn is left alone.
                lock (_lock) { if (_undeliveredTurn != null && _undeliveredTurn.FrameId == frameId) _undeliveredTurn = null; }
            }
            catch (Exception e) when (e is HeadlessTimeoutException || !_conn.IsConnected)
            {
                // A timeout, or a fault while the connection is down, stashes the turn for resend
                // on the next restored connection and marks the stream stalled. A superseded
                // generation stashes nothing.
                lock (_lock) { if (generation != _currentSendGeneration) return; _undeliveredTurn = new UndeliveredTurn(text, mediaRefs, cliText, systemTrigger, frameId, idem); _streamStalled = true; }
                CoreDiagnostics.Log("MESH", "Headless host is not responding - reconnecting... (chat.send timed out; turn stashed for resend).");
                // Zero seconds marks a connection-level stall rather than a timed watchdog report.
                RaiseStreamStalled(0);
            }
            catch (Exception ex)
            {
                // Other failures, such as an establish rejected by the daemon, are reported once
                // and the turn is not stashed.
                RaiseError($"Headless chat.send failed: {ex.Message}");
            }
        }

        // Resend a stashed turn; a failure other than a timeout drops it
        // and surfaces the error if the turn was still shown as stalled.
        private async Task ResendUndeliveredAsync(UndeliveredTurn turn)
        {
            long generation;
            // Only the turn still stashed can be resent, and only one resend runs at a time; the
            // generation is captured so a Cancel or new send during the resend makes it stale.
            lock (_lock) { if (_undeliveredTurn != turn || _resendInFlight) return; _resendInFlight = true; generation = _currentSendGeneration; }
            try
            {
                string cliSid;
                lock (_lock) _sendEstablishInFlight++;
                // Same in-flight accounting as SendMessageAsync, so a Cancel issued during the
                // resend's establishment is buffered.
                try { cliSid = await EnsureSessionAsync(sendInitiated: true).ConfigureAwait(false); }
                finally { lock (_lock) _sendEstablishInFlight--; }

                lock (_lock) if (generation != _currentSendGeneration) return;
                // The stashed frame id and idem key are reused, so the resend carries the same
                // identity as the original attempt.
                await SendChatAsync(cliSid, turn.Text, turn.MediaRefs, turn.CliText, turn.SystemTrigger, turn.FrameId, turn.Idem).ConfigureAwait(false);
                bool endStalled = false;
                // Success ends the stall only if the turn is still current; a superseded resend
                // leaves stash and stall to the newer state.
                lock (_lock) { if (generation == _currentSendGeneration) { if (_undeliveredTurn == turn) _undeliveredTurn = null; if (_streamStalled) { _streamStalled = false; endStalled = true; } } }
                if (endStalled) RaiseStreamResumed();
            }
            catch (Exception e) when (e is HeadlessTimeoutException || !_conn.IsConnected)
            {
                // The turn stays stashed; the next restored connection retries it.
                return;
            }
            catch (Exception ex)
            {
                bool surface = false;
                // A failure that is not a timeout drops the stash. If the stall was still showing,
                // it becomes an error instead of a resumed edge.
                lock (_lock) { if (generation == _currentSendGeneration) { if (_undeliveredTurn == turn) _undeliveredTurn = null; if (_streamStalled) { _streamStalled = false; surface = true; } } }
                if (surface) RaiseError($"Headless chat.send failed: {ex.Message}");
                return;
            }
            finally { lock (_lock) _resendInFlight = false; }
        }

        // ═══════════════════════════════════════════════════════════════
        // IChatBackend — control
        // ═══════════════════════════════════════════════════════════════

        public void Cancel(bool isUserCancel)
        {
            string? sid;
            bool stallEnd;
            lock (_lock)
            {
                // The id is read under the lock so the buffering decision and the generation bump
                // see one consistent state.
                sid = _meshSessionId;
                // _meshSessionId is null while EnsureSessionAsync blocks on the daemon handshake or while a dropped
                // session awaits reattach; buffer the cancel so the post-establish / post-reattach replay can fire it.
                if (sid == null && (_sendEstablishInFlight > 0 || _droppedMeshSessionId != null))
                {
                    // Once a user cancel is buffered, later non-user cancels keep it a user
                    // cancel. Example: Cancel(false) buffers false; Cancel(true) gives true; a
                    // further Cancel(false) gives true | false = true.
                    _cancelPendingIsUser = _cancelPending ? _cancelPendingIsUser | isUserCancel : isUserCancel;
                    _cancelPending = true;
                }
                // Any cancel drops the stashed turn and bumps the generation, so an in-flight send
                // or resend abandons itself after its next await.
                _undeliveredTurn = null;
                _currentSendGeneration++;
                // Stall state is taken and cleared under the lock, so only one path raises the
                // resumed edge.
                stallEnd = _streamStalled; _streamStalled = false;
            }
            // A user-visible stall ends immediately on cancel, before the wire command is issued.
            if (stallEnd) RaiseStreamResumed();
            // Without a bound session no chat.cancel goes out; the buffered flag, when set above,
            // carries the cancel instead.
            if (sid != null) FireSessionCommand("chat.cancel", sid);
        }

        public async Task EnsureLiveSessionAsync(CancellationToken ct = default)
        {
            // Failures are reported through OnError rather than thrown, because RebindConnection
            // discards this task.
            try { await EnsureSessionAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) { RaiseError($"Headless handoff establish failed: {ex.Message}"); }
        }

        /// <summary>Rebind the chat lane onto a fresh shared connection.
        /// Clears the binary session identity so <see cref="EnsureSessionAsync"/> establishes
        /// anew, resuming by the retained anchor.</summary>
        internal void RebindConnection(ISharedHeadlessConnection newConn)
        {
            // A disposed backend ignores rebinds, so no handlers are added back to any connection.
            if (_disposed) return;
            bool shouldReestablishAnchor;
            lock (_lock)
            {
                // Rebinding to the same connection is a no-op, which also avoids subscribing the
                // handlers twice.
                if (ReferenceEquals(_conn, newConn)) return;
                _conn.OnEvent -= OnClientEvent;
                _conn.OnDisconnected -= OnConnectionDropped;
                _conn.OnReconnected -= OnConnectionRestored;
                _conn.OnGaveUp -= OnConnectionGaveUp;
                _conn = newConn;
                _conn.OnEvent += OnClientEvent;
                _conn.OnDisconnected += OnConnectionDropped;
                _conn.OnReconnected += OnConnectionRestored;
                _conn.OnGaveUp += OnConnectionGaveUp;
                // Everything tied to the old connection is reset: the bound and dropped sessions,
                // the seq cursor, reattach buffering and driver state, the stall and the buffered
                // cancel. A driver still running on the old connection then finds
                // _reattachRestartPending false and exits after its pass.
                _meshSessionId = null;
                _sessionWorkingDirectory = null;
                _droppedMeshSessionId = null;
                _droppedSessionWorkingDirectory = null;
                _lastSeenSeq = 0;
                _reattachBuffer.Clear();
                _reattachBuffering = false;
                _reattachSessionId = null;
                _reattachActive = false;
                _reattachTask = null;
                _reattachRestartPending = false;
                _streamStalled = false;
                _cancelPending = false;
                // The prior binary session id dies with the old wire. Rebind must
                // RE-ESTABLISH the adoption anchor — a still-valid _cliSessionId for this wd becomes the resume id.
                if (_restoreCliSessionId == null && _cliSessionId != null
                    && _cliSessionWorkingDirectory == _workingDirectory)
                    _restoreCliSessionId = _cliSessionId;
                // Establishment is started eagerly only when there is something to adopt or
                // resume; otherwise the first send creates a new session.
                shouldReestablishAnchor = _canonicalChatId != null || _restoreCliSessionId != null;
            }
            // The new connection gets a fresh once-per-drop latch, so its first drop or fault can
            // surface.
            RearmDropErrorLatch();
            // Fire-and-forget; EnsureLiveSessionAsync reports its own failure.
            if (shouldReestablishAnchor) _ = EnsureLiveSessionAsync();
        }

        public bool SendControlResponse(string requestId, string behavior, string? updatedInputJson = null, string? toolUseId = null, string? errorMessage = null)
        {
            string? sid; bool isQuestion;
            // The question flag and the session id are read together so the answer goes to the
            // session that asked.
            lock (_lock) { isQuestion = _questionRequestIds.Contains(requestId); sid = _meshSessionId; }
            // With no bound session nothing is sent and the request ids stay recorded; the false
            // return tells the caller the response was not issued.
            if (sid == null) return false;

            if (isQuestion)
            {
                // AskUserQuestion answer envelope rides as its own binary command
                // (chat.answerQuestion) — not nested in chat.controlResponse's responseJson.
                var answers = HeadlessWireHelpers.ExtractAnswers(updatedInputJson);
                var @params = HeadlessWireHelpers.BuildParams(w =>
                {
                    w.WriteString("questionId", requestId);
                    if (answers != null) { w.WritePropertyName("answers"); answers.Value.WriteTo(w); }
                    else { w.WriteBoolean("decline", true); if (errorMessage != null) w.WriteString("errorMessage", errorMessage); }
                });
                // The question id alone identifies the question, so this command carries no
                // session id.
                _ = SendCommandSafeAsync("chat.answerQuestion", @params);
            }
            else
            {
                var @params = HeadlessWireHelpers.BuildParams(w =>
                {
                    w.WriteString("sessionId", sid);
                    w.WriteString("requestId", requestId);
                    w.WriteString("behavior", behavior);
                    if (updatedInputJson != null) w.WriteString("updatedInputJson", updatedInputJson);
                    if (toolUseId != null) w.WriteString("toolUseId", toolUseId);
                    if (errorMessage != null) w.WriteString("errorMessage", errorMessage);
                });
                // behavior and the optional fields go through as given; updatedInputJson is sent
                // as a JSON string, not an embedded object.
                _ = SendCommandSafeAsync("chat.controlResponse", @params);
            }
            // Both ids are forgotten as soon as the response is issued, whatever the daemon
            // replies.
            lock (_lock) { _questionRequestIds.Remove(requestId); _controlRequestIds.Remove(requestId); }
            return true;
        }

        // ═══════════════════════════════════════════════════════════════
        // IChatBackend — session lifecycle
        // ═══════════════════════════════════════════════════════════════

        public void RestoreSession(string sessionId)
        {
            lock (_lock)
            {
                // The next establish resumes this session by id (session.resume).
                _restoreCliSessionId = sessionId;
                _cliSessionId = sessionId;
            }
        }

        public void StopSession()
        {
            // Fire-and-forget wrapper; StopSessionAsync handles its own command faults.
            _ = StopSessionAsync();
        }

        public async Task StopSessionAsync()
        {
            string? sid;
            lock (_lock)
            {
                // All session, reattach and stall state is cleared before the wire call, so events
                // for the old session are filtered out from this point on.
                sid = _meshSessionId;
                _meshSessionId = null;
                _sessionWorkingDirectory = null;
                _lastSeenSeq = 0;
                _droppedMeshSessionId = null;
                _droppedSessionWorkingDirectory = null;
                _reattachBuffer.Clear();
                _reattachBuffering = false;   // cancel any in-progress mid-stream replay buffering
                _reattachSessionId = null;
                _reattachRestartPending = false;
                _streamStalled = false;
                _undeliveredTurn = null;
                // Bumping the generation makes any in-flight send or resend give up instead of
                // establishing a new session.
                _currentSendGeneration++;
                _cancelPending = false;   // a stale cancel flag must not survive into the next session lifecycle
                // NO adoption-anchor clear: the anchor stays the resume identity.
            }
            // When no session was bound, the local reset is the whole effect.
            if (sid == null) return;
            var @params = HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", sid));
            // Unlike the other session commands, this end is awaited, so callers of
            // StopSessionAsync see it issued and answered.
            await SendCommandSafeAsync("chat.endSession", @params).ConfigureAwait(false);
        }

        public void ClearSessionForContextRebuild()
        {
            string? sid;
            lock (_lock) { sid = _meshSessionId; }
            // Issued only for a bound session; otherwise the call does nothing.
            if (sid != null) FireSessionCommand("chat.rebuildContext", sid);
        }

        public void ResetSessionSync()
        {
            // Fire-and-forget on the wire — no reply is awaited.
            string? sid;
            // No session bound means nothing is reset.
            lock (_lock) { sid = _meshSessionId; }
            if (sid != null) FireSessionCommand("chat.resetSession", sid);
        }

        public Task<string> RunOneShotAsync(string prompt, string? systemPrompt = null, CancellationToken ct = default)
            => RunOneShotAsync(prompt, systemPrompt, null, ct);

        public async Task<string> RunOneShotAsync(string prompt, string? systemPrompt, string? modelCliValue, CancellationToken ct = default)
        {
            // Unlike SendMessage, establishment failures propagate to the caller of the one-shot.
            var cliSid = await EnsureSessionAsync(ct).ConfigureAwait(false);
            var sid = cliSid;
            var @params = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sid);
                w.WriteString("text", prompt);
                if (systemPrompt != null) w.WriteString("systemPrompt", systemPrompt);
                if (modelCliValue != null) w.WriteString("model", modelCliValue);
            });
            // The caller's token applies both to establishment and to this command.
            var resp = await _conn.SendCommandAsync("chat.oneShot", @params, ct).ConfigureAwait(false);
            // Any non-ok response, or a reply without a string data.text, yields an empty string
            // rather than an exception.
            if (HeadlessWireHelpers.IsOk(resp) && resp.TryGetProperty("data", out var d)
                && d.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                return t.GetString() ?? "";
            return "";
        }

        public string? GetFileSnapshot(string filePath)
        {
            string? sid;
            lock (_lock) { sid = _meshSessionId; }
            if (sid == null) return null;
            try
            {
                var @params = HeadlessWireHelpers.BuildParams(w =>
                {
                    w.WriteString("sessionId", sid);
                    w.WriteString("filePath", filePath);
                });
                // The calling thread blocks on the daemon for at most two seconds; a timeout is
                // caught below and turns into null.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                var resp = _conn.SendCommandAsync("chat.getFileSnapshot", @params, cts.Token).GetAwaiter().GetResult();
                // Null means no snapshot: no bound session, a failed command, a missing content
                // string, or an exception.
                if (HeadlessWireHelpers.IsOk(resp) && resp.TryGetProperty("data", out var data)
                    && data.TryGetProperty("content", out var snap) && snap.ValueKind == JsonValueKind.String)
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
            // Issued only while a session is bound.
            if (sid != null) FireSessionCommand("chat.clearFileSnapshots", sid);
        }

        // ═══════════════════════════════════════════════════════════════
        public void Dispose()
        {
            // Dispose is idempotent; the volatile flag is also checked by the connection handlers
            // and by the reattach and establish paths.
            if (_disposed) return;
            _disposed = true;
            // Handlers are removed first, so no further frames or connection events reach this
            // backend once it is disposed.
            _conn.OnEvent -= OnClientEvent;
            _conn.OnDisconnected -= OnConnectionDropped;
            _conn.OnReconnected -= OnConnectionRestored;
            _conn.OnGaveUp -= OnConnectionGaveUp;

            string? sid;
            // The buffered cancel is cleared with the session so a late establish cannot replay
            // it.
            lock (_lock) { sid = _meshSessionId; _meshSessionId = null; _cancelPending = false; }
            if (sid != null)
            {
                var @params = HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", sid));
                // The end command is fire-and-forget; its faults go through
                // HandleSendCommandFault.
                _ = SendCommandSafeAsync("chat.endSession", @params);
            }
            // The chat lane does NOT own the connection's lifetime; the hub does.
        }

        // ═══════════════════════════════════════════════════════════════
        // Session establishment / resume
        // ═══════════════════════════════════════════════════════════════

        private async Task<string> EnsureSessionAsync(CancellationToken ct = default, bool sendInitiated = false)
        {
            // Let a running reattach finish first (restores our cached _meshSessionId).
            Task? reattach; lock (_lock) reattach = _reattachTask;
            // Waiting for the reattach driver lets a readopted session be reused instead of
            // creating a second one. Cancellation propagates; any other fault is ignored because
            // the driver falls back on its own.
            if (reattach != null) { try { await reattach.WaitAsync(ct).ConfigureAwait(false); } catch (OperationCanceledException) { throw; } catch { } }
            lock (_lock)
            {
                // Fast path without the gate: a bound session on the current working directory is
                // returned as is.
                if (_meshSessionId != null && _sessionWorkingDirectory == _workingDirectory) return _meshSessionId;
            }
            // Only one caller at a time creates a session; the rest wait here and then take the
            // double-check below.
            await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                string? existing; string? wasWd; string? restore; string wd; string? model;
                lock (_lock) { wd = _workingDirectory; existing = _meshSessionId; wasWd = _sessionWorkingDirectory; restore = _restoreCliSessionId; model = _modelOverride; }
                if (existing != null && wasWd == wd) return existing;   // double-checked under gate
                // A bound session on a different working directory is ended before a replacement
                // is created.
                if (existing != null)
                {
                    lock (_lock) { _meshSessionId = null; _sessionWorkingDirectory = null; }
                    var endParams = HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", existing));
                    await SendCommandSafeAsync("chat.endSession", endParams).ConfigureAwait(false);
                }
                string id;
                // The resume id is used only when no session was bound at entry; after a
                // working-directory switch the new session is adopted or created instead.
                try { id = await CreateMeshSessionAsync(wd, existing == null ? restore : null, ct).ConfigureAwait(false); }
                catch { lock (_lock) { if (_droppedMeshSessionId == null) _cancelPending = false; } throw; }   // a pending reattach keeps the buffered cancel
                bool disposedNow, flushInterrupt = false;
                lock (_lock)
                {
                    // Disposal is checked under the lock that also binds the session, so a session
                    // created after Dispose is never bound.
                    disposedNow = _disposed;
                    if (!disposedNow)
                    {
                        _meshSessionId = id; _sessionWorkingDirectory = wd;
                        // The resume id is used up once a session is bound.
                        _restoreCliSessionId = null;
                        _lastSeenSeq = 0;           // new daemon sequence space — never reuse old seq
                        if (_cancelPending)
                        {
                            _cancelPending = false;
                            // A buffered cancel is always cleared here but replayed only for a
                            // send and only when it came from the user. Example: a user cancel
                            // during a send's establish gives flushInterrupt = true; a one-shot
                            // establish clears it without firing.
                            flushInterrupt = sendInitiated && _cancelPendingIsUser;   // only a buffered user cancel is replayed, and only for a send
                        }
                    }
                }
                if (disposedNow)
                {
                    // A session created after disposal is ended right away before the establish
                    // fails with ObjectDisposedException.
                    await SendCommandSafeAsync("chat.endSession", HeadlessWireHelpers.BuildParams(w => w.WriteString("sessionId", id))).ConfigureAwait(false);
                    throw new ObjectDisposedException(nameof(HeadlessChatBackend));
                }
                // The replayed cancel goes out before chat.setModel.
                if (flushInterrupt) FireSessionCommand("chat.cancel", id);
                // The override is re-applied to each new session; an empty or null override sends
                // nothing.
                if (!string.IsNullOrEmpty(model))
                    await SendCommandSafeAsync("chat.setModel", HeadlessWireHelpers.BuildParams(w => { w.WriteString("sessionId", id); w.WriteString("model", model); })).ConfigureAwait(false);
                return id;
            }
            finally { _sessionGate.Release(); }
        }

        /// <summary>Create / adopt / resume the BINARY session. Order:
        /// restore by id&rarr;<c>session.resume</c>; else a stable CHAT id&rarr;<c>chat.adoptPersisted</c>;
        /// else <c>chat.newSession</c>. An older daemon does not know
        /// <c>chat.adoptPersisted</c> (honest <c>unknown_method</c>); we fall back once to
        /// <c>chat.newSession</c> and log it — a stale-build diagnostic, never a silent path.</summary>
        private async Task<string> CreateMeshSessionAsync(string wd, string? restore, CancellationToken ct)
        {
            string method; JsonElement @params;
            // Read through the locking property, once, so all branches and the fallback use the
            // same chat id.
            var chatId = CanonicalChatId;
            // The resume id wins over the chat id, and the chat id wins over a plain new session.
            if (restore != null)
            {
                method = "session.resume";
                @params = HeadlessWireHelpers.BuildParams(w => { w.WriteString("cliSessionId", restore); if (wd != null) w.WriteString("workingDirectory", wd); if (chatId != null) w.WriteString("chatId", chatId); });   // chatId lets the daemon land the resumed session's writes on THIS chat's document
            }
            else if (chatId != null)
            {
                method = "chat.adoptPersisted";
                @params = HeadlessWireHelpers.BuildParams(w => { w.WriteString("chatId", chatId); if (wd != null) w.WriteString("workingDirectory", wd); });
            }
            else
            {
                method = "chat.newSession";
                // forwardControlRequests is set only for new sessions; resumed and adopted
                // sessions do not send it.
                @params = HeadlessWireHelpers.BuildParams(w => { if (wd != null) w.WriteString("workingDirectory", wd); w.WriteBoolean("forwardControlRequests", true); });
            }
            var resp = await _conn.SendCommandAsync(method, @params, ct).ConfigureAwait(false);
            // The fallback runs at most once and only for adoptPersisted; unlike the first
            // attempt, the new-session request also carries the chat id.
            if (method == "chat.adoptPersisted" && (HeadlessWireHelpers.IsUnknownMethod(resp) || HeadlessWireHelpers.IsMethodUnavailable(resp)))
            {
                CoreDiagnostics.Log("MESH", "chat.adoptPersisted unavailable on this daemon (stale/unwired headless build) — falling back to chat.newSession.");
                method = "chat.newSession";
                @params = HeadlessWireHelpers.BuildParams(w => { if (wd != null) w.WriteString("workingDirectory", wd); w.WriteBoolean("forwardControlRequests", true); if (chatId != null) w.WriteString("chatId", chatId); });
                resp = await _conn.SendCommandAsync(method, @params, ct).ConfigureAwait(false);
            }
            // Any non-ok response aborts establishment with the daemon's extracted error text.
            if (!HeadlessWireHelpers.IsOk(resp))
                throw new InvalidOperationException(HeadlessWireHelpers.ExtractError(resp, method));
            var data = resp.GetProperty("data");
            // GetProperty throws when data or sessionId is absent, so a malformed reply also fails
            // establishment.
            return data.GetProperty("sessionId").GetString()
                   ?? throw new InvalidOperationException($"Headless '{method}' returned no sessionId.");
        }

        private async Task SendChatAsync(string sessionId, string text, IReadOnlyList<MediaAttachmentRef>? mediaRefs, string? cliText, bool systemTrigger, string frameId, string idem)
        {
            // Null entries and refs without a media id are dropped; when none remain, the media
            // array is omitted entirely.
            var clean = mediaRefs?.Where(r => r is not null && !string.IsNullOrEmpty(r.MediaId)).ToList();
            var @params = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sessionId);
                w.WriteString("text", text);
                // cliText is sent only when it differs from the displayed text.
                if (cliText != null && cliText != text) w.WriteString("cliText", cliText);
                if (systemTrigger) w.WriteString("kind", "systemTrigger");
                if (clean != null && clean.Count > 0)
                {
                    w.WriteStartArray("media");
                    foreach (var r in clean)
                    {
                        w.WriteStartObject();
                        w.WriteString("mediaId", r.MediaId);
                        // A missing file name is written as an empty string, so the field is
                        // present in each media entry.
                        w.WriteString("fileName", r.FileName ?? "");
                        w.WriteBoolean("isScreenshot", r.IsScreenshot);
                        if (!string.IsNullOrEmpty(r.LocalPath)) w.WriteString("localPath", r.LocalPath);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
            });
            try
            {
                // The frame id and idem key are passed with the command, so a resend uses the same
                // values as the first attempt.
                var resp = await _conn.SendCommandAsync("chat.send", @params, default, frameId, idem).ConfigureAwait(false);
                // A non-ok reply is reported but not thrown, so the caller treats the turn as
                // delivered and clears any stash for it.
                if (!HeadlessWireHelpers.IsOk(resp))
                {
                    var msg = HeadlessWireHelpers.ExtractError(resp, "chat.send");
                    CoreDiagnostics.Log("MESH", msg);
                    RaiseError(msg);
                }
            }
            catch (Exception e) when (e is HeadlessTimeoutException || !_conn.IsConnected) { throw; }
            catch (Exception ex)
            {
                // Other faults are routed through HandleSendCommandFault, which decides between
                // logging and raising an error.
                HandleSendCommandFault("chat.send", ex);
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // Connection lifecycle
        // ═══════════════════════════════════════════════════════════════

        private void OnConnectionDropped(Exception ex)
        {
            // Disposed backends ignore drops; their handlers should already be gone, and this
            // check covers a drop raised during Dispose.
            if (_disposed) return;
            string? sid;
            lock (_lock)
            {
                sid = _meshSessionId;
                // Without a bound session there is nothing to reattach. The seq cursor is reset
                // only when no earlier dropped session still needs it for its replay floor.
                if (sid == null) { if (_droppedMeshSessionId == null) _lastSeenSeq = 0; return; }
                // The bound session moves aside as the reattach target, together with the working
                // directory it was valid for.
                _droppedMeshSessionId = sid;
                _droppedSessionWorkingDirectory = _sessionWorkingDirectory;
                // With the id cleared, frames for the dropped session are filtered out until
                // reattach or buffering takes over.
                _meshSessionId = null;        // let the next send establish / reattach
                _sessionWorkingDirectory = null;
            }
            // Only the first drop since the latch was armed raises the stall; repeated drops
            // before a restore stay silent.
            if (Interlocked.Exchange(ref _dropErrorRaised, 1) == 0)   // raise the stall once per drop
            {
                lock (_lock) _streamStalled = true;   // "connection lost" stall edge
                RaiseStreamStalled(0);
            }
        }

        private void OnConnectionRestored()
        {
            if (_disposed) return;
            // A restored connection re-arms the latch, so a later drop can raise its own stall.
            Interlocked.Exchange(ref _dropErrorRaised, 0);   // re-arm the once-per-drop latch
            bool preflightBegan = false;
            UndeliveredTurn? deferredUndelivered = null;
            lock (_lock)
            {
                string? sid = _droppedMeshSessionId;
                string? wd = _droppedSessionWorkingDirectory;
                long since = _lastSeenSeq;
                // Reattach is attempted only when the dropped session belongs to the current
                // working directory; otherwise the code below forgets it.
                if (sid != null && wd == _workingDirectory)
                {
                    // Buffering starts before the driver runs, so live frames that arrive before
                    // the snapshot is applied wait in the buffer instead of being dispatched out
                    // of order.
                    _reattachBuffering = true; _reattachSessionId = sid;   // mid-stream replay buffer
                    // A running driver is not doubled; the newer drop is recorded for its next
                    // pass.
                    if (!_reattachActive) { _reattachActive = true; _reattachTask = Task.Run(() => ReattachDriverAsync(sid, wd, since), CancellationToken.None); }
                    else { _reattachRestartPending = true; _reattachRestartSessionId = sid; _reattachRestartWorkingDirectory = wd; _reattachRestartSinceSeq = since; }
                    return;
                }
                // The dropped session is abandoned and the seq space starts again from 0.
                _meshSessionId = null; _sessionWorkingDirectory = null;
                _droppedMeshSessionId = null; _droppedSessionWorkingDirectory = null;
                _lastSeenSeq = 0;
                _cancelPending = false;   // _cancelPendingIsUser is not reset
                // NO adoption-anchor clear on a drop; _canonicalChatId/_restoreCliSessionId are the conversation identity.
                if (_cliSessionId != null && _cliSessionWorkingDirectory == _workingDirectory)
                    _restoreCliSessionId = _cliSessionId;
                // A stashed turn is resent. A stall with nothing stashed means an in-flight turn
                // was lost, which is reported as an error.
                if (_streamStalled)   // resend a stashed turn, else surface the interruption
                {
                    if (_undeliveredTurn != null) { deferredUndelivered = _undeliveredTurn; }
                    else { _streamStalled = false; preflightBegan = true; }
                }
            }
            // The resend runs as a discarded task and manages the stall itself.
            if (deferredUndelivered != null) { _ = ResendUndeliveredAsync(deferredUndelivered); }
            else if (preflightBegan) RaiseError("Headless connection lost — the turn was interrupted.");
        }

        private void OnConnectionGaveUp()
        {
            if (_disposed) return;
            bool endStalled; UndeliveredTurn? undelivered;
            lock (_lock)
            {
                // The stall and stash are taken under the lock so the give-up reports them exactly
                // once.
                endStalled = _streamStalled; _streamStalled = false;
                undelivered = _undeliveredTurn; _undeliveredTurn = null;
                _droppedMeshSessionId = null; _droppedSessionWorkingDirectory = null;
                // All reattach state is dropped; a driver still running then exits after its
                // current pass.
                _reattachBuffer.Clear(); _reattachBuffering = false; _reattachSessionId = null; _reattachRestartPending = false;
                _cancelPending = false;   // _cancelPendingIsUser is not reset
            }
            // A stashed turn is handed back to the shell as undelivered text, followed by an
            // error; without one, an open stall becomes an interruption error.
            if (undelivered != null)
            {
                RaiseTurnUndelivered(undelivered.Text);
                RaiseError("Headless host is not responding — the message was not delivered.");
            }
            else if (endStalled)
                RaiseError("Headless connection lost — the turn was interrupted.");
        }

        // ═══════════════════════════════════════════════════════════════
        // Reattach by session identity (binary)
        // ═══════════════════════════════════════════════════════════════

        private async Task ReattachDriverAsync(string meshSessionId, string wd, long sinceSeq)
        {
            // Multi-drop loop (reattach ordering).
            while (true)
            {
                // Each pass awaits a full reattach attempt; passes never overlap because the
                // driver loop is the only caller.
                await ReattachAsync(meshSessionId, wd, sinceSeq).ConfigureAwait(false);
                lock (_lock)
                {
                    // The loop ends unless a newer drop was recorded and its session is still
                    // awaiting reattach with buffering on; in every exit both flags are cleared.
                    if (_disposed || !_reattachRestartPending || !_reattachBuffering || _droppedMeshSessionId == null) { _reattachActive = false; _reattachRestartPending = false; return; }
                    _reattachRestartPending = false;
                    // The next pass targets the most recent drop's session, directory and seq
                    // floor.
                    meshSessionId = _reattachRestartSessionId!; wd = _reattachRestartWorkingDirectory!; sinceSeq = _reattachRestartSinceSeq;
                }
            }
        }

        private async Task ReattachAsync(string meshSessionId, string wd, long sinceSeq)
        {
            // The gate wait takes no cancellation token, so a reattach always waits out an
            // establish already running.
            if (_disposed) return;
            await _sessionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                bool resumed = false; bool endStalled = false;
                lock (_lock)
                {
                    if (_disposed) return;
                    // When an establish already bound a session, the reattach is moot: buffered
                    // frames are discarded, the dropped id is forgotten and the stall ends.
                    if (_meshSessionId != null) { resumed = true; EndReattachBuffering_NoLock(out _); _droppedMeshSessionId = null; _droppedSessionWorkingDirectory = null; if (_streamStalled) { _streamStalled = false; endStalled = true; } }
                }
                if (resumed) { if (endStalled) RaiseStreamResumed(); return; }

                // Reattach ordering: REPLAY only the missed tail
                // since the last seq we actually saw; if that fails, retry
                // with no floor.
                JsonElement? snap;
                // The first request asks only for events after the last seq seen. Example: with
                // _lastSeenSeq 40 the daemon is asked for seq 41 onward; if that fails, the second
                // request asks for the whole snapshot.
                var sinceAttempt = await TryGetSnapshotAsync(meshSessionId, sinceSeq).ConfigureAwait(false);
                snap = sinceAttempt ?? await TryGetSnapshotAsync(meshSessionId, null).ConfigureAwait(false);

                // A snapshot readopts the dropped session in place; without one, the session is
                // given up and left to a later resume.
                if (snap != null)
                {
                    ReadoptFromSnapshot(meshSessionId, wd, snap.Value);
                    return;
                }
                FallBackToResumeReArm(meshSessionId, wd);
            }
            catch (Exception ex)
            {
                // Any exception here is logged and handled like a missing snapshot.
                CoreDiagnostics.Log("MESH", $"Headless reattach failed: {ex.Message}");
                FallBackToResumeReArm(meshSessionId, wd);
            }
            finally
            {
                // Released in every path, so a waiting establish can proceed once the reattach
                // decision is made.
                _sessionGate.Release();
            }
        }

        // Ends reattach buffering and hands back the frames it held. Call under _lock.
        private void EndReattachBuffering_NoLock(out List<HeadlessEventFrame> buffered)
        {
            // The held frames are copied out before the buffer is cleared, so the caller can
            // replay them after leaving the lock.
            buffered = _reattachBuffer.Count > 0 ? new List<HeadlessEventFrame>(_reattachBuffer) : new List<HeadlessEventFrame>();
            _reattachBuffer.Clear(); _reattachBuffering = false; _reattachSessionId = null;
        }

        private async Task<JsonElement?> TryGetSnapshotAsync(string meshSessionId, long? sinceSeq)
        {
            // sinceSeq is written only when a floor is given; its absence asks for the full
            // snapshot.
            var @params = HeadlessWireHelpers.BuildParams(w => { w.WriteString("sessionId", meshSessionId); if (sinceSeq is { } s) w.WriteNumber("sinceSeq", s); });
            JsonElement resp;
            // Send failures become null so ReattachAsync can try its fallback instead of throwing.
            try { resp = await _conn.SendCommandAsync("chat.getSnapshot", @params).ConfigureAwait(false); }
            catch (Exception ex) { CoreDiagnostics.Log("MESH", $"Headless chat.getSnapshot failed: {ex.Message}"); return null; }
            // Cloned so the snapshot data stays valid after the response document goes away.
            if (HeadlessWireHelpers.IsOk(resp) && resp.TryGetProperty("data", out var d)) return d.Clone();
            CoreDiagnostics.Log("MESH", HeadlessWireHelpers.ExtractError(resp, "chat.getSnapshot"));
            return null;
        }

        private void ReadoptFromSnapshot(string meshSessionId, string wd, JsonElement data)
        {
            // A missing or non-numeric seq counts as 0, so every buffered frame with a
            // positive seq is replayed.
            long snapshotSeq = data.TryGetProperty("seq", out var ss) && ss.ValueKind == JsonValueKind.Number && ss.TryGetInt64(out var l) ? l : 0;
            // A cliSessionId in the snapshot refreshes the resume anchor for this working
            // directory.
            string? cliSessionId = HeadlessWireHelpers.OptStr(data, "cliSessionId");
            var pendingQuestions = new List<JsonElement>();
            // Pending questions are cloned out of the snapshot so they can be registered and
            // surfaced after the gate is released.
            if (data.TryGetProperty("pendingQuestions", out var pq) && pq.ValueKind == JsonValueKind.Array)
                foreach (var q in pq.EnumerateArray()) pendingQuestions.Add(q.Clone());
            // Replay events are parsed and sorted by seq before any lock is taken.
            var replayEvents = ReadReplayEvents(data);

            bool shellDecidedCancel = false; bool postMortemEndStalled = false; UndeliveredTurn? undelivered = null;
            // Holding the dispatch gate keeps OnClientEvent from dispatching live frames in the
            // middle of the replay.
            lock (_dispatchGate)
            {
                List<HeadlessEventFrame> buffered;
                lock (_lock)
                {
                    // When the backend was disposed, or the dropped id no longer matches this
                    // session (a later drop, stop or rebind changed it), the result is stale and
                    // only buffering is ended.
                    if (_disposed || _droppedMeshSessionId != meshSessionId) { EndReattachBuffering_NoLock(out _); return; }
                    _meshSessionId = meshSessionId; _sessionWorkingDirectory = wd;
                    _droppedMeshSessionId = null; _droppedSessionWorkingDirectory = null;   // adopt: no further reattach
                    // The buffered cancel is consumed here; only a user cancel becomes a
                    // chat.cancel after readoption.
                    if (_cancelPending) { _cancelPending = false; shellDecidedCancel = _cancelPendingIsUser; }
                    if (cliSessionId != null) { _cliSessionId = cliSessionId; _cliSessionWorkingDirectory = wd; }
                    // Pending questions are registered so SendControlResponse answers them with
                    // chat.answerQuestion.
                    foreach (var q in pendingQuestions) { var rid = HeadlessWireHelpers.Str(q, "questionId"); if (!string.IsNullOrEmpty(rid)) _questionRequestIds.Add(rid); }
                }
                // DISPATCH ORDER: snapshot apply → replay events → buffered-frame replay → pending-question surfacing.
                foreach (var rf in replayEvents) DispatchEvent(rf.Method, rf.Payload, rf.Seq, rf.Corr);
                lock (_lock)
                {
                    // The cursor never moves backwards; the snapshot seq counts as seen even when
                    // the replay ended earlier.
                    if (snapshotSeq > _lastSeenSeq) _lastSeenSeq = snapshotSeq;
                    EndReattachBuffering_NoLock(out buffered);
                    // A stashed turn is resent after the gate is released; a stall with nothing
                    // stashed ends as resumed, since the session survived.
                    if (_streamStalled) { if (_undeliveredTurn != null) { undelivered = _undeliveredTurn; } else { _streamStalled = false; postMortemEndStalled = true; } }
                }
                // Buffered frames at or below the snapshot seq are duplicates and are skipped.
                // Example: snapshot seq 40 and buffered seqs 39, 41, 42 dispatch 41 and 42 only.
                foreach (var bf in buffered.OrderBy(f => f.Seq)) if (bf.SessionId == meshSessionId && bf.Seq > snapshotSeq) DispatchEvent(bf.Method, bf.Payload, bf.Seq, bf.Corr);
            }
            // Questions already raised through the replayed ask.user.question events are not
            // raised a second time.
            var replayedQReqs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var re in replayEvents) if (re.Method == "ask.user.question") { var rid = HeadlessWireHelpers.Str(re.Payload, "questionId"); if (!string.IsNullOrEmpty(rid)) replayedQReqs.Add(rid); }
            foreach (var q in pendingQuestions)
            {
                var rid = HeadlessWireHelpers.Str(q, "questionId");
                if (!string.IsNullOrEmpty(rid) && !replayedQReqs.Contains(rid))
                    OnControlRequest?.Invoke(rid, "AskUserQuestion", "", q);
            }
            // The cancel goes out only after all replayed events and buffered frames have been
            // dispatched.
            if (shellDecidedCancel) FireSessionCommand("chat.cancel", meshSessionId);
            if (undelivered != null) _ = ResendUndeliveredAsync(undelivered);
            else if (postMortemEndStalled) RaiseStreamResumed();
        }

        private static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement.Clone(); // static — never disposed

        private static List<(string Method, JsonElement Payload, long Seq, string? Corr)> ReadReplayEvents(JsonElement data)
        {
            var list = new List<(string, JsonElement, long, string?)>();
            // A missing or non-array replay field yields an empty list, not an error.
            if (!data.TryGetProperty("replay", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                // Entries that are not objects or have no method are skipped.
                var m = HeadlessWireHelpers.OptStr(e, "method"); if (string.IsNullOrEmpty(m)) continue;
                // A missing or non-numeric seq counts as 0, which sorts the entry first.
                long seq = e.TryGetProperty("seq", out var sp) && sp.ValueKind == JsonValueKind.Number && sp.TryGetInt64(out var l) ? l : 0;
                var corr = HeadlessWireHelpers.OptStr(e, "corr");
                JsonElement payload = e.TryGetProperty("payload", out var pp) && pp.ValueKind == JsonValueKind.Object ? pp : EmptyObject;
                list.Add((m, payload, seq, corr));
            }
            // Entries are ordered by seq because dispatch order has to match the daemon's seq
            // order.
            list.Sort((a, b) => a.Item3.CompareTo(b.Item3));
            return list;
        }

        private void FallBackToResumeReArm(string meshSessionId, string wd)
        {
            bool endStalled = false; UndeliveredTurn? undelivered = null;
            lock (_lock)
            {
                // A disposed backend or a stale target only ends buffering and leaves the rest of
                // the state alone.
                if (_disposed) { EndReattachBuffering_NoLock(out _); return; }
                if (_droppedMeshSessionId != meshSessionId) { EndReattachBuffering_NoLock(out _); return; }   // stale
                // Genuinely lost: leave unadopted; the next send re-establishes
                // (via session.resume when _restoreCliSessionId is set).
                _meshSessionId = null; _sessionWorkingDirectory = null;
                // The dropped session is forgotten and its seq space is discarded.
                _droppedMeshSessionId = null; _droppedSessionWorkingDirectory = null;
                _lastSeenSeq = 0;
                // The buffered cancel is dropped because the session it targeted is gone.
                _cancelPending = false;   // _cancelPendingIsUser is not reset
                // Buffered frames belonged to the lost session and are thrown away.
                EndReattachBuffering_NoLock(out _);   // discard — the next send re-establishes
                // NO anchor clear; a still-valid _cliSessionId for this wd becomes the resume id.
                if (_cliSessionId != null && _cliSessionWorkingDirectory == wd)
                    _restoreCliSessionId = _cliSessionId;
                // A stashed turn is resent through the resume path; an open stall with nothing
                // stashed is reported as an interrupted turn.
                if (_streamStalled) { if (_undeliveredTurn != null) undelivered = _undeliveredTurn; else { _streamStalled = false; endStalled = true; } }
            }
            if (undelivered != null) _ = ResendUndeliveredAsync(undelivered);
            else if (endStalled) RaiseError("Headless connection lost — the turn was interrupted.");
        }

        // ═══════════════════════════════════════════════════════════════
        // Inbound event dispatch
        // ═══════════════════════════════════════════════════════════════

        private void OnClientEvent(HeadlessEventFrame frame)
        {
            // A disposed backend drops frames without taking either lock.
            if (_disposed) return;
            // Binding contract: dispatch order IS daemon seq order.
            bool preflightEnded = false;
            // The dispatch gate is held through dispatch, so frames from concurrent callbacks
            // reach the shell one at a time in arrival order.
            lock (_dispatchGate)
            {
                lock (_lock)
                {
                    // During reattach, frames for the reattaching session are held back until the
                    // snapshot has been applied.
                    if (_reattachBuffering && frame.SessionId == _reattachSessionId) { _reattachBuffer.Add(frame); return; }   // mid-stream replay buffer
                    // Frames for any other session, or any frame while no session is bound, are
                    // ignored.
                    if (_meshSessionId == null || frame.SessionId != _meshSessionId) return;               // only events for THIS bound session
                    // Any frame other than user.message proves the session is alive: drop the stashed turn and end the stall.
                    if (_undeliveredTurn != null && frame.Method != "user.message") { _undeliveredTurn = null; if (_streamStalled) { _streamStalled = false; preflightEnded = true; } }
                }
                // DispatchEvent runs outside _lock, so shell handlers can call back into this
                // backend without deadlocking.
                DispatchEvent(frame.Method, frame.Payload, frame.Seq, frame.Corr);
            }
            // The resumed edge is raised after the gate is released, once per stashed turn that a
            // live frame confirmed.
            if (preflightEnded) RaiseStreamResumed();
        }

        private void DispatchEvent(string method, JsonElement p, long seq, string? corr)
        {
            // Every dispatched frame advances the cursor that a later reattach replays from; lower
            // seqs never move it back.
            lock (_lock) { if (seq > _lastSeenSeq) _lastSeenSeq = seq; }   // RE-SELECTIVE cursor
            switch (method)
            {
                // Methods not listed in this switch are ignored without error.
                case "text.delta": OnTextDelta?.Invoke(HeadlessWireHelpers.Str(p, "text")); break;
                case "user.message": OnForeignUserMessage?.Invoke(HeadlessWireHelpers.Str(p, "text"), HeadlessWireHelpers.Str(p, "messageId"), HeadlessWireHelpers.Str(p, "role"), corr ?? ""); break;
                case "thinking.delta": OnThinkingDelta?.Invoke(HeadlessWireHelpers.Str(p, "text")); break;
                case "text.block.start": OnTextBlockStart?.Invoke(); break;
                case "tool.use.started": OnToolUseStarted?.Invoke(HeadlessWireHelpers.Str(p, "toolName"), HeadlessWireHelpers.Str(p, "toolUseId"), HeadlessWireHelpers.Str(p, "input")); break;
                case "tool.use.completed": OnToolResult?.Invoke(HeadlessWireHelpers.Str(p, "toolName"), HeadlessWireHelpers.Str(p, "toolUseId"), HeadlessWireHelpers.Str(p, "content")); break;
                case "message.started": OnMessageStarted?.Invoke(HeadlessWireHelpers.Str(p, "model"), HeadlessWireHelpers.Int(p, "inputTokens"), HeadlessWireHelpers.Int(p, "cacheReadTokens"), HeadlessWireHelpers.Int(p, "cacheCreationTokens")); break;
                case "api.retry": OnApiRetry?.Invoke(HeadlessWireHelpers.Int(p, "attempt"), HeadlessWireHelpers.Int(p, "maxRetries"), HeadlessWireHelpers.OptInt(p, "errorStatus"), HeadlessWireHelpers.Dbl(p, "retryDelayMs"), HeadlessWireHelpers.Str(p, "error")); break;
                case "compaction.detected": OnCompactionDetected?.Invoke(HeadlessWireHelpers.Str(p, "message")); break;
                case "system.notification": OnSystemNotification?.Invoke(HeadlessWireHelpers.Str(p, "message")); break;
                case "file.changed": OnFileChanged?.Invoke(HeadlessWireHelpers.Str(p, "filePath")); break;
                // Handled separately so the session id reported to the shell can be chosen.
                case "session.started": HandleSessionStarted(p); break;
                case "ratelimit.detected": OnRateLimitDetected?.Invoke(); break;
                case "authentication.error": OnAuthenticationError?.Invoke(); break;
                case "stream.stalled": OnStreamStalled?.Invoke(HeadlessWireHelpers.Int(p, "seconds")); break;
                case "stream.resumed": OnStreamResumed?.Invoke(); break;
                // Handled separately because the frame also updates the resume anchor and carries
                // usage numbers.
                case "message.completed": HandleMessageCompleted(p); break;
                case "error.raised": OnError?.Invoke(HeadlessWireHelpers.Str(p, "message")); break;
                // Questions and control requests register their ids before the shell is told, so
                // SendControlResponse can route the reply.
                case "ask.user.question": HandleAskUserQuestion(p); break;
                case "control.request": HandleControlRequest(p); break;
                // Superseded requests are forgotten.
                case "question.superseded": lock (_lock) _questionRequestIds.Remove(HeadlessWireHelpers.Str(p, "questionId")); break;
                // A superseded control request is forgotten, so it no longer counts among the
                // recorded requests.
                case "control.request.superseded": lock (_lock) _controlRequestIds.Remove(HeadlessWireHelpers.Str(p, "requestId")); break;
            }
        }

        private void HandleSessionStarted(JsonElement p)
        {
            // The shell is given the cli session id when known, otherwise the binary id, otherwise
            // an empty string.
            string sid; lock (_lock) sid = _cliSessionId ?? _meshSessionId ?? "";
            var tools = new List<string>();
            // Only string entries of the tools array are kept; a missing or non-array field gives
            // an empty list.
            if (p.TryGetProperty("tools", out var t) && t.ValueKind == JsonValueKind.Array)
                foreach (var x in t.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) tools.Add(x.GetString() ?? "");
            // The model comes from the frame payload rather than from the override.
            OnSessionStarted?.Invoke(sid, HeadlessWireHelpers.Str(p, "model"), tools);
        }

        private void HandleMessageCompleted(JsonElement p)
        {
            // A non-null cliSessionId becomes the resume anchor, tied to the working directory of
            // the bound session.
            string? cliSid = HeadlessWireHelpers.OptStr(p, "cliSessionId");   // adoption anchor
            if (cliSid != null)
                lock (_lock) { _cliSessionId = cliSid; _cliSessionWorkingDirectory = _sessionWorkingDirectory; }
            string? model = HeadlessWireHelpers.OptStr(p, "model");
            // Only a JSON true marks an error; a missing or non-boolean isError counts as success.
            bool hadError = p.TryGetProperty("isError", out var ie) && ie.ValueKind == JsonValueKind.True;
            string text = HeadlessWireHelpers.Str(p, "text");
            // All counters default to 0 when the usage object is absent.
            int input = 0, output = 0, cacheRead = 0, cacheCreate = 0, ctxWindow = 0;
            // The lastCall values describe only the final call of the turn, separate from the
            // turn's totals.
            int lastIn = 0, lastCacheRead = 0, lastCacheCreate = 0, lastOut = 0;   // context gauge — final API call's context footprint
            if (p.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
            {
                input = HeadlessWireHelpers.Int(u, "inputTokens"); output = HeadlessWireHelpers.Int(u, "outputTokens");
                cacheRead = HeadlessWireHelpers.Int(u, "cacheReadTokens"); cacheCreate = HeadlessWireHelpers.Int(u, "cacheCreationTokens");
                ctxWindow = HeadlessWireHelpers.Int(u, "contextWindow");
                lastIn = HeadlessWireHelpers.Int(u, "lastCallInputTokens"); lastCacheRead = HeadlessWireHelpers.Int(u, "lastCallCacheReadTokens");
                lastCacheCreate = HeadlessWireHelpers.Int(u, "lastCallCacheCreationTokens"); lastOut = HeadlessWireHelpers.Int(u, "lastCallOutputTokens");
            }
            // The payload's cliSessionId, possibly null, is passed on as is; the tool-result slot
            // is always null here.
            OnCompleted?.Invoke(new ResultData(cliSid, model, input, output, cacheRead, cacheCreate, ctxWindow, lastIn, lastCacheRead, lastCacheCreate, lastOut, hadError, null, text));
        }

        private void HandleAskUserQuestion(JsonElement p)
        {
            var rid = HeadlessWireHelpers.Str(p, "questionId");
            // The question id is recorded before the shell sees the request, so an immediate
            // answer is routed correctly.
            lock (_lock) _questionRequestIds.Add(rid);
            OnControlRequest?.Invoke(rid, "AskUserQuestion", "", p);
        }

        private void HandleControlRequest(JsonElement p)
        {
            var rid = HeadlessWireHelpers.Str(p, "requestId");
            // Recorded before the shell is asked, so a synchronous decision in the handler still
            // finds the id.
            lock (_lock) _controlRequestIds.Add(rid);
            // The shell's OnControlRequest wants (requestId, toolName, toolUseId, input JsonElement) — the raw input object.
            JsonElement input = p.TryGetProperty("input", out var iv) ? iv : p;
            // When the payload has no input field, the whole payload is passed as the input
            // element.
            OnControlRequest?.Invoke(rid, HeadlessWireHelpers.Str(p, "toolName"), HeadlessWireHelpers.Str(p, "toolUseId"), input);
        }

        // ═══════════════════════════════════════════════════════════════
        // Command helpers
        // ═══════════════════════════════════════════════════════════════

        private void FireSessionCommand(string method, string sessionId, Action<Utf8JsonWriter>? extra = null)
        {
            // Each session command carries sessionId first; the optional writer adds
            // method-specific fields.
            var @params = HeadlessWireHelpers.BuildParams(w =>
            {
                w.WriteString("sessionId", sessionId);
                extra?.Invoke(w);
            });
            // Fire-and-forget; SendCommandSafeAsync logs and reports its own failures.
            _ = SendCommandSafeAsync(method, @params);
        }

        private async Task SendCommandSafeAsync(string method, JsonElement @params)
        {
            try
            {
                // No cancellation token is passed, so these commands wait as long as the
                // connection itself allows.
                var resp = await _conn.SendCommandAsync(method, @params).ConfigureAwait(false);
                if (!HeadlessWireHelpers.IsOk(resp))
                {
                    var msg = HeadlessWireHelpers.ExtractError(resp, method);
                    CoreDiagnostics.Log("MESH", msg);
                    // Rejections classed as non-fatal for this method are only logged, never
                    // raised to the shell.
                    if (HeadlessWireHelpers.IsNonFatalCommandRejection(resp, method)) return;
                    RaiseError(msg);
                }
            }
            catch (Exception ex)
            {
                // Transport exceptions are sorted by HandleSendCommandFault rather than always
                // surfacing.
                HandleSendCommandFault(method, ex);
            }
        }

        /// <summary>Command send faults while the connection is down are EXPECTED (the transport tore down
        /// between command queue and wire). While the connection is down and a session, a dropped session or
        /// an undelivered turn is pending, the fault is only logged; with nothing pending it is surfaced once
        /// per drop. Connection up = a real fault: surfaced verbatim.</summary>
        private void HandleSendCommandFault(string method, Exception ex)
        {
            var msg = $"Headless '{method}' failed: {ex.Message}";
            CoreDiagnostics.Log("MESH", msg);
            // Connection state is read at fault time, so a fault that coincides with a drop takes
            // the quiet path.
            if (!_conn.IsConnected)
            {
                bool reattachPending;
                // A bound session, a dropped session or a stashed turn means the drop, reattach or
                // resend paths will report the outcome, so the fault is only logged.
                lock (_lock) reattachPending = _meshSessionId != null || _droppedMeshSessionId != null || _undeliveredTurn != null;
                // With nothing pending, the once-per-drop latch limits an outage to a single
                // error. Example: three fire-and-forget commands failing during one outage raise
                // only the first.
                if (!reattachPending && Interlocked.Exchange(ref _dropErrorRaised, 1) == 0)
                    RaiseError(msg);
                return;
            }
            // With the connection up the fault is real and is surfaced every time.
            RaiseError(msg);
        }

        // ═══════════════════════════════════════════════════════════════
        // Error / event helpers
        // ═══════════════════════════════════════════════════════════════

        private void RaiseError(string message)
        {
            // Handler exceptions are swallowed because these helpers run on connection callbacks
            // and background tasks.
            try { OnError?.Invoke(message); } catch { /* swallow — must not throw into the reader/background task */ }
        }

        private void RaiseStreamStalled(int seconds)
        {
            // Same swallowing rule as RaiseError, for the stall edge.
            try { OnStreamStalled?.Invoke(seconds); } catch { /* swallow */ }
        }

        private void RaiseStreamResumed()
        {
            // Same swallowing rule, for the resumed edge.
            try { OnStreamResumed?.Invoke(); } catch { /* swallow */ }
        }

        private void RaiseTurnUndelivered(string text)
        {
            // Same swallowing rule, for the undelivered-turn report.
            try { OnTurnUndelivered?.Invoke(text); } catch { /* swallow */ }
        }

        /// <summary>
        /// Everything needed to re-issue a chat.send exactly as first built, including its frame id
        /// and idem key; compared by reference, so only the stashed instance matches itself.
        /// </summary>
        private sealed record UndeliveredTurn(string Text, IReadOnlyList<MediaAttachmentRef>? MediaRefs, string? CliText, bool SystemTrigger, string FrameId, string Idem);
    }
}

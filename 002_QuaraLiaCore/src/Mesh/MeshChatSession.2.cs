using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// One mesh chat session over a live CLI backend (§5 P4).
///
/// Owns exactly what the isolated per-session tabs in QuaraLiaTerm owned, minus
/// all UI: the <see cref="ICliChatBackend"/>, the integration transcript (UX-3c),
/// the single-slot pending question / control request (UX-11), the per-turn
/// correlation FIFO, and the tool-payload truncation. Events are emitted to a
/// shared <see cref="MeshEventHub"/> with per-session-monotonic <c>seq</c> (§3.8),
/// routed by <c>sessionId</c>.
///
/// Concurrency: every method runs under the per-session lock (§6.8). Backend
/// callbacks fire on stdout-reader / heartbeat threads and are emitted
/// synchronously under that same lock, which makes per-session seq order ==
/// per-session emit order (§3.8, §5.1). A snapshot frame can therefore never
/// interleave with an event it already accounts for.
/// </summary>
public sealed partial class MeshChatSession : IDisposable
{
    /// <summary>Minimum replay-buffer size before age-based trimming (§7.1).</summary>
    public const int ReplayMinEvents = 1000;

    /// <summary>Per-field cap for tool name/input/result on the wire — matches the tab's transcript cap.</summary>
    public const int ToolPayloadCap = 16384;

    /// <summary>§13.2 step 2: throughput-leg text.delta coalesce window. 50 ms ≈ 20 Hz/session. Coalescing is throughput-only and never crosses a non-delta event.</summary>
    public const int DeltaCoalesceWindowMs = 50;

    /// <summary>Flush threshold so a coalesced burst never grows unbounded inside the window.</summary>
    public const int DeltaCoalesceCharThreshold = 4096;

    /// <summary>
    /// Byte budget for the snapshot's transcript window: the newest messages whose summed
    /// wire footprint fits, and the per-message clip for a single oversized message.
    /// </summary>
    public const int SnapshotMessageByteBudget = 2 * 1024 * 1024;

    /// <summary>
    /// Catch-up-snapshot replay budget (iter-3 issue #2 / §13.5 item 1b). A <c>sinceSeq</c>
    /// replay window whose summed wire bytes exceed this is refused with SNAPSHOT_REQUIRED,
    /// so the consumer takes a full snapshot instead.
    /// </summary>
    public const int SnapshotReplayByteBudget = 2 * 1024 * 1024;

    /// <summary>
    /// Wire byte budget for one completed message (iter-3 issue #3). Accumulation stays
    /// unbounded and truncation is decided exactly once, here at the wire.
    /// </summary>
    public const int CompletedTextByteCap = 1024 * 1024;

    /// <summary>Minimum age before a replay frame may be trimmed (§7.1).</summary>
    public static readonly TimeSpan ReplayMinAge = TimeSpan.FromMinutes(30);

    internal static readonly TimeSpan DeltaCoalesceWindow = TimeSpan.FromMilliseconds(DeltaCoalesceWindowMs);

    /// <summary>
    /// One transcript message with its precomputed UTF-8 wire footprint.
    /// <see cref="Size"/> is the serialized footprint; the snapshot's budget loop
    /// reads it instead of re-encoding.
    /// </summary>
    private sealed record SnapshotMessage(string Role, string Text, string Ts, int Size);

    private sealed class PendingQuestion
    {
        public required string RequestId { get; init; }
        public required string ToolUseId { get; init; }
        public required string QuestionsArrayRaw { get; init; }
        public required List<string> QuestionTexts { get; init; }
    }

    private sealed class PendingControlRequest
    {
        public required string RequestId { get; init; }
        public required string ToolName { get; init; }
        public required string ToolUseId { get; init; }
    }

    private readonly object _lock = new();
    private readonly ICliChatBackend _backend;
    private readonly MeshEventHub _hub;
    private readonly string _machineId;
    private readonly System.Func<DateTime> _clock;
    private readonly bool _forwardControlRequests;

    // Replay buffer: every emitted frame with its emit time and wire byte
    // footprint, in seq order (§7.1).
    private readonly List<(MeshEventFrame Frame, DateTime At, int Size)> _replay = new();
    private long _seq;

    // Per-turn correlation FIFO: command ids awaiting their turn's terminal
    // event; a CLI turn cannot interleave, so FIFO order pairs them (§7.2).
    private readonly Queue<string> _corrQueue = new();
    private long _turnStartSeq = long.MaxValue; // smallest seq of the in-flight turn's events

    // Integration transcript (UX-3c): completed turns only, user + assistant.
    // The snapshot's transcript window (§13.5 item 1c) and chat.transcript are
    // served directly from this field. Each entry carries its UTF-8 wire footprint.
    private readonly List<SnapshotMessage> _messages = new();
    private readonly StringBuilder _turnText = new();
    // Pending text.delta shards for the UI throughput leg (§12.3, §13.2 step 1).
    private readonly StringBuilder _deltaBuffer = new();

    // Streaming text.delta coalescer (§13.2 step 2): shards accumulate in
    // _deltaBuffer and flush as ONE event after a ≤50 ms window, or earlier at
    // the 4096-char threshold.
    private readonly Timer _deltaFlushTimer;

    private PendingQuestion? _pendingQuestion;
    private PendingControlRequest? _pendingControlRequest;
    private readonly HashSet<string> _answeredQuestionIds = new(StringComparer.Ordinal);
    private bool _disposed;

    private readonly object _backendGate = new(); // serialises control ops over the backend (BackendMutex equivalent)

    /// <summary>Stable mesh session id ("s-0", "s-1", ...) — never a CLI id.</summary>
    public string SessionId { get; }

    /// <summary>Working directory anchoring the project (§6.4: chat.open requires one).</summary>
    public string WorkingDirectory { get; }

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAt { get; }

    /// <summary>Current CLI session id from the backend (diagnostic; the mesh's resume handle is <see cref="SessionId"/>).</summary>
    public string? CliSessionId => _backend.CliSessionId;

    /// <summary>True while at least one turn awaits its terminal CLI event (turn.snapshot.inFlight).</summary>
    public bool InFlight { get { lock (_lock) return _corrQueue.Count > 0; } }

    /// <summary>User+assistant messages retained for chat.transcript.</summary>
    public int MessageCount { get { lock (_lock) return _messages.Count; } }

    /// <summary>
    /// Size is the compact-JSON length of the whole record. That is what the snapshot budget loop
    /// subtracts.
    /// </summary>
    private static SnapshotMessage MakeMessage(string role, string text, string ts)
        => new(role, text, ts, JsonSerializer.SerializeToUtf8Bytes(
            new { Role = role, Text = text, Ts = ts }, JsonDefaults.CompactOptions).Length);

    public MeshChatSession(string sessionId, string workingDirectory, ICliChatBackend backend,
        MeshEventHub hub, string machineId, bool forwardControlRequests = false, Func<DateTime>? clock = null)
    {
        SessionId = sessionId;
        WorkingDirectory = workingDirectory;
        _backend = backend;
        _hub = hub;
        _machineId = machineId;
        _forwardControlRequests = forwardControlRequests;
        _clock = clock ?? (() => DateTime.UtcNow);
        CreatedAt = _clock();

        // Created disarmed. It is armed only by the first text shard of a window.
        _deltaFlushTimer = new Timer(OnDeltaTimerFired, null, Timeout.Infinite, Timeout.Infinite);

        // Events fire on backend reader/heartbeat threads; translate under the session lock.
        _backend.OnTextDelta += HandleTextDelta;
        _backend.OnThinkingDelta += HandleThinkingDelta;
        _backend.OnToolUseStarted += HandleToolUseStarted;
        _backend.OnToolResult += HandleToolResult;
        _backend.OnCompleted += HandleCompleted;
        _backend.OnError += HandleError;
        _backend.OnControlRequest += HandleControlRequest;
        _backend.OnMessageStarted += HandleMessageStarted;
        _backend.OnApiRetry += HandleApiRetry;
        _backend.OnCompactionDetected += HandleCompactionDetected;
        _backend.OnSystemNotification += HandleSystemNotification;
        _backend.OnFileChanged += HandleFileChanged;
        _backend.OnTextBlockStart += HandleTextBlockStart;
        _backend.OnSessionStarted += HandleSessionStarted;
        _backend.OnRateLimitDetected += HandleRateLimitDetected;
        _backend.OnAuthenticationError += HandleAuthenticationError;
        _backend.OnStreamStalled += HandleStreamStalled;
        _backend.OnStreamResumed += HandleStreamResumed;
    }

    /// <summary>Emit session.created (call once, after the app wires the forwarders).</summary>
    public void AnnounceCreated(string corr)
    {
        lock (_lock) Emit("session.created", new { SessionId, WorkingDirectory }, corr);
    }

    /// <summary>Emit session.closed (call once before disposal, §6.4).</summary>
    public void AnnounceClosed(string corr)
    {
        lock (_lock) Emit("session.closed", new { SessionId }, corr);
    }

    /// <summary>Send a user message; the turn's events carry <paramref name="commandId"/> as corr.</summary>
    public void Send(string text, string commandId)
    {
        lock (_backendGate)
        {
            // Message bookkeeping and the correlation FIFO mark pair under one
            // scope, so a competing control request (§7.1, §11) sees both or neither.
            SnapshotMessage? user;
            lock (_lock)
            {
                // An op that came off a competing connection's FIFO before its dispose is
                // already executing: re-check under the lock so it fails with a catchable
                // error rather than killing the feeder (§6.9, §6.10).
                ObjectDisposedException.ThrowIf(_disposed, this);
                user = MakeMessage("user", text, Iso(_clock()));
                _messages.Add(user);
                // Open the trim barrier only when this is the first queued turn. Later queued
                // sends reuse the earlier turn's start, so trimming stays held until the whole
                // FIFO drains.
                if (_corrQueue.Count == 0) _turnStartSeq = _seq + 1; // first event of this turn
                _corrQueue.Enqueue(commandId);
            }
            // Runs outside _lock so backend events emitted during the send can take the lock.
            // _backendGate still keeps Cancel and Reset out.
            if (_backend.SendMessage(text)) return;
            // The CLI died between the last terminal event and this Send: no
            // completion will ever dequeue the mark, and leaving it would shift
            // the corr-pairing and hold back replay trimming.
            // A concurrent Cancel's DrainInFlightTurn may already have consumed
            // the mark — removing the message is then the whole rollback.
            lock (_lock)
            {
                var marks = _corrQueue.ToArray();
                // Remove our mark only if it is still the tail. If Cancel already drained it, the
                // queue may now hold marks from other sends, and those must not be touched.
                if (marks.Length > 0 && marks[^1] == commandId)
                {
                    _corrQueue.Clear();
                    // Queue has no RemoveLast, so the queue is rebuilt from the snapshot without
                    // the final element. FIFO order of the others is kept.
                    for (int i = 0; i < marks.Length - 1; i++) _corrQueue.Enqueue(marks[i]);
                }
                _messages.Remove(user);
                // Only the empty-queue case resets the barrier. A non-empty queue still belongs to
                // an earlier in-flight turn whose start seq stays valid.
                if (_corrQueue.Count == 0) _turnStartSeq = long.MaxValue; // resume trimming
            }
            throw new MeshErrorException("INTERNAL",
                "Failed to deliver the message to the CLI; the turn was not started — retry chat.send.",
                retryable: true);
        }
    }

    /// <summary>
    /// Cancel the in-flight turn: drain the turn's correlation queue — one
    /// turn.cancelled per drained command id (§7.2) — then cancel the backend.
    /// <para>
    /// The drain and the backend cancel both run under <see cref="_backendGate"/>
    /// (BackendMutex equivalent), so a concurrent <see cref="ResetSession"/> can
    /// never clear new-epoch state between drain and cancel. The drain <em>first</em>
    /// makes late old-epoch events unreachable, so a following HandleError finds
    /// an empty queue.
    /// </para>
    /// </summary>
    public void Cancel(string reason = "cancelled")
    {
        lock (_backendGate)
        {
            // Drain before the backend cancel, so old-turn events that arrive afterwards find an
            // empty queue and are not correlated.
            lock (_lock) DrainInFlightTurn(reason);
            _backend.Cancel();
        }
    }

    /// <summary>
    /// Close the in-flight turn (caller holds _lock): discard unflushed text, emit one
    /// turn.cancelled per queued command id, and supersede any parked question or
    /// control request with <paramref name="reason"/>.
    /// </summary>
    private void DrainInFlightTurn(string reason)
    {
        // Discard instead of flush: pending text must not land after the turn.cancelled frames and
        // get the next command's corr.
        DiscardDeltaBuffer();
        _turnText.Clear();
        while (_corrQueue.Count > 0)
            Emit("turn.cancelled", new { Reason = reason }, _corrQueue.Dequeue());
        // Lift the replay-trim barrier; no turn is in flight after the drain.
        _turnStartSeq = long.MaxValue;
        if (_pendingQuestion is { } pending)
        {
            _pendingQuestion = null;
            Emit("question.superseded", new { QuestionId = pending.RequestId, Reason = reason });
        }
        if (_pendingControlRequest is { } pendingControl)
        {
            _pendingControlRequest = null;
            Emit("control.request.superseded", new { RequestId = pendingControl.RequestId, Reason = reason });
        }
    }

    // -- Answers / decline (UX-11) -------------------------------------------

    /// <summary>True if <paramref name="questionId"/> is this session's parked question OR was already answered here (so the app maps wrong-session vs already-answered, §7.2).</summary>
    public bool OwnsQuestion(string questionId)
    {
        lock (_lock) return _pendingQuestion?.RequestId == questionId || _answeredQuestionIds.Contains(questionId);
    }

    /// <summary>
    /// Answer the parked question: rebuild the ask_user_question shape the remote
    /// bridge's HandleQuestionResponse expects and forward it as the decision
    /// content — the exact Phase-11 wire contract (§6.3.3). Throws INVALID_PARAMS if
    /// <paramref name="questionId"/> is not this session's parked question.
    /// </summary>
    public void AnswerQuestion(string questionId, Dictionary<string, string>? answers, string? singleAnswer)
    {
        PendingQuestion pending;
        string updatedInputJson;
        lock (_lock)
        {
            // See Send: fail catchably rather than deref a disposed backend.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_pendingQuestion is null || _pendingQuestion.RequestId != questionId)
            {
                // The UX-11 single-slot cost (§7.2 invariant 3): a parked request
                // blocks the next assistant turn, so answerQuestion after
                // another connection's send/cancel is a mesh-level race
                // (documented: drain any pending question before sending).
                if (_answeredQuestionIds.Contains(questionId))
                    throw new MeshErrorException("QUESTION_ALREADY_ANSWERED",
                        $"Question '{questionId}' was already answered; the first answer won (§7.2).",
                        retryable: false);
                throw new MeshErrorException("INVALID_PARAMS",
                    $"No pending question with id '{questionId}' in session {SessionId}.");
            }
            pending = _pendingQuestion;

            // answers is keyed by question TEXT (Remote Runtime, Phase 11 §6.3.3), so
            // duplicate question texts within one parked request would silently collapse
            // to one answer — duplicates take a positional suffix, which can never equal
            // a real text key, so bare-text lookups still resolve to the first occurrence.
            var dedupedAnswers = new Dictionary<string, string>();
            for (int i = 0; i < pending.QuestionTexts.Count; i++)
            {
                string key = pending.QuestionTexts[i];
                // An empty question text gets a 1-based positional key, e.g. the third question
                // becomes "question_3".
                if (string.IsNullOrEmpty(key)) key = $"question_{i + 1}";
                // A repeated text gets a positional suffix, e.g. a second "Continue?" at index 2
                // becomes "Continue? (3)".
                if (dedupedAnswers.ContainsKey(key)) key = $"{key} ({i + 1})";
                string? answer = null;
                // Lookup uses the original text, so every duplicate gets the answer supplied for
                // that text. With none, singleAnswer is used.
                answers?.TryGetValue(pending.QuestionTexts[i], out answer);
                answer ??= singleAnswer;
                // Each question must resolve to some answer. One missing answer rejects the whole
                // call before any state changes.
                if (answer is null)
                    throw new MeshErrorException("INVALID_PARAMS",
                        $"No answer provided for question '{pending.QuestionTexts[i]}'.");
                dedupedAnswers[key] = answer;
            }

            // QuestionsArrayRaw is spliced in verbatim as a JSON array; it is not re-serialized.
            updatedInputJson = "{\"questions\":" + pending.QuestionsArrayRaw
                + ",\"answers\":" + JsonSerializer.Serialize(dedupedAnswers, JsonDefaults.CompactOptions) + "}";
            _pendingQuestion = null;
            // Mark answered before the send, so a concurrent second answer hits
            // QUESTION_ALREADY_ANSWERED and not INVALID_PARAMS. The failure path below undoes it.
            _answeredQuestionIds.Add(questionId); // proven delivered below — a failed delivery re-opens the question
        }

        if (!_backend.SendControlResponse(pending.RequestId, "allow", updatedInputJson, pending.ToolUseId))
        {
            // Read liveness outside _lock. The backend call may block, and emission on backend
            // threads needs the lock.
            bool alive = _backend.IsProcessAlive;
            lock (_lock)
            {
                _answeredQuestionIds.Remove(questionId);
                // Re-park only into an empty slot on a live CLI. If a newer question took the
                // slot, or the process died, announce this one as superseded so clients don't wait
                // on it.
                if (alive && _pendingQuestion is null) _pendingQuestion = pending;
                else Emit("question.superseded", new { QuestionId = questionId, Reason = "error" });
            }
            throw new MeshErrorException("INTERNAL",
                "Failed to deliver the answer to the CLI; the question was re-opened — retry chat.answerQuestion.",
                retryable: true);
        }

        lock (_lock) Emit("question.answered", new { QuestionId = questionId });
    }

    /// <summary>Decline the parked question: deny with the message, mirroring the bridge's QuestionResponse(Deny+message) path (§6.3.3).</summary>
    public void DeclineQuestion(string questionId, string? errorMessage)
    {
        PendingQuestion pending;
        lock (_lock)
        {
            // See Send: fail catchably rather than deref a disposed backend.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_pendingQuestion is null || _pendingQuestion.RequestId != questionId)
            {
                if (_answeredQuestionIds.Contains(questionId))
                    throw new MeshErrorException("QUESTION_ALREADY_ANSWERED",
                        $"Question '{questionId}' was already answered; the first answer won (§7.2).",
                        retryable: false);
                throw new MeshErrorException("INVALID_PARAMS",
                    $"No pending question with id '{questionId}' in session {SessionId}.");
            }
            pending = _pendingQuestion;
            _pendingQuestion = null;
            _answeredQuestionIds.Add(questionId); // proven delivered below — a failed delivery re-opens the question
        }

        // Null errorMessage falls back to "User declined" so the deny always carries a message.
        if (!_backend.SendControlResponse(pending.RequestId, "deny", null, pending.ToolUseId, errorMessage ?? "User declined"))
        {
            bool alive = _backend.IsProcessAlive;
            lock (_lock)
            {
                _answeredQuestionIds.Remove(questionId);
                if (alive && _pendingQuestion is null) _pendingQuestion = pending;
                else Emit("question.superseded", new { QuestionId = questionId, Reason = "error" });
            }
            throw new MeshErrorException("INTERNAL",
                "Failed to deliver the decline to the CLI; the question was re-opened — retry chat.answerQuestion.",
                retryable: true);
        }

        // A successful decline is reported as superseded with reason "declined"; there is no
        // separate event for it.
        lock (_lock)
            Emit("question.superseded", new { QuestionId = questionId, Reason = "declined" });
    }

    /// <summary>True if <paramref name="requestId"/> is this session's parked generic control request (desktop §12.22 / Phase-11 §6.3.3 generic transport, v1.10.0).</summary>
    public bool OwnsControlRequest(string requestId) { lock (_lock) return _pendingControlRequest?.RequestId == requestId; }

    /// <summary>
    /// Deliver the client's decision for the parked generic control request (desktop §12.22 /
    /// Phase-11 §6.3.3): <paramref name="behavior"/> "allow" or "deny", echoed onto
    /// <c>control_response</c>. Re-parks the request when delivery fails against a live CLI;
    /// returns whether the response reached the CLI.
    /// </summary>
    public bool RespondToControlRequest(string requestId, string behavior, string? updatedInputJson, string? toolUseId, string? errorMessage)
    {
        PendingControlRequest pending;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_pendingControlRequest is null || _pendingControlRequest.RequestId != requestId)
                throw new MeshErrorException("INVALID_PARAMS",
                    $"No parked control request with id '{requestId}' in session {SessionId}.");
            pending = _pendingControlRequest;
            _pendingControlRequest = null;
        }

        // A caller-supplied toolUseId wins; the parked one is the fallback.
        if (_backend.SendControlResponse(requestId, behavior, updatedInputJson, toolUseId ?? pending.ToolUseId, errorMessage))
            return true;

        bool alive = _backend.IsProcessAlive;
        lock (_lock)
        {
            // Same re-park rule as for questions: restore only into an empty slot while the CLI is
            // alive, otherwise emit superseded.
            if (alive && _pendingControlRequest is null) _pendingControlRequest = pending;
            else Emit("control.request.superseded", new { RequestId = requestId, Reason = "error" });
        }
        return false;
    }

    /// <summary>
    /// One-shot call (e.g. title generation) through the backend, outside the
    /// session's own turn queue: not serialised with the in-flight turn.
    /// </summary>
    public Task<string?> OneShotAsync(string prompt, string? systemPrompt, string? model, CancellationToken ct)
    {
        // Disposed check under the lock, but the one-shot runs unlocked and can overlap a turn.
        lock (_lock) ObjectDisposedException.ThrowIf(_disposed, this); // catchable vs disposed (§6.9)
        return _backend.RunOneShotAsync(prompt, systemPrompt, model, ct);
    }

    /// <summary>
    /// chat.setModel (§6.7): switch the session's model. The next turn's query
    /// carries the new one.
    /// </summary>
    public void SetModel(string model)
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Set under _lock so the disposed check and the write are atomic against Dispose.
            _backend.ModelOverride = model;
        }
    }

    /// <summary>chat.rebuildContext: clear the session pointer (next turn starts a fresh conversation pack).</summary>
    public void RebuildContext() => _backend.ClearSessionForContextRebuild();

    /// <summary>
    /// chat.session.reset (§12.7 v1.9.2): tear down the CLI process and start the
    /// next turn as a brand-new session (fresh id, empty context). Drains
    /// the reset session's own in-flight turn exactly like <see cref="Cancel"/>'s
    /// drain (§7.2): every queued command id resolves, nothing hangs.
    /// </summary>
    public void ResetSession()
    {
        lock (_backendGate)
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                DrainInFlightTurn("reset");
            }
            // The backend teardown runs outside _lock, so events it raises can still emit, while
            // _backendGate keeps Send and Cancel out.
            _backend.ResetSessionSync();
        }
    }

    // -- Per-file snapshots (IDE intake, §7.4) --------------------------------

    /// <summary>
    /// Pre-edit file snapshot from the backend. Runs outside this session's lock,
    /// so a slow backend call never stalls event emission.
    /// </summary>
    public string GetFileSnapshot(string filePath) => _backend.GetFileSnapshot(filePath);

    /// <summary>Drop the per-file snapshot cache (new session / reload project).</summary>
    public void ClearFileSnapshots() => _backend.ClearFileSnapshots();

    /// <summary>
    /// Build a chat.snapshot result (§7.1). When <paramref name="sinceSeq"/> is set,
    /// the replay frames after it are included; the per-session lock means no new seq
    /// can be allocated during a snapshot, so the consumer sees no duplicates and no holes.
    /// </summary>
    /// <remarks>
    /// The replay window is refused past <see cref="SnapshotReplayByteBudget"/> (§13.5 item 1b).
    /// The transcript window carries the newest messages inside
    /// <see cref="SnapshotMessageByteBudget"/> (§13.5 item 1c); older history is served
    /// by <see cref="GetTranscriptPage"/>.
    /// </remarks>
    public object Snapshot(long? sinceSeq)
    {
        List<MeshEventFrame>? replay = null;
        lock (_lock)
        {
            if (sinceSeq is { } since)
            {
                // A sinceSeq beyond the last issued seq can't come from this session's frames, so
                // it is a parameter error and not an eviction.
                if (since > _seq)
                    throw new MeshErrorException("INVALID_PARAMS",
                        $"sinceSeq {since} is ahead of this session's seq {_seq}.");
                // First retained seq (or the next one to be emitted, if the buffer drained past it).
                long firstRetained = _replay.Count > 0 ? _replay[0].Frame.Seq : _seq + 1;
                // Replay is contiguous only if since+1 is still retained. Example: firstRetained
                // 501 accepts since 500 and refuses since 499.
                if (since + 1 < firstRetained)
                    throw new MeshErrorException("SNAPSHOT_REQUIRED",
                        "Requested replay window was evicted; take a full snapshot without sinceSeq (§7.1).");
                var window = _replay.Where(e => e.Frame.Seq > since).ToList();
                // Sum in long so many large frames cannot overflow int before the comparison.
                if (window.Sum(e => (long)e.Size) > SnapshotReplayByteBudget)
                    throw new MeshErrorException("SNAPSHOT_REQUIRED",
                        "Requested replay window exceeds the snapshot frame budget; take a full snapshot without sinceSeq (§7.1).");
                replay = window.Select(e => e.Frame).ToList();
            }
            // Transcript window: the newest tail inside the byte budget (§13.5 item 1c);
            // the newest message is always included, and an over-budget message is
            // prefix-clipped with its truncation flag set.
            int msgStart = _messages.Count;
            long budget = SnapshotMessageByteBudget;
            while (msgStart > 0)
            {
                budget -= _messages[msgStart - 1].Size;
                // Stop once the budget goes negative, but never before one message is taken. The
                // newest message is always included even when it alone exceeds the budget; it is
                // clipped below instead.
                if (budget < 0 && msgStart < _messages.Count) break;
                msgStart -= 1;
            }
            var result = new
            {
                SessionId,
                LastSeq = _seq,
                CliSessionId,
                WorkingDirectory,
                InFlight = _corrQueue.Count > 0,
                TranscriptStartIndex = msgStart,
                Transcript = _messages.Skip(msgStart).Select(m =>
                {
                    bool truncated = false;
                    // Size counts the whole serialized record (role, text, ts), so this check can
                    // trigger clipping of a text that would fit on its own. Only messages above
                    // the budget are clipped.
                    string text = m.Size > SnapshotMessageByteBudget
                        ? FitToWireBudget(m.Text, SnapshotMessageByteBudget, out truncated) : m.Text;
                    return new { m.Role, Text = text, m.Ts, WasTruncated = truncated };
                }).ToList(),
                Pending = _pendingQuestion is { } q
                    ? new object[] { new { QuestionId = q.RequestId, Questions = ParseDetached(q.QuestionsArrayRaw) } }
                    : Array.Empty<object>(),
                Replay = replay
            };
            return result;
        }
    }

    /// <summary>
    /// chat.transcript (iter-3 #3 / §13.5 item 1c): the mesh-native bounded backscroll
    /// pull — a page of up to <paramref name="limit"/> messages from <see cref="_messages"/>
    /// ending before <paramref name="beforeIndex"/> (or at the newest).
    /// </summary>
    public MeshTranscriptPage GetTranscriptPage(int limit, int? beforeIndex)
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            int total = _messages.Count;
            // A beforeIndex past the end is clamped to the count; a negative limit gives an empty
            // page.
            int end = Math.Min(beforeIndex ?? total, total);
            // Example: 250 messages, limit 100, no beforeIndex gives start 150, end 250, and
            // hasMore true.
            int start = Math.Max(0, end - limit);
            var page = new List<MeshTranscriptMessage>(end - start);
            for (int i = start; i < end; i++)
            {
                var m = _messages[i];
                page.Add(new MeshTranscriptMessage(m.Role, m.Text, m.Ts));
            }
            return new MeshTranscriptPage(page, total, start > 0, start);
        }
    }

    /// <summary>
    /// Session title for sessions.list (iter-4 #1): the working-directory name;
    /// fallback the first user message's first line (clipped to 60 chars), then
    /// the bare mesh id.
    /// </summary>
    public string DeriveTitle()
    {
        if (!string.IsNullOrEmpty(WorkingDirectory))
        {
            // Trim trailing separators first, or "C:\proj\" would give an empty file name and fall
            // through.
            string? dirName = System.IO.Path.GetFileName(
                WorkingDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            if (!string.IsNullOrEmpty(dirName)) return dirName;
        }
        lock (_lock)
            foreach (var m in _messages)
                if (m.Role == "user")
                {
                    string line = m.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
                    // Clip to 60 UTF-16 units; this may split a surrogate pair.
                    if (line.Length > 60) line = line[..60];
                    return line;
                }
        return SessionId;
    }

    /// <summary>Stamp of the most recent user message (sessions.list lastUserAt, iter-4 #3).</summary>
    public string? LastUserAt
    {
        // Newest-first scan; null when no user message has been sent yet.
        get { lock (_lock) { for (int i = _messages.Count - 1; i >= 0; i--) if (_messages[i].Role == "user") return _messages[i].Ts; return null; } }
    }

    public void Dispose()
    {
        lock (_backendGate)
        {
            lock (_lock)
            {
                // Idempotent: a second Dispose returns without touching the backend or timer
                // again.
                if (_disposed) return;
                _disposed = true;
                // Clear before disarming, so a timer already running waits on _lock and then sees
                // _disposed or an empty buffer.
                _deltaBuffer.Clear(); // a shard armed just before Dispose must never fire on a disposed session
                DisarmDeltaTimer();
            }
            // After releasing _lock (event emission needs it) but still under
            // _backendGate: a concurrent Cancel finishes first (BackendMutex equivalent).
            _backend.Dispose();
            // Late timer callbacks no-op on the _disposed flag above.
            _deltaFlushTimer.Dispose();
        }
    }

    // -- Backend event handlers (backend threads) -----------------------------

    private void HandleTextDelta(string text)
    {
        lock (_lock)
        {
            _turnText.Append(text);
            // The empty delta still reached _turnText above (a no-op append), but it never starts
            // a coalescing window.
            if (text.Length == 0) return; // empty delta = turn-boundary marker, not a frame
            bool firstShard = _deltaBuffer.Length == 0;
            _deltaBuffer.Append(text);
            // Reaching 4096 chars flushes immediately, so one frame carries a bounded chunk
            // however fast shards arrive.
            if (_deltaBuffer.Length >= DeltaCoalesceCharThreshold)
                FlushDeltaBuffer(); // bound latency under load regardless of the window timer
            else if (firstShard)
                ArmDeltaTimer(); // window opens at the first shard; later shards join it
        }
    }

    /// <summary>Emit the coalesced text.delta frame (if any) and clear the buffer. Caller holds _lock. Idempotent when empty — safe to call ahead of every non-delta emission and at turn end.</summary>
    private void FlushDeltaBuffer()
    {
        if (_deltaBuffer.Length == 0) return;
        string chunk = _deltaBuffer.ToString();
        _deltaBuffer.Clear();
        // Disarm after a threshold or explicit flush, so a stale timer does not fire later. A
        // firing on an empty buffer would be a harmless no-op anyway.
        DisarmDeltaTimer();
        Emit("text.delta", new { Text = chunk });
    }

    /// <summary>
    /// Error/abort path: discard the unflushed buffer WITHOUT emitting. Error
    /// recovery and Cancel deliver one error/turn.cancelled event per pending
    /// command id (correlation clients key on them, §7.2), so a deferred partial
    /// flush here would land AFTER those terminal frames — misattributed to the
    /// next command.
    /// </summary>
    private void DiscardDeltaBuffer()
    {
        _deltaBuffer.Clear();
        DisarmDeltaTimer();
    }

    private void ArmDeltaTimer()
    {
        // No re-arm after Dispose. Change would throw ObjectDisposedException, and a fired
        // callback would find _disposed set.
        if (_disposed) return;
        try { _deltaFlushTimer.Change(DeltaCoalesceWindow, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { /* lost the race to Dispose */ }
    }

    private void DisarmDeltaTimer()
    {
        try { _deltaFlushTimer.Change(Timeout.Infinite, Timeout.Infinite); }
        catch (ObjectDisposedException) { /* lost the race to Dispose */ }
    }

    private void OnDeltaTimerFired(object? _)
    {
        lock (_lock)
        {
            // A callback already queued when Dispose ran must not emit onto a disposed session.
            if (_disposed) return;
            FlushDeltaBuffer();
        }
    }

    private void HandleThinkingDelta(string text)
    {
        lock (_lock) Emit("thinking.delta", new { Text = text });
    }

    private void HandleMessageStarted(string model, int inputTokens, int cacheReadTokens, int cacheCreationTokens)
    {
        lock (_lock) Emit("message.started", new { Model = model, InputTokens = inputTokens, CacheReadTokens = cacheReadTokens, CacheCreationTokens = cacheCreationTokens });
    }

    private void HandleApiRetry(int attempt, int maxRetries, int? errorStatus, double retryDelayMs, string error)
    {
        lock (_lock) Emit("api.retry", new { Attempt = attempt, MaxRetries = maxRetries, ErrorStatus = errorStatus, RetryDelayMs = retryDelayMs, Error = error });
    }

    private void HandleCompactionDetected(string message)
    {
        lock (_lock) Emit("compaction.detected", new { Message = message });
    }

    private void HandleSystemNotification(string message)
    {
        lock (_lock) Emit("system.notification", new { Message = message });
    }

    private void HandleFileChanged(string filePath)
    {
        lock (_lock) Emit("file.changed", new { FilePath = filePath });
    }

    private void HandleTextBlockStart()
    {
        lock (_lock) Emit("text.block.start", new { });
    }

    private void HandleSessionStarted(string? sessionId, string model, List<string> tools)
    {
        lock (_lock) Emit("session.started", new { Model = model, Tools = tools });
    }

    private void HandleRateLimitDetected()
    {
        lock (_lock) Emit("ratelimit.detected", new { });
    }

    private void HandleAuthenticationError()
    {
        lock (_lock) Emit("authentication.error", new { });
    }

    private void HandleStreamStalled(int seconds)
    {
        lock (_lock) Emit("stream.stalled", new { Seconds = seconds });
    }

    private void HandleStreamResumed()
    {
        lock (_lock) Emit("stream.resumed", new { });
    }

    private void HandleToolUseStarted(string toolName, string toolUseId, string input)
    {
        lock (_lock)
            Emit("tool.use.started",
                new { ToolName = toolName, ToolUseId = toolUseId, Input = Truncate(input) });
    }

    private void HandleToolResult(string toolName, string toolUseId, string content)
    {
        lock (_lock)
            Emit("tool.use.completed",
                new { ToolName = toolName, ToolUseId = toolUseId, Content = Truncate(content) });
    }

    private void HandleCompleted(ResultData result)
    {
        lock (_lock)
        {
            // Prefer streamed deltas (they include thinking-block spacing the result text lacks);
            // fall back to the result text when no deltas arrived.
            string raw = _turnText.Length > 0 ? _turnText.ToString() : (result.ResultText ?? "");
            _turnText.Clear();
            // Retain the FULL turn text; the wire, not the retention, owns the frame cap.
            var fitted = MakeMessage("assistant", raw, Iso(_clock()));
            _messages.Add(fitted);

            // One completed message on the wire is bounded by CompletedTextByteCap:
            // FitToWireBudget clips at a code-point boundary and reports WasTruncated.
            string text = FitToWireBudget(raw, CompletedTextByteCap, out bool transcriptTruncated);
            Emit("message.completed",
                new
                {
                    Role = "assistant",
                    Text = text,
                    WasTruncated = transcriptTruncated,
                    result.IsError,
                    result.SessionId,
                    result.Model,
                    Tokens = new { result.InputTokens, result.OutputTokens }
                });
            // Guarded dequeue: a completion with no queued command (e.g. after a Cancel drain)
            // must not throw.
            if (_corrQueue.Count > 0) _corrQueue.Dequeue();
            // If more sends are queued, their turn's events start with the next seq, so trimming
            // stays held from there. Otherwise the barrier lifts.
            _turnStartSeq = _corrQueue.Count > 0 ? _seq + 1 : long.MaxValue;
        }
    }

    private void HandleError(string message)
    {
        // Liveness is read before taking _lock, the same way as the other backend queries.
        bool alive = _backend.IsProcessAlive;
        lock (_lock)
        {
            // v1.10.1 (desktop §12.23 generic co-location): non-turn errors — the
            // engine adapter's best-effort warnings — arrive with the process ALIVE;
            // letting them flow into the terminal recovery below would emit a
            // spurious error.raised for whichever unrelated command id heads the
            // queue. Informational events pass NEUTRAL: delivered, but neither
            // correlated to a command nor terminal.
            if (alive)
            {
                // inheritCorr false keeps this warning off the command at the queue head, so the
                // consumer does not read it as that command's terminal.
                Emit("error.raised", new { ErrorCode = "INTERNAL", Message = message }, corr: null, inheritCorr: false);
                return;
            }
            // A dead process ABORTS the current turn: discard buffered shards without
            // emitting.
            DiscardDeltaBuffer();
            _turnText.Clear();
            // No pending command: emit once, with corr left null because the queue is empty.
            if (_corrQueue.Count == 0)
            {
                Emit("error.raised", new { ErrorCode = "INTERNAL", Message = message });
                return;
            }
            // Every queued command id gets its own terminal error, so no caller waits on a turn
            // the dead process will never finish.
            while (_corrQueue.Count > 0)
                Emit("error.raised", new { ErrorCode = "INTERNAL", Message = message }, _corrQueue.Dequeue());
            // One terminal error closes the whole FIFO.
            _turnStartSeq = long.MaxValue;
            if (_pendingQuestion is { } pending)
            {
                _pendingQuestion = null;
                Emit("question.superseded", new { QuestionId = pending.RequestId, Reason = "error" });
            }
            if (_pendingControlRequest is { } pendingControl)
            {
                _pendingControlRequest = null;
                Emit("control.request.superseded", new { RequestId = pendingControl.RequestId, Reason = "error" });
            }
        }
    }

    private void ReportControlResponseDeliveryFailure(string toolName, string requestId)
    {
        CoreDiagnostics.Log("MESH", $"Session {SessionId}: control response for '{toolName}' (request {requestId}) never reached the CLI.");
        // A dead process is reported through HandleError; this extra event is only for a live CLI
        // that may stall.
        if (!_backend.IsProcessAlive) return;
        lock (_lock)
            Emit("error.raised",
                new { ErrorCode = "INTERNAL", Message = "Permission response for '" + toolName + "' could not be delivered to the CLI; the current turn may stall." },
                corr: null, inheritCorr: false);
    }

    // -- Emission (lock held) --------------------------------------------------

    private void Emit(string method, object payload, string? corr = null, bool inheritCorr = true)
    {
        // Every non-delta emission flushes the pending coalesced text FIRST so wire
        // order is text-before-event (§12.7 clock rule) — including corr'd terminals
        // (message.completed / error.raised), so the consumer always routes the final
        // text to the in-flight command context before retiring it.
        if (method != "text.delta") FlushDeltaBuffer();
        // One clock read serves both the frame stamp and the replay age, so trimming and Ts agree.
        var now = _clock();
        var frame = new MeshEventFrame
        {
            EventId = Guid.NewGuid().ToString("N"),
            Seq = ++_seq,
            SessionId = SessionId,
            Ts = Iso(now),
            From = _machineId,
            Corr = corr ?? (inheritCorr && _corrQueue.Count > 0 ? _corrQueue.Peek() : null),
            Method = method,
            Payload = payload
        };
        // Wire byte footprint computed once here, reused by the snapshot budget.
        int size = JsonSerializer.SerializeToUtf8Bytes(frame, JsonDefaults.CompactOptions).Length;
        // Append, trim, then publish. The new frame is never itself trimmed, because the min-count
        // condition keeps at least 1000 frames.
        _replay.Add((frame, now, size));
        TrimReplay(now);
        _hub.Publish(frame);
    }

    private void TrimReplay(DateTime now)
    {
        // Drop the oldest frames only while ALL hold: more than the minimum count
        // is retained, the frame is past the retention age, and it precedes the
        // in-flight turn (§7.1).
        while (_replay.Count > ReplayMinEvents && now - _replay[0].At > ReplayMinAge && _replay[0].Frame.Seq < _turnStartSeq)
            _replay.RemoveAt(0);
    }

    private static string Truncate(string value)
    {
        // Cap in UTF-16 units, not bytes. The "…(truncated)" marker is added on top, so output can
        // slightly exceed ToolPayloadCap.
        if (value.Length <= ToolPayloadCap) return value;
        int cut = ToolPayloadCap;
        // Never split a surrogate pair.
        if (char.IsHighSurrogate(value[cut - 1])) cut--;
        return value[..cut] + "…(truncated)";
    }

    /// <summary>
    /// Prefix clip of <paramref name="text"/> under a UTF-8 wire byte budget: cheap
    /// pre-check via the 6-bytes-per-unit bound (every JSON string escape is ≤ 6
    /// bytes), exact serializer confirmation, then a proportional shrink per failed
    /// attempt. Never splits a surrogate pair; a clipped result ends with a
    /// "…(truncated)" marker.
    /// </summary>
    private static string FitToWireBudget(string text, int byteBudget, out bool truncated)
    {
        truncated = false;
        // Fast accept: every UTF-16 unit serializes to at most 6 bytes, plus 2 for the quotes. So
        // a 174,762-char text (1,048,574 bytes worst case) fits a 1 MiB budget without encoding.
        if (text.Length * 6L + 2 <= byteBudget) return text;
        if (JsonSerializer.SerializeToUtf8Bytes(text, JsonDefaults.CompactOptions).Length <= byteBudget) return text;
        truncated = true;
        // Start at one char per budget byte. Each char costs at least one byte, so no longer
        // prefix can fit.
        int cut = Math.Min(text.Length, byteBudget);
        while (true)
        {
            // Step back off a high surrogate so the prefix never ends in half a pair.
            if (cut > 0 && char.IsHighSurrogate(text[cut - 1])) cut--;
            string candidate = text[..cut] + "…(truncated)";
            int bytes = JsonSerializer.SerializeToUtf8Bytes(candidate, JsonDefaults.CompactOptions).Length;
            // With cut == 0 the result is just the marker, returned even if it overflows a tiny
            // budget, so the loop cannot spin.
            if (bytes <= byteBudget || cut == 0) return candidate;
            // Scale the cut by the ratio of budget to measured bytes, but always drop at least one
            // unit. Example: cut 1,048,576 chars at 1,200,000 bytes against a 1,048,576 budget
            // gives about 916,000. Since cut strictly decreases, the loop ends by cut == 0 at the
            // latest.
            cut = Math.Min(cut - 1, (int)((long)cut * byteBudget / bytes)); // strictly shrinks — terminates
        }
    }

    private static string Iso(DateTime utc) => utc.ToString("O");

    /// <summary>
    /// Deep copy of a parsed fragment: the parsed document is disposed here, so
    /// the returned element must not reference it.
    /// </summary>
    private static JsonElement ParseDetached(string rawJson)
    {
        // The document is pooled and disposed here, so Clone must copy before it goes.
        using var doc = JsonDocument.Parse(rawJson);
        return doc.RootElement.Clone();
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// One headless conversation. Owns an <see cref="ICliChatBackend"/> and turns its internal events into
/// uniform <see cref="MeshEventFrame"/>s, stamped at publish time so a replay window is always in seq order.
/// The session also keeps routing state of its own (pull snapshots, questions) so a lost push can
/// always be recovered with a `chat.snapshot` pull.
///
/// One consumer queue → one turn at a time. A `send` that arrives while a turn (queued or self-started) is
/// running does not reach the CLI: <see cref="Send"/> installs the transcript placeholder and queues the
/// slice, which is delivered (and its <c>user.message</c> journaled) when the turn ahead of it completes.
/// A question is answered via the CLI's control request: <see cref="AnswerQuestion"/> answers it with an
/// <c>allow</c> verdict carrying <c>updatedInput.answers</c> — only the first answer per question wins, a
/// second answer gets <c>QUESTION_ALREADY_ANSWERED</c>.
/// </summary>
public sealed partial class MeshChatSession : IDisposable
{
    // One-shot replay limits: ≥1000 events (else count-driven), ring ≥30 min (else age-driven).
    public const int ReplayMinEvents = 1000;

    // Defensive only: the CLI may deliver a tool_input far past the old per-event 4 KB cap (pathological
    // single large strings pass through it untouched, seen at 4.46 M chars). 16 KB keeps one multi-MB tool
    // input from filling the whole replay window.
    public const int ToolPayloadCap = 16384;
    public static readonly TimeSpan ReplayMinAge = TimeSpan.FromMinutes(30);

    public const int DeltaCoalesceWindowMs = 50;  // a partial text.delta is flushed at most 50 ms later
    public const int DeltaCoalesceCharThreshold = 4096; // …or once the buffer reaches 4 KB

    // Frame-size guards: completing/recent messages carrying more than this snapshot pull to a
    // 2 MB sibling text with truncated:true — the canonical .chat-history.json keeps the full text.
    internal static readonly TimeSpan DeltaCoalesceWindow = TimeSpan.FromMilliseconds(DeltaCoalesceWindowMs);
    public const int CompletedTextByteCap = 1 * 1024 * 1024; // message.completed / user.message text fit
    public const int SnapshotMessageByteBudget = 2 * 1024 * 1024; // snapshot messages/replay sibling fit
    public const int SnapshotReplayByteBudget = 2 * 1024 * 1024; // pre-envelope replay frame ceiling
    public const int PersistDebounceMs = 750;

    // Role for a system-trigger prompt journalled over the wire — the shape a local-session resume
    // already produces (the canonical transcript's role string).
    private static readonly string SystemTriggerRole = MessageRole.SystemTrigger.ToString().ToLowerInvariant();

    private readonly ICliChatBackend _backend;
    private readonly MeshEventHub _hub;
    private readonly string _machineId;
    private readonly Func<DateTime> _clock;
    private readonly bool _forwardControlRequests;

    // Everything below is guarded by `_lock`.
    private long _seq;
    /// <summary>
    /// Each frame is kept with its UTC stamp for age trimming and its serialized size for the
    /// replay byte budget.
    /// </summary>
    private readonly List<(MeshEventFrame frame, DateTime utc, int bytes)> _replay = new();
    private readonly List<SnapshotMessage> _messages = new();
    private readonly StringBuilder _turnText = new();
    private readonly StringBuilder _deltaBuffer = new();   // coalescing buffer, flushed as one text.delta
    private readonly System.Threading.Timer _deltaFlushTimer;
    /// <summary>
    /// Command ids of queued turns; the head supplies the corr of frames that inherit one.
    /// </summary>
    private readonly Queue<string> _corrQueue = new();
    private readonly Queue<PendingSend> _pendingSends = new();
    /// <summary>
    /// long.MaxValue means no turn window is protected, so trimming looks only at count and age.
    /// </summary>
    private long _turnStartSeq = long.MaxValue;
    private bool _selfStartedTurnOpen;  // a self-started stream (hook/tick) rides the queue as its own slot

    // data-model.md "headless chat persistence": the canonical .chat-history.json, step for step as a
    // Windows local chat produces it — so every reader resumes a mesh chat exactly like a local one.
    // Only chats this machine owns persist (canonicalChatId present); the assembler is null otherwise.
    private readonly ChatHistoryService _history;
    private readonly HeadlessChatHistoryAssembler _assembler;
    private readonly System.Threading.Timer _persistTimer;
    private bool _persistDirty;
    // Set when a turn completes on a persisted chat; the next flush (debounced or at dispose) consumes it
    // and fires _onCanonicalTurnCompleted once the canonical transcript holds the turn.
    private bool _secretaryTurnPending;
    private readonly Action<string>? _onCanonicalTurnCompleted;
    private readonly Func<ComposeRequest, Task<(string? text, IReadOnlyList<string> feedbackMessageIds)>>? _composePreamble;
    private readonly Action<IReadOnlyList<string>>? _markFeedbackRead;

    // One-shot preambles carried by the next turn that reaches the CLI.
    private string? _pendingContextPreamble;
    private string? _pendingTaskPreamble;
    private string? _pendingComposedPreamble;
    private bool _disposed;

    // Pending question: requestId = the control_request id; toolUseId = the tool_use block the
    // agent blocked on (needed to key the control_response correctly).
    private PendingQuestion? _pendingQuestion;
    private const int MaxParkedControlRequests = 32;
    private readonly List<PendingControlRequest> _pendingControlRequests = new();
    private readonly HashSet<string> _answeredQuestionIds = new(StringComparer.Ordinal);

    // Context summarization / reseed (mesh 0.20, see MESH_CONTEXT_ENGINEERING.md).
    private bool _summarizing;
    private int _summarizationStaleRetryCount;
    private const int MaxSummarizationCatchUpPasses = 32;

    // Per-invocation CLI preamble switch. Armed in the ctor (the first CLI process) and re-armed whenever
    // the headless CLI process or its `--resume` transcript pointer is replaced (InvalidatePreamble); the
    // next injection-capable send consumes it via Interlocked.Exchange, resends pay nothing.
    private int _needsPreambleInjection = 1;

    // One composite turn = one consumer queue + the CLI's resume session slot: a bound session runs one CLI
    // process, a concurrent turn would overwrite the slot. _backendGate serializes every public path that
    // talks to (or respawns) the backend end-to-end — the per-message _lock is too fine-grained for
    // cross-op atomicity.
    private readonly object _lock = new();
    private readonly object _backendGate = new();

    public MeshChatSession(string sessionId, string workingDirectory, ICliChatBackend backend, MeshEventHub hub, string machineId, bool forwardControlRequests = false, Func<DateTime>? clock = null, string? canonicalChatId = null, ChatHistoryService? history = null, string? teamRole = null, DateTime? createdAt = null, Action<string>? onCanonicalTurnCompleted = null, Func<ComposeRequest, Task<(string? text, IReadOnlyList<string> feedbackMessageIds)>>? composePreamble = null, Action<IReadOnlyList<string>>? markFeedbackRead = null)
    {
        SessionId = sessionId;
        WorkingDirectory = workingDirectory;
        _backend = backend;
        _hub = hub;
        _machineId = machineId;
        _forwardControlRequests = forwardControlRequests;
        CanonicalChatId = canonicalChatId;
        TeamRole = teamRole;
        _onCanonicalTurnCompleted = onCanonicalTurnCompleted;
        _composePreamble = composePreamble;
        _markFeedbackRead = markFeedbackRead;
        _clock = clock ?? (() => DateTime.UtcNow);
        CreatedAt = createdAt ?? _clock(); // recovered chats keep their wire-identity creation time

        // Created disarmed; the first buffered chunk arms it.
        _deltaFlushTimer = new System.Threading.Timer(OnDeltaTimerFired, null, Timeout.Infinite, Timeout.Infinite);

        // Both the chat id and the history service must be present. Otherwise _assembler and
        // _persistTimer stay null and nothing persists.
        if (canonicalChatId != null && history != null)
        {
            _history = history;
            _assembler = new HeadlessChatHistoryAssembler();
            _persistTimer = new System.Threading.Timer(OnPersistTimerFired, null, Timeout.Infinite, Timeout.Infinite);
        }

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

    public string SessionId { get; }
    public string WorkingDirectory { get; }
    public DateTime CreatedAt { get; }
    public string? CliSessionId => _backend.CliSessionId;
    public string? CanonicalChatId { get; }
    public void AnnounceCreated(string? corr)
    {
        lock (_lock)
            Emit("session.created", new { sessionId = SessionId, workingDirectory = WorkingDirectory }, corr, inheritCorr: true);
    }

    public void AnnounceClosed(string? corr)
    {
        lock (_lock)
            Emit("session.closed", new { sessionId = SessionId }, corr, inheritCorr: true);
    }

    /// <summary>
    /// The composite-relationship role ("manager" | "executor") — null for the primary process's own sessions.
    /// Recorded on the canonical transcript (<c>teamRole</c>).
    /// </summary>
    public string? TeamRole { get; }

    public bool InFlight
    {
        // Only queued commands count; a self-started stream does not make the session in flight.
        get { lock (_lock) return _corrQueue.Count > 0; }
    }

    public int MessageCount
    {
        get { lock (_lock) return _messages.Count; }
    }

    // Pre-serialized size feeds the replay byte ceiling without re-serializing on every Snapshot pull.
    private sealed class SnapshotMessage
    {
        public SnapshotMessage(string role, string text, string ts, int size)
        {
            Role = role;
            Text = text;
            Ts = ts;
            Size = size;
        }

        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Role { get; }
        public string Text { get; }
        public string Ts { get; }
        public int Size { get; }
    }

    /// <summary>
    /// The size is that of {role,text,ts} serialized once at creation; the snapshot budget sums
    /// these cached values.
    /// </summary>
    private static SnapshotMessage MakeMessage(string role, string text, string ts)
        => new(role, text, ts, JsonSerializer.SerializeToUtf8Bytes(
            new { role, text, ts }, JsonDefaults.CompactOptions).Length);

    /// <summary>
    /// Adopts a prior transcript IN MEMORY only: the assembler is seeded from it and, when the session has
    /// no messages yet, the snapshot message list is filled from it. No canonical write happens here.
    /// </summary>
    internal void SeedAdoptedTranscript(ChatHistoryEntry priorEntry)
    {
        if (priorEntry == null) return;
        _assembler?.SeedFromEntry(priorEntry);
        lock (_lock)
        {
            // Seeding fills the snapshot list only when it is empty, so live messages are never
            // replaced. The assembler is seeded regardless.
            if (_messages.Count > 0) return;
            foreach (var m in priorEntry.Messages)
                _messages.Add(MakeMessage(m.Role.ToString().ToLowerInvariant(), m.Text, Iso(m.Timestamp)));
        }
    }

    /// <summary>
    /// The server supplies this as the dispatch's CLI context preamble. The headless send path has no
    /// role-transition / context-rebuild hook to bake it into the CLI prompt, so it is prepended to the text
    /// sent to the CLI; the canonical transcript records the original user text only.
    /// </summary>
    internal void SetPendingContextPreamble(string? preamble)
    {
        lock (_lock)
            _pendingContextPreamble = preamble;
    }

    // Manager/Executor dispatch preambles (task body, relationship rules, framing): one-shot, like the context
    // preamble, but CONCATENATED — a manager session can be queried about several open tasks before its first
    // turn, and the next turn must carry all of them. Cleared only after a successful hand-off and restored on a
    // CLI send failure, next to the context preamble.
    internal void AppendPendingPreamble(string section)
    {
        if (string.IsNullOrEmpty(section)) return;
        lock (_lock)
            _pendingTaskPreamble = string.IsNullOrEmpty(_pendingTaskPreamble) ? section : _pendingTaskPreamble + "\n\n" + section;
    }

    internal void ClearPendingTaskPreamble()
    {
        lock (_lock)
            _pendingTaskPreamble = null;
    }

    /// <summary>
    /// Re-arms per-invocation context injection for the NEXT turn. Called right after the backend's previous
    /// CLI process is abandoned or its transcript pointer/sessionId is replaced, so that the first
    /// injection-capable send afterwards rebuilds the CLI preamble — the fresh process loads none of it.
    /// Resends do not pay the digest cost.
    /// </summary>
    internal void InvalidatePreamble() => Interlocked.Exchange(ref _needsPreambleInjection, 1);

    private ComposeRequest BuildComposeRequest(IReadOnlyList<FileAttachment>? attachments)
    {
        var isExecutor = TeamRole != null;
        return new ComposeRequest
        {
            ChatId = CanonicalChatId,
            WorkingDirectory = WorkingDirectory,
            IsExecutor = isExecutor,
            ExecutorProjectRoot = isExecutor ? WorkingDirectory : null,
            Attachments = attachments is { Count: > 0 }
                ? attachments.Select(a => new PreambleAttachment(a.FilePath, a.FileName)).ToList()
                : null
        };
    }

    private string? ApplyOneShotPreambles(string cliBase, string? cliText, IReadOnlyList<FileAttachment>? attachments,
        out string? taskPreamble, out string? contextPreamble, out string? composedPreamble)
    {
        // Skipped on cliText turns and on resends (the CLI still holds its current preamble); consumed only on
        // the turn the send will actually carry it.
        string? fresh = null;
        // The order of the && tests matters: a cliText turn or a session without a composer never
        // consumes the injection flag. Only the turn that actually composes clears it.
        if (cliText == null && _composePreamble != null
            && Interlocked.Exchange(ref _needsPreambleInjection, 0) != 0)
        {
            try
            {
                // Runs with no _lock held and blocks until the composer finishes. The mark-read
                // callback below runs only when this call returns.
                var (text, consumed) = _composePreamble(BuildComposeRequest(attachments)).GetAwaiter().GetResult();
                if (!string.IsNullOrEmpty(text)) fresh = text;
                // Mark-as-read rides THIS consumption point: the block just composed is the first turn the
                // recipient's CLI actually sees it. Resends (no compose) leave feedback unread.
                if (consumed is { Count: > 0 }) _markFeedbackRead?.Invoke(consumed);
            }
            catch (Exception ex)
            {
                // A compose failure must not sink the live turn: the CLI still holds its current
                // process's preamble, so losing the refresh costs one turn of staleness, not correctness.
                Interlocked.Exchange(ref _needsPreambleInjection, 1);
                CoreDiagnostics.Log("MESH", $"Session {SessionId} preamble compose failed; injection deferred to next turn: {ex.Message}");
            }
        }
        lock (_lock)
        {
            // A preamble restored by a failed send comes first, and a newly composed one is
            // appended after it, so neither is lost.
            composedPreamble = string.IsNullOrEmpty(_pendingComposedPreamble)
                ? fresh
                : (string.IsNullOrEmpty(fresh) ? _pendingComposedPreamble : _pendingComposedPreamble + "\n\n" + fresh);
            taskPreamble = _pendingTaskPreamble;
            contextPreamble = _pendingContextPreamble;
            _pendingTaskPreamble = null;    // consumed only with the turn that carries them
            _pendingContextPreamble = null;
            _pendingComposedPreamble = null;
        }
        // Order on the wire is task, composed, context, then the base text. Example: task "T",
        // composed "C", context "X" give "T\n\nC\n\nX\n\n" + base.
        var unified = string.IsNullOrEmpty(composedPreamble) ? taskPreamble
            : (string.IsNullOrEmpty(taskPreamble) ? composedPreamble : taskPreamble + "\n\n" + composedPreamble);
        var combined = (!string.IsNullOrEmpty(unified) && !string.IsNullOrEmpty(contextPreamble))
            ? unified + "\n\n" + contextPreamble
            : (!string.IsNullOrEmpty(unified) ? unified : contextPreamble);
        // With no preamble at all, the base text goes out unchanged, with no leading separator.
        return (combined is { Length: > 0 } preamble) ? preamble + "\n\n" + cliBase : cliBase;
    }

    /// <summary>
    /// Builds the CLI base text for a wire prompt: a non-empty <paramref name="cliText"/> is sent as is;
    /// otherwise the hidden chat-id reminder is appended exactly like a local chat's
    /// <c>SendMessageViaBackendAsync</c> — carried in THIS copy only, never in the queued prompt text the
    /// user-bubble and canonical paths serve from.
    /// </summary>
    internal string ComposeCliBase(string text, string? cliText)
    {
        // An empty cliText counts as absent here, and the wire prompt is built from text.
        string? resolved = cliText is { Length: > 0 } c ? c : null;
        if (resolved != null) return resolved;
        string? chatId = CanonicalChatId;
        // The reminder is appended only for chats this machine persists, and only when the session
        // has no team role.
        return (chatId is { Length: > 0 } && TeamRole is null)
            ? text + ChatIdReminder(chatId)
            : text;
    }

    // Same shape as ClaudeSessionBackend.cs:376.
    internal static string ChatIdReminder(string chatId)
        => "\n\n<system-reminder>Current chat ID: " + SecurityElement.Escape(chatId) + "</system-reminder>";

    private void RestoreOneShotPreambles(string? taskPreamble, string? contextPreamble, string? composedPreamble)
    {
        // A concurrent writer may have stored a FRESH value while the send was failing — the
        // restore must not clobber it with stale data.
        if (_pendingTaskPreamble == null) _pendingTaskPreamble = taskPreamble;
        if (_pendingContextPreamble == null) _pendingContextPreamble = contextPreamble;
        if (_pendingComposedPreamble == null) _pendingComposedPreamble = composedPreamble;
    }

    public void Send(string text, string commandId, IReadOnlyList<MediaAttachmentRef>? mediaRefs = null,
        IReadOnlyList<FileAttachment>? attachments = null, string? cliText = null, bool systemTrigger = false)
    {
        // Serialized against respawn paths (rebuild-context, reseed stop/start) end-to-end — a backend swap
        // mid-preamble-capture would let the old process's preamble ship to the new process.
        lock (_backendGate)
        {
            // Waits out a teardown started by an earlier reseed before anything is queued. On
            // timeout it throws a retryable error, before the user message is added.
            WaitOutReseedStop();

            // A context-shrink turn's deferred reseed is performed at this join, before the message is built.
            if (TryClaimDeferredReseed())
            {
                if (TryReseedFromCanon())
                    CoreDiagnostics.Log("MESH", $"Session {SessionId} deferred reseed performed before the next send.");
            }

            // A second wait for the teardown that TryReseedFromCanon may have just started, so the
            // send below reaches the fresh process and not the one being stopped.
            WaitOutReseedStop();

            SnapshotMessage userMessage;
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                userMessage = MakeMessage(systemTrigger ? SystemTriggerRole : "user", text, Iso(_clock()));
                _messages.Add(userMessage);
                // A self-started stream blocks a send just like a queued command. Otherwise the
                // message would reach the CLI in the middle of that stream.
                if (_corrQueue.Count > 0 || _selfStartedTurnOpen)
                {
                    // The CLI is busy (the human's own turn, or a self-started hook/tick stream): the slice
                    // is delivered when the turn ahead of it completes.
                    _pendingSends.Enqueue(new PendingSend(text, commandId, mediaRefs, attachments, userMessage, cliText, systemTrigger));
                    return;
                }
                // The next frame stamped gets seq _seq + 1. From here until the turn completes,
                // TrimReplay keeps every frame at or after it.
                _turnStartSeq = _seq + 1; // this turn's entire window stays replayable until it completes
                _corrQueue.Enqueue(commandId);
            }

            var wirePrompt = ComposeCliBase(text, cliText);
            var effectivePrompt = ApplyOneShotPreambles(wirePrompt, cliText, attachments, out var taskPreamble, out var contextPreamble, out var composedPreamble);
            if (_backend.SendMessage(effectivePrompt, attachments, autoStart: true))
            {
                lock (_lock)
                {
                    // Journaled at the moment the send lands; the transcript records the original text.
                    EmitUserMessage(userMessage, commandId);
                    if (_assembler != null)
                    {
                        if (systemTrigger) _assembler.AddSystemTriggerMessage(text);
                        else _assembler.AddUserMessage(text, mediaRefs);
                        SchedulePersist();
                    }
                }
                return;
            }
            lock (_lock)
            {
                // Rollback: unqueue the failed turn, drop its placeholder, and restore the preamble so a
                // retry rebuilds it.
                var queued = _corrQueue.ToArray();
                // The command is removed only while it is still the tail of the queue. If a fatal
                // error already drained the queue while the send was failing, the queue is left as
                // it is.
                if (queued.Length > 0 && queued[^1] == commandId)
                {
                    _corrQueue.Clear();
                    for (var i = 0; i < queued.Length - 1; i++) _corrQueue.Enqueue(queued[i]);
                }
                _messages.Remove(userMessage);
                RestoreOneShotPreambles(taskPreamble, contextPreamble, composedPreamble);
                // With no command left, no window needs protecting, and TrimReplay falls back to
                // count and age alone.
                if (_corrQueue.Count == 0) _turnStartSeq = long.MaxValue;
            }
            throw new MeshErrorException("INTERNAL", "Failed to deliver the message to the CLI; the turn was not started — retry chat.send.", retryable: true);
        }
    }

    /// <summary>
    /// Cancels the in-flight turn. Surfaces the cancellation synchronously: the pipe script emits QUERY_CANCELLED
    /// on its own and never writes a result event, so waiting for OnCompleted here would deadlock the command on
    /// the canceled path.
    /// </summary>
    public void Cancel(string reason = "cancelled")
    {
        lock (_backendGate)
        {
            lock (_lock)
                DrainInFlightTurn(reason);
            _backend.Cancel();
        }
    }

    private void DrainInFlightTurn(string reason)
    {
        DiscardDeltaBuffer();
        _turnText.Clear();
        if (_assembler != null)
        {
            _assembler.DiscardCurrentMessage();
            SchedulePersist();
        }

        while (_corrQueue.Count > 0)
            Emit("turn.cancelled", new { reason }, corr: _corrQueue.Dequeue());

        DrainPendingSends("turn.cancelled", new { reason });
        _selfStartedTurnOpen = false;
        _turnStartSeq = long.MaxValue;

        // The CLI kills the parked question along with the turn (its tool call dies) — tell watchers it's gone.
        var canceledQuestion = _pendingQuestion;
        if (canceledQuestion != null)
        {
            _pendingQuestion = null;
            Emit("question.superseded", new { questionId = canceledQuestion.RequestId, reason });
        }

        // Unrelated control requests can park parallel to a question; they die with the turn too.
        if (_pendingControlRequests.Count > 0)
        {
            foreach (var pendingControlRequest in _pendingControlRequests)
                Emit("control.request.superseded", new { requestId = pendingControlRequest.RequestId, reason });
            _pendingControlRequests.Clear();
        }
    }

    /// <summary>True when this session holds the question, current or already answered (first-wins).</summary>
    public bool OwnsQuestion(string questionId)
    {
        lock (_lock) return _pendingQuestion?.RequestId == questionId || _answeredQuestionIds.Contains(questionId);
    }

    /// <summary>
    /// Answers the pending question. The CLI's native AskUserQuestion keeps its nested `questions`/`answers`
    /// shape in the `answers` payload clients already speak: one string answer per question text.
    /// `singleAnswer` (the flattened form) serves a single-question call: it answers a 1-question request and
    /// repeats across a multi-question one.
    /// </summary>
    public void AnswerQuestion(string questionId, Dictionary<string, string>? answers, string? singleAnswer)
    {
        PendingQuestion pending;
        string updatedInputJson;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_pendingQuestion == null || _pendingQuestion.RequestId != questionId)
            {
                if (_answeredQuestionIds.Contains(questionId))
                    throw new MeshErrorException("QUESTION_ALREADY_ANSWERED",
                        $"Question '{questionId}' was already answered; the first answer won (§7.2).", retryable: false);
                throw new MeshErrorException("INVALID_PARAMS",
                    $"No pending question with id '{questionId}' in session {SessionId}.", retryable: false);
            }

            pending = _pendingQuestion;
            var resolved = new Dictionary<string, string>();
            for (int i = 0; i < pending.QuestionTexts.Count; i++)
            {
                // Malformed questions with empty/duplicate text must still be structurally answerable (the
                // CLI's native shape is an object keyed by question text).
                var key = string.IsNullOrEmpty(pending.QuestionTexts[i]) ? $"question_{i + 1}" : pending.QuestionTexts[i];
                if (resolved.ContainsKey(key)) key = $"{key} ({i + 1})";
                string? answer = null;
                // The lookup uses the original question text, not the adjusted key. Duplicate
                // texts therefore receive the same answer.
                answers?.TryGetValue(pending.QuestionTexts[i], out answer);
                // singleAnswer fills every question that has no entry, so with several questions
                // it repeats across all of them.
                answer ??= singleAnswer;
                // One missing answer rejects the whole call before any state changes, and the
                // question stays pending.
                if (answer == null)
                    throw new MeshErrorException("INVALID_PARAMS",
                        $"No answer provided for question '{pending.QuestionTexts[i]}'.", retryable: false);
                resolved[key] = answer;
            }

            // The questions array is spliced in verbatim from the CLI's request. Only the answers
            // object is serialized here.
            updatedInputJson = "{\"questions\":" + pending.QuestionsArrayRaw
                + ",\"answers\":" + JsonSerializer.Serialize(resolved, JsonDefaults.CompactOptions) + "}";

            // Winner is decided under the lock: a racing second answer now hits the guard above.
            _pendingQuestion = null;
            _answeredQuestionIds.Add(questionId);
        }

        if (_backend.SendControlResponse(pending.RequestId, behavior: "allow", updatedInputJson, pending.ToolUseId))
        {
            lock (_lock) Emit("question.answered", new { questionId = questionId });
        }
        else
        {
            // Failed to reach the CLI: the question stays pending (retry-able), unless the CLI
            // already died or a replacement question is parked — then the question is gone.
            var processAlive = _backend.IsProcessAlive;
            lock (_lock)
            {
                // The id is removed again so that a retry is not rejected as
                // QUESTION_ALREADY_ANSWERED.
                _answeredQuestionIds.Remove(questionId);
                // The question is re-parked only while the process is alive and no newer question
                // has taken the slot. Otherwise watchers are told it is gone.
                if (processAlive && _pendingQuestion == null)
                {
                    _pendingQuestion = pending;
                }
                else
                {
                    Emit("question.superseded", new { questionId = questionId, reason = "error" });
                }
            }
            throw new MeshErrorException("INTERNAL",
                "Failed to deliver the answer to the CLI; the question was re-opened — retry chat.answerQuestion.", retryable: true);
        }
    }

    /// <summary>
    /// Refuses the pending question: a <c>deny</c> verdict carrying the error message, so the tool is not run
    /// and its result fails with that message. The turn continues; the already-answered guard treats the
    /// request as settled, so a late <c>answerQuestion</c> on a declined question reports
    /// <c>QUESTION_ALREADY_ANSWERED</c>.
    /// </summary>
    public void DeclineQuestion(string questionId, string? errorMessage)
    {
        PendingQuestion pending;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_pendingQuestion == null || _pendingQuestion.RequestId != questionId)
            {
                if (_answeredQuestionIds.Contains(questionId))
                    throw new MeshErrorException("QUESTION_ALREADY_ANSWERED",
                        $"Question '{questionId}' was already answered; the first answer won (§7.2).", retryable: false);
                throw new MeshErrorException("INVALID_PARAMS",
                    $"No pending question with id '{questionId}' in session {SessionId}.", retryable: false);
            }
            pending = _pendingQuestion;
            _pendingQuestion = null;
            _answeredQuestionIds.Add(questionId);
        }

        if (_backend.SendControlResponse(pending.RequestId, behavior: "deny", updatedInputJson: null, pending.ToolUseId,
                errorMessage ?? "User declined"))
        {
            // A delivered decline ends the question with reason "declined"; there is no separate
            // answered event.
            lock (_lock) Emit("question.superseded", new { questionId = questionId, reason = "declined" });
        }
        else
        {
            var processAlive = _backend.IsProcessAlive;
            lock (_lock)
            {
                // As in AnswerQuestion, a failed delivery un-records the id so the retry is
                // accepted.
                _answeredQuestionIds.Remove(questionId);
                if (processAlive && _pendingQuestion == null)
                {
                    _pendingQuestion = pending;
                }
                else
                {
                    Emit("question.superseded", new { questionId = questionId, reason = "error" });
                }
            }
            throw new MeshErrorException("INTERNAL",
                "Failed to deliver the decline to the CLI; the question was re-opened — retry chat.answerQuestion.", retryable: true);
        }
    }

    /// <summary>True when one of this session's parked control requests has the request id.</summary>
    public bool OwnsControlRequest(string requestId)
    {
        lock (_lock) return FindParkedControlRequest(requestId) >= 0;
    }

    private int FindParkedControlRequest(string requestId)
    {
        for (var i = 0; i < _pendingControlRequests.Count; i++)
        {
            if (string.Equals(_pendingControlRequests[i].RequestId, requestId, StringComparison.Ordinal))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Answers a parked raw control request. The caller-supplied metadata is authoritative for this response.
    /// On any delivery failure the request is restored only while the same CLI process remains alive and no
    /// replacement request has won, so a retry still has its captured metadata; otherwise the request id
    /// is marked superseded and ownership ends.
    /// </summary>
    public bool RespondToControlRequest(string requestId, string behavior, string? updatedInputJson, string? toolUseId, string? errorMessage)
    {
        PendingControlRequest request;
        int restoreIndex;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            restoreIndex = FindParkedControlRequest(requestId);
            if (restoreIndex < 0)
                throw new MeshErrorException("INVALID_PARAMS",
                    $"No parked control request with id '{requestId}' in session {SessionId}.", retryable: false);
            request = _pendingControlRequests[restoreIndex];
            // Removed before the backend call, so a concurrent responder for the same id fails
            // with INVALID_PARAMS.
            _pendingControlRequests.RemoveAt(restoreIndex);
        }

        var delivered = _backend.SendControlResponse(
            requestId,
            behavior,
            updatedInputJson,
            toolUseId ?? request.ToolUseId,
            errorMessage);
        if (delivered) return true;

        var processAlive = _backend.IsProcessAlive;
        lock (_lock)
        {
            // Restored only while the process lives and the id has not been parked again
            // meanwhile.
            if (processAlive && FindParkedControlRequest(requestId) < 0)
                _pendingControlRequests.Insert(Math.Min(restoreIndex, _pendingControlRequests.Count), request);
            else
                Emit("control.request.superseded", new { requestId, reason = "error" });
        }
        return false;
    }

    /// <summary>
    /// One isolated one-shot CLI turn, passed straight through to the backend — ephemeral, never
    /// part of the conversation.
    /// </summary>
    public Task<string> OneShotAsync(string prompt, string? systemPrompt, string? model, CancellationToken ct)
    {
        // Only the disposed check is taken under _lock; the one-shot itself runs without it.
        lock (_lock) ObjectDisposedException.ThrowIf(_disposed, this);
        return _backend.RunOneShotAsync(prompt, systemPrompt, model, ct);
    }

    public void SetModel(string model)
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _backend.ModelOverride = model;
        }
    }

    /// <summary>
    /// Live context rebuild: the backend rebuilds the CLI conversation window from the non-archived
    /// transcript on the next turn.
    /// </summary>
    public void RebuildContext() => _backend.ClearSessionForContextRebuild();

    /// <summary>
    /// Context rebuild by process replacement for persisted chats: stages a fresh continuation preamble from
    /// the canonical transcript and resets the CLI session. Chats without a transcript fall back to
    /// <see cref="RebuildContext"/>.
    /// </summary>
    public void RebuildContextWithReseed()
    {
        if (_assembler is null)
        {
            RebuildContext();
            return;
        }
        lock (_backendGate)
        {
            // This restart supersedes any deferred reseed; leaving the flag armed would make the
            // next send reseed a second time.
            lock (_lock) _reseedPending = false;
            StageContextPreambleFromCanon();
            ResetSession();
        }
    }

    /// <summary>
    /// Abandons the in-flight turn and resets the backend's CLI session synchronously.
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
            _backend.ResetSessionSync();
        }
    }

    /// <summary>
    /// The visible-reset primitive for <c>chat.contextEdit mode=reset</c>: resets the transcript's visible
    /// context, drops the pending one-shot preambles, persists the result and always resets the CLI session.
    /// A failed save re-arms the debounced persist and is rethrown.
    /// </summary>
    public void ResetVisibleContext()
    {
        ChatHistoryEntry? entry = null;
        lock (_backendGate)
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Visible-reset state is touched only when a transcript exists. The CLI reset and
                // the re-armed injection below apply either way.
                if (_assembler is {} transcriptAssembler)
                {
                    transcriptAssembler.ResetVisibleContext();
                    _pendingContextPreamble = null;
                    _pendingTaskPreamble = null;
                    _reseedPending = false;
                    // Cleared because the entry built next already holds this state; a pending
                    // debounced save would only repeat it.
                    _persistDirty = false;
                    entry = BuildPersistLocked();
                }
                System.Threading.Interlocked.Exchange(ref _needsPreambleInjection, 1);
                _pendingComposedPreamble = null;
            }
            try
            {
                // Persist runs under the gate but outside _lock. A failure re-arms the debounced
                // save and rethrows, and the finally still resets the CLI.
                if (entry != null) PersistDetachedEntry(entry);
            }
            catch
            {
                lock (_lock) SchedulePersist();
                throw;
            }
            finally
            {
                ResetSession();
            }
        }
    }

    /// <summary>
    /// Archived-message count, summary pointer and whether a running summary exists; (0, -1, false) when the
    /// chat has no transcript.
    /// </summary>
    public (int ArchivedCount, int LastSummarizedIndex, bool HasSummary) SnapshotContextResetState()
    {
        lock (_lock)
        {
            if (_assembler == null) return (0, -1, false);
            return (_assembler.Messages.Count(m => m.IsArchived),
                _assembler.LastSummarizedIndex,
                !string.IsNullOrEmpty(_assembler.RunningContextSummary));
        }
    }

    /// <summary>
    /// Atomic point-in-time read of the live transcript (summary state, pointer and message list) for the
    /// context tools. The message list is empty when there is no transcript.
    /// </summary>
    public ContextSessionSnapshot? SnapshotContextRead()
    {
        lock (_lock)
        {
            IReadOnlyList<IContextMessage>? messages = _assembler != null
                ? _assembler.Messages.Select(m =>
                    (IContextMessage)new ContextMessageSnapshot(m.Role, m.Text, m.IsArchived)).ToList()
                : null;
            return new ContextSessionSnapshot(
                messages ?? Array.Empty<IContextMessage>(),
                _assembler?.RunningContextSummary,
                _assembler?.LastSummarizedIndex ?? -1,
                WorkingDirectory,
                // The chat id the body operates on, the same identity the ownership checks compare.
                CanonicalChatId ?? SessionId);
        }
    }

    /// <summary>
    /// Point-in-time contextual write: runs the body under <see cref="_backendGate"/> so the
    /// save-then-restart archive contract can never race a turn spawn or a respawn.
    /// Returns null when the session is disposed: nothing applied.
    /// </summary>
    public object? RunContextWrite(Func<IContextWriteSession, object?> body)
    {
        lock (_backendGate)
        {
            // Re-checked under the gate: a call admitted up front must not run after Dispose.
            lock (_lock)
                if (_disposed) return null;
            return body(new ContextWriteAdapter(this));
        }
    }

    /// <summary>
    /// Point-in-time save of the canonical transcript (<c>SaveChatHistory</c> over the wire). A failed save
    /// is logged and re-arms the debounced persist so the scheduled save retries.
    /// </summary>
    private void PersistContextWrite()
    {
        ChatHistoryEntry? entry;
        lock (_lock)
        {
            if (_disposed || _assembler == null) return;
            _persistDirty = false;
            entry = BuildPersistLocked();
        }
        try
        {
            if (entry != null) PersistDetachedEntry(entry);
        }
        catch (Exception ex)
        {
            lock (_lock) SchedulePersist();
            CoreDiagnostics.Log("MESH", $"Session {SessionId} context-write persist failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Post-archive CLI restart (<c>RestartCliAfterArchive</c> over the wire): the archive-contract tail — a
    /// rebuilt preamble seeded from the archived summary + non-archived messages, then a reset of the CLI
    /// session.
    /// </summary>
    private void RestartCliAfterArchiveApply()
    {
        if (_assembler is null)
        {
            RebuildContext();
            return;
        }
        // The contract's own restart supersedes a queued deferred reseed, so the flag is cleared
        // first.
        lock (_lock) _reseedPending = false; // the contract's own restart supersedes a queued deferred one
        // Stage the preamble BEFORE the process is stopped: the new process seeds from exactly this set.
        StageContextPreambleFromCanon();
        ResetSession();
    }

    /// <summary>
    /// The idle-point summarization driver — invoked right after a headless turn completes. At most one
    /// outstanding pass per session; a failure just skips the pass.
    /// </summary>
    private void MaybeRunSummarization()
    {
        var request = TryClaimNextSummarization();
        if (request is null) return;
        // Runs on the thread pool. _summarizing, set under _lock when the request is claimed,
        // keeps a second pass from starting until the finally clears it.
        _ = Task.Run(() => RunSummarizationAsync(request));
    }

    private SmartSummarizer.SummarizationRequest? TryClaimNextSummarization()
    {
        lock (_lock)
        {
            if (_summarizing) return null;
            var request = NextSummarizationRequest();
            if (request is null) return null;
            _summarizing = true;
            return request;
        }
    }

    private SmartSummarizer.SummarizationRequest? NextSummarizationPassAsOwner()
    {
        lock (_lock) return NextSummarizationRequest();
    }

    // Callers hold _lock. No pass while a turn is queued.
    private SmartSummarizer.SummarizationRequest? NextSummarizationRequest()
    {
        var assembler = _assembler;
        if (assembler == null) return null;
        if (_disposed) return null;
        // No pass starts while a command is queued, so a summary never covers a turn still being
        // written.
        if (_corrQueue.Count > 0) return null;
        var (messages, summary, lastIndex) = assembler.SnapshotSummarizationState();
        return SmartSummarizer.TryBuild(messages, lastIndex, summary);
    }

    private async Task<bool> SummarizeOnceAsync(SmartSummarizer.SummarizationRequest request)
    {
        try
        {
            string resultText;
            try
            {
                // A one-shot that takes more than 120 s is cancelled, and the pass counts as
                // failed.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
                resultText = await OneShotAsync(request.Prompt, null, null, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("MESH", $"Session {SessionId} summarization one-shot failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }

            // Defense in depth: sanitize and clamp to the char cap
            // before apply.
            var clampedSummary = SmartSummarizer.SanitizeAndClampSummary(resultText);

            lock (_lock)
            {
                if (_disposed) return false;
                if (string.IsNullOrEmpty(clampedSummary))
                {
                    CoreDiagnostics.Log("MESH", $"Session {SessionId} summarization: empty result — skipped.");
                    return false;
                }

                // Section contract: a summary without Active and Resolved sections is rejected, no retry.
                if (!SmartSummarizer.HasRequiredSections(clampedSummary))
                {
                    // A rejected summary resets the stale counter, so only consecutive stale
                    // results add up.
                    _summarizationStaleRetryCount = 0;
                    CoreDiagnostics.Log("MESH", $"Session {SessionId} summarization result rejected: missing Active/Resolved (len={clampedSummary.Length}).");
                    return false;
                }

                if (_assembler!.UpdateRunningContextSummary(clampedSummary, request.NewLastIndex))
                {
                    _summarizationStaleRetryCount = 0;
                    SchedulePersist();
                    CoreDiagnostics.Log("MESH", $"Session {SessionId} summarization pass advanced: lastIndex={request.NewLastIndex}, summaryLen={clampedSummary.Length}.");
                    return true;
                }

                _summarizationStaleRetryCount++;
                CoreDiagnostics.Log("MESH", $"Session {SessionId} summarization index {request.NewLastIndex} stale/backward, retry #{_summarizationStaleRetryCount}.");
                // Clearing on the third consecutive stale result (count 3 > 2) drops a summary
                // whose pointer keeps failing to advance. Example: counts 1 and 2 only log; at 3
                // the summary is cleared and the count starts over.
                if (_summarizationStaleRetryCount > 2)
                {
                    _assembler.ClearRunningContextSummary();
                    SchedulePersist();
                    _summarizationStaleRetryCount = 0;
                }

                return false;
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"Session {SessionId} summarization pass failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
    private async Task RunSummarizationAsync(SmartSummarizer.SummarizationRequest request)
    {
        var current = request;
        var advancedAny = false;
        var lastIndex = -1;
        var passes = 0;

        try
        {
            while (true)
            {
                if (!await SummarizeOnceAsync(current).ConfigureAwait(false)) break;
                advancedAny = true;
                lastIndex = current.NewLastIndex;
                // The cap is 32 advanced passes per drain; the rest waits for the next completed
                // turn.
                if (++passes >= MaxSummarizationCatchUpPasses)
                {
                    CoreDiagnostics.Log("MESH", $"Session {SessionId} summarization catch-up hit the {MaxSummarizationCatchUpPasses}-pass cap; the drain resumes on the next completed turn.");
                    break;
                }

                var next = NextSummarizationPassAsOwner();
                if (next == null) break;
                current = next;
            }
            // The reseed is armed only when at least one pass moved the pointer.
            if (!advancedAny) return;

            // Arm only after the transcript pointer advanced; the reseed itself stays deferred until the
            // next send-time claim.
            lock (_lock)
            {
                if (_disposed) return;
                _reseedPending = true;
            }
            CoreDiagnostics.Log("MESH", $"Session {SessionId} summarized (lastIndex={lastIndex}, passes={passes}); reseed armed for the next send.");
        }
        finally
        {
            // In finally, so a failed or cut-short drain still lets the next completed turn start
            // one.
            lock (_lock) _summarizing = false;
        }
    }

    /// <summary>
    /// Builds the continuation preamble from the transcript snapshot (messages, running summary, pointer)
    /// and stages it as the pending one-shot context preamble for the next turn.
    /// </summary>
    private void StageContextPreambleFromCanon()
    {
        if (_assembler is null) return;
        var (messages, summary, lastIndex) = _assembler.SnapshotForPreamble();
        var preamble = MeshConversationHistoryBuilder.Build(messages, summary, lastIndex, false);
        SetPendingContextPreamble(preamble);
    }

    // ---------------------------------------------------------------------
    // Deferred context reseed
    // ---------------------------------------------------------------------
    //
    // A summarization pass only arms this flag; the user's NEXT send claims it and performs the reseed
    // first, then proceeds against the fresh binding. The old process's teardown runs detached, so the
    // summarization path never waits on a busy CLI.
    private bool _reseedPending;

    /// <summary>Outstanding detached teardown (ReseedStopTimeout bounds it).</summary>
    private Task? _reseedStop;
    private Stopwatch? _reseedStopClock;

    /// <summary>How long a user send may wait for the deferred reseed's old-binding teardown before
    /// the send fails retryably instead (a stuck teardown must degrade one send, not every chat).
    /// Property so tests can shorten it.</summary>
    internal TimeSpan ReseedStopTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reports armed only while no summarization is running, since a running pass can still set the
    /// flag.
    /// </summary>
    internal bool IsReseedArmedForTest
    {
        get { lock (_lock) { return _reseedPending && !_summarizing; } }
    }

    /// <summary>
    /// Clean-continuation reseed at the send-time join point: stages a fresh continuation preamble from the
    /// canonical transcript, abandons the in-flight turn state and starts a detached teardown of the old CLI
    /// session, so the send that follows spawns a FRESH session seeded with the shorter context. While any
    /// turn is queued or running the reseed is postponed (the flag stays armed). Returns false when nothing
    /// was torn down.
    /// </summary>
    private bool TryReseedFromCanon()
    {
        // _backendGate is a Monitor lock and is re-entrant, so the call from Send, which already
        // holds it, does not block.
        lock (_backendGate)
        {
            string? preservedContextPreamble;
            lock (_lock)
            {
                if (_disposed) return false;

                // Never reset a process that is still producing: keep the flag armed for a later send.
                if (_corrQueue.Count > 0 || _pendingSends.Count > 0 || _selfStartedTurnOpen)
                {
                    // The log line appears only when the sole blocker is a self-started stream.
                    if (_corrQueue.Count == 0 && _pendingSends.Count == 0)
                        CoreDiagnostics.Log("MESH", $"Session {SessionId} deferred reseed postponed: the CLI is streaming a turn it started itself.");
                    _reseedPending = true;
                    return false;
                }

                _reseedPending = false;
                // Restored on a failure before the reset, so the next send proceeds normally.
                preservedContextPreamble = _pendingContextPreamble;
            }
            var reseedCommitted = false;
            try
            {
                StageContextPreambleFromCanon();
                lock (_lock)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    DrainInFlightTurn("reset");
                }
                // From this point the old turn state has been drained, so the catch below must not
                // restore the preamble or re-arm the flag.
                reseedCommitted = true;
                // A new binding (and a new CLI process) follows — re-arm the per-invocation gate.
                Interlocked.Exchange(ref _needsPreambleInjection, 1);
                _reseedStopClock = Stopwatch.StartNew();
                // The teardown runs detached. The next send waits for it through
                // WaitOutReseedStop, bounded by ReseedStopTimeout.
                _reseedStop = Task.Run(() => _backend.ResetSessionAsync());
                return true;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("MESH", $"Session {SessionId} deferred reseed failed ({(reseedCommitted ? "after" : "before")} the CLI reset): {ex.GetType().Name}: {ex.Message}");
                if (!reseedCommitted)
                {
                    // Nothing was torn down: restore the preserved preamble and re-arm the flag so the next
                    // send performs the deferred reset.
                    lock (_lock)
                    {
                        // Restored unconditionally, unlike RestoreOneShotPreambles, which fills
                        // only null fields.
                        _pendingContextPreamble = preservedContextPreamble;
                        if (!_disposed) _reseedPending = true;
                    }
                }
                return false;
            }
        }
    }

    /// <summary>
    /// The per-message join: a send claims the pending flag before it
    /// builds its own preamble, so that preamble is built against the fresh binding.
    /// </summary>
    private bool TryClaimDeferredReseed()
    {
        lock (_lock)
        {
            if (_disposed || !_reseedPending) return false;
            _reseedPending = false;
            return true;
        }
    }

    /// <summary>
    /// Bounds the wait for a deferred reseed's old-binding teardown (callers hold
    /// <see cref="_backendGate"/>, so teardown-then-swap stays ordered; the timeout only bounds a stuck
    /// teardown to one retryable send failure). A faulted teardown continues the swap — its binding must
    /// not block every future user send forever.
    /// </summary>
    private void WaitOutReseedStop()
    {
        var stop = _reseedStop;
        if (stop == null) return;
        try
        {
            // Wait rethrows a faulted teardown as an AggregateException, which the general catch
            // below logs, and the swap then goes on.
            if (!stop.Wait(ReseedStopTimeout))
            {
                CoreDiagnostics.Log("MESH", $"Session {SessionId} deferred reseed: old CLI teardown still running after {_reseedStopClock?.ElapsedMilliseconds} ms — refusing this send until it ends.");
                throw new MeshErrorException("INTERNAL",
                    "The previous CLI process is still shutting down after a context shrink; the message was not sent — retry chat.send.",
                    retryable: true);
            }
            CoreDiagnostics.Log("MESH", $"Session {SessionId} deferred reseed: old CLI teardown took {_reseedStopClock?.ElapsedMilliseconds} ms.");
        }
        catch (MeshErrorException) { throw; }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"Session {SessionId} deferred reseed: CLI teardown faulted after {_reseedStopClock?.ElapsedMilliseconds} ms: {ex.GetBaseException().Message}");
        }
        // Reached only after a finished or faulted teardown. A timeout throws first and leaves
        // _reseedStop set for the next send.
        _reseedStop = null;
        _reseedStopClock = null;
    }

    /// <summary>
    /// The backend's stored snapshot of a file, if any.
    /// </summary>
    public string? GetFileSnapshot(string filePath) => _backend.GetFileSnapshot(filePath);

    public void ClearFileSnapshots() => _backend.ClearFileSnapshots();

    /// <summary>
    /// Detailed snapshot. `sinceSeq` must fall inside the replay window (younger than or equal to the
    /// oldest event the ring still holds); otherwise the caller needs a full snapshot.
    /// </summary>
    public object Snapshot(long? sinceSeq)
    {
        lock (_lock)
        {
            List<MeshEventFrame>? replay = null;
            if (sinceSeq is { } since)
            {
                // A sinceSeq past the newest stamped seq can't come from this session's frames and
                // is rejected before the window check.
                if (since > _seq)
                    throw new MeshErrorException("INVALID_PARAMS",
                        $"sinceSeq {since} is ahead of this session's seq {_seq}.", retryable: false);
                // Anything older than the ring's oldest event is gone.
                var oldestAllowedSeq = _replay.Count > 0 ? _replay[0].frame.Seq : _seq + 1;
                // The caller needs every event after `since`. Example: oldest held seq 501: since
                // = 500 passes (501 is present), since = 499 fails because 500 is gone. An empty
                // ring makes the oldest seq _seq + 1, so since = _seq still passes.
                if (since + 1 < oldestAllowedSeq)
                    throw new MeshErrorException("SNAPSHOT_REQUIRED",
                        "Requested replay window was evicted; take a full snapshot without sinceSeq (§7.1).", retryable: false);
                var window = _replay.Where(e => e.frame.Seq > since).ToList();
                // Summed from the sizes measured at emit time, as longs; a window over 2 MB forces
                // a full snapshot even though its events are all still held.
                if (window.Sum(e => (long)e.bytes) > SnapshotReplayByteBudget)
                    throw new MeshErrorException("SNAPSHOT_REQUIRED",
                        "Requested replay window exceeds the snapshot frame budget; take a full snapshot without sinceSeq (§7.1).", retryable: false);
                replay = window.Select(e => e.frame).ToList();
            }

            // Message list: the newest messages that fit SnapshotMessageByteBudget; the transcript always
            // keeps its latest message even when one text alone exceeds the budget — that one comes back
            // as a 2 MB sibling text with truncated:true. Sizes are pre-serialized at append time.
            var start = _messages.Count;
            long messagesBytes = 0;
            while (start > 0)
            {
                messagesBytes += _messages[start - 1].Size;
                // The `start < _messages.Count` test lets the newest message in even when it alone
                // exceeds the budget. Example: sizes [1.5 MB, 1 MB] against 2 MB: the 1 MB message
                // is taken; adding 1.5 MB gives 2.5 MB, so the loop stops at start = 1 and
                // messagesTruncated reports 1.
                if (messagesBytes > SnapshotMessageByteBudget && start < _messages.Count) break;
                start--;
            }

            return new
            {
                sessionId = SessionId,
                seq = _seq,
                cliSessionId = CliSessionId,
                workingDirectory = WorkingDirectory,
                inFlight = _corrQueue.Count > 0,
                messagesTruncated = start,
                messages = _messages.Skip(start).Select(m =>
                {
                    var truncated = false;
                    // Only a message whose own size exceeds the whole budget is cut. Smaller ones
                    // kept by the loop above go out in full.
                    if (m.Size > SnapshotMessageByteBudget)
                    {
                        var fitted = FitToWireBudget(m.Text, SnapshotMessageByteBudget, out truncated);
                        return new { role = m.Role, text = fitted, ts = m.Ts, truncated };
                    }
                    return new { role = m.Role, text = m.Text, ts = m.Ts, truncated };
                }).ToList(),
                pendingQuestions = _pendingQuestion == null
                    ? Array.Empty<object>()
                    : new object[] { new
                    {
                        questionId = _pendingQuestion.RequestId,
                        questions = ParseDetached(_pendingQuestion.QuestionsArrayRaw)
                    } },
                replay
            };
        }
    }

    public MeshTranscriptPage GetTranscriptPage(int limit, int? beforeIndex)
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var totalCount = _messages.Count;
            // beforeIndex is exclusive and clamped to the count. Example: limit 50, beforeIndex
            // 120 of 200 returns indexes 70–119, with HasMore true.
            var end = Math.Min(beforeIndex ?? totalCount, totalCount);
            var start = Math.Max(0, end - limit);
            var messages = new List<MeshTranscriptMessage>(end - start);
            for (var i = start; i < end; i++)
            {
                var m = _messages[i];
                messages.Add(new MeshTranscriptMessage(m.Role, m.Text, m.Ts));
            }
            return new MeshTranscriptPage(messages, totalCount, HasMore: start > 0, StartIndex: start);
        }
    }

    public string DeriveTitle()
    {
        // The folder name wins over message text; trailing separators are trimmed first, so
        // "C:\repo\" gives "repo".
        if (!string.IsNullOrEmpty(WorkingDirectory))
        {
            var name = Path.GetFileName(WorkingDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (!string.IsNullOrEmpty(name)) return name;
        }
        lock (_lock)
        {
            foreach (var m in _messages)
            {
                if (m.Role != "user") continue;
                var title = m.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
                // User text is cut to its first 60 chars after line breaks become spaces.
                if (title.Length > 60) title = title[..60];
                return title;
            }
        }
        return SessionId; // nothing to derive from yet (fresh session) — falls back to the handle.
    }

    /// <summary>UTC of the newest user message (<c>lastUserAt</c>); null if none.</summary>
    public string? LastUserAt
    {
        get
        {
            lock (_lock)
            {
                for (var i = _messages.Count - 1; i >= 0; i--)
                    if (_messages[i].Role == "user") return _messages[i].Ts;
                return null;
            }
        }
    }

    /// <summary>UTC of the newest message of any role (<c>lastActivityAt</c>); null on a fresh session.</summary>
    public string? LastActivityAt
    {
        get { lock (_lock) return _messages.Count > 0 ? _messages[^1].Ts : null; }
    }

    public void Dispose()
    {
        // The transcript entry is built under the session lock; the disk write happens after the gate is
        // released.
        ChatHistoryEntry? flushEntry = null;
        bool notifySecretaryOnExit = false;
        lock (_backendGate)
        {
            lock (_lock)
            {
                // A second call returns before any teardown, so the backend and timers are
                // disposed only once.
                if (_disposed) return; // a second Dispose never tears down twice
                _disposed = true;

                // Buffered deltas are dropped, not flushed, because no frame should be published
                // after disposal.
                _deltaBuffer.Clear(); // dispose without a flush: the transcript drops the in-flight text
                DisarmDeltaTimer();
                if (_assembler != null && _persistDirty)
                {
                    _persistDirty = false;
                    // Notifies only when no command is queued, so a turn still in flight at
                    // dispose triggers nothing.
                    notifySecretaryOnExit = _secretaryTurnPending && _corrQueue.Count == 0;
                    if (notifySecretaryOnExit) _secretaryTurnPending = false;
                    flushEntry = BuildPersistLocked();
                }
                DisarmPersistTimer();
            }

            // Give a prior reseed's detached teardown a bounded chance to finish before the backend goes.
            var stop = _reseedStop;
            if (stop != null)
            {
                try
                {
                    // A teardown that outlives the wait keeps _reseedStop set, and the backend is
                    // disposed underneath it.
                    if (!stop.Wait(ReseedStopTimeout))
                    {
                        CoreDiagnostics.Log("MESH", $"Session {SessionId} dispose: deferred reseed teardown STILL running after {_reseedStopClock?.ElapsedMilliseconds} ms - disposing the backend underneath it.");
                    }
                    else
                    {
                        _reseedStop = null;
                        _reseedStopClock = null;
                    }
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("MESH", $"Session {SessionId} dispose: deferred reseed teardown faulted: {ex.GetBaseException().Message}");
                    _reseedStop = null;
                    _reseedStopClock = null;
                }
            }

            _backend.Dispose();
            _deltaFlushTimer.Dispose();
            _persistTimer?.Dispose();
        }

        // The disk write happens after the gate is released, so a slow save doesn't hold the
        // backend gate.
        if (flushEntry != null) PersistDetachedEntry(flushEntry);

        // A completed turn whose flush happens only now still notifies once the canonical transcript holds it.
        if (notifySecretaryOnExit)
        {
            var hook = _onCanonicalTurnCompleted;
            // The hook fires only for a persisted chat with a non-empty id and no team role.
            if (hook is not null && CanonicalChatId is { Length: > 0 } cid && TeamRole is null)
            {
                try { hook(cid); }
                catch (Exception ex) { CoreDiagnostics.Log("SECRETARY", $"OnTurnCompleted trigger failed on dispose for chat {cid}: {ex.Message}"); }
            }
        }
    }

    // --- Event handlers: wire events → uniform frames ---

    private void HandleTextDelta(string text)
    {
        lock (_lock)
        {
            _turnText.Append(text);
            _assembler?.HandleTextDelta(text);

            // An empty chunk still reaches _turnText and the assembler but never arms the timer.
            if (text.Length == 0) return;
            var wasEmpty = _deltaBuffer.Length == 0;
            _deltaBuffer.Append(text);

            // Reaching 4096 chars flushes at once, so a fast stream is not held back for the full
            // 50 ms.
            if (_deltaBuffer.Length >= DeltaCoalesceCharThreshold) { FlushDeltaBuffer(); return; }
            // The timer is armed only on the first chunk. Later chunks don't push it back, so the
            // first chunk waits at most 50 ms.
            if (wasEmpty) ArmDeltaTimer(); // 50 ms window opens when the buffer first gets a chunk
        }
    }

    private void FlushDeltaBuffer()
    {
        if (_deltaBuffer.Length == 0) return;
        var coalesced = _deltaBuffer.ToString();
        _deltaBuffer.Clear();
        DisarmDeltaTimer();
        Emit("text.delta", new { text = coalesced });
    }

    private void DiscardDeltaBuffer()
    {
        _deltaBuffer.Clear();
        DisarmDeltaTimer();
    }

    /// <summary>
    /// Abandoning a turn (cancel/error) drops every queued send too: its placeholder leaves the transcript
    /// and its command gets the given terminal event.
    /// </summary>
    private void DrainPendingSends(string method, object payload)
    {
        while (_pendingSends.Count > 0)
        {
            var queued = _pendingSends.Dequeue();
            _messages.Remove(queued.UserMessage);
            Emit(method, payload, corr: queued.CommandId);
        }
    }

    private void ArmDeltaTimer()
    {
        if (_disposed) return;
        try { _deltaFlushTimer.Change(DeltaCoalesceWindow, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { } // lost the race against Dispose — nothing to flush anyway
    }

    private void DisarmDeltaTimer()
    {
        try { _deltaFlushTimer.Change(Timeout.Infinite, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    // Fires one window after the first buffered chunk. A tick that finds the buffer empty does nothing.
    private void OnDeltaTimerFired(object? state)
    {
        lock (_lock)
        {
            if (_disposed) return;
            FlushDeltaBuffer();
        }
    }

    /// <summary>
    /// Arms the debounced flush of the canonical transcript. Scheduling-only (no I/O at this site), so persist
    /// and teardown paths may call it freely.
    /// </summary>
    private void SchedulePersist()
    {
        if (_assembler == null || _disposed) return;
        _persistDirty = true;
        // Each call restarts the 750 ms window, so a burst of changes ends in one save 750 ms
        // after the last change.
        try { _persistTimer.Change(PersistDebounceMs, Timeout.Infinite); }
        catch (ObjectDisposedException) { } // lost the race against Dispose — that flush is the final save
    }

    private void DisarmPersistTimer()
    {
        try { _persistTimer?.Change(Timeout.Infinite, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    private void OnPersistTimerFired(object? state)
    {
        ChatHistoryEntry? entry = null;
        bool notifySecretaryAfterFlush;
        lock (_lock)
        {
            // A tick that finds nothing dirty does nothing. This covers a flush already done by
            // another path.
            if (_disposed || _assembler == null || !_persistDirty) return;
            _persistDirty = false;
            // Consumed together with the dirty flag, so each completed turn notifies once.
            notifySecretaryAfterFlush = _secretaryTurnPending && _corrQueue.Count == 0;
            if (notifySecretaryAfterFlush) _secretaryTurnPending = false;
            entry = BuildPersistLocked();
        }
        // A timer thread has no caller to take the save's exception (a chat id that cannot name a
        // file, a full disk): it is logged, as the context-write save does.
        try { if (entry != null) PersistDetachedEntry(entry); }
        catch (Exception ex) { CoreDiagnostics.Log("MESH", $"Session {SessionId} debounced persist failed: {ex.Message}"); }

        if (notifySecretaryAfterFlush)
        {
            var hook = _onCanonicalTurnCompleted;
            // Same hook condition as on dispose, fired only after the flush above has written the
            // turn.
            if (hook is not null && CanonicalChatId is { } cid && TeamRole is null)
            {
                try { hook(cid); }
                catch (Exception ex) { CoreDiagnostics.Log("SECRETARY", $"OnTurnCompleted trigger failed for chat {cid}: {ex.Message}"); }
            }
        }
    }

    private ChatHistoryEntry? BuildPersistLocked()
        => _assembler?.BuildEntry(CanonicalChatId, WorkingDirectory, TeamRole);

    private void PersistDetachedEntry(ChatHistoryEntry entry)
    {
        try
        {
            // A failed ownership backup is only logged. The save still runs, and its own
            // exceptions propagate to the caller.
            _history.EnsureHeadlessOwnershipBackup();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"Session {SessionId} ownership backup failed: {ex.Message}");
        }
        _history.Save(entry);
    }

    private void HandleThinkingDelta(string text)
    {
        lock (_lock)
        {
            _assembler?.HandleThinkingDelta(text);
            Emit("thinking.delta", new { text });
        }
    }

    private void HandleMessageStarted(string model, int inputTokens, int cacheReadTokens, int cacheCreationTokens)
    {
        lock (_lock)
        {
            // CLI-initiated messages (auto-resume) can begin without any preceding visible text.
            if (_assembler is { CurrentMessage: null })
                _assembler.BeginAssistantMessage();
            // A self-started turn (auto-resume, hook reaction) holds the queue's turn slot like any remote
            // command, so a `send` landing mid-stream waits for it.
            if (_corrQueue.Count == 0) _selfStartedTurnOpen = true;
            Emit("message.started", new { model, inputTokens, cacheReadTokens, cacheCreationTokens });
        }
    }

    private void HandleApiRetry(int attempt, int maxRetries, int? errorStatus, double retryDelayMs, string? error)
    {
        lock (_lock)
            Emit("api.retry", new { attempt, maxRetries, errorStatus, retryDelayMs, error });
    }

    private void HandleCompactionDetected(string message)
    {
        lock (_lock) Emit("compaction.detected", new { message });
    }

    private void HandleSystemNotification(string message)
    {
        lock (_lock) Emit("system.notification", new { message });
    }

    private void HandleFileChanged(string filePath)
    {
        lock (_lock) Emit("file.changed", new { filePath });
    }

    private void HandleTextBlockStart()
    {
        lock (_lock)
        {
            _assembler?.HandleTextBlockStart();
            Emit("text.block.start", new { });
        }
    }
    private void HandleSessionStarted(string sessionId, string? model, List<string> tools)
    {
        lock (_lock)
            Emit("session.started", new { model, tools });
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
        lock (_lock)
            Emit("stream.stalled", new { seconds });
    }

    private void HandleStreamResumed()
    {
        lock (_lock)
            Emit("stream.resumed", new { });
    }

    private void HandleToolUseStarted(string toolName, string toolUseId, string input)
    {
        lock (_lock)
        {
            _assembler?.HandleToolUseStarted(toolName, toolUseId, input);
            Emit("tool.use.started", new { toolName, toolUseId, input = Truncate(input) });
        }
    }

    private void HandleToolResult(string toolName, string toolUseId, string content)
    {
        lock (_lock)
        {
            _assembler?.HandleToolResult(toolName, toolUseId, content);
            Emit("tool.use.completed", new { toolName, toolUseId, content = Truncate(content) });
        }
    }

    private void HandleCompleted(ResultData result)
    {
        PendingSend? promoted = null;
        lock (_lock)
        {
            // Streamed text is preferred; the result text is used only for a turn that streamed
            // none, and "" when both are missing.
            var wireText = _turnText.Length > 0 ? _turnText.ToString() : result.ResultText ?? "";
            _turnText.Clear();
            _messages.Add(MakeMessage("assistant", wireText, Iso(_clock())));
            // Largest payload in the protocol: the size guard reaches this path too.
            var text = FitToWireBudget(wireText, CompletedTextByteCap, out var completedTruncated);
            Emit("message.completed", new
            {
                role = "assistant",
                text,
                truncated = completedTruncated,
                isError = result.IsError,
                cliSessionId = result.SessionId,
                model = result.Model,
                // Billable session totals + the latest API call's occupancy.
                usage = new
                {
                    inputTokens = result.InputTokens,
                    outputTokens = result.OutputTokens,
                    cacheReadTokens = result.CacheReadTokens,
                    cacheCreationTokens = result.CacheCreationTokens,
                    contextWindow = result.ContextWindow,
                    lastCallInputTokens = result.LastCallInputTokens,
                    lastCallCacheReadTokens = result.LastCallCacheReadTokens,
                    lastCallCacheCreationTokens = result.LastCallCacheCreationTokens,
                    lastCallOutputTokens = result.LastCallOutputTokens
                }
            });
            // A self-started turn owns no command, so there may be nothing to dequeue.
            if (_corrQueue.Count > 0)
                _corrQueue.Dequeue();

            _selfStartedTurnOpen = false;

            // The next queued command's window opens now; with nothing queued the window closes.
            var successor = _corrQueue.Count > 0 ? _corrQueue.Peek() : null;
            // When another command is already queued, its window opens with the next frame.
            // Otherwise protection ends.
            _turnStartSeq = successor != null ? _seq + 1 : long.MaxValue;

            if (_assembler != null)
            {
                _assembler.HandleCompleted();
                _secretaryTurnPending = true;
                SchedulePersist();
            }

            // A slice is promoted only when no command is queued, so exactly one turn reaches the
            // CLI at a time.
            if (_corrQueue.Count == 0 && _pendingSends.Count > 0)
            {
                promoted = _pendingSends.Dequeue();
                // The slice's window starts with the next frame stamped, which is its own
                // user.message once delivery succeeds.
                _turnStartSeq = _seq + 1; // the slice's protection window opens when it is promoted
                _corrQueue.Enqueue(promoted.CommandId);
            }
        }

        // Idle-point callback: summarization runs between what just completed and the next send,
        // never inside the turn accounting above.
        MaybeRunSummarization();

        if (promoted is not { } send) return;
        var wirePrompt = ComposeCliBase(send.Text, send.CliText);
        var effectivePrompt = ApplyOneShotPreambles(wirePrompt, send.CliText, send.Attachments, out var taskPreamble, out var contextPreamble, out var composedPreamble);
        if (_backend.SendMessage(effectivePrompt, send.Attachments, autoStart: false))
        {
            lock (_lock)
            {
                // The slice's command may already have been settled (cancel/error) while it was being
                // delivered: then only its placeholder is dropped.
                if (!_corrQueue.Contains(send.CommandId))
                {
                    _messages.Remove(send.UserMessage);
                    return;
                }
                // Journaled when the turn actually lands on the CLI.
                EmitUserMessage(send.UserMessage, send.CommandId);
                if (_assembler != null)
                {
                    if (send.SystemTrigger) _assembler.AddSystemTriggerMessage(send.Text);
                    else _assembler.AddUserMessage(send.Text, send.Media);
                    SchedulePersist();
                }
            }
            return;
        }
        // The queued turn never reached the CLI: unwind the provisional user message so the transcript
        // keeps only real exchanges and re-arm the preamble so the client's retry gets it.
        lock (_lock)
        {
            // Fail the command and drain everything queued behind it.
            var queued = _corrQueue.ToArray();
            // failed is false when the command was already drained. Then no second terminal event
            // is sent for it.
            var failed = queued.Length > 0 && queued[^1] == send.CommandId;
            if (failed) { _corrQueue.Clear(); for (var i = 0; i < queued.Length - 1; i++) _corrQueue.Enqueue(queued[i]); }
            _messages.Remove(send.UserMessage);
            RestoreOneShotPreambles(taskPreamble, contextPreamble, composedPreamble);
            if (_corrQueue.Count == 0) _turnStartSeq = long.MaxValue;
            if (!failed) return; // the slice's command was already settled — nothing to report
            var payload = new { code = "INTERNAL", message = "Failed to deliver the queued message to the CLI; the turn was not started." };
            Emit("error.raised", payload, corr: send.CommandId);
            DrainPendingSends("error.raised", payload);
        }
    }

    private void HandleError(string message)
    {
        // While the CLI process is alive the error is not fatal and the turn may still complete normally,
        // so it is only reported. A dead process takes the whole turn (and everything queued) with it.
        var fatal = !_backend.IsProcessAlive;
        lock (_lock)
        {
            if (!fatal)
            {
                // inheritCorr false keeps a non-fatal error from being charged to the command at
                // the head of the queue.
                Emit("error.raised", new { code = "INTERNAL", message }, inheritCorr: false);
                return;
            }

            DiscardDeltaBuffer(); // the turn is gone; its buffered text never completed
            _turnText.Clear();    // message.completed never fires for the abandoned turn
            if (_assembler != null)
            {
                _assembler.DiscardCurrentMessage(); // the partial message is gone; completed ones stay
                SchedulePersist();
            }

            _selfStartedTurnOpen = false;
            if (_corrQueue.Count == 0)
            {
                // No pending command owns this error (abandoned self-started turn).
                Emit("error.raised", new { code = "INTERNAL", message });
                // Even with no command to blame, queued slices are failed, because the process
                // they were waiting on is dead.
                DrainPendingSends("error.raised", new { code = "INTERNAL", message });
                return;
            }

            while (_corrQueue.Count > 0)
                Emit("error.raised", new { code = "INTERNAL", message }, corr: _corrQueue.Dequeue());

            // Every command queued behind the dead turn dies with it.
            DrainPendingSends("error.raised", new { code = "INTERNAL", message });
            _turnStartSeq = long.MaxValue;

            // A turn that died mid-question leaves the pending route dangling: drop it so a late
            // answerQuestion fails cleanly.
            var errorPendingQuestion = _pendingQuestion;
            if (errorPendingQuestion != null)
            {
                _pendingQuestion = null;
                Emit("question.superseded", new { questionId = errorPendingQuestion.RequestId, reason = "error" });
            }
            // Parked control requests die with the process too.
            if (_pendingControlRequests.Count > 0)
            {
                foreach (var pendingControlRequest in _pendingControlRequests)
                    Emit("control.request.superseded", new { requestId = pendingControlRequest.RequestId, reason = "error" });
                _pendingControlRequests.Clear();
            }
        }
    }

    private void ReportControlResponseDeliveryFailure(string toolName, string requestId)
    {
        CoreDiagnostics.Log("MESH", $"Session {SessionId}: control response for '{toolName}' (request {requestId}) never reached the CLI.");
        // Many tools can share one turn correlation, so a control-response write must not drain queued
        // commands. A genuine CLI death reaches HandleError's terminal path.
        if (!_backend.IsProcessAlive) return;
        lock (_lock)
            Emit("error.raised", new
            {
                code = "INTERNAL",
                message = $"Permission response for '{toolName}' could not be delivered to the CLI; the current turn may stall."
            }, inheritCorr: false);
    }

    /// <summary>
    /// The <c>user.message</c> event (1 MiB text cap, truncated when over). chat.send messages carry their
    /// dispatch id as <c>corr</c>; system-trigger prompts ride the same event tagged with their role
    /// (<see cref="SystemTriggerRole"/>).
    /// </summary>
    private void EmitUserMessage(SnapshotMessage message, string? commandId)
    {
        var text = FitToWireBudget(message.Text, CompletedTextByteCap, out var truncated);
        if (message.Role == SystemTriggerRole)
            Emit("user.message", new { text, messageId = message.Id, timestamp = message.Ts, truncated, role = message.Role }, corr: commandId);
        else
            Emit("user.message", new { text, messageId = message.Id, timestamp = message.Ts, truncated }, corr: commandId);
    }

    private void Emit(string method, object? payload, string? corr = null, bool inheritCorr = true)
    {
        // Any other event flushes the buffered text first, so a text.delta never lands after the
        // event that follows it. The flush itself emits "text.delta", which does not recurse.
        if (method != "text.delta") FlushDeltaBuffer(); // deltas and the completion that follows must stay in order
        var now = _clock();
        var frame = new MeshEventFrame
        {
            Seq = ++_seq,
            EventId = Guid.NewGuid().ToString("N"),
            SessionId = SessionId,
            Ts = Iso(now),
            Corr = corr ?? (inheritCorr && _corrQueue.Count > 0 ? _corrQueue.Peek() : null),
            From = _machineId,
            Method = method,
            Payload = payload
        };
        // Measured once per frame, so snapshot pulls sum cached sizes instead of re-serializing.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, JsonDefaults.CompactOptions).Length;
        _replay.Add((frame, now, bytes));
        TrimReplay(now);
        _hub.Publish(frame);
    }

    // The oldest event is trimmed only while more than ReplayMinEvents are held, it is older than
    // ReplayMinAge, and it precedes the open turn's protected window.
    private void TrimReplay(DateTime now)
    {
        // Trims from the front only while all three hold: more than 1000 events are held, the
        // oldest is older than 30 minutes, and its seq is below the open turn's window start. With
        // exactly 1000 events, nothing is trimmed whatever their age. With _turnStartSeq at
        // long.MaxValue (no open turn), only count and age decide.
        while (_replay.Count > ReplayMinEvents && (now - _replay[0].utc > ReplayMinAge && _replay[0].frame.Seq < _turnStartSeq))
            _replay.RemoveAt(0);
    }

    private static string Truncate(string value)
    {
        if (value.Length <= ToolPayloadCap) return value;
        var cut = ToolPayloadCap;
        // Keeps a surrogate pair whole when the 16,384-char cut would fall between its halves.
        if (char.IsHighSurrogate(value[cut - 1])) cut--; // never split a surrogate pair
        return value[..cut] + "…(truncated)";
    }

    /// <summary>
    /// Budget-aware clamp: returns <paramref name="text"/> unchanged when its serialized JSON form fits,
    /// else a prefix shrunk until it does, with a "…(truncated)" marker. <paramref name="truncated"/> reports
    /// whether the result is a cut.
    /// </summary>
    private static string FitToWireBudget(string text, int byteBudget, out bool truncated)
    {
        truncated = false;
        // 6 bytes/char bounds JSON escaping (\uXXXX) and multi-byte UTF-8 alike, +2 for the quotes.
        if (text.Length * 6L + 2L <= byteBudget) return text;
        // then the measured encode only for the middle band
        if (JsonSerializer.SerializeToUtf8Bytes(text, JsonDefaults.CompactOptions).Length <= byteBudget) return text;
        truncated = true;
        // Each char serializes to at least one byte, so a prefix longer than byteBudget chars can
        // never fit; the search starts there.
        var cut = Math.Min(text.Length, byteBudget);
        while (true)
        {
            // Backs off one char when the cut would leave a lone high surrogate, so the prefix
            // never ends mid-pair.
            if (cut > 0 && char.IsHighSurrogate(text[cut - 1])) cut--;
            var candidate = text[..cut] + "…(truncated)";
            var size = JsonSerializer.SerializeToUtf8Bytes(candidate, JsonDefaults.CompactOptions).Length;
            // At cut 0 only the marker remains, and it is returned even if it alone overshoots a
            // tiny budget.
            if (size <= byteBudget || cut == 0) return candidate;
            // proportional back-off, floored at a char so the loop always terminates
            cut = Math.Min(cut - 1, (int)((long)cut * byteBudget / size));
        }
    }

    private static string Iso(DateTime utc) => utc.ToString("O");

    /// <summary>
    /// Parses raw JSON into a detached element that outlives its document.
    /// </summary>
    private static JsonElement ParseDetached(string rawJson)
    {
        using var doc = JsonDocument.Parse(rawJson);
        // Clone detaches the element, so it stays valid after the document is disposed.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// A prompt queued while the CLI is busy. The transcript placeholder is installed, but nothing has been
    /// written to the CLI's stdin — <see cref="HandleCompleted"/> does that when this slice reaches the head
    /// of the queue.
    /// </summary>
    private sealed record PendingSend(string Text, string CommandId, IReadOnlyList<MediaAttachmentRef>? Media, IReadOnlyList<FileAttachment>? Attachments, SnapshotMessage UserMessage, string? CliText = null, bool SystemTrigger = false);

    private sealed class PendingQuestion
    {
        public required string RequestId { get; init; }          // = control_request id (raw wire value)
        public required string ToolUseId { get; init; }          // tool_use block the agent blocked on
        public required string QuestionsArrayRaw { get; init; }  // verbatim `questions` JSON
        public required List<string> QuestionTexts { get; init; }
    }

    private sealed class PendingControlRequest
    {
        public required string RequestId { get; init; }
        public required string ToolName { get; init; }
        public required string ToolUseId { get; init; }
    }

    // The live session behind a context-write turn's callbacks — the canonical transcript the save pins,
    // the CLI the archive contract restarts.
    private sealed class ContextWriteAdapter : IContextWriteSession, IContextReadSession
    {
        private readonly MeshChatSession _s;
        private readonly IReadOnlyList<ChatMessage> _live;
        // Frozen snapshot: pin this request's view of the messages at construction.
        private readonly IReadOnlyList<IContextMessage> _view;
        public ContextWriteAdapter(MeshChatSession s)
        {
            _s = s;
            _live = s._assembler?.Messages ?? Array.Empty<ChatMessage>();
            // _view is copied once at construction, while _live is the assembler's own list, so
            // SetArchived writes reach the transcript.
            _view = _live.Select(m => (IContextMessage)new ContextMessageSnapshot(m.Role, m.Text, m.IsArchived)).ToList();
        }
        public IReadOnlyList<IContextMessage> ContextMessages => _view;
        public string? RunningContextSummary => _s._assembler?.RunningContextSummary;
        public int LastSummarizedIndex => _s._assembler?.LastSummarizedIndex ?? -1;
        public string WorkingDirectory => _s.WorkingDirectory;
        public string CurrentChatId => _s.CanonicalChatId ?? _s.SessionId;
        public void SetArchived(int fullIndex, bool archived)
        {
            // An index outside the list is ignored without error.
            if (fullIndex >= 0 && fullIndex < _live.Count) _live[fullIndex].IsArchived = archived;
        }

        public void UpdateRunningContextSummary(string summary, int newLastSummarizedIndex)
            => _s._assembler?.UpdateRunningContextSummary(summary, newLastSummarizedIndex);

        public void MarkContextDigestDirty()
            => _s._assembler?.ClearRunningContextSummary();

        // Re-persist the canonical transcript after a mutation.
        public void SaveChatHistory() => _s.PersistContextWrite();

        // The archive contract: a rebuilt preamble seeded from the archived summary + non-archived
        // messages, then a CLI reset.
        public void RestartCliAfterArchive() => _s.RestartCliAfterArchiveApply();

        public void AddThinkingEvent(ThinkingEvent evt)
        {
            // Tool events append to the turn's assistant message (the assembler's CurrentMessage, else the
            // last assistant message). Capped at 100 per message; the write is persisted right away.
            var msg = _s._assembler?.CurrentMessage;
            if (msg == null)
                for (int i = _live.Count - 1; i >= 0; i--)
                    if (_live[i].Role == MessageRole.Assistant) { msg = _live[i]; break; }
            if (msg == null) return;
            var events = msg.ThinkingEvents ??= new();
            // A message already holding 100 events takes no more, and nothing is persisted for the
            // dropped one.
            if (events.Count >= 100) return;
            events.Add(evt);
            // Each accepted event is saved at once, not through the debounced persist.
            _s.PersistContextWrite();
        }

        public IReadOnlyList<ThinkingEvent> SnapshotThinkingEvents() =>
            _live.Where(m => m.ThinkingEvents is { Count: > 0 })
                .SelectMany(m => m.ThinkingEvents!).ToList();
    }
}

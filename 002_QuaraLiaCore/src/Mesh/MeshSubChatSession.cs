using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// One long-lived sub-chat: a CliSession running in its own chat folder, with write
/// capability gated through the RunClaude control-request protocol.
/// Statuses: Running → Completed (clean finish), Failed (CLI error), Interrupted (user stop).
/// Thread safety: OnTextDelta and handler callbacks fire on the backend reader thread;
/// all entity state is mutated under <c>_lock</c>.
/// </summary>
public sealed class MeshSubChatSession : IDisposable
{
    /// <summary>Tools that are read-only — always allowed regardless of AllowWriteTools.</summary>
    internal static readonly string[] ReadOnlyTools = ["Read", "Glob", "Grep"];

    /// <summary>Tools that modify files — allowed only when AllowWriteTools is true.</summary>
    internal static readonly string[] WriteTools = ["Edit", "Write"];

    /// <summary>
    /// Tools to disallow by default on the CLI side. The app hands decisions via the
    /// canUseTool control-request bridge, so this just narrows the tool list the CLI
    /// offers in the first place.
    /// </summary>
    public static readonly string[] CliDisallowedTools =
        ["Bash", "WebFetch", "WebSearch", "Task", "Agent", "mcp__*", "MultiEdit", "NotebookEdit"];

    private readonly ICliChatBackend _backend;
    private readonly Func<DateTime> _clock;
    private readonly ISubChatToolPolicy _policy;
    private readonly bool _appendAgentInstructions;
    private readonly object _lock = new();
    /// <summary>
    /// Serializes every call into the backend (start, send, stop, dispose) without holding _lock
    /// during backend I/O, so reader-thread callbacks, which take only _lock, are never blocked by
    /// a send. Take _backendGate before _lock, never the reverse.
    /// </summary>
    private readonly object _backendGate = new();
    private readonly EscalationScanner _scanner = new();
    private readonly System.Text.StringBuilder _turnText = new();
    private readonly List<ChatMessage> _messages = new();
    private bool _disposed;

    /// <summary>Extends the CLI's disallowed tool list based on whether write tools are allowed.</summary>
    public static string[] CliDisallowedToolsFor(bool allowWriteTools)
    {
        // In read-only mode the result has the eight default entries plus Edit and Write, ten in
        // all.
        if (!allowWriteTools)
        {
            // Read-only: block the write tools as well
            return [.. CliDisallowedTools, .. WriteTools];
        }
        return CliDisallowedTools;
    }

    public string SubChatId { get; }
    public string Title { get; }
    public string WorkingDirectory { get; }
    public string ParentChatId { get; }
    public string Role { get; }
    public bool AllowWriteTools { get; }
    public DateTime CreatedAt { get; }

    public SubChatItemStatus Status { get; private set; } = SubChatItemStatus.Running;
    public bool IsActive => Status == SubChatItemStatus.Running;
    public bool HasEscalated { get; private set; }
    public string? EscalationMessage { get; private set; }

    /// <summary>Fires once when the session reaches a terminal status.</summary>
    public event Action<MeshSubChatSession>? OnTerminal;

    public event Action<MeshSubChatSession, string>? OnEscalated;

    public MeshSubChatSession(
        string subChatId,
        string title,
        string workingDirectory,
        ICliChatBackend backend,
        bool allowWriteTools,
        string parentChatId,
        string role,
        Func<DateTime>? clock = null,
        ISubChatToolPolicy? policy = null,
        bool appendAgentInstructions = true)
    {
        SubChatId = subChatId;
        Title = title;
        WorkingDirectory = workingDirectory;
        _backend = backend;
        AllowWriteTools = allowWriteTools;
        ParentChatId = parentChatId;
        Role = role;
        _clock = clock ?? (() => DateTime.UtcNow);
        _policy = policy ?? new DefaultSubChatToolPolicy(allowWriteTools);
        _appendAgentInstructions = appendAgentInstructions;
        CreatedAt = _clock();

        // Handlers are wired before Start, so no backend event can arrive before they are
        // subscribed.
        _backend.OnTextDelta += HandleTextDelta;
        _backend.OnCompleted += HandleCompleted;
        _backend.OnError += HandleError;
        _backend.OnControlRequest += HandleControlRequest;
    }

    public List<ChatMessage> MessagesSnapshot()
    {
        // Returns a copy so callers can enumerate it while the reader thread keeps appending.
        lock (_lock) return _messages.ToList();
    }

    public int MessageCount
    {
        get
        {
            lock (_lock) return _messages.Count;
        }
    }

    /// <summary>Single-line preview of the latest assistant message, for the board.</summary>
    public string Tail(int maxLength = 300)
    {
        lock (_lock)
        {
            var last = _messages.LastOrDefault(m => m.Role == MessageRole.Assistant && m.Text.Length > 0);
            if (last is null) return "";
            var text = last.Text.ReplaceLineEndings(" ").Trim();
            // Line breaks become spaces before trimming. For example, a 400-character reply with
            // maxLength 300 gives 300 characters plus "…".
            return text.Length <= maxLength ? text : text[..maxLength] + "…";
        }
    }

    /// <summary>
    /// Records the brief as the first user turn and sends it to the CLI. Called once by the
    /// creating path (subchat.delegate) right after <c>CreateSession</c>.
    /// </summary>
    public void Start(string brief)
    {
        lock (_backendGate)
        {
        ChatMessage marker;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            marker = new ChatMessage { Role = MessageRole.User, Text = brief, Timestamp = _clock() };
            // The brief is recorded before sending so it precedes any assistant reply. If delivery
            // fails, it is removed again.
            _messages.Add(marker);
        }

        var sendText = _appendAgentInstructions
            ? brief
              + "\n## Escalation\nIf you need user help (clarification, decision, approval, or you're stuck and can't proceed) — use this marker:\n\n:::escalate\nYour question or request to the user\n:::\n\nThe application will intercept this marker and notify the user.\nWait for the user's reply before continuing. Do NOT guess — ask.\n## Your turn is your lifetime\nThis sub-chat closes when your turn ends, and every process, background shell or background agent you started is killed with it. Do ALL the work inside this turn: run tools and agents in the foreground (Agent with `run_in_background: false`), write your results, and only then reply. Never end your turn \"waiting for results\". If something must happen later, set a persisted alarm with `iml-api schedule.create` instead."
              + AgentInstructions.BuildLocalApiInstruction()
            : brief;
        if (!_backend.SendMessage(sendText))
        {
            lock (_lock) _messages.Remove(marker);
            throw new MeshErrorException("INTERNAL", "Failed to deliver the brief to the CLI; the sub-chat was not started — retry subchat.delegate.", retryable: true);
        }
        }
    }

    /// <summary>Sends a follow-up user message to a running sub-chat.</summary>
    public void SendMessage(string text)
    {
        lock (_backendGate)
        {
        ChatMessage marker;
        bool hadEscalated;
        string? prevEscalation;
        lock (_lock)
        {
            if (_disposed || Status != SubChatItemStatus.Running)
            {
                throw new MeshErrorException("INVALID_PARAMS", $"Sub-chat '{SubChatId}' has ended ({StatusString()}); messages can no longer be sent.");
            }

            // A new user message opens a new turn, so the previous escalation is cleared and the
            // scanner and turn buffer restart. The old escalation is kept so it can be restored if
            // delivery fails.
            hadEscalated = HasEscalated;
            prevEscalation = EscalationMessage;
            HasEscalated = false;
            EscalationMessage = null;
            _scanner.Reset();
            _turnText.Clear();
            marker = new ChatMessage { Role = MessageRole.User, Text = text, Timestamp = _clock() };
            _messages.Add(marker);
        }

        if (!_backend.SendMessage(text))
        {
            lock (_lock)
            {
                // Restores the escalation state so a failed send leaves the session as it was
                // before the call.
                _messages.Remove(marker);
                HasEscalated = hadEscalated;
                EscalationMessage = prevEscalation;
            }

            throw new MeshErrorException("INTERNAL", "Failed to deliver the message to the CLI; the sub-chat state is unchanged — retry subchat.sendMessage.", retryable: true);
        }
        }
    }

    /// <summary>
    /// Stops the session with status Interrupted, kills its CLI, and disposes the backend.
    /// Returns false when the session had already ended.
    /// </summary>
    public bool Stop()
    {
        lock (_backendGate)
        {
        lock (_lock)
        {
            if (_disposed || Status != SubChatItemStatus.Running) return false;
            // Status leaves Running before Cancel, so callbacks raised by the cancellation see a
            // non-Running status and return early.
            Status = SubChatItemStatus.Interrupted;
            _turnText.Clear();
            _messages.Add(new ChatMessage { Role = MessageRole.System, Text = "Session stopped via subchat.stop", Timestamp = _clock() });
        }

        _backend.Cancel();
        }

        // Raised after both locks are released, so OnTerminal subscribers can call back into the
        // session.
        RaiseTerminal();
        return true;
    }

    public void Dispose()
    {
        lock (_backendGate)
        {
            lock (_lock)
            {
                // Second and later calls return here, so the backend is disposed only once.
                if (_disposed) return;
                _disposed = true;
            }

            _backend.Dispose();
        }
    }

    /// <summary>
    /// Every status other than these three, including Interrupted, maps to "stopped".
    /// </summary>
    public string StatusString() => Status switch
    {
        SubChatItemStatus.Running => "running",
        SubChatItemStatus.Completed => "completed",
        SubChatItemStatus.Failed => "failed",
        _ => "stopped",
    };

    // --- backend callbacks ---

    private void HandleTextDelta(string text)
    {
        string? escalated = null;
        lock (_lock)
        {
            // Deltas that arrive after a terminal status are dropped.
            if (Status != SubChatItemStatus.Running) return;
            _turnText.Append(text);
            var found = _scanner.Push(text);
            // Only the first escalation per turn is recorded and reported. Later markers in the
            // same turn are ignored.
            if (!HasEscalated && found.Count > 0)
            {
                HasEscalated = true;
                EscalationMessage = found[0];
                escalated = found[0];
            }
        }

        if (escalated is not null)
        {
            // Raised outside _lock so handlers can read session state without deadlocking.
            OnEscalated?.Invoke(this, escalated);
        }
    }

    // The result ends the turn. Streamed text takes precedence over the result text, so the
    // assistant message is recorded once; the result text is only scanned when nothing streamed.
    private void HandleCompleted(ResultData result)
    {
        bool terminal = false;
        string? callbackEscalation = null;
        lock (_lock)
        {
            if (Status != SubChatItemStatus.Running) return;

            var streamed = _turnText.Length > 0;
            var finalText = streamed ? _turnText.ToString() : (result.ResultText ?? "");
            _turnText.Clear();

            if (finalText.Length > 0)
            {
                _messages.Add(new ChatMessage { Role = MessageRole.Assistant, Text = finalText, Timestamp = _clock() });
            }

            // Streamed text was already pushed through the scanner delta by delta. Only unstreamed
            // result text is scanned here, so no marker is counted twice.
            if (!streamed && finalText.Length > 0)
            {
                var found = _scanner.Push(finalText);
                if (!HasEscalated && found.Count > 0)
                {
                    HasEscalated = true;
                    EscalationMessage = found[0];
                    callbackEscalation = found[0];
                }
            }

            // Flush returns any escalation the scanner still holds once the turn's text is
            // complete.
            var tail = _scanner.Flush();
            if (tail is not null && !HasEscalated)
            {
                HasEscalated = true;
                EscalationMessage = tail;
                callbackEscalation = tail;
            }

            // Without an escalation, the turn end is terminal: the session becomes Completed and
            // disposes its backend.
            if (!HasEscalated)
            {
                Status = SubChatItemStatus.Completed;
                terminal = true;
            }
            // Escalation after the turn ended: stay Running, the session is waiting on the user.
        }

        if (callbackEscalation is not null)
        {
            OnEscalated?.Invoke(this, callbackEscalation);
        }

        if (terminal) RaiseTerminal();
    }

    private void HandleError(string message)
    {
        // Claude surfaces some API errors ("API Error: Rate limit reached", rate-limit
        // system notices) inline as error events on a STILL-ALIVE process. Terminating on
        // those would kill the sub-chat while messages/subchat.delegate silently keeps
        // queueing turns behind the dead backend. Only a process that actually died makes
        // the error terminal.
        if (_backend.IsProcessAlive)
        {
            QuaraLia.Core.CoreDiagnostics.Log(
                "MESH_SUBCHAT", $"Sub-chat {SubChatId}: non-terminal CLI error: {message}");
            return;
        }

        lock (_lock)
        {
            // A death reported after a stop, completion or earlier failure does not overwrite that
            // status.
            if (Status != SubChatItemStatus.Running) return;
            Status = SubChatItemStatus.Failed;
            _turnText.Clear();
            _messages.Add(new ChatMessage { Role = MessageRole.System, Text = $"CLI error: {message}", Timestamp = _clock() });
        }

        RaiseTerminal();
    }

    private void HandleControlRequest(string requestId, string toolName, string toolUseId, JsonElement input)
    {
        // The policy decides each call from the tool name, its input and the working directory.
        // The CLI-side disallowed list only narrows what the CLI offers.
        var isAllowed = _policy.IsToolAllowed(toolName, input, WorkingDirectory);
        var behavior = isAllowed ? "allow" : "deny";

        // Sent on the reader thread without _backendGate. The CLI blocks until this response
        // arrives.
        var sent = _backend.SendControlResponse(requestId, behavior, null, toolUseId);
        if (!sent)
        {
            // A silently swallowed response leaves the CLI blocked forever waiting for it.
            QuaraLia.Core.CoreDiagnostics.Log("MESH_SUBCHAT",
                $"Sub-chat {SubChatId}: control response for '{toolName}' (request {requestId}) never reached the CLI.");
        }
    }

    private void RaiseTerminal()
    {
        // Disposes before notifying, so subscribers always see a session that is already torn
        // down.
        Dispose();
        OnTerminal?.Invoke(this);
    }
}

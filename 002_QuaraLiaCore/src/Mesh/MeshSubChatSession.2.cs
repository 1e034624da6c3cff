using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// A live sub-chat + its one persistent CLI session. Wraps any
/// <see cref="ICliChatBackend"/>.
/// Exactly-once terminal semantics: whichever of turn-completion / process-death /
/// Stop fires first flips <see cref="Status"/> and raises <see cref="OnTerminal"/> once.
/// Escalation: when the CLI emits an <c>:::escalate ... :::</c> marker, the turn does
/// not complete and <see cref="OnEscalated"/> fires; the next sendMessage clears it.
/// </summary>
public sealed class MeshSubChatSession : IDisposable
{
    private readonly object _lock = new();
    private readonly object _backendGate = new();
    private readonly ICliChatBackend _backend;
    private readonly Func<DateTime> _clock;
    private readonly EscalationScanner _scanner = new();
    private readonly StringBuilder _turnText = new();
    private readonly List<ChatMessage> _messages = new();
    private bool _disposed;
    private static readonly string[] ReadOnlyTools = { "Read", "Glob", "Grep" };
    private static readonly string[] WriteTools = { "Edit", "Write" };

    /// <summary>
    /// The fixed deny list for a Mesh sub-chat. Blocks Bash, web access, sub-agents,
    /// MCP tools and multi-edit/notebook writes.
    /// </summary>
    public static readonly string[] CliDisallowedTools =
    {
        "Bash", "WebFetch", "WebSearch", "Task", "Agent", "mcp__*",
        "MultiEdit", "NotebookEdit",
    };

    /// <summary>
    /// Resolves the CLI tool deny list for a Mesh sub-chat. Without write access
    /// the write tools are added to <see cref="CliDisallowedTools"/>; with write access
    /// the fixed list is sent as is.
    /// </summary>
    public static string[] CliDisallowedToolsFor(bool allowWriteTools)
    {
        // Example: with allowWriteTools false the result has the 8 fixed entries plus "Edit" and
        // "Write", 10 in all. With true, the shared static array itself is returned.
        return allowWriteTools ? CliDisallowedTools
            : [.. CliDisallowedTools, .. WriteTools];
    }

    public MeshSubChatSession(string subChatId, string title, string workingDirectory,
        ICliChatBackend backend, bool allowWriteTools, string parentChatId,
        string role, Func<DateTime>? clock = null)
    {
        SubChatId = subChatId;
        Title = title;
        WorkingDirectory = workingDirectory;
        _backend = backend;
        AllowWriteTools = allowWriteTools;
        ParentChatId = parentChatId;
        Role = role;
        // The clock is injectable so CreatedAt and message timestamps can be controlled. It
        // defaults to UTC.
        _clock = clock ?? (() => DateTime.UtcNow);
        CreatedAt = _clock();

        // Handlers are attached for the session's lifetime. Every handler rechecks Status under
        // _lock, because callbacks may arrive on backend threads.
        _backend.OnTextDelta += HandleTextDelta;
        _backend.OnCompleted += HandleCompleted;
        _backend.OnError += HandleError;
        _backend.OnControlRequest += HandleControlRequest;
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

    /// <summary>
    /// Escalation state: set when the CLI emits an <c>:::escalate ... :::</c> marker,
    /// and cleared by the next <c>sendMessage</c>. <see cref="OnEscalated"/> fires with its text.
    /// The flags are written under the session lock.
    /// </summary>
    public bool HasEscalated { get; private set; }
    public string? EscalationMessage { get; private set; }
    public event Action<MeshSubChatSession>? OnTerminal;

    /// <summary>
    /// Raised the first time an escalation marker is seen, until the next
    /// <c>sendMessage</c> clears the escalation.
    /// </summary>
    public event Action<MeshSubChatSession, string>? OnEscalated;

    /// <summary>
    /// Snapshot of the sub-chat transcript — safe to read without holding the lock.
    /// </summary>
    public List<ChatMessage> MessagesSnapshot() { lock (_lock) return _messages.ToList(); }

    /// <summary>Current transcript length — the incremental-polling cursor.</summary>
    public int MessageCount { get { lock (_lock) return _messages.Count; } }

    /// <summary>Bounded tail of the last assistant text, for list responses.</summary>
    public string Tail(int maxLength = 300)
    {
        lock (_lock)
        {
            ChatMessage? last = _messages.LastOrDefault(
                m => m.Role == MessageRole.Assistant && m.Text.Length > 0);
            if (last == null) return "";
            string text = last.Text.ReplaceLineEndings(" ").Trim();
            // Example: with maxLength 300, a 350-character text becomes its first 300 characters
            // plus "…", so 301 characters. Line endings are turned into spaces before the length
            // check.
            return text.Length <= maxLength ? text : text[..maxLength] + "…";
        }
    }

    /// <summary>
    /// Sends the brief of the sub-chat's first turn. The user-message append and send
    /// happen under one backend gate. Throws <see cref="MeshErrorException"/> if not accepted.
    /// </summary>
    public void Start(string brief)
    {
        // Lock order is always _backendGate first, then _lock. Backend calls are made with only
        // the gate held, so backend callbacks, which take _lock, can still run while a send or
        // cancel is in progress.
        lock (_backendGate)
        {
            ChatMessage userMessage;
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                userMessage = new ChatMessage { Role = MessageRole.User, Text = brief, Timestamp = _clock() };
                _messages.Add(userMessage);
            }
            // The transcript keeps only the brief. The escalation instructions are appended to
            // what the CLI receives and never appear in _messages.
            if (!_backend.SendMessage(brief +
                    "\n## Escalation\n" +
                    "If you need user help (clarification, decision, approval, or you're stuck and can't proceed) — use this marker:\n\n" +
                    ":::escalate\n" +
                    "Your question or request to the user\n" +
                    ":::\n\n" +
                    "The application will intercept this marker and notify the user.\n" +
                    "Wait for the user's reply before continuing. Do NOT guess — ask."))
            {
                // Rolls back the transcript entry so a failed start leaves no user turn behind,
                // and a retry does not duplicate it.
                lock (_lock) _messages.Remove(userMessage);
                throw new MeshErrorException("INTERNAL", "Failed to deliver the brief to the CLI; the sub-chat was not started — retry subchat.delegate.", retryable: true);
            }
        }
    }

    /// <summary>
    /// Appends a follow-up user turn and resumes the same CLI process. Throws
    /// <see cref="MeshErrorException"/> if the session is stopped or the send fails.
    /// </summary>
    public void SendMessage(string text)
    {
        lock (_backendGate)
        {
            bool priorHasEscalated;
            string? priorEscalationMessage;
            ChatMessage userMessage;
            lock (_lock)
            {
                if (_disposed || Status != SubChatItemStatus.Running)
                {
                    throw new MeshErrorException("INVALID_PARAMS",
                        $"Sub-chat '{SubChatId}' has ended ({StatusString()}); messages can no longer be sent.");
                }
                // The prior escalation is saved so a failed send can restore it. The scanner reset
                // and turn-text clear are not undone, because no assistant text for the new turn
                // exists yet.
                priorHasEscalated = HasEscalated;
                priorEscalationMessage = EscalationMessage;
                HasEscalated = false;
                EscalationMessage = null;
                _scanner.Reset();
                _turnText.Clear();
                userMessage = new ChatMessage { Role = MessageRole.User, Text = text, Timestamp = _clock() };
                _messages.Add(userMessage);
            }
            if (!_backend.SendMessage(text))
            {
                lock (_lock)
                {
                    // Restores the transcript and escalation flags to their state before the call,
                    // which is what the error text promises the caller.
                    _messages.Remove(userMessage);
                    HasEscalated = priorHasEscalated;
                    EscalationMessage = priorEscalationMessage;
                }
                throw new MeshErrorException("INTERNAL", "Failed to deliver the message to the CLI; the sub-chat state is unchanged — retry subchat.sendMessage.", retryable: true);
            }
        }
    }

    /// <summary>
    /// Cancels the sub-chat's CLI turn and records it as <see cref="SubChatItemStatus.Interrupted"/>
    /// exactly once. Returns <c>false</c> if the sub-chat was already terminal.
    /// </summary>
    public bool Stop()
    {
        lock (_backendGate)
        {
            lock (_lock)
            {
                // Only a Running session can be stopped. A second Stop, or a Stop after completion
                // or failure, returns false and raises nothing.
                if (_disposed || Status != SubChatItemStatus.Running) return false;
                // Status flips under _lock before Cancel, so any completion or error callback the
                // cancel triggers sees a non-Running status and returns early.
                Status = SubChatItemStatus.Interrupted;
                _turnText.Clear();
                _messages.Add(new ChatMessage { Role = MessageRole.System, Text = "Session stopped via subchat.stop", Timestamp = _clock() });
            }
            _backend.Cancel();
        }
        // Raised outside both locks, so OnTerminal handlers may call back into this session
        // without deadlocking.
        RaiseTerminal();
        return true;
    }

    public void Dispose()
    {
        lock (_backendGate)
        {
            lock (_lock)
            {
                // Dispose is idempotent. Only the first call disposes the backend, and
                // RaiseTerminal relies on this when it disposes.
                if (_disposed) return;
                _disposed = true;
            }
            _backend.Dispose();
        }
    }

    public string StatusString() => Status switch
    {
        SubChatItemStatus.Running => "running",
        SubChatItemStatus.Completed => "completed",
        SubChatItemStatus.Failed => "failed",
        _ => "stopped",
    };

    private void HandleTextDelta(string text)
    {
        string? escalationToRaise = null;
        lock (_lock)
        {
            // Deltas that arrive after a terminal transition are dropped, so a stopped or failed
            // transcript does not grow.
            if (Status != SubChatItemStatus.Running) return;
            _turnText.Append(text);
            List<string> markers = _scanner.Push(text);
            // Only the first marker of a turn is kept and raised. Later markers are ignored until
            // SendMessage clears the escalation.
            if (!HasEscalated && markers.Count > 0)
            {
                HasEscalated = true;
                EscalationMessage = markers[0];
                escalationToRaise = markers[0];
            }
        }
        if (escalationToRaise != null) OnEscalated?.Invoke(this, escalationToRaise);
    }

    private void HandleCompleted(ResultData result)
    {
        bool raiseTerminal = false;
        string? escalationToRaise = null;
        lock (_lock)
        {
            if (Status != SubChatItemStatus.Running) return;
            // Streamed deltas take precedence over the result text. A CLI that both streams and
            // returns ResultText would otherwise record the answer twice.
            bool streamed = _turnText.Length > 0;
            string turnText = streamed ? _turnText.ToString() : (result.ResultText ?? "");
            _turnText.Clear();
            // An empty turn adds no assistant message. With no escalation it still completes the
            // session.
            if (turnText.Length > 0)
                _messages.Add(new ChatMessage { Role = MessageRole.Assistant, Text = turnText, Timestamp = _clock() });

            // Non-streaming CLIs deliver the whole answer in the result, so
            // this is their single chance to surface an escalation marker.
            if (!streamed && turnText.Length > 0)
            {
                List<string> markers = _scanner.Push(turnText);
                if (!HasEscalated && markers.Count > 0)
                {
                    HasEscalated = true;
                    EscalationMessage = markers[0];
                    escalationToRaise = markers[0];
                }
            }
            // An unfinished open marker still holds the same ask the CLI just
            // finished writing — surface it rather than dropping it on turn end.
            string? flushed = _scanner.Flush();
            if (flushed != null && !HasEscalated)
            {
                HasEscalated = true;
                EscalationMessage = flushed;
                escalationToRaise = flushed;
            }

            // An escalated turn leaves Status as Running, so the session stays open for the reply
            // through SendMessage instead of terminating.
            if (!HasEscalated)
            {
                Status = SubChatItemStatus.Completed;
                raiseTerminal = true;
            }
        }
        // Both events fire outside _lock. The escalation is raised before the terminal event,
        // although in the shown flow only one of the two is set for a turn.
        if (escalationToRaise != null) OnEscalated?.Invoke(this, escalationToRaise);
        if (raiseTerminal) RaiseTerminal();
    }

    private void HandleError(string message)
    {
        // A non-terminal CLI error (e.g. one malformed line) must not kill the session.
        if (_backend.IsProcessAlive)
        {
            CoreDiagnostics.Log("MESH_SUBCHAT", $"Sub-chat {SubChatId}: non-terminal CLI error: {message}");
            return;
        }
        lock (_lock)
        {
            // Stop or completion may already have terminated the session. The Running check keeps
            // the terminal transition to exactly once.
            if (Status != SubChatItemStatus.Running) return;
            Status = SubChatItemStatus.Failed;
            _turnText.Clear();
            _messages.Add(new ChatMessage { Role = MessageRole.System, Text = "CLI error: " + message, Timestamp = _clock() });
        }
        RaiseTerminal();
    }

    /// <summary>
    /// Answers a CLI tool permission request: read tools are allowed, write tools
    /// only when <see cref="AllowWriteTools"/> is set, everything else is denied.
    /// </summary>
    private void HandleControlRequest(string requestId, string toolName, string? toolUseId, JsonElement input)
    {
        // Any tool not in the two allow lists is denied, including tools absent from
        // CliDisallowedTools. Names match exactly and are case-sensitive.
        bool allow = ReadOnlyTools.Contains(toolName)
            || (AllowWriteTools && WriteTools.Contains(toolName));
        // A lost response is only logged. The CLI request is left unanswered by this side.
        if (!_backend.SendControlResponse(requestId, allow ? "allow" : "deny", null, toolUseId, null))
            CoreDiagnostics.Log("MESH_SUBCHAT", $"Sub-chat {SubChatId}: control response for '{toolName}' (request {requestId}) never reached the CLI.");
    }

    private void RaiseTerminal()
    {
        // The backend is disposed before OnTerminal runs, so handlers see a session whose CLI is
        // already released.
        Dispose();
        OnTerminal?.Invoke(this);
    }
}

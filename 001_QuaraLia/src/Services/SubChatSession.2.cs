using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using QuaraLia.Core.Mesh;
using QuaraLia.ViewModels;
using Core = QuaraLia.Core.Models;

namespace QuaraLia.Services;

/// <summary>
/// Represents a headless sub-chat session that runs in the background
/// without occupying the main chat UI.
/// </summary>
public class SubChatSession : IDisposable
{
    private ICliChatBackend? _cli;
    /// <summary>
    /// 1 while a turn is running or the session is waiting on an escalation, and 0 otherwise.
    /// Changed only through Interlocked calls, so Start, Stop and the timeout each make a single
    /// transition.
    /// </summary>
    private int _isActive;
    /// <summary>
    /// Makes Cleanup run once per Start. It is reset on each Start so a resumed session can be
    /// cleaned up again.
    /// </summary>
    private int _cleanedUp;
    /// <summary>
    /// Checked by every CLI callback, both before and after dispatching, so callbacks queued before
    /// Dispose do nothing.
    /// </summary>
    private volatile int _disposed;

    /// <summary>
    /// Shared assembly core: routes CLI events into Messages.
    /// </summary>
    private readonly ChatMessageAssembler _assembler;

    // Event handlers (stored for unwiring)
    private Action<string>? _textDeltaHandler;
    private Action<string>? _thinkingDeltaHandler;
    private Action<string, string, string>? _toolUseHandler;
    private Action<string, string, string>? _toolResultHandler;
    private Action<Core.ResultData>? _completedHandler;
    private Action<string>? _errorHandler;
    private Action? _textBlockStartHandler;
    private Action<string, string, string, System.Text.Json.JsonElement>? _controlHandler;
    private Action? _authErrorHandler;

    // Escalation tracking
    private bool _inEscalation;
    private int _hasEscalated;  // 0 = false, 1 = true — Interlocked for thread safety
    /// <summary>
    /// Escalation text longer than 10 KB is dropped and the open block is abandoned.
    /// </summary>
    private const int MaxEscalationBufferSize = 10240; // 10KB

    public bool IsActive => Volatile.Read(ref _isActive) == 1;
    public int? CliProcessId => _cli?.ProcessId;
    public bool HasEscalated => Volatile.Read(ref _hasEscalated) == 1;

    // ── Mesh context (optional) ─────────────────────────────────────
    public string? Role { get; set; }
    public string? ParentChatId { get; set; }
    public string? Provider { get; set; }
    public string? Model { get; set; }
    public string? TrustProfile { get; set; }

    public event Action? OnCompleted;
    public event Action<Core.ResultData>? OnTokenUsage;
    public event Action<string>? OnError;
    public event Action? OnAuthenticationError;
    public event Action? OnStopped;

    /// <summary>
    /// Raised when a complete :::escalate ... ::: block has been parsed from the streamed text.
    /// </summary>
    public event Action<string>? OnEscalation;

    /// <summary>
    /// Raised with the tool name whenever the CLI starts a tool. Fires on the CLI
    /// thread — host code should marshal to the UI dispatcher.
    /// </summary>
    public event Action<string>? OnToolUseStarted;
    

    /// <summary>
    /// Title/label for this sub-chat (human-readable, e.g. "Investigate: Overnight autorun").
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// Shared message collection — same ObservableCollection format as ChatSession.Messages.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<MessageViewModel> Messages { get; } = [];

    /// <summary>
    /// Explicit allowlist for write capability — default deny.
    /// When true, Edit/Write tools are allowed; otherwise they are denied.
    /// Used for sub-chats that perform actual work (delegations, code review fixes).
    /// </summary>
    public bool AllowWriteTools { get; init; }

    /// <summary>
    /// When true, this is a review-fix sub-chat. The escalation timeout uses a much
    /// longer window, after which the session gives up and stops itself.
    /// </summary>
    public bool IsReviewFixSession { get; init; }

    /// <summary>
    /// When true, use the longer escalation timeout (used for delegations).
    /// </summary>
    public bool UseExtendedEscalationTimeout { get; init; }

    /// <summary>
    /// True if the session was stopped because the escalation timeout elapsed.
    /// </summary>
    public bool StoppedByEscalationTimeout { get; private set; }
    private readonly StringBuilder _escalationBuffer = new();
    private readonly StringBuilder _lineBuffer = new();
    private System.Timers.Timer? _escalationTimeout;

    private const double EscalationTimeoutMs = 30 * 60 * 1000; // 30 min
    private const double ReviewEscalationTimeoutMs = 4 * 60 * 60 * 1000; // 4 h

    /// <summary>
    /// Create with a CliChatBackend — all CLI interaction goes through this backend.
    /// </summary>
    public SubChatSession(ICliChatBackend backend)
    {
        _assembler = new ChatMessageAssembler(Messages);
        _cli = backend;
    }

    /// <summary>Back-compat: create from a CLI path and working directory.</summary>
    public SubChatSession(string claudeExePath, string workingDirectory)
        : this(InProcessCliBackendFactory.Create(
            workingDirectory,
            claudeExePath,
            extraArgs: null,
            escalationMcp: false))
    {
    }

    /// <summary>
    /// Start the sub-chat with a prompt. Spawns the CLI process and begins streaming.
    /// </summary>
    public void Start(string prompt)
    {
        var cli = _cli;
        // The compare-exchange makes a second Start on a running session a no-op. A session whose
        // CLI was cleared after a failed start can never start again.
        if (cli is null || Interlocked.CompareExchange(ref _isActive, 1, 0) != 0) return;
        Interlocked.Exchange(ref _hasEscalated, 0);
        Interlocked.Exchange(ref _cleanedUp, 0);

        WireEvents();

        // Reset buffers on UI thread — parser state is UI-owned
        var app = System.Windows.Application.Current;
        // Without a WPF dispatcher, no parsing can happen. The session backs out to inactive and
        // unwired, so Start can be tried again.
        if (app?.Dispatcher == null) { Interlocked.Exchange(ref _isActive, 0); UnwireEvents(); return; }
        app.Dispatcher.Invoke(() =>
        {
            _lineBuffer.Clear();
            _escalationBuffer.Clear();
            _inEscalation = false;

            _assembler.BeginAssistantMessage();
        });

        try
        {
            // Events are wired before the message is sent, so no early output is missed.
            if (!cli.SendMessage(prompt))
            {
                Interlocked.Exchange(ref _isActive, 0);
                UnwireEvents();
                try { cli.StopSession(); } catch { /* best-effort teardown */ }
                // Clearing the backend makes later Start and SendMessage calls return at once.
                _cli = null;
                DiagnosticLogger.Log("SUBCHAT_ERROR", "Start failed: CLI process did not start");
                try { app.Dispatcher.Invoke(() => _assembler.HandleError("CLI process did not start")); } catch { /* dispatcher shutting down */ }
                OnError?.Invoke("Failed to start sub-chat: CLI process did not start");
            }
        }
        catch (Exception ex)
        {
            Interlocked.Exchange(ref _isActive, 0);
            UnwireEvents();
            try { cli.StopSession(); } catch { /* best-effort teardown */ }
            _cli = null;
            DiagnosticLogger.Log("SUBCHAT_ERROR", $"Start failed: {ex}");
            try { app.Dispatcher.Invoke(() => _assembler.HandleError(TruncateErrorMessage(ex.Message))); } catch { /* dispatcher shutting down */ }
            OnError?.Invoke("Failed to start sub-chat: " + TruncateErrorMessage(ex.Message));
        }
    }

    /// <summary>
    /// Send a message to the running session (for multi-turn investigation).
    /// </summary>
    public void SendMessage(string text)
    {
        var cli = _cli;
        if (Volatile.Read(ref _isActive) == 0 || cli is null) return;

        var app = System.Windows.Application.Current;
        if (app?.Dispatcher == null) return;

        // Cancel any existing escalation timeout — user is responding
        CancelEscalationTimeout();

        bool zombieDetected = false;
        // Runs synchronously so zombieDetected is set before it is read below.
        app.Dispatcher.Invoke(() =>
        {
            bool hasEscalated = Volatile.Read(ref _hasEscalated) == 1;
            // A dead process is tolerated while an escalation is pending. The session still sends,
            // and the send-failure path then reports the error.
            if (!cli.IsProcessAlive && !hasEscalated)
            {
                zombieDetected = true;
                return;
            }

            // The reply consumes the escalation. If it were still set, the next completion would
            // re-arm the timeout instead of cleaning up.
            Interlocked.Exchange(ref _hasEscalated, 0);
            _lineBuffer.Clear();
            _escalationBuffer.Clear();
            _inEscalation = false;

            _assembler.AddUserMessage(text);
            _assembler.BeginAssistantMessage();
        });

        if (zombieDetected)
        {
            Interlocked.Exchange(ref _isActive, 0);
            OnError?.Invoke("Session process has exited");
            return;
        }

        try
        {
            if (!cli.SendMessage(text))
            {
                try { Cleanup(); } catch (Exception cleanupEx) { DiagnosticLogger.Log("SUBCHAT_CLEANUP_ERROR", cleanupEx.Message); }
                Interlocked.Exchange(ref _isActive, 0);
                Interlocked.Exchange(ref _hasEscalated, 0);  // Safety net: callers check HasEscalated, so don't leave it stale
                DiagnosticLogger.Log("SUBCHAT_ERROR", "Send failed: CLI process did not accept the message");
                try { app.Dispatcher.Invoke(() => _assembler.HandleError("CLI process did not accept the message")); } catch { /* dispatcher shutting down */ }
                OnError?.Invoke("Send failed: CLI process did not accept the message");
            }
        }
        catch (Exception ex)
        {
            Interlocked.Exchange(ref _isActive, 0);
            Interlocked.Exchange(ref _hasEscalated, 0);  // Safety net: callers check HasEscalated, so don't leave it stale
            try { Cleanup(); } catch (Exception cleanupEx) { DiagnosticLogger.Log("SUBCHAT_CLEANUP_ERROR", cleanupEx.Message); }
            DiagnosticLogger.Log("SUBCHAT_ERROR", $"Send failed: {ex}");
            try { app.Dispatcher.Invoke(() => _assembler.HandleError(TruncateErrorMessage(ex.Message))); } catch { /* dispatcher shutting down */ }
            OnError?.Invoke("Send failed: " + TruncateErrorMessage(ex.Message));
        }
    }

    /// <summary>
    /// Stop the session and clean up.
    /// </summary>
    public void Stop()
    {
        // Only a change from active to inactive proceeds. A session that is already inactive,
        // including one stopped by the escalation timeout, raises no second OnStopped.
        if (Interlocked.CompareExchange(ref _isActive, 0, 1) != 1) return; // Already stopped or double-Stop

        Cleanup();
        OnStopped?.Invoke();
        // Cleared after OnStopped, so handlers running during the event still see the "Needs help"
        // state.
        Interlocked.Exchange(ref _hasEscalated, 0);
    }

    /// <summary>
    /// Prevent further event firing after disposal — detaches handlers so
    /// late-firing CLI callbacks don't call OnCompleted/OnError.
    /// </summary>
    public void Dispose()
    {
        // Makes Dispose idempotent. The timer is cancelled even if the session is inactive and
        // Stop therefore returns early.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        CancelEscalationTimeout();
        Stop();
        _cli = null;
        // OnAuthenticationError and OnChanged-style listeners on the service are not cleared here.
        // Only these events are.
        OnEscalation = null;
        OnCompleted = null;
        OnTokenUsage = null;
        OnError = null;  // Unsubscribe all external handlers, not just AuthenticationError (#447)
        OnStopped = null;
        OnToolUseStarted = null;
    }

    private static string TruncateErrorMessage(string message)
    {
        const int MaxErrorLength = 200;
        if (message.Length > MaxErrorLength)
            message = message[..MaxErrorLength] + "...";
        return message;
    }

    private void Cleanup()
    {
        // Guards against the completion, error, timeout and Stop paths all reaching Cleanup.
        if (Interlocked.CompareExchange(ref _cleanedUp, 1, 0) != 0) return;
        CancelEscalationTimeout();
        UnwireEvents();
        _cli?.StopSession();
    }

    private void StartEscalationTimeout(double timeoutMs = EscalationTimeoutMs)
    {
        CancelEscalationTimeout();
        var timer = new System.Timers.Timer(timeoutMs) { AutoReset = false };
        timer.Elapsed += OnEscalationTimeoutElapsed;
        // Swapping in the new timer atomically means a concurrent cancel disposes either the old
        // timer or the new one, never half of each.
        var oldTimer = Interlocked.Exchange(ref _escalationTimeout, timer);
        oldTimer?.Stop();
        oldTimer?.Dispose();
        try
        {
            timer.Start();
        }
        catch (ObjectDisposedException)
        {
            // Dispose raced between Exchange and Start — timer already stopped by Dispose
        }
    }

    internal void CancelEscalationTimeout()
    {
        var timer = Interlocked.Exchange(ref _escalationTimeout, null);
        if (timer != null)
        {
            timer.Stop();
            timer.Dispose();
        }
    }

    /// <summary>
    /// Accumulates raw stream deltas into complete lines, then scans for escalation markers.
    /// </summary>
    private void CheckEscalation(string text)
    {
        _lineBuffer.Append(text);

        // More than 1 MiB of text without a newline discards all parser state, including an open
        // escalation.
        if (_lineBuffer.Length > 1024 * 1024)
        {
            _lineBuffer.Clear();
            _inEscalation = false;
            _escalationBuffer.Clear();
            return;
        }

        // Extract complete lines (ending with \n) and keep the partial tail
        var buffer = _lineBuffer.ToString();
        var lastNewline = buffer.LastIndexOf('\n');
        if (lastNewline < 0) return;

        var completeLines = buffer[..(lastNewline + 1)];
        _lineBuffer.Clear();
        if (lastNewline + 1 < buffer.Length)
            _lineBuffer.Append(buffer.AsSpan(lastNewline + 1));

        // RemoveEmptyEntries skips blank lines, so blank lines inside an escalation are not kept.
        foreach (var rawLine in completeLines.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = rawLine.Trim();

            if (_inEscalation)
            {
                // Only a line that is exactly ":::" after trimming closes the block. A block with
                // nothing inside is consumed but does not count as an escalation.
                if (trimmed == ":::")
                {
                    _inEscalation = false;
                    var content = _escalationBuffer.ToString().Trim();
                    _escalationBuffer.Clear();
                    if (content.Length > 0)
                    {
                        Interlocked.Exchange(ref _hasEscalated, 1);
                        // Escalation timeout is NOT started here — it starts after the CLI
                        // finishes delivering its full escalation response (see OnCompleted handler).
                        OnEscalation?.Invoke(content);
                    }
                }
                else
                {
                    _escalationBuffer.AppendLine(trimmed);
                    if (_escalationBuffer.Length > MaxEscalationBufferSize)
                    {
                        _inEscalation = false;
                        _escalationBuffer.Clear();
                    }
                }
            }
            else if (trimmed == ":::escalate" || trimmed.StartsWith(":::escalate ", StringComparison.Ordinal))
            {
                _inEscalation = true;
                _escalationBuffer.Clear();
                var inline = trimmed.Length > ":::escalate".Length
                    ? trimmed[":::escalate".Length..].Trim()
                    : "";
                if (inline.Length > 0)
                    _escalationBuffer.AppendLine(inline);
            }
        }
    }

    /// <summary>
    /// Handles a final line that has no trailing newline. An unterminated block is dropped without
    /// escalating.
    /// </summary>
    private void FlushEscalation()
    {
        if (_lineBuffer.Length == 0) return;

        var partial = _lineBuffer.ToString();
        _lineBuffer.Clear();

        var trimmed = partial.TrimEnd('\r', '\n');
        if (_inEscalation)
        {
            if (trimmed == ":::")
            {
                _inEscalation = false;
                var content = _escalationBuffer.ToString().Trim();
                _escalationBuffer.Clear();
                if (content.Length > 0)
                {
                    Interlocked.Exchange(ref _hasEscalated, 1);
                    OnEscalation?.Invoke(content);
                }
            }
            else
            {
                _inEscalation = false;
                _escalationBuffer.Clear();
            }
        }
    }

    // ── Event wiring ─────────────────────────────────────

    private void WireEvents()
    {
        var cli = _cli;
        if (cli is null) return;

        // Route events to shared assembler core on UI thread
        _textDeltaHandler = text => { if (_disposed != 0) return; System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => { if (_disposed != 0) return; _assembler.HandleTextDelta(text); CheckEscalation(text); }); };
        _thinkingDeltaHandler = text => { if (_disposed != 0) return; System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => { if (_disposed != 0) return; _assembler.HandleThinkingDelta(text); }); };
        _toolUseHandler = (name, id, input) => {
            if (_disposed != 0) return;
            OnToolUseStarted?.Invoke(name);
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => { if (_disposed != 0) return; _assembler.HandleToolUseStarted(name, id, input); });
        };
        _toolResultHandler = (name, id, content) => { if (_disposed != 0) return; System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => { if (_disposed != 0) return; _assembler.HandleToolResult(name, id, content); }); };
        _completedHandler = result =>
        {
            if (_disposed != 0) return;
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => {
                if (_disposed != 0) return;
                _assembler.HandleCompleted();
                FlushEscalation();
                try { OnTokenUsage?.Invoke(result); }
                catch { }

                // Snapshot _hasEscalated once — the cross-thread write in the escalation
                // handler may change it between if() and else(), which would leave the
                // session permanently stuck (StartEscalationTimeout arms, cleanup never
                // runs, user can't send continuation messages).
                var hasEscalated = Volatile.Read(ref _hasEscalated) == 1;
                var handler = OnCompleted;
                // No escalation means the turn ended the session. The session goes inactive only
                // after cleanup, and then OnCompleted runs.
                if (!hasEscalated)
                {
                    try { Cleanup(); }
                    catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_CLEANUP_ERROR", ex.Message); }
                    Interlocked.Exchange(ref _isActive, 0);
                    try { handler?.Invoke(); } catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_COMPLETED_ERROR", ex.Message); }
                }
                else
                {
                    // The session stays active and wired so that a user reply can continue it.
                    // Only the timer can end it from here.
                    try { handler?.Invoke(); } catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_ESCALATION_ERROR", ex.Message); }
                    var extended = IsReviewFixSession || UseExtendedEscalationTimeout;
                    StartEscalationTimeout(extended ? ReviewEscalationTimeoutMs : EscalationTimeoutMs);
                }
            });
        };
        _errorHandler = error => { if (_disposed != 0) return; System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => { if (_disposed != 0) return; _assembler.HandleError(error); FlushEscalation(); DiagnosticLogger.Log("SUBCHAT_ERROR", "CLI error: " + error); var handler = OnError; try { Cleanup(); } catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_CLEANUP_ERROR", ex.Message); } Interlocked.Exchange(ref _isActive, 0); try { handler?.Invoke(TruncateErrorMessage(error)); } catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_ERROR_HANDLER", ex.Message); } }); };
        _textBlockStartHandler = () => { if (_disposed != 0) return; System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => { if (_disposed != 0) return; _assembler.HandleTextBlockStart(); }); };

        // Control request: allowlist approach — only explicitly safe tools are allowed
        _controlHandler = (requestId, toolName, toolUseId, input) =>
        {
            if (_disposed != 0) return;
            // Any tool not named here is denied, including shell tools. Write access adds only
            // Edit and Write.
            var isAllowed = AllowWriteTools
                ? toolName is "Read" or "Glob" or "Grep" or "Edit" or "Write"
                : toolName is "Read" or "Glob" or "Grep";
            try
            {
                // The deny answer is sent back rather than ignored, so the CLI is never left
                // waiting on the request.
                cli.SendControlResponse(requestId, isAllowed ? "allow" : "deny", toolUseId: toolUseId);
            }
            catch { }
        };

        // Stop raises OnStopped before OnAuthenticationError, and only if the session was still
        // active.
        _authErrorHandler = () => { if (_disposed != 0) return; Stop(); OnAuthenticationError?.Invoke(); };

        cli.OnTextDelta += _textDeltaHandler;
        cli.OnThinkingDelta += _thinkingDeltaHandler;
        cli.OnTextBlockStart += _textBlockStartHandler;
        cli.OnToolUseStarted += _toolUseHandler;
        cli.OnToolResult += _toolResultHandler;
        cli.OnCompleted += _completedHandler;
        cli.OnError += _errorHandler;
        cli.OnControlRequest += _controlHandler;
        cli.OnAuthenticationError += _authErrorHandler;
    }

    private void UnwireEvents()
    {
        var cli = _cli;
        if (cli is null) return;

        if (_textDeltaHandler != null) cli.OnTextDelta -= _textDeltaHandler;
        if (_thinkingDeltaHandler != null) cli.OnThinkingDelta -= _thinkingDeltaHandler;
        if (_textBlockStartHandler != null) cli.OnTextBlockStart -= _textBlockStartHandler;
        if (_toolUseHandler != null) cli.OnToolUseStarted -= _toolUseHandler;
        if (_toolResultHandler != null) cli.OnToolResult -= _toolResultHandler;
        if (_completedHandler != null) cli.OnCompleted -= _completedHandler;
        if (_errorHandler != null) cli.OnError -= _errorHandler;
        if (_controlHandler != null) cli.OnControlRequest -= _controlHandler;
        if (_authErrorHandler != null) cli.OnAuthenticationError -= _authErrorHandler;

        _textDeltaHandler = null;
        _thinkingDeltaHandler = null;
        _textBlockStartHandler = null;
        _toolUseHandler = null;
        _toolResultHandler = null;
        _completedHandler = null;
        _errorHandler = null;
        _controlHandler = null;
        _authErrorHandler = null;
    }

    private void OnEscalationTimeoutElapsed(object? sender, System.Timers.ElapsedEventArgs _)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // The session is checked again on the UI thread, because a reply may arrive between the
        // timer firing and this work running.
        if (Volatile.Read(ref _hasEscalated) != 1) return;

        var app = System.Windows.Application.Current;
        if (app?.Dispatcher == null)
        {
            DiagnosticLogger.Log("SUBCHAT_ESCALATION_TIMEOUT", "Application dispatcher unavailable — cleanup skipped");
            return;
        }

        app.Dispatcher.InvokeAsync(() =>
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            if (Volatile.Read(ref _hasEscalated) != 1) return;
            // CAS assertion: if HasEscalated is set but IsActive is not, someone else
            // already consumed the escalation (e.g., user replied). No-op.
            if (Interlocked.CompareExchange(ref _isActive, 0, 1) != 1) return;

            // The session's id and state remain untracked after this, but _cleanedUp resets on the
            // next Start, which is how a reply can resume a session.
            StoppedByEscalationTimeout = true;
            var handler = OnStopped;
            Messages.Add(new MessageViewModel(
                Core.MessageRole.Error,
                "⚠ Escalation timed out — no response received. You can still reply to resume."));
            try { Cleanup(); }
            catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_CLEANUP_ERROR", ex.Message); }
            DiagnosticLogger.Log("SUBCHAT_ESCALATION_TIMEOUT", "Escalation timed out — cleaning up session");
            handler?.Invoke();
        });
    }
}

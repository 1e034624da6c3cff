using System.Collections.ObjectModel;
using System.Text;
using System.Timers;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.ViewModels;
using Timer = System.Timers.Timer;

namespace QuaraLia.Services;

/// <summary>
/// Owns one CLI backend for a helper chat. Backend events may arrive on any thread; every change to
/// Messages and the escalation buffers goes through the WPF dispatcher. _isActive is the single
/// gate that Start, Stop, completion and the escalation timeout race to flip.
/// </summary>
public class SubChatSession : IDisposable
{
    private ICliChatBackend? _cli;
    /// <summary>
    /// Always 0 or 1, changed only through Interlocked. Whichever caller wins the 1→0 flip is the
    /// one that cleans up and raises events.
    /// </summary>
    private int _isActive;
    /// <summary>
    /// Makes Cleanup run at most once per Start. Start resets it, so each run releases its backend
    /// once.
    /// </summary>
    private int _cleanedUp;
    /// <summary>
    /// Set once and never reset. Handlers check it before and after hopping to the dispatcher,
    /// because disposal can happen while work is queued.
    /// </summary>
    private volatile int _disposed;
    private readonly ChatMessageAssembler _assembler;
    private Action<string>? _textDeltaHandler;
    private Action<string>? _thinkingDeltaHandler;
    private Action<string, string, string>? _toolUseHandler;
    private Action<string, string, string>? _toolResultHandler;
    private Action<ResultData>? _completedHandler;
    private Action<string>? _errorHandler;
    private Action? _textBlockStartHandler;
    private Action<string, string, string, System.Text.Json.JsonElement>? _controlHandler;
    private Action? _authErrorHandler;

    // Escalation tracking — mirrors ChatSessionViewModel escalation state.
    // _lineBuffer preserves incomplete lines split across text deltas.
    private readonly StringBuilder _escalationBuffer = new();
    private readonly StringBuilder _lineBuffer = new();
    private bool _inEscalation;
    /// <summary>
    /// Set when a non-empty escalation block closes. While it is 1, completion keeps the CLI
    /// process and the active state so a reply can continue the session.
    /// </summary>
    private int _hasEscalated;
    private const int MaxEscalationBufferSize = 10240; // 10KB — matches ChatSessionViewModel.MaxActivityLength

    #region Escalation Timeout

    private Timer? _escalationTimeout;
    private const double EscalationTimeoutMs = 1800000; // 30 minutes
    private const double ReviewEscalationTimeoutMs = 14400000; // 4 hours

    internal void CancelEscalationTimeout()
    {
        // Swapping in null means only one of several concurrent cancels stops and disposes a given
        // timer.
        var t = Interlocked.Exchange(ref _escalationTimeout, null);
        if (t != null)
        {
            t.Stop();
            t.Dispose();
        }
    }

    /// <summary>
    /// Replaces any pending watchdog with a one-shot timer, since AutoReset is false.
    /// </summary>
    private void StartEscalationTimeout(double timeoutMs = EscalationTimeoutMs)
    {
        CancelEscalationTimeout();
        var timer = new Timer(timeoutMs) { AutoReset = false };
        // Elapsed fires on a thread-pool thread. The same checks are repeated on the dispatcher
        // because a reply or a Dispose may land while the callback is queued.
        timer.Elapsed += (_, _) =>
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            if (Volatile.Read(ref _hasEscalated) != 1) return;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                DiagnosticLogger.Log("SUBCHAT_ESCALATION_TIMEOUT", "Application dispatcher unavailable — cleanup skipped");
                return;
            }
            dispatcher.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                if (Volatile.Read(ref _hasEscalated) != 1) return;
                
                // Make this atomic: ensure we transition from active to inactive
                if (Interlocked.CompareExchange(ref _isActive, 0, 1) != 1)
                {
                    // Already completed or stopped
                    return;
                }
                
                StoppedByEscalationTimeout = true;
                // The handler is read before Cleanup so the null check and the invoke see the same
                // delegate even if Dispose clears the event meanwhile.
                var onStopped = OnStopped;
                
                Messages.Add(new MessageViewModel(MessageRole.System,
                    "⚠ Escalation timed out — no response received. You can still reply to resume."));
                
                try
                {
                    Cleanup();
                }
                catch (Exception ex)
                {
                    DiagnosticLogger.Log("SUBCHAT_CLEANUP_ERROR", ex.Message);
                }

                DiagnosticLogger.Log("SUBCHAT_ESCALATION_TIMEOUT",
                    "Escalation timed out — cleaning up session");

                // Mirror ChatSessionViewModel: only invoke on actual timeout, not on every cleanup.
                onStopped?.Invoke();
            });
        };
        // The timer is published before Start so a concurrent CancelEscalationTimeout can find and
        // stop it. Any timer another caller stored in between is retired here.
        var oldTimeout = Interlocked.Exchange(ref _escalationTimeout, timer);
        oldTimeout?.Stop();
        oldTimeout?.Dispose();
        try
        {
            timer.Start();
        }
        catch (ObjectDisposedException)
        {
            // Timer was disposed between creation and start (race with dispose)
        }
    }

    #endregion

    public bool IsActive => Volatile.Read(ref _isActive) == 1;
    public int? CliProcessId => _cli?.ProcessId;
    public bool HasEscalated => Volatile.Read(ref _hasEscalated) == 1;

    public string? Role { get; set; }
    public string? ParentChatId { get; set; }
    public string? Provider { get; set; }
    public string? Model { get; set; }
    public string? TrustProfile { get; set; }

    public ObservableCollection<MessageViewModel> Messages { get; } = new();

    public string Title { get; set; } = "";

    /// <summary>Enables write tools — for spec mode where the sub-chat writes to an isolated workspace.</summary>
    public bool AllowWriteTools { get; init; }

    /// <summary>True when running a review fix — triggers rich completion message.</summary>
    public bool IsReviewFixSession { get; init; }

    /// <summary>
    /// Uses the 4-hour escalation watchdog instead of the 30-minute default.
    /// Reserved for review-fix and spec-task sessions (RI-20).
    /// </summary>
    public bool UseExtendedEscalationTimeout { get; init; }

    /// <summary>True when the escalation timeout fired and stopped this session.</summary>
    public bool StoppedByEscalationTimeout { get; private set; }

    public event Action? OnCompleted;
    public event Action<ResultData>? OnTokenUsage;
    public event Action<string>? OnError;
    public event Action? OnAuthenticationError;
    public event Action? OnStopped;
    public event Action<string>? OnEscalation;
    public event Action<string>? OnToolUseStarted;

    // RI-18: completion is observable. The backend release (CLI stop, process
    // kill, MCP UnregisterSession) runs off a synchronous UI-thread
    // OnCompleted/OnError handler via fire-and-forget — this captures that
    // task so tests (and anything awaiting a full teardown) can observe it.
    // Mirrors SubChatRegistry's _closeTask pattern for the disposal path.
    private Task _releaseTask = Task.CompletedTask;

    /// <summary>Completes once the CLI backend release for this session has returned.</summary>
    public Task ReleaseCompletion => Volatile.Read(ref _releaseTask);

    /// <summary>
    /// Messages is handed to the assembler, so everything it assembles lands in the collection the
    /// view binds to.
    /// </summary>
    public SubChatSession(ICliChatBackend backend)
    {
        _assembler = new ChatMessageAssembler(Messages);
        _cli = backend;
    }

    [Obsolete("Use ICliChatBackend and InProcessCliBackendFactory.Create instead. Retained from the pre-MCP-migration era; no internal callers remain.", false)]
    public SubChatSession(string claudeExePath, string workingDirectory)
        : this(InProcessCliBackendFactory.Create(
            workingDirectory, claudeExePath, null, false, null, null, true, "subchat"))
    {
    }

    /// <summary>
    /// Does nothing if the backend is gone or a run is already active. Per-run flags are reset
    /// before the events are wired.
    /// </summary>
    public void Start(string prompt)
    {
        var cli = _cli;
        if (cli is null || Interlocked.CompareExchange(ref _isActive, 1, 0) != 0) return;
        Interlocked.Exchange(ref _hasEscalated, 0);
        // Reopens Cleanup so this run's backend can be unwired and released.
        Interlocked.Exchange(ref _cleanedUp, 0);
        WireEvents();

        var dispatcher = System.Windows.Application.Current;
        if (dispatcher?.Dispatcher == null)
        {
            Interlocked.Exchange(ref _isActive, 0);
            UnwireEvents();
            return;
        }
        // A synchronous Invoke, so the buffers are reset and an assistant message exists before
        // the first queued delta can run.
        dispatcher.Dispatcher.Invoke(() =>
        {
            _lineBuffer.Clear();
            _escalationBuffer.Clear();
            _inEscalation = false;
            _assembler.BeginAssistantMessage();
        });

        try
        {
            // On failure the backend is stopped and dropped, so every later Start on this instance
            // returns early.
            var started = cli.SendMessage(prompt, null, true);
            if (!started)
            {
                Interlocked.Exchange(ref _isActive, 0);
                UnwireEvents();
                try { cli.StopSession(); } catch { }
                _cli = null;
                DiagnosticLogger.Log("SUBCHAT_ERROR", "Start failed: CLI process did not start");
                try { dispatcher.Dispatcher.Invoke(() => _assembler.HandleError("CLI process did not start")); } catch { }
                OnError?.Invoke("Failed to start sub-chat: CLI process did not start");
            }
        }
        catch (Exception ex)
        {
            Interlocked.Exchange(ref _isActive, 0);
            UnwireEvents();
            try { cli.StopSession(); } catch { }
            _cli = null;
            DiagnosticLogger.Log("SUBCHAT_ERROR", $"Start failed: {ex}");
            try { dispatcher.Dispatcher.Invoke(() => _assembler.HandleError(TruncateErrorMessage(ex.Message))); } catch { }
            OnError?.Invoke("Failed to start sub-chat: " + TruncateErrorMessage(ex.Message));
        }
    }

    /// <summary>
    /// Continues an active session and is silently ignored when inactive. The escalation watchdog
    /// is cancelled first, because a reply means the user is still engaged.
    /// </summary>
    public void SendMessage(string text)
    {
        var cli = _cli;
        if (Volatile.Read(ref _isActive) == 0 || cli == null) return;

        var dispatcher = System.Windows.Application.Current;
        if (dispatcher?.Dispatcher == null) return;

        // H-S1: Cancel any running escalation timeout — user is continuing the session
        // (e.g. replying "show me the file contents") so the session is NOT dead.
        // If a new timeout is needed, escalation will start a fresh one.
        CancelEscalationTimeout();

        // RI-21: the _hasEscalated clear happens only inside the non-zombie
        // path, so SubChatRegistry.DispatchAsync can still read the
        // "session is blocked-by-design" signal via sub.HasEscalated before
        // calling SendMessage(), and the flag is preserved until the guard
        // has actually decided to accept the send.
        bool zombieDetected = false;
        dispatcher.Dispatcher.Invoke(() =>
        {
            // RI-22 interlock (test-taste bug, 2026-04-18): the zombie guard must
            // not block a HasEscalated session just because the CLI exited after
            // emitting :::escalate. A SECURITY escalation CLOSEs the transport, and
            // for test-shaped escalations the process exits almost immediately —
            // blocking the send at that point produces a failure state with zero
            // detection name, because ExecuteMessageAsync's normal catches are
            // bypassed when SendMessage returns false. Skipping the guard when
            // HasEscalated=1 lets the Security-escalation workflow (RI-21) force
            // the session open so the user's chat text can dispatch as a
            // _continuation review, restoring RI-18.
            //
            // Order matters: capture _hasEscalated as a local BEFORE the
            // zombie check, but use the captured value to decide whether to
            // run the zombie check. Only clear the flag if we intend to
            // accept the send.
            var escalatedSnapshot = Volatile.Read(ref _hasEscalated) == 1;
            // A dead process blocks the send only when no escalation is pending. An escalated
            // session may legitimately have an exited process and must still accept the reply.
            if (!cli.IsProcessAlive && !escalatedSnapshot)
            {
                zombieDetected = true;
                return; // DO NOT clear _hasEscalated here — the guard is about to return.
            }

            // Cleared only here, after the send is accepted, so the caller could read HasEscalated
            // right up to this point.
            Interlocked.Exchange(ref _hasEscalated, 0);
            _lineBuffer.Clear();
            _escalationBuffer.Clear();
            _inEscalation = false;
            _assembler.AddUserMessage(text);
            _assembler.BeginAssistantMessage();
        });

        // OnError is raised outside the dispatcher Invoke so subscribers do not run inside it.
        if (zombieDetected)
        {
            Interlocked.Exchange(ref _isActive, 0);
            OnError?.Invoke("Session process has exited");
            return;
        }

        try
        {
            // Unlike Start, a failed send releases the backend but keeps _cli, so a later Start can
            // run again.
            var started = cli.SendMessage(text, null, true);
            if (!started)
            {
                try { Cleanup(); } catch (Exception cleanupEx) { DiagnosticLogger.Log("SUBCHAT_CLEANUP_ERROR", cleanupEx.Message); }
                Interlocked.Exchange(ref _isActive, 0);
                Interlocked.Exchange(ref _hasEscalated, 0);
                DiagnosticLogger.Log("SUBCHAT_ERROR", "Send failed: CLI process did not accept the message");
                try { dispatcher.Dispatcher.Invoke(() => _assembler.HandleError("CLI process did not accept the message")); } catch { }
                OnError?.Invoke("Send failed: CLI process did not accept the message");
            }
        }
        catch (Exception ex)
        {
            Interlocked.Exchange(ref _isActive, 0);
            Interlocked.Exchange(ref _hasEscalated, 0);
            try { Cleanup(); } catch (Exception cleanupEx) { DiagnosticLogger.Log("SUBCHAT_CLEANUP_ERROR", cleanupEx.Message); }
            DiagnosticLogger.Log("SUBCHAT_ERROR", $"Send failed: {ex}");
            try { dispatcher.Dispatcher.Invoke(() => _assembler.HandleError(TruncateErrorMessage(ex.Message))); } catch { }
            OnError?.Invoke("Send failed: " + TruncateErrorMessage(ex.Message));
        }
    }

    /// <summary>
    /// Only the caller that flips 1→0 cleans up and raises OnStopped.
    /// </summary>
    public void Stop()
    {
        if (Interlocked.CompareExchange(ref _isActive, 0, 1) != 1) return;
        Cleanup();
        OnStopped?.Invoke();
        // Cleared after OnStopped so its subscribers can still read HasEscalated.
        Interlocked.Exchange(ref _hasEscalated, 0);
    }

    /// <summary>
    /// Idempotent. Stop runs while _cli is still set, because Cleanup needs it to unwire and
    /// release. Events are cleared afterwards so Stop's OnStopped still reaches subscribers.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        CancelEscalationTimeout();
        Stop();
        _cli = null;
        OnEscalation = null;
        OnCompleted = null;
        OnTokenUsage = null;
        OnError = null;
        OnStopped = null;
        OnToolUseStarted = null;
        OnAuthenticationError = null;
    }

    /// <summary>
    /// Keeps at most 200 characters. A 250-character message becomes its first 200 plus "...", 203
    /// in total.
    /// </summary>
    private static string TruncateErrorMessage(string message)
    {
        if (message.Length > 200)
            message = message[..200] + "...";
        return message;
    }

    private void Cleanup()
    {
        if (Interlocked.CompareExchange(ref _cleanedUp, 1, 0) != 0) return;
        CancelEscalationTimeout();
        UnwireEvents();
        // Must run after UnwireEvents and while _cli is set; a null backend releases nothing.
        RecordBackendRelease(_cli);
    }

    /// <summary>
    /// Fire-and-forget backend release — the logging, not the promise, is what
    /// makes this safe (a failure must surface in the diagnostic log rather
    /// than vanish unobserved). RI-18 needs the *fact* of completion exposed,
    /// not a behavior change. Captured in <c>_releaseTask</c> so tests can
    /// observe it without this polling anything.
    /// </summary>
    private void RecordBackendRelease(ICliChatBackend? cli)
    {
        if (cli is null) return;
        Task task;
        try
        {
            // If this throws synchronously, the error is logged and ReleaseCompletion keeps its
            // previous task.
            task = cli.StopSessionAsync();
        }
        catch (Exception ex) when (
            ex is not (OutOfMemoryException or StackOverflowException))
        {
            DiagnosticLogger.Log("SUBCHAT_STOP_ERROR", ex.Message);
            return;
        }

        // The continuation observes any fault so it is logged rather than lost. Because it
        // swallows the fault, ReleaseCompletion completes normally after the log, on the default
        // scheduler rather than the UI thread.
        var released = task.ContinueWith(
            t =>
            {
                if (t.IsFaulted)
                {
                    DiagnosticLogger.Log("SUBCHAT_STOP_ERROR",
                        t.Exception?.InnerException?.Message ?? "unknown");
                }
            },
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        Volatile.Write(ref _releaseTask, released);
    }

    /// <summary>
    /// Handlers are kept in fields so UnwireEvents can detach exactly these delegates.
    /// </summary>
    private void WireEvents()
    {
        var cli = _cli;
        if (cli is null) return;

        // RI-17: lifecycle of the events wired here is bounded by Start→Cleanup,
        // failures flow through the OnError/OnAuthenticationError callback
        // contract, and assembler state goes through the ChatMessageAssembler.

        _textDeltaHandler = text =>
        {
            // InvokeAsync queues deltas in arrival order, and the assembler sees them in that
            // order.
            if (_disposed != 0) return;
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleTextDelta(text);
                // Scanning runs after the delta is rendered, so escalation markers still appear in
                // the transcript.
                CheckEscalation(text);
            });
        };
        _thinkingDeltaHandler = text =>
        {
            if (_disposed != 0) return; // RI-21 test-taste double-fire: dedupe delegate no-ops after Dispose
                        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleThinkingDelta(text);
            });
        };
        _toolUseHandler = (toolName, toolUseId, input) =>
        {
            if (_disposed != 0) return; // RI-21 test-taste double-fire: dedupe delegate no-ops after Dispose
                        // Raised on the backend thread before dispatch, so subscribers must not
                        // touch UI objects directly.
                        OnToolUseStarted?.Invoke(toolName);
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleToolUseStarted(toolName, toolUseId, input);
            });
        };
        _toolResultHandler = (toolName, toolUseId, content) =>
        {
            if (_disposed != 0) return; // RI-21 test-taste double-fire: dedupe delegate no-ops after Dispose
                        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleToolResult(toolName, toolUseId, content);
            });
        };
        _completedHandler = result =>
        {
            if (_disposed != 0) return; // RI-21 test-taste double-fire: dedupe delegate no-ops after Dispose
                        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return; // Session was disposed before Dispatcher ran

                _assembler.HandleCompleted();
                // Flushed before _hasEscalated is read, so a closing ":::" that arrived without a
                // trailing newline still counts as an escalation.
                FlushEscalation();

                // Token usage is reported on both paths. Subscriber exceptions must not stop the
                // completion handling below.
                try { OnTokenUsage?.Invoke(result); } catch { }

                bool hadEscalations = Volatile.Read(ref _hasEscalated) == 1;
                var onCompleted = OnCompleted;

                if (!hadEscalations)
                {
                    // Normal completion — cleanup and release active state
                    try { Cleanup(); } catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_CLEANUP_ERROR", ex.Message); }
                    // Cleared after Cleanup and before OnCompleted, so completion subscribers see
                    // IsActive as false.
                    Interlocked.Exchange(ref _isActive, 0);
                    try { onCompleted?.Invoke(); } catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_COMPLETED_ERROR", ex.Message); }
                }
                else
                {
                    // Has escalations — session is blocked waiting for user input.
                    // Preserve CLI process and active state for SendMessage continuation.
                    try { onCompleted?.Invoke(); } catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_ESCALATION_ERROR", ex.Message); }

                    // H-S1 extended (2026-04-15 test-taste bug): escalations
                    // and reviews get 4 hours to receive a response; routine
                    // tasks keep the original 30 minute watchdog.
                    var extended = IsReviewFixSession || UseExtendedEscalationTimeout;
                    StartEscalationTimeout(extended ? ReviewEscalationTimeoutMs : EscalationTimeoutMs);
                }
            });
        };
        _errorHandler = error =>
        {
            if (_disposed != 0) return; // RI-21 test-taste double-fire: dedupe delegate no-ops after Dispose
                        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return; // Session was disposed before Dispatcher ran

                _assembler.HandleError(error);
                FlushEscalation();
                DiagnosticLogger.Log("SUBCHAT_ERROR", $"CLI error: {error}");
                var onError = OnError;
                // The error path always cleans up, even when an escalation is pending.
                try { Cleanup(); } catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_CLEANUP_ERROR", ex.Message); }
                Interlocked.Exchange(ref _isActive, 0);
                try { onError?.Invoke(TruncateErrorMessage(error)); } catch (Exception ex) { DiagnosticLogger.Log("SUBCHAT_ERROR_HANDLER", ex.Message); }
            });
        };
        _textBlockStartHandler = () =>
        {
            if (_disposed != 0) return; // RI-21 test-taste double-fire: dedupe delegate no-ops after Dispose
                        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleTextBlockStart();
            });
        };

        // Seatbelt: read-only tools are always auto-allowed — they're inert and
        // must work unattended. Hard limit: never write/shell without a human —
        // ask, never auto (Opus 2026-04-07). But a sub-chat born of an
        // approved write (review fix) carries the approval forward — otherwise
        // the fix can't even write the file it was approved to fix.
        _controlHandler = (requestId, toolName, toolUseId, input) =>
        {
            if (_disposed != 0) return; // RI-21 test-taste double-fire: dedupe delegate no-ops after Dispose
            // Exact, case-sensitive names. Any other tool name, including unknown ones, gets
            // "deny".
            var allowed = AllowWriteTools
                ? toolName == "Read" || toolName == "Glob" || toolName == "Grep" || toolName == "Edit" || toolName == "Write"
                : toolName == "Read" || toolName == "Glob" || toolName == "Grep";
            // A reply is sent for every request so the backend is not left waiting. A send failure
            // is ignored.
            try { cli.SendControlResponse(requestId, allowed ? "allow" : "deny", toolUseId: toolUseId); }
            catch { /* transport can be gone — engine-neutral backends have no fail-open contract */ }
        };
        _authErrorHandler = () =>
        {
            if (_disposed != 0) return; // RI-21 test-taste double-fire: dedupe delegate no-ops after Dispose
                        // Stop raises OnStopped before OnAuthenticationError.
                        Stop();
            OnAuthenticationError?.Invoke();
        };

        // Subscribed only after every handler field is assigned.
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

    /// <summary>
    /// The fields are cleared, so a second call detaches nothing.
    /// </summary>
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

    // Accumulate streaming text and scan for :::escalate ... ::: markers.
    // Uses a line buffer to handle markers split across text deltas
    // (e.g. ":::escalate\nSENSITIVE_PATH" might arrive as two separate chunks).
    // Mirrors ChatSessionViewModel.CheckEscalation.
    private void CheckEscalation(string text)
    {
        _lineBuffer.Append(text);

        // 1,048,576 characters with no usable newline drops the partial line and any open
        // escalation block without raising anything.
        if (_lineBuffer.Length > 1_048_576)
        {
            _lineBuffer.Clear();
            _inEscalation = false;
            _escalationBuffer.Clear();
            return;
        }

        var buffered = _lineBuffer.ToString();

        // Process only complete lines — keep the last incomplete one in the buffer
        var lastNewline = buffered.LastIndexOf('\n');
        // No complete line yet, so everything waits for the next delta.
        if (lastNewline < 0) return;

        // Example: with ":::escalate\nPA" buffered, ":::escalate\n" is processed and "PA" stays
        // for the next delta.
        var completeText = buffered[..(lastNewline + 1)];
        _lineBuffer.Clear();
        if (lastNewline + 1 < buffered.Length)
            _lineBuffer.Append(buffered.AsSpan(lastNewline + 1));

        // Empty entries are dropped and lines are trimmed, which removes a trailing '\r' from
        // CRLF. Blank lines inside a block are therefore not kept.
        foreach (var rawLine in completeText.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = rawLine.Trim();
            if (_inEscalation)
            {
                if (trimmed == ":::")
                {
                    _inEscalation = false;
                    var escalationText = _escalationBuffer.ToString().Trim();
                    _escalationBuffer.Clear();
                    // A block with no content raises nothing and leaves _hasEscalated unchanged.
                    if (escalationText.Length > 0)
                    {
                        Interlocked.Exchange(ref _hasEscalated, 1);
                        OnEscalation?.Invoke(escalationText);
                    }
                }
                else
                {
                    _escalationBuffer.AppendLine(trimmed);
                    // Past 10240 characters the block is abandoned silently, and its later lines
                    // are treated as ordinary text.
                    if (_escalationBuffer.Length > MaxEscalationBufferSize)
                    {
                        _inEscalation = false;
                        _escalationBuffer.Clear();
                    }
                }
            }
            else if (trimmed == ":::escalate" || trimmed.StartsWith(":::escalate ", StringComparison.Ordinal))
            {
                // The marker must be the whole trimmed line or be followed by a space, so
                // ":::escalated" does not match. ":::escalate PATH" starts the block with "PATH".
                _inEscalation = true;
                _escalationBuffer.Clear();
                // Handle inline content after the marker tag on the same line
                var inline = trimmed.Length > ":::escalate".Length
                    ? trimmed[":::escalate".Length..].Trim()
                    : "";
                if (inline.Length > 0)
                    _escalationBuffer.AppendLine(inline);
            }
        }
    }

    // Parse any remaining buffered text when the CLI process completes.
    // Fires escalation if the last line(s) complete a pending ::: block.
    private void FlushEscalation()
    {
        // Only the trailing partial line is left here. It can close a pending block but never
        // opens one.
        if (_lineBuffer.Length == 0) return;

        var remaining = _lineBuffer.ToString();
        _lineBuffer.Clear();

        // The buffer holds no '\n' at this point, so this strips a trailing '\r'. Spaces are not
        // trimmed, so " :::" does not close the block here.
        var trimmed = remaining.TrimEnd('\r', '\n');

        if (_inEscalation)
        {
            // We were mid-escalation — check if the last line closes it
            if (trimmed == ":::")
            {
                _inEscalation = false;
                var escalationText = _escalationBuffer.ToString().Trim();
                _escalationBuffer.Clear();
                if (escalationText.Length > 0)
                {
                    Interlocked.Exchange(ref _hasEscalated, 1);
                    OnEscalation?.Invoke(escalationText);
                }
            }
            else
            {
                // Incomplete escalation block at EOF — discard
                _inEscalation = false;
                _escalationBuffer.Clear();
            }
        }
    }
}

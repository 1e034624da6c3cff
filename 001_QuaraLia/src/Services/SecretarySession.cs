using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.ViewModels;
using Application = System.Windows.Application;

namespace QuaraLia.Services;

/// <summary>
/// Relays chat to a CLI backend and marshals its streamed events onto the UI thread into Messages.
/// Teardown runs once, and a stopped session never restarts. It is the conversation the chat's
/// Secretary tab shows (<see cref="ISecretaryConversation"/>).
/// </summary>
public sealed class SecretarySession : IDisposable, ISecretaryConversation
{
    private ICliChatBackend? _cli;
    private readonly ChatMessageAssembler _assembler;
    /// <summary>
    /// Holds 0 or 1, changed only through Interlocked; it is 1 from Send until completion, error or
    /// Stop.
    /// </summary>
    private int _isActive;
    private int _teardown;
    /// <summary>
    /// Checked both by CLI handlers and by their queued dispatcher callbacks, so work queued before
    /// Stop is dropped after it.
    /// </summary>
    private volatile int _disposed;

    private Action<string>? _textDeltaHandler;
    private Action<string>? _thinkingDeltaHandler;
    private Action? _textBlockStartHandler;
    private Action<string, string, string>? _toolUseHandler;
    private Action<string, string, string>? _toolResultHandler;
    private Action<ResultData>? _completedHandler;
    private Action<string>? _errorHandler;
    private Action<string, string, string, JsonElement>? _controlHandler;

    public ObservableCollection<MessageViewModel> Messages { get; } = new();
    public SecretaryBackendKind Kind { get; }
    public string ActingName { get; }
    public bool IsActive => Volatile.Read(ref _isActive) == 1;
    public bool IsBusy => IsActive;
    public bool FellBackToClaude => Kind == SecretaryBackendKind.Claude;
    public string? ActingCognitDisplayName => ActingName;
    /// <summary>Raised for <see cref="IsBusy"/> on the UI thread when a turn starts and ends.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    // Completion of the CLI-release work started by Stop. Always non-null;
    // replaced by RecordBackendRelease during Stop with a task that finishes
    // once the CLI has been released.
    private Task _releaseTask = Task.CompletedTask;
    public Task ReleaseCompletion => Volatile.Read(ref _releaseTask);

    public event Action? OnCompleted;
    public event Action<ResultData>? OnTokenUsage;
    public event Action<string>? OnError;
    public event Action? OnStopped;
    public event Action<string>? OnToolUseStarted;

    public SecretarySession(ICliChatBackend backend, SecretaryBackendKind kind, string actingName)
    {
        _cli = backend ?? throw new ArgumentNullException(nameof(backend));
        Kind = kind;
        ActingName = actingName ?? "";
        _assembler = new ChatMessageAssembler(Messages);
        WireEvents();
    }

    public Task SendAsync(string text)
    {
        Send(text);
        return Task.CompletedTask;
    }

    private void RaiseBusyChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy)));

    public void Send(string text)
    {
        // Captured because Stop nulls the field; the background send keeps this reference.
        var cli = _cli;
        if (cli == null || _disposed != 0) return;
        var app = Application.Current;
        if (app?.Dispatcher == null) return;

        // Synchronous, so the assistant message is open before the CLI can stream deltas into it.
        app.Dispatcher.Invoke(() =>
        {
            if (_disposed != 0) return;
            _assembler.AddUserMessage(text);
            _assembler.BeginAssistantMessage();
        });

        Interlocked.Exchange(ref _isActive, 1);
        RaiseBusyChanged();

        // The send runs off the UI thread; failures are reported through SurfaceSendFailure and
        // never thrown to the caller.
        _ = Task.Run(() =>
        {
            if (_disposed != 0) return;
            try
            {
                var accepted = cli.SendMessage(text, null, true);
                if (!accepted)
                    SurfaceSendFailure(app, "CLI process did not accept the message");
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("SECRETARY_ERROR", $"Send failed: {ex}");
                SurfaceSendFailure(app, TruncateErrorMessage(ex.Message));
            }
        });
    }

    private void SurfaceSendFailure(Application app, string message)
    {
        Interlocked.Exchange(ref _isActive, 0);
        DiagnosticLogger.Log("SECRETARY_ERROR", "Send failed: " + message);
        try
        {
            // The transcript write may be skipped, but the active flag is still cleared and
            // OnError still raised.
            app.Dispatcher.Invoke(() => { _assembler.HandleError(message); RaiseBusyChanged(); });
        }
        catch
        {
            // Dispatcher may be unavailable during teardown
        }
        OnError?.Invoke("Send failed: " + message);
    }

    /// <summary>
    /// Cancels the underlying CLI process. The process is released asynchronously;
    /// <see cref="ReleaseCompletion"/> completes once that release is done.
    /// <see cref="OnStopped"/> fires once per session.
    /// </summary>
    public void Stop()
    {
        // Only the first Stop or Dispose proceeds, so OnStopped fires at most once.
        if (Interlocked.Exchange(ref _teardown, 1) != 0) return;
        // Set before unwiring so a handler already running, or a callback already queued, sees it
        // and drops its work.
        _disposed = 1;
        var cli = _cli;
        // UnwireEvents reads _cli and returns early when it is null, so it must run before the
        // field is cleared.
        UnwireEvents();
        try
        {
            cli?.Cancel();
        }
        catch
        {
            // CLI cancel must not interfere with releasing the reference.
        }
        // Runs even when Cancel threw.
        RecordBackendRelease(cli);
        _cli = null;
        Interlocked.Exchange(ref _isActive, 0);
        OnStopped?.Invoke();
    }

    /// <summary>
    /// Schedules StopSessionAsync on the CLI and publishes a ReleaseCompletion
    /// task that finishes once the CLI has been released.
    /// </summary>
    private void RecordBackendRelease(ICliChatBackend? cli)
    {
        if (cli == null) return;
        Task scheduled;
        try
        {
            // If this throws synchronously, ReleaseCompletion keeps its previous value.
            scheduled = cli.StopSessionAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            DiagnosticLogger.Log("SECRETARY_STOP_ERROR", ex.Message);
            return;
        }

        // Publish the cleanup completion, but never block Stop on it; a
        // faulted release is only logged.
        var continuation = scheduled.ContinueWith(
            static task =>
            {
                if (task.IsFaulted)
                    DiagnosticLogger.Log(
                        "SECRETARY_STOP_ERROR",
                        task.Exception?.InnerException?.Message ?? "unknown");
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
        // The continuation only logs, so ReleaseCompletion still completes even when the release
        // faults or is cancelled.
        Volatile.Write(ref _releaseTask, continuation);
    }

    public void Dispose()
    {
        // Stop detaches the CLI handlers first, so no callback can raise the events cleared below.
        Stop();
        // Break the delegate subscribers so the session is not rooted
        // through its event targets.
        OnCompleted = null;
        OnTokenUsage = null;
        OnError = null;
        OnStopped = null;
        OnToolUseStarted = null;
    }

    /// <summary>
    /// Snapshot of the assembled transcript as plain role/text pairs. Reads
    /// <see cref="Messages"/> on the UI thread, marshalling there when the
    /// caller is off it.
    /// </summary>
    public IReadOnlyList<SecretaryTurn> SnapshotTranscript()
    {
        var app = Application.Current;
        // Marshal onto the UI thread when the caller is off it; Invoke returns
        // the snapshot once the messages collection is safe to read.
        if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
            return app.Dispatcher.Invoke(ReadTurns);
        return ReadTurns();
    }

    /// <summary>
    /// ToList copies, so the snapshot does not change when Messages changes later.
    /// </summary>
    private IReadOnlyList<SecretaryTurn> ReadTurns() =>
        Messages.Select(m => new SecretaryTurn(m.Role, m.Text)).ToList();

    /// <summary>
    /// Appends rehydrated user/assistant turns captured earlier to the bound
    /// <see cref="Messages"/> collection, on the UI thread when a dispatcher
    /// is available.
    /// </summary>
    public void RehydrateTurns(IReadOnlyList<SecretaryTurn> turns)
    {
        if (turns == null || turns.Count == 0) return;
        var app = Application.Current;
        // Without a dispatcher the turns are appended directly.
        if (app?.Dispatcher == null)
        {
            AppendTurns(turns);
            return;
        }
        // Synchronous: the turns are in Messages, in order, when this returns.
        app.Dispatcher.Invoke(() => AppendTurns(turns));
    }

    private void AppendTurns(IReadOnlyList<SecretaryTurn> turns)
    {
        foreach (var t in turns)
            Messages.Add(new MessageViewModel(t.Role, t.Text));
    }

    private static string TruncateErrorMessage(string message)
    {
        // A 250-character message becomes its first 200 characters plus "...", 203 in all.
        const int maxLen = 200;
        if (message.Length <= maxLen) return message;
        return message[..maxLen] + "...";
    }

    private void WireEvents()
    {
        var cli = _cli;
        if (cli == null) return;

        // Each handler checks _disposed before queuing and again when the callback runs, because
        // Stop can land in between. With no Application or Dispatcher, the event is dropped.
        _textDeltaHandler = text =>
        {
            if (_disposed != 0) return;
            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleTextDelta(text);
            });
        };

        _thinkingDeltaHandler = text =>
        {
            if (_disposed != 0) return;
            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleThinkingDelta(text);
            });
        };

        _textBlockStartHandler = () =>
        {
            if (_disposed != 0) return;
            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleTextBlockStart();
            });
        };

        _toolUseHandler = (toolName, toolUseId, input) =>
        {
            if (_disposed != 0) return;
            // Raised on the CLI's thread, before the transcript shows the tool.
            OnToolUseStarted?.Invoke(toolName);
            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleToolUseStarted(toolName, toolUseId, input);
            });
        };

        _toolResultHandler = (toolName, toolUseId, content) =>
        {
            if (_disposed != 0) return;
            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleToolResult(toolName, toolUseId, content);
            });
        };

        _completedHandler = result =>
        {
            if (_disposed != 0) return;
            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleCompleted();
                // Cleared only after the assembler has closed the message.
                Interlocked.Exchange(ref _isActive, 0);
                RaiseBusyChanged();
                // Token usage is best-effort. OnCompleted must NOT be skipped
                // by a token-accounting failure, so each step is isolated.
                try
                {
                    OnTokenUsage?.Invoke(result);
                }
                catch
                {
                    // best-effort
                }
                try
                {
                    OnCompleted?.Invoke();
                }
                catch (Exception ex)
                {
                    DiagnosticLogger.Log("SECRETARY_COMPLETED_ERROR", ex.Message);
                }
            });
        };

        _errorHandler = error =>
        {
            if (_disposed != 0) return;
            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (_disposed != 0) return;
                _assembler.HandleError(error);
                Interlocked.Exchange(ref _isActive, 0);
                RaiseBusyChanged();
                DiagnosticLogger.Log("SECRETARY_ERROR", "CLI error: " + error);
                var handler = OnError;
                // Subscribers get at most 200 characters, while the transcript and log get the
                // full text.
                try { handler?.Invoke(TruncateErrorMessage(error)); } catch (Exception ex)
                {
                    DiagnosticLogger.Log("SECRETARY_ERROR_HANDLER", ex.Message);
                }
            });
        };

        // Answered on the CLI's thread, without the dispatcher, using the captured backend. Only
        // Read, Glob and Grep, matched exactly and case-sensitively, are allowed; every other tool
        // is denied. The tool input is ignored.
        _controlHandler = (requestId, toolName, toolUseId, _) =>
        {
            if (_disposed != 0) return;
            var shouldAllow = toolName is "Read" or "Glob" or "Grep";
            try
            {
                cli.SendControlResponse(requestId, shouldAllow ? "allow" : "deny", null, toolUseId, null);
            }
            catch
            {
                // Control response failure should not crash the host.
            }
        };

        cli.OnTextDelta += _textDeltaHandler;
        cli.OnThinkingDelta += _thinkingDeltaHandler;
        cli.OnTextBlockStart += _textBlockStartHandler;
        cli.OnToolUseStarted += _toolUseHandler;
        cli.OnToolResult += _toolResultHandler;
        cli.OnCompleted += _completedHandler;
        cli.OnError += _errorHandler;
        cli.OnControlRequest += _controlHandler;
    }

    private void UnwireEvents()
    {
        var cli = _cli;
        if (cli == null) return;

        if (_textDeltaHandler != null) cli.OnTextDelta -= _textDeltaHandler;
        if (_thinkingDeltaHandler != null) cli.OnThinkingDelta -= _thinkingDeltaHandler;
        if (_textBlockStartHandler != null) cli.OnTextBlockStart -= _textBlockStartHandler;
        if (_toolUseHandler != null) cli.OnToolUseStarted -= _toolUseHandler;
        if (_toolResultHandler != null) cli.OnToolResult -= _toolResultHandler;
        if (_completedHandler != null) cli.OnCompleted -= _completedHandler;
        if (_errorHandler != null) cli.OnError -= _errorHandler;
        if (_controlHandler != null) cli.OnControlRequest -= _controlHandler;

        _textDeltaHandler = null;
        _thinkingDeltaHandler = null;
        _textBlockStartHandler = null;
        _toolUseHandler = null;
        _toolResultHandler = null;
        _completedHandler = null;
        _errorHandler = null;
        _controlHandler = null;
    }

}

/// <summary>
/// A secretary turn captured from the assembled transcript: one committed
/// user or assistant message.
/// </summary>
public sealed record SecretaryTurn(MessageRole Role, string Text);

/*
 * Adapts one ClaudeCliService to IChatBackend by forwarding members straight to it, so the service
 * holds all state and the adapter holds only the reference. Event subscriptions attach directly to
 * the service's events, and properties read and write its values. Three turn-render events have
 * empty accessors and never fire. A few calls reshape their arguments on the way: SendMessage and
 * Cancel drop some of theirs, and Dispose stops the session.
 */
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Abstractions;

/// <summary>
/// Thin pass-through adapter around an existing <see cref="ClaudeCliService"/> instance.
///
/// <para>Each event, property and method of <see cref="IChatBackend"/> is forwarded 1:1 to the
/// underlying CLI service, including raw payloads such as <c>OnControlRequest</c>'s
/// <see cref="JsonElement"/>.</para>
///
/// <para>The second adapter (<c>ExternalProcessChatBackend</c>) lives alongside this one and
/// ships its own IChatBackend implementation backed by stdio NDJSON IPC.</para>
/// </summary>
public sealed class InProcessChatBackend : IChatBackend, IDisposable
{
    /// <summary>
    /// The single service every member delegates to; session id, working directory and the running
    /// process all live there.
    /// </summary>
    private readonly ClaudeCliService _cli;

    /// <summary>
    /// The reference is stored as given and not checked for null here, so a null service only fails
    /// on the first forwarded member.
    /// </summary>
    public InProcessChatBackend(ClaudeCliService cli)
    {
        _cli = cli;
    }

    // ── Events: forward 1:1 to the underlying CLI service ──
    // Event accessors subscribe directly on the CLI service, so subscribers attached through
    // different adapters wrapping the same service all receive every raise.

    public event Action? OnTextBlockStart { add => _cli.OnTextBlockStart += value; remove => _cli.OnTextBlockStart -= value; }
    public event Action<string>? OnTextDelta { add => _cli.OnTextDelta += value; remove => _cli.OnTextDelta -= value; }
    public event Action<string>? OnThinkingDelta { add => _cli.OnThinkingDelta += value; remove => _cli.OnThinkingDelta -= value; }
    public event Action<string, string, string>? OnToolUseStarted { add => _cli.OnToolUseStarted += value; remove => _cli.OnToolUseStarted -= value; }
    public event Action<string, string, string>? OnToolResult { add => _cli.OnToolResult += value; remove => _cli.OnToolResult -= value; }
    public event Action<ResultData>? OnCompleted { add => _cli.OnCompleted += value; remove => _cli.OnCompleted -= value; }
    public event Action<string>? OnError { add => _cli.OnError += value; remove => _cli.OnError -= value; }

    // Raw control-request event carrying the CLI's JsonElement payload.
    public event Action<string, string, string, JsonElement>? OnControlRequest { add => _cli.OnControlRequest += value; remove => _cli.OnControlRequest -= value; }
    public event Action<string>? OnFileChanged { add => _cli.OnFileChanged += value; remove => _cli.OnFileChanged -= value; }
    public event Action<string, int, int, int>? OnMessageStarted { add => _cli.OnMessageStarted += value; remove => _cli.OnMessageStarted -= value; }
    public event Action<int, int, int?, double, string?>? OnApiRetry { add => _cli.OnApiRetry += value; remove => _cli.OnApiRetry -= value; }
    public event Action? OnRateLimitDetected { add => _cli.OnRateLimitDetected += value; remove => _cli.OnRateLimitDetected -= value; }
    public event Action<string>? OnCompactionDetected { add => _cli.OnCompactionDetected += value; remove => _cli.OnCompactionDetected -= value; }
    public event Action<string>? OnSystemNotification { add => _cli.OnSystemNotification += value; remove => _cli.OnSystemNotification -= value; }
    public event Action? OnAuthenticationError { add => _cli.OnAuthenticationError += value; remove => _cli.OnAuthenticationError -= value; }
    public event Action<string, string, List<string>>? OnSessionStarted { add => _cli.OnSessionStarted += value; remove => _cli.OnSessionStarted -= value; }
    public event Action<int>? OnStreamStalled { add => _cli.OnStreamStalled += value; remove => _cli.OnStreamStalled -= value; }
    public event Action? OnStreamResumed { add => _cli.OnStreamResumed += value; remove => _cli.OnStreamResumed -= value; }

    // INERT IN-PROCESS — only the headless wire (ExternalProcessChatBackend) emits turn-render
    // events. No observer subscribes here; see IChatBackend.OnForeignUserMessage.
    public event Action<string, string, string, string?>? OnForeignUserMessage { add { } remove { } }
    /// <summary>
    /// Like OnForeignUserMessage, these accessors discard the handler instead of storing it, so
    /// subscribing keeps no reference and the handler never runs; removing is also a no-op.
    /// </summary>
    public event Action<string>? OnLocalUserMessageSent { add { } remove { } }
    public event Action<string>? OnTurnUndelivered { add { } remove { } }

    /// <summary>
    /// Background-task events are forwarded like the others, so subscribers see exactly what the
    /// CLI service raises, with no filtering or reordering.
    /// </summary>
    public event Action<CliBackgroundTask>? OnBackgroundTaskStarted { add => _cli.OnBackgroundTaskStarted += value; remove => _cli.OnBackgroundTaskStarted -= value; }
    public event Action<string, int?, int?, double?, string?>? OnBackgroundTaskProgress { add => _cli.OnBackgroundTaskProgress += value; remove => _cli.OnBackgroundTaskProgress -= value; }
    public event Action<string, string, string>? OnBackgroundTaskUpdated { add => _cli.OnBackgroundTaskUpdated += value; remove => _cli.OnBackgroundTaskUpdated -= value; }
    public event Action<string, string, string, string, string>? OnBackgroundTaskNotification { add => _cli.OnBackgroundTaskNotification += value; remove => _cli.OnBackgroundTaskNotification -= value; }
    public event Action<IReadOnlyList<CliBackgroundTask>>? OnBackgroundTasksChanged { add => _cli.OnBackgroundTasksChanged += value; remove => _cli.OnBackgroundTasksChanged -= value; }

    /// <summary>
    /// Reads and writes pass through to the service, so a value set here is visible to any other
    /// holder of the same ClaudeCliService.
    /// </summary>
    public string? ModelOverride { get => _cli.ModelOverride; set => _cli.ModelOverride = value; }
    public string WorkingDirectory { get => _cli.WorkingDirectory; set => _cli.WorkingDirectory = value; }
    /// <summary>
    /// Read-only here; it changes only through the service, for example after RestoreSession or a
    /// reset.
    /// </summary>
    public string? SessionId => _cli.SessionId;
    public bool IsProcessRunning => _cli.IsProcessRunning;
    public string? ClaudeExePath => _cli.ClaudeExePath;
    public string? EffortLevel { get => _cli.EffortLevel; set => _cli.EffortLevel = value; }

    /// <summary>
    /// cliText wins when non-null: with text "hi" and cliText "hi plus context", the CLI receives
    /// "hi plus context" and text is not used. systemTrigger is ignored, and the third argument is
    /// always true.
    /// </summary>
    public bool SendMessage(string text, List<FileAttachment>? attachments = null, string? cliText = null, bool systemTrigger = false) => _cli.SendMessage(cliText ?? text, attachments, true);
    /// <summary>
    /// isUserCancel is ignored, so user and non-user cancels take the same path into the service's
    /// Cancel.
    /// </summary>
    public void Cancel(bool isUserCancel) => _cli.Cancel();
    /// <summary>
    /// All optional arguments pass through unchanged, including nulls, and the service's return
    /// value is the result.
    /// </summary>
    public bool SendControlResponse(string requestId, string behavior, string? updatedInputJson = null, string? toolUseId = null, string? errorMessage = null) => _cli.SendControlResponse(requestId, behavior, updatedInputJson, toolUseId, errorMessage);
    public void RestoreSession(string sessionId) => _cli.RestoreSession(sessionId);
    public void StopSession() => _cli.StopSession();
    /// <summary>
    /// Awaitable counterpart of StopSession; the returned task is the service's own, not wrapped.
    /// </summary>
    public Task StopSessionAsync() => _cli.StopSessionAsync();
    public void ClearSessionForContextRebuild() => _cli.ClearSessionForContextRebuild();
    public void ResetSessionSync() => _cli.ResetSessionSync();
    /// <summary>
    /// The two overloads differ only in whether a model value is passed; this one omits it, so the
    /// service applies its own default.
    /// </summary>
    public Task<string?> RunOneShotAsync(string prompt, string? systemPrompt = null, CancellationToken ct = default) => _cli.RunOneShotAsync(prompt, systemPrompt, ct);
    public Task<string?> RunOneShotAsync(string prompt, string? systemPrompt, string? modelCliValue, CancellationToken ct = default)
        => _cli.RunOneShotAsync(prompt, systemPrompt, modelCliValue, ct);
    public string? GetFileSnapshot(string filePath) => _cli.GetFileSnapshot(filePath);
    public void ClearFileSnapshots() => _cli.ClearFileSnapshots();

    /// <summary>
    /// Only StopSession is called; the ClaudeCliService itself is not disposed here, so disposing
    /// it stays with whoever created it.
    /// </summary>
    public void Dispose() => _cli.StopSession();
}

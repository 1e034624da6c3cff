/*
 * Forwards every event subscription, property access and method call to the single
 * ClaudeCliService given to the constructor. Each event uses custom add and remove accessors that
 * attach the handler straight to the matching event on the service. So the service raises the
 * events itself, and the backend adds no queuing or thread switching of its own. Property getters
 * and setters read and write the service's members directly. Results, tasks and session operations
 * all come back exactly as the service returns them.
 */
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Abstractions;

/// <summary>
/// Default <see cref="IChatBackend"/> — thin wrapper around
/// <see cref="ClaudeCliService"/>. Provided so the UI can depend on the
/// interface without caring about the concrete transport. All events are
/// pure pass-through; no state of its own.
/// </summary>
public sealed class InProcessChatBackend : IChatBackend, IDisposable
{
    /// <summary>
    /// The one service every member forwards to. It is assigned once and never replaced, so all
    /// calls on this instance act on the same service. There is no null check here, so a null
    /// service only fails at its first use.
    /// </summary>
    private readonly ClaudeCliService _cli;

    public InProcessChatBackend(ClaudeCliService cli) => _cli = cli;

    /// <summary>
    /// Handlers are stored in the service's own event, not in this class. Removing a handler
    /// through the backend detaches it from the service, and handlers attached directly to the
    /// service fire as well.
    /// </summary>
    public event Action? OnTextBlockStart
    {
        add => _cli.OnTextBlockStart += value;
        remove => _cli.OnTextBlockStart -= value;
    }
    public event Action<string>? OnTextDelta
    {
        add => _cli.OnTextDelta += value;
        remove => _cli.OnTextDelta -= value;
    }
    public event Action<string>? OnThinkingDelta
    {
        add => _cli.OnThinkingDelta += value;
        remove => _cli.OnThinkingDelta -= value;
    }
    public event Action<string, string, string>? OnToolUseStarted
    {
        add => _cli.OnToolUseStarted += value;
        remove => _cli.OnToolUseStarted -= value;
    }
    public event Action<string, string, string>? OnToolResult
    {
        add => _cli.OnToolResult += value;
        remove => _cli.OnToolResult -= value;
    }
    public event Action<ResultData>? OnCompleted
    {
        add => _cli.OnCompleted += value;
        remove => _cli.OnCompleted -= value;
    }
    public event Action<string>? OnError
    {
        add => _cli.OnError += value;
        remove => _cli.OnError -= value;
    }
    /// <summary>
    /// The JsonElement reaches handlers as the service raised it, with no copy or parsing in
    /// between.
    /// </summary>
    public event Action<string, string, string, JsonElement>? OnControlRequest
    {
        add => _cli.OnControlRequest += value;
        remove => _cli.OnControlRequest -= value;
    }
    public event Action<string>? OnFileChanged
    {
        add => _cli.OnFileChanged += value;
        remove => _cli.OnFileChanged -= value;
    }
    public event Action<string, int, int, int>? OnMessageStarted
    {
        add => _cli.OnMessageStarted += value;
        remove => _cli.OnMessageStarted -= value;
    }
    public event Action<int, int, int?, double, string>? OnApiRetry
    {
        add => _cli.OnApiRetry += value;
        remove => _cli.OnApiRetry -= value;
    }
    public event Action? OnRateLimitDetected
    {
        add => _cli.OnRateLimitDetected += value;
        remove => _cli.OnRateLimitDetected -= value;
    }
    public event Action<string>? OnCompactionDetected
    {
        add => _cli.OnCompactionDetected += value;
        remove => _cli.OnCompactionDetected -= value;
    }
    public event Action<string>? OnSystemNotification
    {
        add => _cli.OnSystemNotification += value;
        remove => _cli.OnSystemNotification -= value;
    }
    public event Action? OnAuthenticationError
    {
        add => _cli.OnAuthenticationError += value;
        remove => _cli.OnAuthenticationError -= value;
    }
    public event Action<string, string, List<string>>? OnSessionStarted
    {
        add => _cli.OnSessionStarted += value;
        remove => _cli.OnSessionStarted -= value;
    }
    public event Action<int>? OnStreamStalled
    {
        add => _cli.OnStreamStalled += value;
        remove => _cli.OnStreamStalled -= value;
    }
    public event Action? OnStreamResumed
    {
        add => _cli.OnStreamResumed += value;
        remove => _cli.OnStreamResumed -= value;
    }

    /// <summary>
    /// The getter and setter both go to the service, so a value set here is what the service reads,
    /// and a value the service changes shows up here.
    /// </summary>
    public string? ModelOverride { get => _cli.ModelOverride; set => _cli.ModelOverride = value; }
    public string? WorkingDirectory { get => _cli.WorkingDirectory; set => _cli.WorkingDirectory = value; }
    /// <summary>
    /// These read-only values are read from the service on every access, so they always show its
    /// current state.
    /// </summary>
    public string? SessionId => _cli.SessionId;
    public bool IsProcessRunning => _cli.IsProcessRunning;
    public string? ClaudeExePath => _cli.ClaudeExePath;
    public string EffortLevel { get => _cli.EffortLevel; set => _cli.EffortLevel = value; }

    /// <summary>
    /// Returns the service's bool result unchanged, so its meaning is defined entirely by the
    /// service.
    /// </summary>
    public bool SendMessage(string text, List<FileAttachment>? attachments = null)
        => _cli.SendMessage(text, attachments);

    public void Cancel() => _cli.Cancel();

    public bool SendControlResponse(string requestId, string behavior,
        string? updatedInputJson = null, string? toolUseId = null, string? errorMessage = null)
        => _cli.SendControlResponse(requestId, behavior, updatedInputJson, toolUseId, errorMessage);

    public void RestoreSession(string sessionId) => _cli.RestoreSession(sessionId);
    public void StopSession() => _cli.StopSession();
    public Task StopSessionAsync() => _cli.StopSessionAsync();
    public void ClearSessionForContextRebuild() => _cli.ClearSessionForContextRebuild();
    public void ResetSessionSync() => _cli.ResetSessionSync();

    /// <summary>
    /// This overload takes no model value; the next one also passes modelCliValue. Both hand the
    /// cancellation token through unchanged.
    /// </summary>
    public Task<string?> RunOneShotAsync(string prompt, string? systemPrompt = null, CancellationToken ct = default)
        => _cli.RunOneShotAsync(prompt, systemPrompt, ct);
    public Task<string?> RunOneShotAsync(string prompt, string? systemPrompt, string? modelCliValue, CancellationToken ct = default)
        => _cli.RunOneShotAsync(prompt, systemPrompt, modelCliValue, ct);

    public string? GetFileSnapshot(string filePath) => _cli.GetFileSnapshot(filePath);
    public void ClearFileSnapshots() => _cli.ClearFileSnapshots();

    /// <summary>
    /// Disposal only calls the synchronous StopSession on the service and does nothing else to it.
    /// </summary>
    public void Dispose() => _cli.StopSession();
}

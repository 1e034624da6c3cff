/*
 * Adapts a ClaudeCliService to the chat backend interface. The constructor builds the service from
 * its arguments and subscribes once to each service event, re-raising it through this class's
 * matching event with the same arguments. Two of these forwards add behavior: errors are dropped
 * while the calling thread is inside SendMessage or SendControlResponse, and session start first
 * records that a process has been alive. The remaining members delegate straight to the service,
 * and Dispose stops the session.
 */
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>Chat backend over the Claude CLI: wraps a <see cref="ClaudeCliService"/> and forwards its events.</summary>
public sealed class ClaudeCliBackend : ICliChatBackend, IDisposable
{
    /// <summary>
    /// Created in the constructor and owned by this instance; every operation and property below
    /// delegates to it.
    /// </summary>
    private readonly ClaudeCliService _cli;

    // Set while a stdin write is in progress; errors raised during it are reported through the return value,
    // so they are not forwarded as OnError.
    [ThreadStatic]
    private static bool _inStdinCall;

    /// <summary>
    /// Set on the first session-start event and never cleared here, so it stays true after the
    /// process exits; volatile so readers on other threads see the write.
    /// </summary>
    private volatile bool _hasEverBeenAlive;

    public ClaudeCliBackend(string workingDirectory, string claudeExePath = "claude", string? model = null,
        bool dangerouslySkipPermissions = false, IReadOnlyList<string>? disallowedTools = null,
        string? systemPrompt = null, bool appendSystemPrompt = true)
    {
        // A null disallowedTools becomes an empty list, while a non-null one is copied with
        // ToList, so later changes to the caller's list do not reach the service.
        _cli = new ClaudeCliService
        {
            WorkingDirectory = workingDirectory,
            ClaudeExePath = claudeExePath,
            ModelOverride = model,
            SystemPrompt = systemPrompt,
            AppendSystemPrompt = appendSystemPrompt,
            DisabledToolPatterns = disallowedTools?.ToList() ?? new List<string>(),
            DangerouslySkipPermissions = dangerouslySkipPermissions,
        };

        _cli.OnTextDelta += t => OnTextDelta?.Invoke(t);
        _cli.OnThinkingDelta += t => OnThinkingDelta?.Invoke(t);
        _cli.OnToolUseStarted += (name, id, input) => OnToolUseStarted?.Invoke(name, id, input);
        _cli.OnToolResult += (name, id, content) => OnToolResult?.Invoke(name, id, content);
        _cli.OnCompleted += r => OnCompleted?.Invoke(r);
        // Because the flag is ThreadStatic, only errors raised on the thread that is performing
        // the write are suppressed; an error raised on another thread during that same write is
        // still forwarded.
        _cli.OnError += e =>
        {
            if (!_inStdinCall)
                OnError?.Invoke(e);
        };
        _cli.OnControlRequest += (rid, name, id, input) => OnControlRequest?.Invoke(rid, name, id, input);
        _cli.OnTextBlockStart += () => OnTextBlockStart?.Invoke();
        _cli.OnFileChanged += p => OnFileChanged?.Invoke(p);
        // The flag is set before subscribers run, so a handler of OnSessionStarted already sees
        // HasEverBeenAlive as true.
        _cli.OnSessionStarted += (sid, h, tools) =>
        {
            _hasEverBeenAlive = true;
            OnSessionStarted?.Invoke(sid, h, tools);
        };
        _cli.OnRateLimitDetected += () => OnRateLimitDetected?.Invoke();
        _cli.OnAuthenticationError += () => OnAuthenticationError?.Invoke();
        _cli.OnStreamStalled += s => OnStreamStalled?.Invoke(s);
        _cli.OnStreamResumed += () => OnStreamResumed?.Invoke();
        _cli.OnMessageStarted += (m, i, cr, cc) => OnMessageStarted?.Invoke(m, i, cr, cc);
        _cli.OnApiRetry += (a, mx, s, d, e) => OnApiRetry?.Invoke(a, mx, s, d, e);
        _cli.OnCompactionDetected += n => OnCompactionDetected?.Invoke(n);
        _cli.OnSystemNotification += n => OnSystemNotification?.Invoke(n);
        _cli.OnBackgroundTaskStarted += t => OnBackgroundTaskStarted?.Invoke(t);
        _cli.OnBackgroundTaskProgress += (id, tok, uses, dur, tool) => OnBackgroundTaskProgress?.Invoke(id, tok, uses, dur, tool);
        _cli.OnBackgroundTaskUpdated += (id, status, endTime) => OnBackgroundTaskUpdated?.Invoke(id, status, endTime);
        _cli.OnBackgroundTaskNotification += (id, tuid, status, outFile, summary) =>
            OnBackgroundTaskNotification?.Invoke(id, tuid, status, outFile, summary);
        _cli.OnBackgroundTasksChanged += list => OnBackgroundTasksChanged?.Invoke(list);
    }

    public string? CliSessionId => _cli.SessionId;
    /// <summary>
    /// IsProcessAlive reports the process as it is now, while HasEverBeenAlive tells a backend that
    /// never started apart from one whose process has since ended.
    /// </summary>
    public bool IsProcessAlive => _cli.IsProcessRunning;
    public bool HasEverBeenAlive => _hasEverBeenAlive;

    public event Action<string>? OnTextDelta;
    public event Action<string>? OnThinkingDelta;
    public event Action<string, string, string>? OnToolUseStarted;
    public event Action<string, string, string>? OnToolResult;
    public event Action<ResultData>? OnCompleted;
    public event Action<string>? OnError;
    public event Action<CliTransportFault>? OnTransportFault;
    public event Action<string, string, string, JsonElement>? OnControlRequest;
    public event Action? OnTextBlockStart;
    public event Action<string>? OnFileChanged;
    public event Action<string, string, List<string>>? OnSessionStarted;
    public event Action? OnRateLimitDetected;
    public event Action? OnAuthenticationError;
    public event Action<int>? OnStreamStalled;
    public event Action? OnStreamResumed;
    public event Action<string, int, int, int>? OnMessageStarted;
    public event Action<int, int, int?, double, string>? OnApiRetry;
    public event Action<string>? OnCompactionDetected;
    public event Action<string>? OnSystemNotification;
    public event Action<CliBackgroundTask>? OnBackgroundTaskStarted;
    public event Action<string, int?, int?, double?, string>? OnBackgroundTaskProgress;
    public event Action<string, string, string>? OnBackgroundTaskUpdated;
    public event Action<string, string, string, string, string>? OnBackgroundTaskNotification;
    public event Action<IReadOnlyList<CliBackgroundTask>>? OnBackgroundTasksChanged;

    /// <summary>
    /// The finally resets the thread flag even when the service throws, so later errors raised on
    /// this thread are forwarded again rather than silently dropped.
    /// </summary>
    public bool SendMessage(string text, IReadOnlyList<FileAttachment>? attachments = null, bool autoStart = true)
    {
        _inStdinCall = true;
        try
        {
            // A null attachment list is passed on as null; a non-null one is copied into a new
            // List for the service.
            return _cli.SendMessage(text, attachments?.ToList(), autoStart);
        }
        finally
        {
            _inStdinCall = false;
        }
    }

    public void Cancel() => _cli.Cancel();

    /// <summary>
    /// Uses the same flag pattern as SendMessage, so a failed control response is reported only
    /// through the bool result and not through OnError.
    /// </summary>
    public bool SendControlResponse(string requestId, string behavior, string? updatedInputJson = null,
        string? toolUseId = null, string? errorMessage = null)
    {
        _inStdinCall = true;
        try
        {
            return _cli.SendControlResponse(requestId, behavior, updatedInputJson, toolUseId, errorMessage);
        }
        finally
        {
            _inStdinCall = false;
        }
    }

    public void RestoreSession(string cliSessionId) => _cli.RestoreSession(cliSessionId);

    public Task<string> RunOneShotAsync(string prompt, string systemPrompt, string modelCliValue, CancellationToken ct)
        => _cli.RunOneShotAsync(prompt, systemPrompt, modelCliValue, ct);

    public string? ModelOverride
    {
        get => _cli.ModelOverride;
        set => _cli.ModelOverride = value;
    }

    public void ClearSessionForContextRebuild() => _cli.ClearSessionForContextRebuild();

    public void ResetSessionSync() => _cli.ResetSessionSync();

    /// <summary>
    /// Unlike ResetSessionSync, this first clears the session for a context rebuild and only then
    /// awaits the service's asynchronous reset.
    /// </summary>
    public async Task ResetSessionAsync()
    {
        _cli.ClearSessionForContextRebuild();
        await _cli.ResetSessionAsync().ConfigureAwait(false);
    }

    public void StopSession() => _cli.StopSession();

    public Task StopSessionAsync() => _cli.StopSessionAsync();

    public int? ProcessId => _cli.ProcessId;

    public string? GetFileSnapshot(string filePath) => _cli.GetFileSnapshot(filePath);

    public void ClearFileSnapshots() => _cli.ClearFileSnapshots();

    /// <summary>
    /// Dispose only stops the session; the constructor's subscriptions to the service events are
    /// left in place.
    /// </summary>
    public void Dispose() => _cli.StopSession();
}

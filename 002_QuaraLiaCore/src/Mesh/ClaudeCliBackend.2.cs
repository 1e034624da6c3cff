using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// First-def CLI-streaming backend. Thin wrapper over
/// <see cref="ClaudeCliService"/> that:
///
///   1. Strips the GUI-only environment-variant branding we needed to
///      restore correct session-env lookups in the multi-profile flow.
///      The headless host doesn't multiplex profiles, so it just runs
///      bare <c>claude</c>.
///   2. Translates the GUI's structured-tools-on settings into a plain
///      option record (system prompt + disallowed tools) so the Node
///      host doesn't drag in the settings infrastructure.
///   3. Surfaces every callback the inner service raises so the Node
///      host can mirror them onto its transport frame stream without
///      re-doing the parsing on the TS side.
/// </summary>
public sealed class ClaudeCliBackend : ICliChatBackend, IDisposable
{
    private readonly ClaudeCliService _cli;

    /// <summary>
    /// Set while we're inside a (sync or async) stdin-attested call so the
    /// <see cref="OnError"/> emission is suppressed. A pipe write while the
    /// child has already exited surfaces as IOException / ObjectDisposedException
    /// deep inside <c>ClaudeCliService.SendMessage</c> — those aren't real
    /// errors at this layer, they're lifecycle races the caller already
    /// interprets via the WriteTask / ResponseObserved state. Letting them
    /// leak into OnError paints a misleading "ChatBridge error: …" line into
    /// the operator's chat. Per-frame [ThreadStatic] matches our access
    /// pattern (caller thread → SendMessage / SendControlResponse == caller
    /// thread directly; no TPL async inside the IOs).
    /// </summary>
    [ThreadStatic]
    private static bool _inStdinCall;

    public ClaudeCliBackend(
        string workingDirectory,
        string claudeExePath = "claude",
        string? model = null,
        bool dangerouslySkipPermissions = false,
        IReadOnlyList<string>? disallowedTools = null,
        string? systemPrompt = null,
        bool appendSystemPrompt = true)
    {
        // Null disallowedTools becomes an empty list, so the inner service never sees a null
        // pattern list; the list is copied, so later changes to the caller's list have no effect.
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

        // Each inner event is re-raised through this wrapper's own event, read at raise time, so
        // consumers can subscribe or unsubscribe after construction and a raise with no
        // subscribers is a no-op.
        _cli.OnTextDelta += t => OnTextDelta?.Invoke(t);
        _cli.OnThinkingDelta += t => OnThinkingDelta?.Invoke(t);
        _cli.OnToolUseStarted += (n, i, inputJson) => OnToolUseStarted?.Invoke(n, i, inputJson);
        _cli.OnToolResult += (n, i, c) => OnToolResult?.Invoke(n, i, c);
        _cli.OnCompleted += r => OnCompleted?.Invoke(r);
        // Re-raise OnError only for genuine errors; the IOException path that
        // leaks through SendMessage / SendControlResponse while the child is
        // already exiting is a lifecycle race the caller is responsible for
        // (it knows whether the response was observed). Surfacing it as a
        // user-facing ChatBridge error was painting "error: Unable to write
        // data to the transport connection" into the operator's chat.
        _cli.OnError += e =>
        {
            if (!_inStdinCall)
                OnError?.Invoke(e);
        };
        _cli.OnControlRequest += (rid, name, tid, input) => OnControlRequest?.Invoke(rid, name, tid, input);
        _cli.OnTextBlockStart += () => OnTextBlockStart?.Invoke();
        _cli.OnFileChanged += p => OnFileChanged?.Invoke(p);
        _cli.OnSessionStarted += (sid, h, tools) => OnSessionStarted?.Invoke(sid, h, tools);
        _cli.OnRateLimitDetected += () => OnRateLimitDetected?.Invoke();
        _cli.OnAuthenticationError += () => OnAuthenticationError?.Invoke();
        _cli.OnStreamStalled += s => OnStreamStalled?.Invoke(s);
        _cli.OnStreamResumed += () => OnStreamResumed?.Invoke();
        _cli.OnMessageStarted += (m, i, cr, cc) => OnMessageStarted?.Invoke(m, i, cr, cc);
        _cli.OnApiRetry += (a, mx, s, d, e) => OnApiRetry?.Invoke(a, mx, s, d, e);
        _cli.OnCompactionDetected += n => OnCompactionDetected?.Invoke(n);
        _cli.OnSystemNotification += n => OnSystemNotification?.Invoke(n);
    }

    /// <summary>The CLI-side session id, if known. Set only after the
    /// stream-json <c>system.init</c> frame arrives. Node host can echo
    /// this back to its TS callers as <c>SessionStarted</c> evidence.</summary>
    public string? CliSessionId => _cli.SessionId;

    /// <summary>True iff the durable-process bridge has its child alive.
    /// Headless host uses this to decide whether to re-attach an inactive
    /// transport or to spawn a new one for a fresh prompt.</summary>
    public bool IsProcessAlive => _cli.IsProcessRunning;

    public event Action<string>? OnTextDelta;
    public event Action<string>? OnThinkingDelta;
    public event Action<string, string, string>? OnToolUseStarted;
    public event Action<string, string, string>? OnToolResult;
    public event Action<ResultData>? OnCompleted;
    public event Action<string>? OnError;
    /// <summary>Bidirectional handshake. Fires on every
    /// <c>control_request</c> frame; consumer MUST respond via
    /// <see cref="SendControlResponse"/> within the CLI's timeout
    /// or the inner CLI fails-closed and the turn ends without the
    /// requested tool invocation.</summary>
    public event Action<string, string, string, JsonElement>? OnControlRequest;
    public event Action? OnTextBlockStart;

    /// <summary>Fires when the CLI actually modifies a registered file.</summary>
    public event Action<string>? OnFileChanged;

    /// <summary>Fires when <c>system.init</c> arrives, carrying the CLI's
    /// session id, a second descriptor string and the tool list.</summary>
    public event Action<string, string, List<string>>? OnSessionStarted;

    public event Action? OnRateLimitDetected;
    public event Action? OnAuthenticationError;
    public event Action<int>? OnStreamStalled;
    public event Action? OnStreamResumed;
    public event Action<string, int, int, int>? OnMessageStarted;
    public event Action<int, int, int?, double, string>? OnApiRetry;
    public event Action<string>? OnCompactionDetected;
    public event Action<string>? OnSystemNotification;

    // ---- ICliChatBackend (live fork contract) ----
    public bool SendMessage(string text)
    {
        // The flag must be set before the call and cleared in finally, so an exception out of the
        // inner service can't leave OnError muted for later errors on this thread.
        _inStdinCall = true;
        try { return _cli.SendMessage(text, null); }
        finally { _inStdinCall = false; }
    }

    public void Cancel() => _cli.Cancel();

    public bool SendControlResponse(
        string requestId,
        string behavior,
        string? updatedInputJson = null,
        string? toolUseId = null,
        string? errorMessage = null)
    {
        // Same flag discipline as SendMessage: a write to a child that already exited must not
        // surface as OnError.
        _inStdinCall = true;
        try { return _cli.SendControlResponse(requestId, behavior, updatedInputJson, toolUseId, errorMessage); }
        finally { _inStdinCall = false; }
    }
    public void RestoreSession(string cliSessionId) => _cli.RestoreSession(cliSessionId);

    /// <summary>Single-shot turn: delegates to the inner service, which runs
    /// <paramref name="prompt"/> with <paramref name="systemPrompt"/> and
    /// returns the text answer. Honors <paramref name="modelCliValue"/>
    /// as the model selection.</summary>
    public Task<string> RunOneShotAsync(string prompt, string systemPrompt, string? modelCliValue, CancellationToken ct)
        => _cli.RunOneShotAsync(prompt, systemPrompt, modelCliValue, ct);

    public string? ModelOverride { get => _cli.ModelOverride; set => _cli.ModelOverride = value; }

    public void ClearSessionForContextRebuild() => _cli.ClearSessionForContextRebuild();

    /// <summary>Drop the CLI-side conversation so the next turn starts
    /// with zero history.</summary>
    public void ResetSessionSync() => _cli.ResetSessionSync();

    public void StopSession() => _cli.StopSession();

    /// <summary>Process id of the CLI child, if one is running.</summary>
    public int? ProcessId => _cli.ProcessId;
    public string? GetFileSnapshot(string filePath) => _cli.GetFileSnapshot(filePath);
    public void ClearFileSnapshots() => _cli.ClearFileSnapshots();

    /// <summary>
    /// Stop the child session.
    /// </summary>
    public void Dispose() => _cli.StopSession();
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Tools;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// <see cref="ICliChatBackend"/> backed by our own OpenAI-compatible HTTP caller
/// (<see cref="OpenAiCompatibleService"/>) and agentic tool loop
/// (<see cref="OpenAiAgentService"/>) instead of a child process.
/// </summary>
/// <remarks>
/// <para>
/// This is the parity backend for <see cref="ClaudeCodeCliBackend"/>: it turns the OpenAI
/// agent loop's events into the host's CLI event vocabulary, so callers that only know
/// <see cref="ICliChatBackend"/> can drive an OpenAI-compatible provider the same way.
/// </para>
/// <para>
/// Session/context layer:
/// <list type="bullet">
///   <item>RestoreSession / ClearSessionForContextRebuild — reload a previously stored dialog
///   from the in-memory store instead of starting empty.</item>
///   <item>Context-window resolution — when a <see cref="ContextWindowResolver"/> is supplied,
///   the agent service resolves the model's context window through it.</item>
///   <item>Usage / cost tracking — token usage accumulated across iterations.</item>
///   <item>Stall watchdog — degraded-state signal when no activity for a configurable threshold,
///   with recovery on the next agent event.</item>
/// </list>
/// Not supported: file snapshots, background tasks and a permission/control protocol.
/// </para>
/// </remarks>
public sealed class OpenAiCliBackend : ICliChatBackend, IDisposable
{
    private readonly OpenAiProvider _provider;
    private readonly string _model;
    private readonly string _workingDirectory;
    private readonly string _systemPrompt;
    private readonly OpenAiCompatibleService _llm;
    private readonly ToolRegistry _tools;
    private readonly OpenAiAgentService _agent;
    private readonly float? _temperature;
    private readonly int? _maxTokens;

    /// <summary>
    /// Per-turn cancellation. A new source is created for every turn under
    /// <see cref="_turnLock"/>; the previous one is disposed once replaced, and
    /// Dispose() disposes the last one when no turn is still running.
    /// </summary>
    private volatile CancellationTokenSource? _turnCts;
    private volatile Task? _turnTask;
    private readonly object _turnLock = new();
    private volatile bool _turnRunning;
    private volatile bool _disposed;
    private volatile bool _storeDisabled;
    private volatile bool _hasEverBeenAlive;
    /// <summary>
    /// True once the running agent loop reported a fault (error event / thrown exception)
    /// without the host disposing this backend. Breaks <see cref="IsProcessAlive"/> —
    /// parity with <c>ClaudeCodeCliBackend.IsProcessAlive</c>, which is <c>false</c> once
    /// its child process dies. Reset at the start of each turn.
    /// </summary>
    private volatile bool _turnFaulted;

    // The backend whose agent event is currently being dispatched on this thread.
    // Set around each dispatch and restored afterwards, so nested dispatches nest
    // correctly; CancelAndQuiesceTurn uses it to avoid waiting on its own turn.
    [ThreadStatic]
    private static OpenAiCliBackend? _dispatchingBackend;

    /// <summary>
    /// True once the current text block's first delta was emitted, so
    /// <see cref="OnTextBlockStart"/> fires exactly once per block. Reset at the start of
    /// each turn and after each completed agent iteration.
    /// </summary>
    private bool _textBlockStarted;

    private readonly int? _contextWindowTokens;
    private bool _configProbeFailureLogged;

    public OpenAiCliBackend(
        OpenAiProvider provider, string model, string workingDirectory, string systemPrompt,
        OpenAiCompatibleService llm, ToolRegistry tools, int maxIterations,
        float? temperature = null, int? maxTokens = null,
        int? contextWindowTokens = null, ContextWindowResolver? contextWindowResolver = null,
        Func<string, CancellationToken, Task<string>>? summarizer = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _workingDirectory = workingDirectory;
        _systemPrompt = systemPrompt;
        _llm = llm ?? throw new ArgumentNullException(nameof(llm));
        _tools = tools ?? throw new ArgumentNullException(nameof(tools));
        _temperature = temperature;
        _maxTokens = maxTokens;
        _contextWindowTokens = contextWindowTokens;

        _agent = new OpenAiAgentService(_llm, _tools, maxIterations, summarizer);
        if (contextWindowResolver is not null)
            _agent.SetContextWindowResolver(() => contextWindowResolver.Resolve(
                _provider, EffectiveModel, _contextWindowTokens));
        _agent.OnEvent += HandleAgentEvent;
    }

    // ── ICliChatBackend surface ──────────────────────────────────────────

    public string? CliSessionId { get; private set; }

    public bool IsProcessAlive
    {
        get
        {
            // A faulted turn reports dead even when the provider is still configured; the next
            // SendMessage clears the flag.
            if (_disposed || _turnFaulted) return false;
            try { return _llm.IsProviderConfigured(_provider); }
            catch (Exception ex)
            {
                // A failing probe is treated as alive; the failure is logged once so the
                // assumption is visible.
                if (!_configProbeFailureLogged)
                {
                    // This flag stops the log line from repeating on every poll.
                    _configProbeFailureLogged = true;
                    CoreDiagnostics.Log("OPENAI_CLI_BACKEND",
                        $"IsProcessAlive: provider-configured probe threw ({ex.GetType().Name}: {ex.Message}) — assuming alive.");
                }
                return true;
            }
        }
    }

    /// <summary>
    /// True once this backend has successfully dispatched at least one chat turn.
    /// Mirrors ClaudeCodeCliBackend.HasEverBeenAlive.
    /// </summary>
    public bool HasEverBeenAlive => _hasEverBeenAlive;

    /// <summary>
    /// Per-run model selection. When set, it overrides the execution model for subsequent
    /// turns without reconstructing the backend; the dialog and provider are preserved.
    /// Set to null to revert to the default.
    /// </summary>
    public string? ModelOverride
    {
        get => _modelOverride;
        set => _modelOverride = value;
    }

    /// <summary>
    /// The model this backend will execute the next turn with — <see cref="ModelOverride"/>
    /// when set, otherwise the model it was constructed with.
    /// </summary>
    public string Model => EffectiveModel;

    /// <summary>
    /// No child process — the agent loop runs in-process.
    /// </summary>
    public int? ProcessId => null;

    public event Action<string>? OnTextDelta;
    public event Action<string, string, string>? OnToolUseStarted;
    public event Action<string, string, string>? OnToolResult;
    public event Action<ResultData>? OnCompleted;
    public event Action<string>? OnError;

    /// <summary>
    /// A fault of the provider's transport rather than of the work itself: 408/504 →
    /// <see cref="TransportFaultKind.HostTimeout"/>, 5xx and connect/read failures →
    /// <see cref="TransportFaultKind.ConnectionLost"/>, 429 / rate limits →
    /// <see cref="TransportFaultKind.HostError"/>. Auth (401/403) and context-length
    /// rejections are not transport faults and are reported through <see cref="OnError"/> only.
    /// </summary>
    public event Action<CliTransportFault>? OnTransportFault;
    public event Action? OnTextBlockStart;
    public event Action<string>? OnFileChanged;
    public event Action<string /*sessionId*/, string /*model*/, List<string> /*tools*/>? OnSessionStarted;
    public event Action<string /*model*/, int /*inputTokens*/, int /*cacheHit*/, int /*cacheCreation*/>? OnMessageStarted;
    public event Action<int /*attempt*/, int /*maxRetries*/, int? /*apiErrorStatus*/, double /*retryDelayMs*/, string /*error*/>? OnApiRetry;
    public event Action<string /*thinkingText*/>? OnThinkingDelta;
    public event Action<string /*requestId*/, string /*toolName*/, string /*toolUseId*/, JsonElement /*input*/>? OnControlRequest;
    public event Action<string>? OnCompactionDetected;
    public event Action<string>? OnSystemNotification;
    public event Action? OnRateLimitDetected;
    public event Action? OnAuthenticationError;

    /// <summary>
    /// Background-task events are declared for interface completeness and never raised:
    /// the in-process agent loop has no background-task concept.
    /// </summary>
    public event Action<CliBackgroundTask>? OnBackgroundTaskStarted
    {
        add { } // Intentionally unused: no background-task concept in the OpenAI agent loop.
        remove { }
    }
    public event Action<string, int?, int?, double?, string?>? OnBackgroundTaskProgress
    {
        add { } // Intentionally unused: no background-task concept in the OpenAI agent loop.
        remove { }
    }
    public event Action<string, string, string>? OnBackgroundTaskUpdated
    {
        add { } // Intentionally unused: no background-task concept in the OpenAI agent loop.
        remove { }
    }
    public event Action<string, string, string, string, string?>? OnBackgroundTaskNotification
    {
        add { } // Intentionally unused: no background-task concept in the OpenAI agent loop.
        remove { }
    }
    public event Action<IReadOnlyList<CliBackgroundTask>>? OnBackgroundTasksChanged
    {
        add { } // Intentionally unused: no background-task concept in the OpenAI agent loop.
        remove { }
    }

    // ── Stall watchdog ───────────────────────────────────────────────────
    // Degraded-state signal (not a recovery): a turn whose activity stops would
    // otherwise sit silent. The check interval is read when a turn starts; the
    // threshold is read on every check.

    private const int DefaultStallCheckIntervalMs = 10000;
    private const int DefaultStallThresholdSeconds = 30;

    /// <summary>How often the watchdog checks for stalled activity. Read at turn start.</summary>
    internal int StallCheckIntervalMs = DefaultStallCheckIntervalMs;

    /// <summary>Activity-gap threshold, in seconds, before <see cref="OnStreamStalled"/> fires. Read on every check.</summary>
    internal int StallThresholdSeconds = DefaultStallThresholdSeconds;

    private readonly object _stallLock = new();
    private System.Threading.Timer? _stallTimer;
    private long _lastActivityTicks;
    private bool _stalled;

    public event Action<int>? OnStreamStalled;
    public event Action? OnStreamResumed;

    /// <summary>
    /// Records activity and ends the stall episode (firing OnStreamResumed if one
    /// was raised). Called from every progress-bearing agent event in
    /// <see cref="DispatchAgentEvent"/> — never from a turn's terminal event.
    /// </summary>
    private void MarkActivity()
    {
        Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        bool wasStalled;
        lock (_stallLock)
        {
            wasStalled = _stalled;
            _stalled = false;
        }
        if (wasStalled)
            OnStreamResumed?.Invoke();
    }

    /// <summary>
    /// Starts (or restarts) the watchdog timer for a new turn. Stamps activity immediately
    /// so the threshold is measured from now, not from the previous turn's last progress.
    /// </summary>
    private void ArmStallWatchdog()
    {
        // The interval is floored at 50 ms, so a zero or negative setting still yields a working
        // timer.
        int interval = Math.Max(50, StallCheckIntervalMs);
        Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        lock (_stallLock)
        {
            _stalled = false;
            _stallTimer?.Dispose();
            // The first check comes one interval after arming, not immediately.
            _stallTimer = new System.Threading.Timer(_ => CheckForStall(), null, interval, interval);
        }
    }

    /// <summary>
    /// Tears down the watchdog. Pass <paramref name="raiseResumed"/> false to stop the
    /// timer without announcing the end of an open stall episode.
    /// </summary>
    private void DisarmStallWatchdog(bool raiseResumed = true)
    {
        bool wasStalled;
        lock (_stallLock)
        {
            _stallTimer?.Dispose();
            _stallTimer = null;
            wasStalled = _stalled;
            _stalled = false;
        }
        if (wasStalled && raiseResumed)
            OnStreamResumed?.Invoke();
    }

    /// <summary>
    /// Watchdog tick. Fires OnStreamStalled on every tick past the threshold until
    /// something calls MarkActivity.
    /// </summary>
    private void CheckForStall()
    {
        if (_disposed || !_turnRunning) return;
        long last = Interlocked.Read(ref _lastActivityTicks);
        var elapsed = DateTime.UtcNow - new DateTime(last, DateTimeKind.Utc);
        int threshold = StallThresholdSeconds;
        // Truncation means 29.9 seconds against a threshold of 30 is not yet a stall.
        if ((int)elapsed.TotalSeconds < threshold) return;
        lock (_stallLock)
        {
            // A disarm between the first check and here must not leak a stall signal.
            if (_stallTimer is null) return;
            _stalled = true;
        }
        // Raised outside the lock and on every tick past the threshold. Handlers see repeated
        // calls with a growing elapsed value.
        OnStreamStalled?.Invoke((int)elapsed.TotalSeconds);
    }

    /// <summary>
    /// Dispatch entry point subscribed (once, in the ctor) onto the agent service.
    /// Records this backend in <see cref="_dispatchingBackend"/> for the duration of the
    /// dispatch and restores the previous value afterwards.
    /// </summary>
    private void HandleAgentEvent(OpenAiAgentEvent ev)
    {
        var prev = _dispatchingBackend;
        // Saves and restores rather than clearing. If one backend's handler drives another
        // backend's dispatch on the same thread, the outer backend is still recognised once the
        // inner dispatch returns.
        _dispatchingBackend = this;
        try { DispatchAgentEvent(ev); }
        finally { _dispatchingBackend = prev; }
    }

    private void DispatchAgentEvent(OpenAiAgentEvent ev)
    {
        // Any agent event other than the turn's terminal ones counts as activity.
        if (ev is not (OpenAiAgentCompleted or OpenAiAgentError))
            MarkActivity();
        switch (ev)
        {
            case OpenAiAgentText t:
                if (!_textBlockStarted)
                {
                    _textBlockStarted = true;
                    OnTextBlockStart?.Invoke();
                }
                OnTextDelta?.Invoke(t.Content);
                break;

            case OpenAiAgentToolUseStarted tu:
                OnToolUseStarted?.Invoke(tu.Name, tu.ToolUseId, tu.ArgumentsJson);
                // Names are kept so OnToolResult can report them. The map is cleared at the start
                // of every turn.
                _toolUseNames[tu.ToolUseId] = tu.Name;
                // A file write/edit is announced so the host can react to the changed file.
                // Fired at tool-use start.
                if (tu.Name is "Write" or "Edit" &&
                    TryExtractFilePath(tu.ArgumentsJson) is { } fileArg &&
                    ResolveChangedFilePath(fileArg) is { } absolute)
                {
                    OnFileChanged?.Invoke(absolute);
                }
                break;

            case OpenAiAgentToolResult tr:
            {
                // A result whose id was never seen starting is reported with an empty tool name.
                string toolName = _toolUseNames.TryGetValue(tr.ToolUseId, out var name) ? name : "";
                OnToolResult?.Invoke(toolName, tr.ToolUseId, tr.IsError ? $"Error: {tr.Content}" : tr.Content);
                break;
            }

            case OpenAiAgentIterationCompleted iter:
                // A new assistant round begins — any text that follows starts a fresh block.
                _textBlockStarted = false;
                // Report the prompt's token count split into fresh input and cached share.
                if (iter.Usage is { } u)
                {
                    AccumulateUsage(u);
                    // The cached share is clamped to [0, PromptTokens]. For example, prompt 1000
                    // with cached 300 reports 700 fresh and 300 cached. Cached 1200 is clamped to
                    // 1000, giving 0 fresh.
                    int cachedTok = Math.Clamp(u.CachedTokens ?? 0, 0, Math.Max(0, u.PromptTokens));
                    OnMessageStarted?.Invoke(iter.Model, Math.Max(0, u.PromptTokens - cachedTok), cachedTok, 0);
                }
                break;

            case OpenAiAgentCompleted done:
                // A length-capped final response must fail loudly rather than hand a
                // truncated report on as if it were complete.
                if (string.Equals(done.FinishReason, "length", StringComparison.OrdinalIgnoreCase))
                {
                    RaiseError("Response truncated (max_tokens reached) before the report was complete. " +
                               "Increase MaxTokens for this cognit provider in Settings and retry.");
                }
                else
                {
                    OnCompleted?.Invoke(OpenAiUsageMapper.ToResultData(_usage, $"openai:{EffectiveModel}"));
                }
                break;

            case OpenAiAgentError err:
                RaiseError(err.Message);
                break;

            case OpenAiAgentRetry retry:
            {
                int? status = null;
                // A status is set only when everything after "HTTP " parses as an integer. For
                // example, "HTTP 503" gives 503; any other reason gives null.
                if (retry.Reason.StartsWith("HTTP ", StringComparison.Ordinal) &&
                    int.TryParse(retry.Reason.AsSpan(5), out int parsed))
                    status = parsed;
                OnApiRetry?.Invoke(retry.Attempt, retry.MaxAttempts, status, retry.Delay.TotalMilliseconds, retry.Reason);
                break;
            }
        }
    }

    /// <summary>
    /// Raises <see cref="OnError"/> with a diagnosable message AND breaks
    /// <see cref="IsProcessAlive"/>. Transport faults are additionally reported through
    /// <see cref="OnTransportFault"/>; credential (401/403) and context-length (400/413)
    /// rejections get an explanatory prefix.
    /// </summary>
    private void RaiseError(string message)
    {
        _turnFaulted = true;
        var (outerStatus, head) = SplitProviderError(message);
        var transport = ClassifyTransport(outerStatus, head, message);
        if (transport is not null)
        {
            // This backend IS the third-party/provider execution path.
            transport = transport with { Origin = TransportFaultOrigin.ThirdPartyProvider };
            OnTransportFault?.Invoke(transport);
        }
        // The auth and context-overflow prefixes apply only to non-transport faults. A message
        // that is both a transport fault and an auth error keeps its plain text.
        string diagnosis =
            transport is null && IsAuthError(outerStatus, head) ?
                $"Cognit provider '{_provider.Name}' rejected the credentials — check its API key in Settings. {message}" :
            transport is null && IsContextOverflow(outerStatus, message) ?
                $"The conversation outgrew this model's context window. This backend sends the " +
                $"transcript WHOLE on every call; old tool results are evicted once it passes " +
                $"OpenAiAgentService's char budget, but that budget is a fixed backstop and " +
                $"knows nothing about THIS model's window, and it never touches the " +
                $"system/task/assistant text. Route this role to a cognit with a larger " +
                $"context window, or split the phase into smaller ones. {message}" :
                message;
        OnError?.Invoke(diagnosis);
    }

    /// <summary>
    /// Folds one iteration's <see cref="OpenAiUsage"/> into the turn's running tally.
    /// </summary>
    private void AccumulateUsage(OpenAiUsage u)
    {
        _usage.PromptTokens += u.PromptTokens;
        _usage.CompletionTokens += u.CompletionTokens;
        _usage.TotalTokens += u.TotalTokens;
        int cached = u.CachedTokens ?? 0;
        if (cached > 0)
        {
            _usage.PromptTokensDetails ??= new OpenAiPromptTokensDetails();
            _usage.PromptTokensDetails.CachedTokens += cached;
        }
        int reasoning = u.ReasoningTokens ?? 0;
        if (reasoning > 0)
        {
            _usage.CompletionTokensDetails ??= new OpenAiCompletionTokensDetails();
            _usage.CompletionTokensDetails.ReasoningTokens += reasoning;
        }
    }

    /// <summary>
    /// Splits a "HTTP {code} …" provider error into its numeric status (null when the
    /// message has no HTTP-status shape or no digits follow) and its head — the text
    /// before the first colon, or the whole message when it does not start with "HTTP ".
    /// </summary>
    private static (int? status, string head) SplitProviderError(string m)
    {
        if (!m.StartsWith("HTTP ", StringComparison.Ordinal)) return (null, m);
        int colon = m.IndexOf(':');
        string head = colon >= 0 ? m[..colon] : m;
        var rest = m.AsSpan(5);
        int digits = 0;
        while (digits < rest.Length && char.IsAsciiDigit(rest[digits])) digits++;
        // For "HTTP 503 Service Unavailable: upstream" this returns 503 with the head "HTTP 503
        // Service Unavailable". "HTTP abc" gives a null status but still cuts the head at the
        // first colon.
        return digits > 0 && int.TryParse(rest[..digits], out int status) ? (status, head) : (null, head);
    }

    /// <summary>
    /// Maps a provider failure onto the transport taxonomy: 408/504 → HostTimeout,
    /// 429 → HostError, other 5xx → ConnectionLost; any other status is not transport.
    /// Without a status, the head text is matched for timeout, connection and rate-limit
    /// wording.
    /// </summary>
    private static CliTransportFault? ClassifyTransport(int? status, string head, string message)
    {
        if (status is { } code)
        {
            // 408/504 and 429 are tested before the ">= 500" branch, so a 504 is a timeout, not a
            // lost connection.
            if (code is 408 or 504)
                return new CliTransportFault(TransportFaultKind.HostTimeout, message, null, TransportFaultOrigin.AccountBackend);
            if (code == 429)
                return new CliTransportFault(TransportFaultKind.HostError, message, "429", TransportFaultOrigin.AccountBackend);
            if (code >= 500)
                return new CliTransportFault(TransportFaultKind.ConnectionLost, message, null, TransportFaultOrigin.AccountBackend);
            // Any other status, such as 400 or 401, is final. The wording checks below only apply
            // when there is no status at all.
            return null;
        }
        if (head.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
            head.Contains("did not complete within", StringComparison.OrdinalIgnoreCase) ||
            (head.Contains("exceeded its", StringComparison.OrdinalIgnoreCase) &&
             head.Contains("deadline", StringComparison.OrdinalIgnoreCase)))
            return new CliTransportFault(TransportFaultKind.HostTimeout, message, null, TransportFaultOrigin.AccountBackend);
        if (head.Contains("Network error", StringComparison.OrdinalIgnoreCase) ||
            head.Contains("DNS lookup", StringComparison.OrdinalIgnoreCase) ||
            head.Contains("connect to ", StringComparison.OrdinalIgnoreCase) ||
            head.Contains("Failed to open response stream", StringComparison.OrdinalIgnoreCase) ||
            head.Contains("Stream read error", StringComparison.OrdinalIgnoreCase))
            return new CliTransportFault(TransportFaultKind.ConnectionLost, message, null, TransportFaultOrigin.AccountBackend);
        if (head.Contains("is offline", StringComparison.OrdinalIgnoreCase) ||
            head.Contains("no node link", StringComparison.OrdinalIgnoreCase) ||
            head.Contains("llm.chat failed", StringComparison.OrdinalIgnoreCase))
            return new CliTransportFault(TransportFaultKind.ConnectionLost, message, null, TransportFaultOrigin.AccountBackend);
        if (IsRateLimit(status, head))
            return new CliTransportFault(TransportFaultKind.HostError, message, null, TransportFaultOrigin.AccountBackend);
        return null;
    }

    /// <summary>Provider couldn't accept the API key.</summary>
    private static bool IsAuthError(int? status, string head) =>
        status is 401 or 403 || (status is null && head.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prompt exceeds the model's context window: HTTP 400/413 whose message mentions the
    /// context length, context window or too many tokens.
    /// </summary>
    private static bool IsContextOverflow(int? status, string message) =>
        status is 400 or 413 &&
        (message.Contains("context length", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("context_length", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("context window", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("maximum context", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("too many tokens", StringComparison.OrdinalIgnoreCase));

    private static bool IsRateLimit(int? status, string head) =>
        status is 429 || (status is null && head.Contains("rate limit", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pulls the "file_path" string value out of a tool call's raw JSON arguments.
    /// Returns null for any parse or shape failure — callers treat null as "nothing to
    /// announce", never as an error.
    /// </summary>
    private static string? TryExtractFilePath(string? argsJson)
    {
        try
        {
            // A null or blank argument string is parsed as an empty object and yields null.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("file_path", out var p) &&
                p.ValueKind == JsonValueKind.String)
            {
                string? path = p.GetString();
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
        }
        catch (JsonException) { /* malformed arguments → nothing to announce */ }
        return null;
    }

    /// <summary>Tool file_path → absolute path for the file-changed event: absolute as given,
    /// anything else resolved against the agent's working directory. Null for paths that
    /// Path.GetFullPath rejects.</summary>
    private string? ResolveChangedFilePath(string path)
    {
        try
        {
            // With a null working directory, a relative path resolves against the process's
            // current directory.
            return Path.IsPathFullyQualified(path)
                ? Path.GetFullPath(path)
                : Path.GetFullPath(Path.Combine(_workingDirectory ?? "", path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException)
        {
            // syntactically invalid path — nothing to announce
            return null;
        }
    }

    /// <summary>
    /// Per-run model override: when set, used for subsequent turns. Null means the
    /// model the backend was constructed with.
    /// </summary>
    private volatile string? _modelOverride;

    private string EffectiveModel => _modelOverride ?? _model;

    public bool SendMessage(string text, IReadOnlyList<FileAttachment>? attachments = null, bool autoStart = true)
    {
        if (_disposed) return false;
        if (attachments is { Count: > 0 })
        {
            // The OpenAI chat transport currently carries text only. Refusing is safer
            // than silently dropping the user's attachments.
            CoreDiagnostics.Log("OPENAI_CLI_BACKEND",
                "SendMessage refused: attachments are not supported by the OpenAI executor backend yet.");
            return false;
        }

        bool isNewSession;
        string sessionId;
        List<string> registeredToolNames;
        List<OpenAiChatMessage> dialog;
        CancellationTokenSource? priorCts;
        CancellationTokenSource cts;
        lock (_turnLock)
        {
            // Only one turn at a time. The check and the claim of _turnRunning happen under the
            // same lock, so two concurrent callers cannot both start a turn.
            if (_turnRunning) return false;
            // With autoStart false, the message is accepted only into an existing session and
            // never opens a new one.
            if (!autoStart && CliSessionId is null) return false;

            isNewSession = CliSessionId is null;
            if (isNewSession) CliSessionId = NewSessionId();
            sessionId = CliSessionId!;

            // The system prompt goes in first and the dangling calls are repaired next; the user
            // message is appended last. The repair only looks at the trailing tool group, so
            // appending the user message first would hide it.
            EnsureSystemPrompt();
            RepairDanglingToolCalls();
            _dialog.Add(new OpenAiChatMessage { Role = "user", Content = text });
            dialog = _dialog;
            _textBlockStarted = false;
            // Usage is reset per turn, so OnCompleted reports only this turn's iterations.
            _usage = new OpenAiUsage();
            _toolUseNames.Clear();
            priorCts = _turnCts;
            cts = new CancellationTokenSource();
            _turnCts = cts;
            _turnFaulted = false;
            _turnRunning = true;
            _hasEverBeenAlive = true;
            registeredToolNames = _tools.GetRegisteredToolNames().ToList();
        }

        // The previous source is disposed outside the lock. Cancel may still hold a reference to
        // it, which is why ObjectDisposedException is tolerated there.
        try { priorCts?.Dispose(); }
        catch (ObjectDisposedException) { /* already disposed */ }

        // Stored before the turn starts so a RestoreSession during the turn sees the user message,
        // even if the turn never completes.
        StoreDialog();

        if (isNewSession)
            OnSessionStarted?.Invoke(sessionId, EffectiveModel, registeredToolNames);

        StartTurn(dialog, cts.Token);
        return true;
    }

    /// <summary>
    /// Dispatches one agent turn on the thread pool. The task body first awaits a
    /// completion source that is set only after <see cref="_turnTask"/> has been
    /// assigned, so none of the turn runs on the caller's thread.
    /// </summary>
    private void StartTurn(List<OpenAiChatMessage> dialog, CancellationToken ct)
    {
        var toolCtx = new ToolExecutionContext(_workingDirectory ?? "", true);
        // The model is captured now. Changing ModelOverride mid-turn affects only the next turn.
        var runProvider = CloneProviderWithModel(EffectiveModel);
        ArmStallWatchdog();
        var published = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Task.Run can begin the body before _turnTask is assigned. Awaiting this source, which is
        // completed only after the assignment, means CancelAndQuiesceTurn never sees a running
        // turn whose task it cannot find.
        _turnTask = Task.Run(async () =>
        {
            await published.Task;
            try
            {
                await _agent.RunAsync(dialog, toolCtx, ct, runProvider);
            }
            catch (OperationCanceledException)
            {
                // cancellation is benign
            }
            catch (Exception ex)
            {
                // Defensive: the agent service catches its own errors, but never let a
                // turn task die silently.
                HandleAgentEvent(new OpenAiAgentError($"{ex.GetType().Name}: {ex.Message}"));
            }
            finally
            {
                // Order matters here. The watchdog stops first, then the final dialog is stored,
                // and only then is _turnRunning cleared. A SendMessage can therefore only start
                // its turn after this turn's transcript has been written.
                DisarmStallWatchdog();
                try
                {
                    StoreDialog();
                }
                finally { _turnRunning = false; }
            }
        });
        published.SetResult();
    }

    public void Cancel()
    {
        var cts = _turnCts;
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { /* raced teardown — the turn is already gone */ }
    }

    public bool SendControlResponse(string requestId, string behavior,
        string? updatedInputJson = null, string? toolUseId = null, string? errorMessage = null)
    {
        return false; // No CLI permission protocol; tools execute unconditionally in-process.
    }

    /// <summary>
    /// Restores a previously established conversation so the next turn resumes with
    /// the full history. The dialog is looked up in the in-memory
    /// <see cref="SessionStore"/>; when it is not found the session starts empty. A
    /// non-empty id is always adopted so the next turn resumes under it.
    /// </summary>
    public void RestoreSession(string cliSessionId)
    {
        // A null or empty id is ignored: no cancel, no swap.
        if (string.IsNullOrEmpty(cliSessionId)) return;

        // Drain the running turn before its transcript is replaced.
        CancelAndQuiesceTurn();
        bool sessionExists = SessionStore.TryLoad(cliSessionId, out var stored);

        SwapSessionState(cliSessionId, sessionExists ? stored : null);
        if (!sessionExists)
            CoreDiagnostics.Log("OPENAI_CLI_BACKEND", $"RestoreSession: no in-memory dialog for session '{cliSessionId}' — starting empty.");
    }

    /// <summary>
    /// Assigns the session id AND replaces the dialog under the same
    /// <see cref="_turnLock"/> acquisition SendMessage holds, so a turn never starts with
    /// an id and a dialog from different sessions.
    /// </summary>
    private void SwapSessionState(string? sessionId, List<OpenAiChatMessage>? content)
    {
        lock (_turnLock)
        {
            CliSessionId = sessionId;
            ReplaceDialog(content);
        }
    }

    private void ReplaceDialog(List<OpenAiChatMessage>? content = null)
    {
        // Null content starts a fresh dialog.
        _dialog = content ?? new List<OpenAiChatMessage>();
        _agent.ResetTokenAnchor(); // continuity token refers to the REPLACED transcript
    }

    /// <summary>
    /// A single streamed LLM call over this backend's provider, outside the conversation:
    /// the session and dialog are not touched. Text deltas are accumulated; a stream
    /// error is thrown as <see cref="InvalidOperationException"/>.
    /// </summary>
    public async Task<string> RunOneShotAsync(
        string prompt, string? systemPrompt, string? modelCliValue, CancellationToken ct)
    {
        if (_disposed)
        {
            CoreDiagnostics.Log("OPENAI_CLI_BACKEND", "RunOneShotAsync refused: backend is disposed.");
            // A disposed backend returns an empty string rather than throwing.
            return "";
        }

        // A non-empty model value applies only to this call and does not change ModelOverride.
        string model = !string.IsNullOrEmpty(modelCliValue) ? modelCliValue! : EffectiveModel;
        var messages = new List<OpenAiChatMessage>();
        string sys = !string.IsNullOrEmpty(systemPrompt) ? systemPrompt! : _systemPrompt;
        if (!string.IsNullOrEmpty(sys)) messages.Add(new OpenAiChatMessage { Role = "system", Content = sys });
        messages.Add(new OpenAiChatMessage { Role = "user", Content = prompt });

        var provider = CloneProviderWithModel(model);
        var sb = new System.Text.StringBuilder();
        // The tools argument is null, so the one-shot call is sent without tools.
        await foreach (var ev in _llm.ChatStreamAsync(model, messages, null, provider, ct))
        {
            switch (ev)
            {
                case OpenAiStreamText t:
                    sb.Append(t.Content);
                    break;
                case OpenAiStreamError e:
                    // Text already accumulated is discarded when an error event arrives.
                    throw new InvalidOperationException(e.Message);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Stops any in-flight turn and drops the dialog and session id, so the next
    /// SendMessage opens a brand-new session.
    /// </summary>
    public void ClearSessionForContextRebuild()
    {
        CancelAndQuiesceTurn();
        SwapSessionState(null, null);
    }

    /// <summary>
    /// Synchronous teardown: stops the in-flight turn and drops the dialog and session id.
    /// </summary>
    public void ResetSessionSync()
    {
        CancelAndQuiesceTurn();
        SwapSessionState(null, null);
    }

    /// <summary>
    /// Cancels the in-flight turn, then waits up to five seconds for the runner task to
    /// finish. Returns false only when that wait timed out. When called from within this
    /// backend's own event dispatch it does not wait, since the turn cannot finish while
    /// its own handler is blocked.
    /// </summary>
    private bool CancelAndQuiesceTurn()
    {
        Cancel();
        // A handler of this backend's own event that calls RestoreSession or Reset runs on the
        // turn's thread. Waiting for the turn there would block until timeout, so it only cancels.
        if (_dispatchingBackend == this) return true;
        var task = _turnTask;
        if (task is null || task.IsCompleted) return true;

        // This returns false only when five seconds pass first. If the task ends in failure, Wait
        // throws and the result is true.
        try { return task.Wait(TimeSpan.FromSeconds(5)); }
        catch { /* the turn's own failure was already reported */ return true; }
    }

    public void StopSession()
    {
        CancelAndQuiesceTurn();
    }

    public Task StopSessionAsync()
    {
        // Nothing to await — StopSession's cancellation is already synchronous.
        StopSession();
        return Task.CompletedTask;
    }

    /// <summary>No file snapshots for this backend.</summary>
    public string? GetFileSnapshot(string filePath) => null;
    public void ClearFileSnapshots() { }

    /// <summary>
    /// Unhooks the agent events, stops the watchdog, cancels the turn and persists the
    /// dialog once the turn has quiesced. Afterwards nothing more is stored; the turn's
    /// cancellation source is disposed only when no turn is still running.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _agent.OnEvent -= HandleAgentEvent;
        // No resumed event is raised during disposal.
        DisarmStallWatchdog(raiseResumed: false);
        // The dialog is stored only if the turn quiesced. A still-running turn could otherwise be
        // stored mid-write.
        if (CancelAndQuiesceTurn())
            StoreDialog();
        // Set after the final store so a turn still finishing cannot overwrite the stored dialog
        // later.
        _storeDisabled = true;

        var task = _turnTask;
        // A turn still running holds the token, so its source is disposed only once the task has
        // completed.
        if (task is null || task.IsCompleted)
        {
            var cts = _turnCts;
            _turnCts = null;
            try { cts?.Dispose(); }
            catch (ObjectDisposedException) { /* already disposed */ }
        }
    }

    // ── internals ────────────────────────────────────────────────────────

    private volatile List<OpenAiChatMessage> _dialog = new(); // one turn at a time, see _turnRunning
    private readonly Dictionary<string, string> _toolUseNames = new(StringComparer.Ordinal);
    private OpenAiUsage _usage = new();

    private void EnsureSystemPrompt()
    {
        // With an empty prompt, nothing is inserted. An existing leading system message is kept as
        // it is, even if its text differs.
        if (string.IsNullOrEmpty(_systemPrompt)) return;
        if (_dialog.Count > 0 && _dialog[0].Role == "system") return;
        _dialog.Insert(0, new OpenAiChatMessage { Role = "system", Content = _systemPrompt });
    }

    /// <summary>
    /// Repairs a dialog that ends in a tool group whose calls were not all answered
    /// (e.g. a cancelled turn): walking back over trailing tool messages to the assistant
    /// message with tool calls, each call id without a matching tool message gets a
    /// synthesized "cancelled" tool result, so the next request is structurally valid.
    /// </summary>
    private void RepairDanglingToolCalls()
    {
        int assistantIndex = -1;
        // This walks back over trailing tool messages and stops at the first other message. Only
        // if that message is an assistant with tool calls is there anything to repair.
        for (int i = _dialog.Count - 1; i >= 0; i--)
        {
            if (_dialog[i].Role == "tool") continue;
            if (_dialog[i].Role == "assistant" && _dialog[i].ToolCalls is { Count: > 0 })
                assistantIndex = i;
            break;
        }
        if (assistantIndex < 0) return;

        var answered = new HashSet<string>(StringComparer.Ordinal);
        for (int i = assistantIndex + 1; i < _dialog.Count; i++)
        {
            if (_dialog[i].Role == "tool" && _dialog[i].ToolCallId is { Length: > 0 } answeredId)
                answered.Add(answeredId);
        }

        foreach (var call in _dialog[assistantIndex].ToolCalls!)
        {
            // A call with an empty or null id cannot be matched by a tool message and is left
            // alone.
            if (call.Id is { Length: > 0 } id && !answered.Contains(id))
                _dialog.Add(new OpenAiChatMessage
                {
                    Role = "tool",
                    ToolCallId = id,
                    Content = "Tool call was cancelled before it produced a result."
                });
        }
    }

    private void StoreDialog()
    {
        if (_storeDisabled) return;
        var id = CliSessionId;
        if (id is not null)
            SessionStore.Store(id, _dialog);
    }

    private OpenAiProvider CloneProviderWithModel(string model)
    {
        return new OpenAiProvider
        {
            Id = _provider.Id,
            Name = _provider.Name,
            ApiEndpoint = _provider.ApiEndpoint,
            ApiKeySecretName = _provider.ApiKeySecretName,
            DefaultModelId = model,
            Temperature = _temperature ?? _provider.Temperature,
            MaxTokens = _maxTokens ?? _provider.MaxTokens,
            Enabled = _provider.Enabled,
            AllowPrivateNetwork = _provider.AllowPrivateNetwork,
            MachineId = _provider.MachineId
        };
    }

    /// <summary>
    /// The id is "openai-" followed by the first 12 hex digits of a new GUID.
    /// </summary>
    private static string NewSessionId() => "openai-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Process-wide in-memory store of dialogs by session id, bounded by session count
    /// and total characters; the least recently used sessions are evicted first.
    /// </summary>
    private static class SessionStore
    {
        private const int MaxSessions = 32;
        private const long MaxTotalChars = 8_000_000;

        private static readonly object Lock = new();
        private static readonly Dictionary<string, List<OpenAiChatMessage>> Map = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, long> Sizes = new(StringComparer.Ordinal);
        private static readonly LinkedList<string> Order = new();
        private static long _totalChars;

        public static void Store(string id, List<OpenAiChatMessage> dialog)
        {
            // Only the list is copied; the message objects are shared. Later appends to the live
            // dialog therefore do not alter the stored entry.
            var copy = new List<OpenAiChatMessage>(dialog);
            long size = MeasureChars(copy);
            lock (Lock)
            {
                // When an id is re-stored, its old size is subtracted and its position is moved to
                // most recently used before the new size is added.
                if (Map.TryGetValue(id, out _))
                {
                    Order.Remove(id);
                    if (Sizes.TryGetValue(id, out var old))
                        _totalChars -= old;
                }

                Map[id] = copy;
                Sizes[id] = size;
                _totalChars += size;
                Order.AddLast(id);
                // The Count > 1 condition keeps the session just stored. A single dialog larger
                // than 8,000,000 characters remains stored; all older sessions are evicted around
                // it.
                while (Order.Count > MaxSessions ||
                       (_totalChars > MaxTotalChars && Order.Count > 1))
                {
                    var oldest = Order.First!.Value;
                    Order.RemoveFirst();
                    Map.Remove(oldest);
                    if (Sizes.Remove(oldest, out var freed))
                        _totalChars -= freed;
                }
            }
        }

        private static long MeasureChars(List<OpenAiChatMessage> dialog)
        {
            long total = 0;
            foreach (var msg in dialog)
            {
                // Only message text, text parts, image URL strings and tool-call names and
                // arguments are counted. Other fields do not count towards the budget.
                total += msg.Content?.Length ?? 0;
                if (msg.ContentParts is { } parts)
                    foreach (var part in parts)
                        total += part is OpenAiTextPart t ? t.Text.Length
                             : part is OpenAiImageUrlPart i ? i.ImageUrl.Url.Length : 0;
                if (msg.ToolCalls is { } calls)
                    foreach (var call in calls)
                        total += (call.Function?.Arguments.Length ?? 0) + (call.Function?.Name?.Length ?? 0);
            }
            return total;
        }

        // An evicted (or never-recorded) session id yields an empty transcript.
        public static bool TryLoad(string id, out List<OpenAiChatMessage> dialog)
        {
            lock (Lock)
            {
                if (Map.TryGetValue(id, out var found))
                {
                    // Loading counts as use and moves the session to the end of the eviction
                    // order.
                    Order.Remove(id);
                    Order.AddLast(id);
                    // A fresh list is returned, so the caller appending to its dialog cannot
                    // change the stored copy.
                    dialog = new List<OpenAiChatMessage>(found);
                    return true;
                }
            }
            dialog = new List<OpenAiChatMessage>();
            return false;
        }
    }
}

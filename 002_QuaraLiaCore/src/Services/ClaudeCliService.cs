using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Drives one chat over the <c>claude</c> command-line program. A long-lived child runs in
/// print mode with stream-json on both pipes: user messages and control responses go in on stdin
/// as one JSON object a line; the CLI's stream events come out on stdout and are raised as the
/// events below. The CLI's session id (from <c>system.init</c>) is kept, so a later start
/// resumes the same conversation with <c>--resume</c>.
/// </summary>
public sealed class ClaudeCliService
{
    /// <summary>Verdict of a model liveness probe, read by <see cref="ModelFailoverService"/>.</summary>
    public enum ModelHealth { Alive, Dead, Ambiguous }

    /// <summary>Tools whose input names a file the CLI is about to change.</summary>
    private static readonly HashSet<string> FileEditTools = new(StringComparer.Ordinal)
        { "Edit", "MultiEdit", "Write", "NotebookEdit" };

    private const int OneShotTimeoutSeconds = 180;

    private readonly object _lock = new();
    private readonly object _stdinLock = new();
    private Process? _process;
    private StreamWriter? _stdin;
    private readonly StringBuilder _stderr = new();
    private readonly Dictionary<string, string> _toolNames = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _toolFiles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonElement> _pendingControlInputs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _fileSnapshots = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CliBackgroundTask> _backgroundTasks = new(StringComparer.Ordinal);
    private Timer? _stallTimer;
    private DateTime _lastOutputUtc;
    private bool _stalled;
    private volatile bool _turnInProgress;
    private bool _sawPartialMessages;
    private string? _currentModel;
    private int _lastCallInput, _lastCallCacheRead, _lastCallCacheCreation, _lastCallOutput;
    private string? _modelOverride;
    // Results the CLI still owes for turns interrupted by Cancel; each is dropped when it comes.
    private int _interruptedResults;

    public string ClaudeExePath { get; set; } = "claude";
    public string WorkingDirectory { get; set; } = Environment.CurrentDirectory;
    /// <summary>The model of the next start; a change reaches a running child as a <c>set_model</c> control request.</summary>
    public string? ModelOverride
    {
        get => _modelOverride;
        set
        {
            if (_modelOverride == value) return;
            _modelOverride = value;
            if (!string.IsNullOrWhiteSpace(value) && IsProcessRunning)
                WriteLine(JsonSerializer.Serialize(new
                {
                    type = "control_request",
                    request_id = "set-model-" + Guid.NewGuid().ToString("N"),
                    request = new { subtype = "set_model", model = value },
                }));
        }
    }
    /// <summary>Extra system prompt; appended to the CLI's own unless <see cref="AppendSystemPrompt"/> is false.</summary>
    public string? SystemPrompt { get; set; }
    public bool AppendSystemPrompt { get; set; } = true;
    /// <summary>Passed as <c>--disallowedTools</c> (tool names or patterns such as <c>mcp__x__*</c>).</summary>
    public List<string> DisabledToolPatterns { get; set; } = new();
    public bool DangerouslySkipPermissions { get; set; }
    /// <summary>"Low", "Medium" or "High": the thinking budget the CLI may spend.</summary>
    public string? EffortLevel { get; set; }
    /// <summary>Seconds without output during a turn before <see cref="OnStreamStalled"/> fires.</summary>
    public int StallThresholdSeconds { get; set; } = 60;

    public string? SessionId { get; private set; }
    public bool IsProcessRunning { get { lock (_lock) return _process is { HasExited: false }; } }
    public int? ProcessId { get { lock (_lock) return _process is { HasExited: false } p ? p.Id : null; } }

    public event Action? OnTextBlockStart;
    public event Action<string>? OnTextDelta;
    public event Action<string>? OnThinkingDelta;
    /// <summary>(tool name, tool use id, input JSON).</summary>
    public event Action<string, string, string>? OnToolUseStarted;
    /// <summary>(tool name, tool use id, result content).</summary>
    public event Action<string, string, string>? OnToolResult;
    public event Action<ResultData>? OnCompleted;
    /// <summary>The token usage of each <see cref="RunOneShotAsync(string, string?, string?, CancellationToken)"/> turn.</summary>
    public event Action<ResultData>? OnOneShotCompleted;
    public event Action<string>? OnError;
    /// <summary>(request id, tool name, tool use id, tool input); answer with <see cref="SendControlResponse"/>.</summary>
    public event Action<string, string, string, JsonElement>? OnControlRequest;
    public event Action<string>? OnFileChanged;
    /// <summary>(model, input tokens, cache read tokens, cache creation tokens).</summary>
    public event Action<string, int, int, int>? OnMessageStarted;
    /// <summary>(attempt, max retries, HTTP status, delay ms, error).</summary>
    public event Action<int, int, int?, double, string?>? OnApiRetry;
    public event Action? OnRateLimitDetected;
    public event Action<string>? OnCompactionDetected;
    public event Action<string>? OnSystemNotification;
    public event Action? OnAuthenticationError;
    /// <summary>(CLI session id, model, tool names).</summary>
    public event Action<string, string, List<string>>? OnSessionStarted;
    public event Action<int>? OnStreamStalled;
    public event Action? OnStreamResumed;
    public event Action<CliBackgroundTask>? OnBackgroundTaskStarted;
    /// <summary>(task id, total tokens, tool uses, duration ms, last tool name).</summary>
    public event Action<string, int?, int?, double?, string?>? OnBackgroundTaskProgress;
    /// <summary>(task id, status, end time).</summary>
    public event Action<string, string, string>? OnBackgroundTaskUpdated;
    /// <summary>(task id, tool use id, status, output file, summary).</summary>
    public event Action<string, string, string, string, string>? OnBackgroundTaskNotification;
    public event Action<IReadOnlyList<CliBackgroundTask>>? OnBackgroundTasksChanged;

    // ── Arguments ──

    /// <summary>The argument list of the long-lived streaming child.</summary>
    internal List<string> BuildArguments()
    {
        var args = new List<string>
        {
            "-p",
            "--input-format", "stream-json",
            "--output-format", "stream-json",
            "--verbose",
            "--include-partial-messages",
        };
        if (DangerouslySkipPermissions)
            args.Add("--dangerously-skip-permissions");
        else
            args.AddRange(new[] { "--permission-prompt-tool", "stdio" });
        if (!string.IsNullOrWhiteSpace(ModelOverride))
            args.AddRange(new[] { "--model", ModelOverride! });
        if (!string.IsNullOrEmpty(SessionId))
            args.AddRange(new[] { "--resume", SessionId! });
        if (!string.IsNullOrWhiteSpace(SystemPrompt))
            args.AddRange(new[] { AppendSystemPrompt ? "--append-system-prompt" : "--system-prompt", SystemPrompt! });
        var disallowed = DisabledToolPatterns.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (disallowed.Count > 0)
            args.AddRange(new[] { "--disallowedTools", string.Join(",", disallowed) });
        return args;
    }

    /// <summary>The CLI's thinking-token budget for an effort level; null leaves the CLI's default.</summary>
    internal static string? ThinkingBudget(string? effort) => effort?.Trim().ToLowerInvariant() switch
    {
        "low" => "4000",
        "medium" => "10000",
        "high" => "31999",
        _ => null,
    };

    // ── Process lifetime ──

    private bool EnsureStarted()
    {
        lock (_lock)
        {
            if (_process is { HasExited: false }) return true;
            DisposeProcess();
            var (fileName, launchArgs) = ClaudeCliOneShotRunner.Resolve(ClaudeExePath, "chat session");
            launchArgs.AddRange(BuildArguments());
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Directory.Exists(WorkingDirectory) ? WorkingDirectory : Environment.CurrentDirectory,
            };
            foreach (var a in launchArgs) psi.ArgumentList.Add(a);
            var budget = ThinkingBudget(EffortLevel);
            if (budget != null) psi.Environment["MAX_THINKING_TOKENS"] = budget;

            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_stderr) _stderr.AppendLine(e.Data); };
            lock (_stderr) _stderr.Clear();
            process.Start();
            process.BeginErrorReadLine();
            _process = process;
            _stdin = process.StandardInput;
            _stdin.NewLine = "\n";
            _stdin.AutoFlush = true;
            _lastOutputUtc = DateTime.UtcNow;
            _stallTimer = new Timer(_ => CheckStall(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            var reader = process.StandardOutput;
            _ = Task.Run(() => ReadLoopAsync(process, reader));
            CoreDiagnostics.Log("CLAUDE_CLI", $"started pid {process.Id} in '{psi.WorkingDirectory}' (resume={SessionId ?? "none"})");
            return true;
        }
    }

    private async Task ReadLoopAsync(Process process, StreamReader reader)
    {
        try
        {
            string? line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                if (!ReferenceEquals(process, _process)) break;
                ProcessLine(line);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The pipe closes when the child is killed; the exit handling below reports what matters.
        }
        // Judged only once stdout is drained, so a result still in the pipe is never taken for a
        // turn that died.
        try { await process.WaitForExitAsync().ConfigureAwait(false); }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException) { }
        HandleExited(process);
    }

    private void HandleExited(Process process)
    {
        bool current;
        lock (_lock) current = ReferenceEquals(process, _process);
        if (!current) return;
        int code;
        try { code = process.ExitCode; } catch (InvalidOperationException) { code = -1; }
        string stderr;
        lock (_stderr) stderr = _stderr.ToString().Trim();
        CoreDiagnostics.Log("CLAUDE_CLI", $"exited with code {code}");
        if (!_turnInProgress) return;
        _turnInProgress = false;
        if (IsAuthenticationError(stderr)) OnAuthenticationError?.Invoke();
        OnError?.Invoke($"Claude CLI exited with code {code}{(stderr.Length > 0 ? ": " + Tail(stderr, 2000) : "")}");
    }

    private void DisposeProcess()
    {
        _interruptedResults = 0;
        _stallTimer?.Dispose();
        _stallTimer = null;
        var p = _process;
        _process = null;
        _stdin = null;
        if (p == null) return;
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); }
        catch (Exception) { /* best-effort: the kill may race a normal exit */ }
        p.Dispose();
    }

    private void CheckStall()
    {
        if (!_turnInProgress || _stalled) return;
        var silent = (int)(DateTime.UtcNow - _lastOutputUtc).TotalSeconds;
        if (silent < StallThresholdSeconds) return;
        _stalled = true;
        OnStreamStalled?.Invoke(silent);
    }

    // ── Stdin ──

    public bool SendMessage(string text, List<FileAttachment>? attachments = null, bool autoStart = true)
    {
        if (!IsProcessRunning)
        {
            if (!autoStart) return false;
            try { EnsureStarted(); }
            catch (Exception ex)
            {
                OnError?.Invoke($"Failed to start Claude CLI at '{ClaudeExePath}': {ex.Message}");
                return false;
            }
        }
        _sawPartialMessages = false;
        _turnInProgress = true;
        _lastOutputUtc = DateTime.UtcNow;
        if (WriteLine(BuildUserMessage(text, attachments))) return true;
        _turnInProgress = false;
        return false;
    }

    /// <summary>One stream-json user message: the text and, per attachment, an image block or a file note.</summary>
    internal static string BuildUserMessage(string text, List<FileAttachment>? attachments)
    {
        var content = new List<object>();
        foreach (var a in attachments ?? new List<FileAttachment>())
        {
            if (a.IsImage && File.Exists(a.FilePath))
            {
                content.Add(new
                {
                    type = "image",
                    source = new { type = "base64", media_type = ImageMediaType(a.FilePath), data = Convert.ToBase64String(File.ReadAllBytes(a.FilePath)) },
                });
            }
            else
            {
                content.Add(new { type = "text", text = $"[Attached file: {a.FilePath}]" });
            }
        }
        content.Add(new { type = "text", text });
        return JsonSerializer.Serialize(new { type = "user", message = new { role = "user", content } });
    }

    private static string ImageMediaType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => "image/png",
    };

    /// <summary>Answers a <c>can_use_tool</c> control request; behavior is "allow" or "deny".</summary>
    public bool SendControlResponse(string requestId, string behavior, string? updatedInputJson = null,
        string? toolUseId = null, string? errorMessage = null)
    {
        JsonElement original;
        lock (_lock)
        {
            _pendingControlInputs.TryGetValue(requestId, out original);
            _pendingControlInputs.Remove(requestId);
        }
        return WriteLine(BuildControlResponse(requestId, behavior, updatedInputJson, toolUseId, errorMessage, original));
    }

    internal static string BuildControlResponse(string requestId, string behavior, string? updatedInputJson,
        string? toolUseId, string? errorMessage, JsonElement originalInput)
    {
        var allow = string.Equals(behavior, "allow", StringComparison.OrdinalIgnoreCase);
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("type", "control_response");
            w.WritePropertyName("response");
            w.WriteStartObject();
            w.WriteString("subtype", "success");
            w.WriteString("request_id", requestId);
            w.WritePropertyName("response");
            w.WriteStartObject();
            w.WriteString("behavior", allow ? "allow" : "deny");
            if (allow)
            {
                // The CLI runs the tool with updatedInput; without an edit it gets its own input back.
                w.WritePropertyName("updatedInput");
                if (!string.IsNullOrWhiteSpace(updatedInputJson))
                    JsonDocument.Parse(updatedInputJson).RootElement.WriteTo(w);
                else if (originalInput.ValueKind == JsonValueKind.Object)
                    originalInput.WriteTo(w);
                else
                {
                    w.WriteStartObject();
                    w.WriteEndObject();
                }
            }
            else
            {
                w.WriteString("message", string.IsNullOrEmpty(errorMessage) ? "The user denied this tool use." : errorMessage);
            }
            if (!string.IsNullOrEmpty(toolUseId)) w.WriteString("toolUseID", toolUseId);
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private bool WriteLine(string json)
    {
        StreamWriter? stdin;
        lock (_lock) stdin = _stdin;
        if (stdin == null)
        {
            OnError?.Invoke("Claude CLI is not running.");
            return false;
        }
        try
        {
            lock (_stdinLock) stdin.WriteLine(json);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            OnError?.Invoke($"Could not write to Claude CLI: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Interrupts the running turn, which ends here: the error result the CLI answers with later is
    /// dropped, so it never stands for the next turn's reply.
    /// </summary>
    public void Cancel()
    {
        if (!IsProcessRunning) return;
        var request = JsonSerializer.Serialize(new
        {
            type = "control_request",
            request_id = "interrupt-" + Guid.NewGuid().ToString("N"),
            request = new { subtype = "interrupt" },
        });
        lock (_lock)
            if (_turnInProgress) { _interruptedResults++; _turnInProgress = false; }
        if (!WriteLine(request)) StopSession();
    }

    // ── Session state ──

    /// <summary>Binds this service to a stored CLI session; the next start resumes it.</summary>
    public void RestoreSession(string sessionId)
    {
        StopSession();
        SessionId = sessionId;
    }

    /// <summary>
    /// Forgets the CLI session id (after a compaction) and stops an idle child, so the next message starts a
    /// fresh CLI conversation; a turn in flight is not interrupted.
    /// </summary>
    public void ClearSessionForContextRebuild()
    {
        if (!_turnInProgress) StopSession();
        SessionId = null;
    }

    public void ResetSessionSync()
    {
        StopSession();
        SessionId = null;
        ClearFileSnapshots();
        lock (_lock) _backgroundTasks.Clear();
    }

    public Task ResetSessionAsync() => Task.Run(ResetSessionSync);

    /// <summary>Stops the child; the session id stays, so the next message resumes it.</summary>
    public void StopSession()
    {
        _turnInProgress = false;
        lock (_lock) DisposeProcess();
    }

    public Task StopSessionAsync() => Task.Run(StopSession);

    // ── One-shot ──

    public Task<string?> RunOneShotAsync(string prompt, string? systemPrompt = null, CancellationToken ct = default)
        => RunOneShotAsync(prompt, systemPrompt, null, ct);

    /// <summary>A tool-free single turn; returns the answer text, or null on timeout or failure.</summary>
    public async Task<string?> RunOneShotAsync(string prompt, string? systemPrompt, string? modelCliValue, CancellationToken ct = default)
    {
        try
        {
            var output = await ClaudeCliOneShotRunner.RunAsync(ClaudeExePath, BuildOneShotArguments(systemPrompt, modelCliValue ?? ModelOverride),
                prompt, Directory.Exists(WorkingDirectory) ? WorkingDirectory : Environment.CurrentDirectory,
                OneShotTimeoutSeconds, "one-shot", ct).ConfigureAwait(false);
            return ReadOneShotResult(output);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CLAUDE_ONESHOT", $"one-shot failed: {ex.Message}");
            if (ex is ClaudeCliExitException exit && IsAuthenticationError(exit.Stderr + "\n" + exit.Stdout))
                OnAuthenticationError?.Invoke();
            return null;
        }
    }

    internal static List<string> BuildOneShotArguments(string? systemPrompt, string? model)
    {
        var args = new List<string> { "-p", "--output-format", "json", "--max-turns", ClaudeCliOneShotRunner.ToolFreeMaxTurns };
        args.AddRange(ClaudeCliOneShotRunner.NoToolsArgs);
        if (!string.IsNullOrWhiteSpace(model)) args.AddRange(new[] { "--model", model! });
        if (!string.IsNullOrWhiteSpace(systemPrompt)) args.AddRange(new[] { "--system-prompt", systemPrompt! });
        return args;
    }

    /// <summary>
    /// The answer of a one-shot's json result, whose token usage is raised as <see cref="OnOneShotCompleted"/>;
    /// output that is not such a result (a wrapper that prints plain text) is the answer itself.
    /// </summary>
    private string ReadOneShotResult(string output)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(output); }
        catch (JsonException) { return output.Trim(); }
        using (doc)
        {
            var root = doc.RootElement;
            if (Str(root, "type") != "result") return output.Trim();
            var usage = root.TryGetProperty("usage", out var u) ? u : default;
            var model = root.TryGetProperty("modelUsage", out var mu) && mu.ValueKind == JsonValueKind.Object
                ? mu.EnumerateObject().Select(m => m.Name).FirstOrDefault() : null;
            var text = Str(root, "result") ?? "";
            OnOneShotCompleted?.Invoke(new ResultData(Str(root, "session_id"), model, Int(usage, "input_tokens"),
                Int(usage, "output_tokens"), Int(usage, "cache_read_input_tokens"), Int(usage, "cache_creation_input_tokens"),
                0, 0, 0, 0, 0, IsError: false, RetryTokenDelta: null, ResultText: text));
            return text.Trim();
        }
    }

    /// <summary>
    /// Liveness probe of one model (the probe <see cref="ModelFailoverService"/> is built with): a
    /// tiny tool-free turn on <paramref name="cliValue"/>. An answer is Alive; a refusal of the model
    /// itself (unknown, retired, no access) is Dead; overload, rate limit, timeout or anything
    /// else says nothing about the model and is Ambiguous.
    /// </summary>
    public async Task<ModelHealth> ProbeModelAsync(string cliValue, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            await ClaudeCliOneShotRunner.RunAsync(ClaudeExePath, BuildOneShotArguments(null, cliValue), "Reply with OK.",
                Directory.Exists(WorkingDirectory) ? WorkingDirectory : Environment.CurrentDirectory,
                Math.Max(1, (int)timeout.TotalSeconds), "model probe", ct).ConfigureAwait(false);
            return ModelHealth.Alive;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return ClassifyProbeFailure(ex);
        }
    }

    private static readonly Regex ModelRefusedPattern = new(
        @"not_found_error|model[^\n]{0,60}(?:not found|(?:does|may) not exist|is not available|not supported|deprecated|retired)|invalid model|unknown model|\b404\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static ModelHealth ClassifyProbeFailure(Exception ex)
    {
        if (ex is not ClaudeCliExitException exit || ClaudeCliErrors.IsRateLimitError(ex)) return ModelHealth.Ambiguous;
        return ModelRefusedPattern.IsMatch(exit.Stderr + "\n" + exit.Stdout) ? ModelHealth.Dead : ModelHealth.Ambiguous;
    }

    // ── File snapshots ──

    public string? GetFileSnapshot(string filePath)
    {
        lock (_lock) return _fileSnapshots.TryGetValue(FullPath(filePath), out var s) ? s : null;
    }

    public void ClearFileSnapshots()
    {
        lock (_lock) _fileSnapshots.Clear();
    }

    private string FullPath(string path) =>
        Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(WorkingDirectory ?? Environment.CurrentDirectory, path));

    private static string Fingerprint(string fullPath)
    {
        try
        {
            if (!File.Exists(fullPath)) return "";
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(fullPath)));
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    // ── Stream parsing ──

    /// <summary>Handles one stdout line of the CLI's stream-json output.</summary>
    internal void ProcessLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        _lastOutputUtc = DateTime.UtcNow;
        if (_stalled)
        {
            _stalled = false;
            OnStreamResumed?.Invoke();
        }
        JsonDocument doc;
        try { doc = JsonDocument.Parse(line); }
        catch (JsonException)
        {
            CoreDiagnostics.Log("CLAUDE_CLI", "non-JSON stdout: " + Tail(line, 300));
            return;
        }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            switch (Str(root, "type"))
            {
                case "system": HandleSystem(root); break;
                case "stream_event":
                    if (root.TryGetProperty("event", out var ev)) HandleStreamEvent(ev);
                    break;
                case "assistant": HandleAssistant(root); break;
                case "user": HandleUser(root); break;
                case "result": HandleResult(root); break;
                case "control_request": HandleControlRequest(root); break;
            }
        }
    }

    private void HandleSystem(JsonElement root)
    {
        switch (Str(root, "subtype"))
        {
            case "init":
                SessionId = Str(root, "session_id") ?? SessionId;
                _currentModel = Str(root, "model") ?? _currentModel;
                var tools = root.TryGetProperty("tools", out var t) && t.ValueKind == JsonValueKind.Array
                    ? t.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                    : new List<string>();
                OnSessionStarted?.Invoke(SessionId ?? "", _currentModel ?? "", tools);
                break;
            case "api_retry":
                OnApiRetry?.Invoke(Int(root, "attempt"), Int(root, "max_retries"),
                    root.TryGetProperty("error_status", out var es) && es.ValueKind == JsonValueKind.Number ? es.GetInt32() : null,
                    root.TryGetProperty("retry_delay_ms", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : 0,
                    Str(root, "error"));
                break;
            case "compact_boundary":
                var trigger = root.TryGetProperty("compact_metadata", out var cm) ? Str(cm, "trigger") : null;
                OnCompactionDetected?.Invoke(trigger is null ? "Conversation compacted" : $"Conversation compacted ({trigger})");
                break;
            case "task_started":
            case "task_progress":
            case "task_notification":
                HandleTask(root);
                break;
            default:
                var message = Str(root, "message") ?? Str(root, "content");
                if (!string.IsNullOrEmpty(message)) OnSystemNotification?.Invoke(message);
                break;
        }
    }

    private void HandleTask(JsonElement root)
    {
        var id = Str(root, "task_id") ?? "";
        if (id.Length == 0) return;
        CliBackgroundTask task;
        List<CliBackgroundTask> snapshot;
        var subtype = Str(root, "subtype");
        lock (_lock)
        {
            if (!_backgroundTasks.TryGetValue(id, out task!))
            {
                task = new CliBackgroundTask
                {
                    TaskId = id,
                    Kind = Str(root, "task_type") == "local_bash" ? CliBackgroundTaskKind.BackgroundScript : CliBackgroundTaskKind.Subagent,
                    Description = Str(root, "description"),
                    SubagentType = Str(root, "subagent_type"),
                    Status = "running",
                    StartedUtc = DateTime.UtcNow,
                };
                _backgroundTasks[id] = task;
            }
            snapshot = _backgroundTasks.Values.ToList();
        }
        switch (subtype)
        {
            case "task_started":
                OnBackgroundTaskStarted?.Invoke(task);
                break;
            case "task_progress":
                var usage = root.TryGetProperty("usage", out var u) ? u : root;
                int? tokens = OptInt(usage, "total_tokens"), uses = OptInt(usage, "tool_uses");
                double? duration = usage.TryGetProperty("duration_ms", out var dm) && dm.ValueKind == JsonValueKind.Number ? dm.GetDouble() : null;
                var lastTool = Str(root, "last_tool_name");
                task.TotalTokens = tokens ?? task.TotalTokens;
                task.ToolUses = uses ?? task.ToolUses;
                task.DurationMs = duration.HasValue ? (long)duration.Value : task.DurationMs;
                task.LastToolName = lastTool ?? task.LastToolName;
                OnBackgroundTaskProgress?.Invoke(id, tokens, uses, duration, lastTool);
                break;
            case "task_notification":
                task.Status = Str(root, "status") ?? "completed";
                task.OutputFile = Str(root, "output_file") ?? task.OutputFile;
                task.Summary = Str(root, "summary") ?? task.Summary;
                OnBackgroundTaskUpdated?.Invoke(id, task.Status, DateTime.UtcNow.ToString("O"));
                OnBackgroundTaskNotification?.Invoke(id, Str(root, "tool_use_id") ?? "", task.Status,
                    task.OutputFile ?? "", task.Summary ?? "");
                break;
        }
        OnBackgroundTasksChanged?.Invoke(snapshot);
    }

    private void HandleStreamEvent(JsonElement ev)
    {
        _sawPartialMessages = true;
        switch (Str(ev, "type"))
        {
            case "message_start":
                if (!ev.TryGetProperty("message", out var msg)) break;
                _currentModel = Str(msg, "model") ?? _currentModel;
                var usage = msg.TryGetProperty("usage", out var u) ? u : default;
                _lastCallInput = Int(usage, "input_tokens");
                _lastCallCacheRead = Int(usage, "cache_read_input_tokens");
                _lastCallCacheCreation = Int(usage, "cache_creation_input_tokens");
                _lastCallOutput = 0;
                OnMessageStarted?.Invoke(_currentModel ?? "", _lastCallInput, _lastCallCacheRead, _lastCallCacheCreation);
                break;
            case "content_block_start":
                if (ev.TryGetProperty("content_block", out var block) && Str(block, "type") == "text")
                    OnTextBlockStart?.Invoke();
                break;
            case "content_block_delta":
                if (!ev.TryGetProperty("delta", out var delta)) break;
                switch (Str(delta, "type"))
                {
                    case "text_delta": OnTextDelta?.Invoke(Str(delta, "text") ?? ""); break;
                    case "thinking_delta": OnThinkingDelta?.Invoke(Str(delta, "thinking") ?? ""); break;
                }
                break;
            case "message_delta":
                if (ev.TryGetProperty("usage", out var du)) _lastCallOutput = Int(du, "output_tokens");
                break;
        }
    }

    private void HandleAssistant(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var msg) || !msg.TryGetProperty("content", out var content)
            || content.ValueKind != JsonValueKind.Array) return;
        foreach (var block in content.EnumerateArray())
        {
            switch (Str(block, "type"))
            {
                // Text and thinking already arrived as deltas when partial messages are on.
                case "text" when !_sawPartialMessages:
                    OnTextBlockStart?.Invoke();
                    OnTextDelta?.Invoke(Str(block, "text") ?? "");
                    break;
                case "thinking" when !_sawPartialMessages:
                    OnThinkingDelta?.Invoke(Str(block, "thinking") ?? "");
                    break;
                case "tool_use":
                    var name = Str(block, "name") ?? "";
                    var id = Str(block, "id") ?? "";
                    var input = block.TryGetProperty("input", out var i) ? i : default;
                    lock (_lock)
                    {
                        _toolNames[id] = name;
                        if (FileEditTools.Contains(name) && input.ValueKind == JsonValueKind.Object
                            && (Str(input, "file_path") ?? Str(input, "notebook_path")) is { Length: > 0 } path)
                        {
                            var full = FullPath(path);
                            _toolFiles[id] = full;
                            _fileSnapshots.TryAdd(full, Fingerprint(full));
                        }
                    }
                    OnToolUseStarted?.Invoke(name, id, input.ValueKind == JsonValueKind.Undefined ? "{}" : input.GetRawText());
                    break;
            }
        }
    }

    private void HandleUser(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var msg) || !msg.TryGetProperty("content", out var content)
            || content.ValueKind != JsonValueKind.Array) return;
        foreach (var block in content.EnumerateArray())
        {
            if (Str(block, "type") != "tool_result") continue;
            var id = Str(block, "tool_use_id") ?? "";
            string name;
            string? file;
            lock (_lock)
            {
                name = _toolNames.TryGetValue(id, out var n) ? n : "";
                _toolFiles.Remove(id, out file);
            }
            OnToolResult?.Invoke(name, id, ToolResultText(block));
            if (file == null) continue;
            var now = Fingerprint(file);
            bool changed;
            lock (_lock)
            {
                changed = !_fileSnapshots.TryGetValue(file, out var before) || before != now;
                _fileSnapshots[file] = now;
            }
            if (changed) OnFileChanged?.Invoke(file);
        }
    }

    private static string ToolResultText(JsonElement block)
    {
        if (!block.TryGetProperty("content", out var c)) return "";
        if (c.ValueKind == JsonValueKind.String) return c.GetString() ?? "";
        if (c.ValueKind != JsonValueKind.Array) return c.GetRawText();
        var sb = new StringBuilder();
        foreach (var part in c.EnumerateArray())
        {
            if (Str(part, "type") == "text")
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(Str(part, "text"));
            }
        }
        return sb.ToString();
    }

    private void HandleResult(JsonElement root)
    {
        lock (_lock)
        {
            if (_interruptedResults > 0) { _interruptedResults--; return; }
            _turnInProgress = false;
        }
        _stalled = false;
        SessionId = Str(root, "session_id") ?? SessionId;
        var isError = root.TryGetProperty("is_error", out var ie) && ie.ValueKind == JsonValueKind.True;
        var text = Str(root, "result");
        var usage = root.TryGetProperty("usage", out var u) ? u : default;
        var contextWindow = 0;
        if (root.TryGetProperty("modelUsage", out var mu) && mu.ValueKind == JsonValueKind.Object)
        {
            foreach (var m in mu.EnumerateObject())
                contextWindow = Math.Max(contextWindow, Int(m.Value, "contextWindow"));
        }
        if (isError && text != null)
        {
            if (IsAuthenticationError(text)) OnAuthenticationError?.Invoke();
            else if (ClaudeCliErrors.IsRateLimitError(new Exception(text))) OnRateLimitDetected?.Invoke();
        }
        OnCompleted?.Invoke(new ResultData(
            SessionId, _currentModel, Int(usage, "input_tokens"), Int(usage, "output_tokens"),
            Int(usage, "cache_read_input_tokens"), Int(usage, "cache_creation_input_tokens"), contextWindow,
            _lastCallInput, _lastCallCacheRead, _lastCallCacheCreation, _lastCallOutput,
            IsError: isError, RetryTokenDelta: null, ResultText: text));
    }

    private void HandleControlRequest(JsonElement root)
    {
        var requestId = Str(root, "request_id") ?? "";
        if (!root.TryGetProperty("request", out var req) || Str(req, "subtype") != "can_use_tool") return;
        var toolName = Str(req, "tool_name") ?? "";
        var toolUseId = Str(req, "tool_use_id") ?? "";
        var input = req.TryGetProperty("input", out var i) ? i.Clone() : default;
        lock (_lock) _pendingControlInputs[requestId] = input;
        if (OnControlRequest == null)
        {
            // Nobody can answer: deny at once rather than leave the CLI waiting.
            SendControlResponse(requestId, "deny", null, toolUseId, "No one is available to approve this tool use.");
            return;
        }
        OnControlRequest.Invoke(requestId, toolName, toolUseId, input);
    }

    // ── Classification ──

    private static readonly Regex AuthErrorPattern = new(
        @"authentication_error|invalid (?:x-)?api[ _-]?key|please run /login|not logged in|oauth token (?:has )?expired|" +
        @"\b401\b.{0,40}unauthori[sz]ed|unauthori[sz]ed.{0,40}\b401\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True when CLI output says the account is not signed in or its credentials were refused.</summary>
    public static bool IsAuthenticationError(string? text) =>
        !string.IsNullOrEmpty(text) && AuthErrorPattern.IsMatch(text);

    // ── JSON helpers ──

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static int Int(JsonElement e, string name) => OptInt(e, name) ?? 0;

    private static int? OptInt(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var i) ? i : null;

    private static string Tail(string s, int max) => s.Length <= max ? s : s[^max..];
}

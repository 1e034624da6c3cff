using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// The core of the relay client: the connection to the relay (whose address is this machine's
/// mesh enrollment, the same setting the mesh client reads), the receive loop, and the handlers
/// the dispatch names that the other parts don't hold.
/// </summary>
public sealed partial class RelayClientService
{
    private const int MaxMessageLength = 100_000;
    private static readonly TimeSpan SafetyTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(10);

    private static readonly HashSet<string> WindowsReservedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "CON", "PRN", "AUX", "NUL",
        "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9",
    };

    /// <summary>Folders and files the explorer tree leaves out.</summary>
    private static readonly HashSet<string> HiddenNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".vs", ".idea", "node_modules", "bin", "obj",
    };

    /// <summary>File kinds the explorer tree leaves out (the same lists as the daemon's MeshExplorerService).</summary>
    private static readonly HashSet<string> HiddenExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".suo", ".user", ".pdb",
    };

    private sealed record RawAttachment(string Name, string Data, string? Type);

    private readonly CloudAuthService _cloudAuth;
    private readonly ITabHost _tabHost;
    private readonly ChatHistoryService _chatHistory;
    private readonly IUiDispatcher _ui;
    private readonly NotepadFileStore _notepad = new();
    private readonly DevKbService _kb = new();
    private readonly DeployScriptService _deployScripts = new();
    private readonly MeshRouter _meshRouter = new();

    private readonly object _lock = new();
    private readonly object _handlerLock = new();
    private readonly HashSet<Task> _activeHandlers = new();
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _targetedSendLocks = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _runningDeploys = new();
    private readonly ConcurrentDictionary<string, (int Count, object Data)> _tabMessagesCache = new();
    private readonly CancellationTokenSource _targetedSendCts = new();
    /// <summary>The desktop has no media cache wired, so v2 media references are ignored (text and base64 attachments still go).</summary>
    private readonly Func<List<MediaAttachmentRef>, CancellationToken, Task<List<FileAttachment>?>>? _mediaResolver = null;

    private Channel<string> _sendChannel = Channel.CreateBounded<string>(1000);
    private CancellationTokenSource? _cts;
    private ClientWebSocket? _ws;
    private int _disposed;
    private int _isActiveProcessing;
    private int _processingGeneration;
    private string? _activeProcessingChatId;
    private CancellationTokenSource? _safetyTimerCts;

    // ---- what the handlers reach in the host: wired by WireHost (RelayClientService.Host.cs) ----

    private Func<IChatBackend?> _activeCli = () => null;
    private Func<AccountService?> _accountServiceProvider = () => null;
    private Func<BacklogService?> _backlogProvider = () => null;
    private Func<IPlanningStarter?> _plannerProvider = () => null;
    private Func<PipeApiServer?> _pipeProvider = () => null;
    private Func<IEnumerable<(string, string, bool)>>? _tabsProvider;
    private Func<string, IChatSession?> _findSession = _ => null;
    private Func<string, Task<IChatBackend?>>? _sessionCliProvider;
    private Func<string, string, List<FileAttachment>?, List<MediaAttachmentRef>?, Task<(string? error, bool queued)>>? _sendToSessionAction;
    private Func<string, bool> _switchToChat = _ => false;
    private Func<string, string?, string?, bool> _restoreChat = (_, _, _) => false;
    private readonly Func<IEnumerable<ISubChatItem>> _subChatItemsProvider;

    private IChatBackend? _cli => _activeCli();
    private AccountService? _accountService => _accountServiceProvider();
    private BacklogService? _backlog => _backlogProvider();
    private IPlanningStarter? _planner => _plannerProvider();

    public event Action<string>? OnError;

    /// <summary>Runs a message from the phone in the active chat (text, attachments).</summary>
    public Func<string, List<FileAttachment>?, Task>? OnRemoteMessageReceived { get; set; }

    public RelayClientService(CloudAuthService cloudAuth, ITabHost tabHost, ChatHistoryService chatHistory, IUiDispatcher ui)
    {
        _cloudAuth = cloudAuth;
        _tabHost = tabHost;
        _chatHistory = chatHistory;
        _ui = ui;
        _subChatItemsProvider = () => _tabHost.GlobalSubChatItems;
        new MeshSettingsService().Register(_meshRouter);
        new MeshUsageService().Register(_meshRouter);
        WireHost();
    }

    /// <summary>Hands the handlers the desktop host's chats and services (in the host part).</summary>
    partial void WireHost();

    public bool IsConnected => _ws?.State == WebSocketState.Open;

    /// <summary>The mesh router the forwarded commands run on; the host registers its own mesh services on it.</summary>
    internal MeshRouter MeshRouter => _meshRouter;

    private static bool IsValidChatId(string chatId) => ChatHistoryService.IsValidId(chatId);

    private static bool CanDeleteFeature(BacklogFeature f) => f.Status != FeatureStatus.InProgress;

    // ---- connection ----

    /// <summary>Starts the connection loop (remote access on).</summary>
    public void Enable()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        lock (_lock)
        {
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            CleanupOrphanedAttachmentFiles();
            _ = Task.Run(() => ConnectLoop(ct));
        }
    }

    /// <summary>Stops the connection (remote access off).</summary>
    public void Disable()
    {
        CancellationTokenSource? cts;
        lock (_lock) { cts = _cts; _cts = null; }
        CancelAndDispose(cts);
        CancelSafetyTimers();
        Interlocked.Exchange(ref _isActiveProcessing, 0);
        _activeProcessingChatId = null;
    }

    public void Reconnect()
    {
        Disable();
        Enable();
    }

    private async Task ConnectLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await ConnectOnce(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { OnError?.Invoke($"Relay connection error: {ex.Message}"); }
            try { await Task.Delay(ReconnectDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ConnectOnce(CancellationToken ct)
    {
        var enrollment = RelayEnrollment.LoadOrNull(Path.Combine(AppPaths.StateRoot, "QuaraLia", "mesh"));
        var relayKey = _cloudAuth.RelayKey;
        if (enrollment == null || string.IsNullOrEmpty(enrollment.RelayUrl) || !_cloudAuth.IsAuthenticated || string.IsNullOrEmpty(relayKey))
            throw new InvalidOperationException("not signed in or this machine is not enrolled with a relay");

        // As the mesh client link builds its socket address: http maps to ws and https to wss, and
        // the relay's base path is kept. The phone link is keyed by this account's relay key.
        var relayUri = new Uri(enrollment.RelayUrl, UriKind.Absolute);
        var uri = new UriBuilder(relayUri)
        {
            Scheme = relayUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = relayUri.AbsolutePath.TrimEnd('/') + "/api/relay/desktop",
            Query = "key=" + Uri.EscapeDataString(relayKey),
        }.Uri;

        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Authorization", "Bearer " + _cloudAuth.GetBearerToken());
        await ws.ConnectAsync(uri, ct);

        var channel = Channel.CreateBounded<string>(1000);
        lock (_lock) { _sendChannel = channel; _ws = ws; }
        using var loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var sendTask = SendLoop(ws, channel, loopCts.Token);
        try { await ReceiveLoop(ws, loopCts.Token); }
        finally
        {
            loopCts.Cancel();
            await sendTask;
            lock (_lock) { if (_ws == ws) _ws = null; }
            // A turn still running when the link drops is released so the next one is not refused.
            if (Volatile.Read(ref _isActiveProcessing) != 0) ReportSendFailure("Relay connection lost");
            if (ws.State == WebSocketState.Open)
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch { }
        }
    }

    private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            if (result.MessageType == WebSocketMessageType.Text)
                await HandleIncomingMessage(json);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Disable();
        foreach (var cts in _runningDeploys.Values) CancelAndDispose(cts);
        CancelAndDispose(_targetedSendCts);
        Task[] handlers;
        lock (_handlerLock) handlers = _activeHandlers.ToArray();
        try { Task.WaitAll(handlers, TimeSpan.FromSeconds(2)); } catch { }
    }

    // ---- the active-chat turn ----

    private void CancelSafetyTimers() => CancelAndDispose(Interlocked.Exchange(ref _safetyTimerCts, null));

    private async Task ProcessActiveSendAsync(Func<string, List<FileAttachment>?, Task> handler, string text, string? msgId,
        string? chatId, List<RawAttachment>? rawAttachments, List<MediaAttachmentRef>? mediaRefs,
        CancellationTokenSource timerCts, CancellationToken timerCt, int gen)
    {
        List<FileAttachment>? attachments = null;
        if (rawAttachments != null)
        {
            var (materialized, failedNames) = MaterializeAttachments(rawAttachments);
            attachments = materialized;
            if (failedNames.Count > 0)
                TrySend("chat.warning", new { text = $"{failedNames.Count} attachment(s) failed to process" });
        }

        var cli = _cli;
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string> onText = t => TrySend("chat.textDelta", new { text = t, chatId });
        Action<string, string, string> onTool = (name, uid, input) => TrySend("chat.toolUse", new { name, uid, input, chatId });
        Action<ResultData> onDone = _ => done.TrySetResult(false);
        Action<string> onErr = msg => { TrySend("chat.error", new { text = msg, chatId }); done.TrySetResult(true); };
        if (cli != null)
        {
            cli.OnTextDelta += onText;
            cli.OnToolUseStarted += onTool;
            cli.OnCompleted += onDone;
            cli.OnError += onErr;
        }
        try
        {
            using var reg = timerCt.Register(() => done.TrySetResult(true));
            timerCts.CancelAfter(SafetyTimeout);
            await handler(text, attachments);
            if (cli == null) done.TrySetResult(false);
            var aborted = await done.Task;
            if (chatId != null) InvalidateTabMessagesCache(chatId);
            TrySend("chat.completed", new { aborted, chatId });
        }
        catch (Exception ex)
        {
            TrySend("chat.error", new { text = string.IsNullOrWhiteSpace(ex.Message) ? "Send failed" : ex.Message, msgId, chatId });
            TrySend("chat.messageReverted", new { text, msgId, chatId });
        }
        finally
        {
            if (cli != null)
            {
                cli.OnTextDelta -= onText;
                cli.OnToolUseStarted -= onTool;
                cli.OnCompleted -= onDone;
                cli.OnError -= onErr;
            }
            // Only the turn that still owns the lock releases it (see _processingGeneration).
            if (Volatile.Read(ref _processingGeneration) == gen)
            {
                Interlocked.CompareExchange(ref _safetyTimerCts, null, timerCts);
                Interlocked.Exchange(ref _isActiveProcessing, 0);
                _activeProcessingChatId = null;
            }
            CancelAndDispose(timerCts);
            CleanupAttachmentTempFiles(attachments);
        }
    }

    /// <summary>Writes base64 attachments to temp files; returns the files and the names that failed.</summary>
    private static (List<FileAttachment>? Files, List<string> FailedNames) MaterializeAttachments(List<RawAttachment> raw)
    {
        var dir = Path.Combine(Path.GetTempPath(), "QuaraLia", "relay-attachments");
        Directory.CreateDirectory(dir);
        var files = new List<FileAttachment>();
        var failed = new List<string>();
        foreach (var att in raw)
        {
            try
            {
                var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(att.Name));
                File.WriteAllBytes(path, Convert.FromBase64String(att.Data));
                files.Add(new FileAttachment { FilePath = path, FileName = Path.GetFileName(att.Name) });
            }
            catch (Exception) { failed.Add(att.Name); }
        }
        return (files.Count > 0 ? files : null, failed);
    }

    private static async Task<string> RunGitDiffAsync(string workingDirectory, string arguments)
    {
        var psi = new ProcessStartInfo("git", arguments)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("git did not start");
        var output = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return await output;
    }

    // ---- tabs ----

    private (string chatId, string title, bool isActive)[] ListTabs() =>
        _tabsProvider == null ? [] : _ui.Invoke(() => _tabsProvider().ToArray());

    private void HandleListTabs(string? id)
    {
        var tabs = ListTabs().Select(t => new { chatId = t.chatId, title = t.title, isActive = t.isActive }).ToArray();
        SendResponse(id, true, new { tabs });
    }

    private async Task HandleSwitchTab(string? id, JsonElement? payload)
    {
        var chatId = GetString(payload, "chatId");
        if (string.IsNullOrEmpty(chatId)) { SendResponse(id, false, error: "chatId required"); return; }
        bool found = await _ui.InvokeAsync(() => _switchToChat(chatId));
        SendResponse(id, found, error: found ? null : "Chat not found");
    }

    private async Task HandleGetTabMessages(string? id, JsonElement? payload)
    {
        var chatId = GetString(payload, "chatId");
        if (string.IsNullOrEmpty(chatId)) { SendResponse(id, false, error: "chatId required"); return; }
        var data = await _ui.InvokeAsync(() =>
        {
            var session = _findSession(chatId);
            if (session == null) return null;
            // The list is rebuilt only when the chat has gained or lost messages since the last read.
            if (_tabMessagesCache.TryGetValue(chatId, out var cached) && cached.Count == session.Messages.Count)
                return cached.Data;
            object messages = new
            {
                chatId,
                messages = session.Messages.TakeLast(100).Select(m => new { role = m.Role.ToString(), text = m.Text }).ToArray(),
            };
            _tabMessagesCache[chatId] = (session.Messages.Count, messages);
            return messages;
        });
        SendResponse(id, data != null, data, data != null ? null : "Chat not found");
    }

    private void InvalidateTabMessagesCache(string chatId) => _tabMessagesCache.TryRemove(chatId, out _);

    private void HandleRestoreSession(string? id, JsonElement? payload)
    {
        var sessionId = GetString(payload, "sessionId") ?? GetString(payload, "chatId");
        if (string.IsNullOrEmpty(sessionId) || !IsValidChatId(sessionId)) { SendResponse(id, false, error: "Invalid sessionId"); return; }
        var entry = _chatHistory.Load(sessionId);
        if (entry == null) { SendResponse(id, false, error: "Session not found"); return; }
        bool restored = _ui.Invoke(() => _restoreChat(sessionId, entry.ProjectPath, entry.Title));
        SendResponse(id, restored, restored ? new { chatId = sessionId } : null, restored ? null : "No chat tab to restore into");
    }

    private Task HandleStateSnapshotAsync(string? id)
    {
        var tabs = ListTabs().Select(t => new { chatId = t.chatId, title = t.title, isActive = t.isActive }).ToArray();
        SendResponse(id, true, new
        {
            tabs,
            isProcessing = Volatile.Read(ref _isActiveProcessing) != 0,
            activeProcessingChatId = _activeProcessingChatId,
            projectPath = _cli?.WorkingDirectory,
        });
        return Task.CompletedTask;
    }

    // ---- team ----

    private void HandleTeamAddTask(string? id, JsonElement? payload) => ForwardToPipe(id, "team.addTask", payload);
    // The phone names the task featureId; the pipe's handlers read it as id.
    private void HandleTeamAnswerQuestion(string? id, JsonElement? payload) => ForwardToPipe(id, "team.answerQuestion",
        JsonSerializer.SerializeToElement(new { id = GetString(payload, "featureId") ?? GetString(payload, "id"), answer = GetString(payload, "answer") }));
    private void HandleTeamCancelTask(string? id, JsonElement? payload) => ForwardToPipe(id, "team.cancelTask",
        JsonSerializer.SerializeToElement(new { id = GetString(payload, "featureId") ?? GetString(payload, "id") }));

    /// <summary>The backlog's tasks, as the daemon's team.getState lists them.</summary>
    private void HandleTeamGetState(string? id)
    {
        var backlog = _backlog;
        if (backlog == null) { SendResponse(id, false, error: "Backlog not available"); return; }
        var features = backlog.GetFeatures(null).Select(f => new
        {
            id = f.Id,
            projectPath = f.ProjectPath,
            title = f.Title,
            status = f.Status.ToString(),
            priority = f.Priority,
            plannerQuestion = f.PlannerQuestion,
            errorSummary = f.ErrorSummary,
        }).ToArray();
        SendResponse(id, true, new { features });
    }

    /// <summary>Start, pause, resume or stop the team: the whole pipeline, or one project when projectPath is given.</summary>
    private void HandleTeamPauseResume(string? id, JsonElement? payload)
    {
        var projectPath = GetString(payload, "projectPath");
        bool project = !string.IsNullOrWhiteSpace(projectPath);
        var action = GetString(payload, "action");
        var command = action switch
        {
            "start" or "resume" => project ? "orchestrator.resumeProject" : "orchestrator." + action,
            "pause" => project ? "orchestrator.pauseProject" : "orchestrator.softPause",
            "stop" => project ? "orchestrator.stopProject" : "orchestrator.stop",
            _ => null,
        };
        if (command == null) { SendResponse(id, false, error: $"Unknown action: {action}"); return; }
        ForwardToPipe(id, command, JsonSerializer.SerializeToElement(new { projectPath, mode = "soft" }));
    }

    private void HandleTeamApprovePlan(string? id, JsonElement? payload)
    {
        var backlog = _backlog;
        if (backlog == null) { SendResponse(id, false, error: "Backlog not available"); return; }
        var featureId = GetString(payload, "featureId");
        if (string.IsNullOrEmpty(featureId)) { SendResponse(id, false, error: "featureId required"); return; }
        var feature = backlog.GetFeatureById(featureId);
        if (feature == null) { SendResponse(id, false, error: "Feature not found"); return; }
        if (feature.Status != FeatureStatus.PlanReady)
        { SendResponse(id, false, error: $"Cannot approve: feature is in {feature.Status} status"); return; }
        backlog.MarkFeatureStatus(featureId, FeatureStatus.PlanApproved);
        SendResponse(id, true);
    }

    // ---- inbox, settings, usage, anomalies: the desktop's pipe and the daemon's mesh services ----

    private void HandleInboxList(string? id, JsonElement? payload) => ForwardToPipe(id, "inbox.list", payload);
    private void HandleInboxCancel(string? id, JsonElement? payload) => ForwardToPipe(id, "inbox.cancel", payload);
    private void HandleInboxListAll(string? id) => ForwardToPipe(id, "inbox.listAll", null);
    private void HandleInboxDismiss(string? id, JsonElement? payload) => ForwardToPipe(id, "inbox.dismiss", payload);
    private void HandleAnomalyReport(string? id, JsonElement? payload) => ForwardToPipe(id, "anomaly.report", payload);
    private void HandleSettingsGet(string? id) => ForwardToMesh(id, "settings.get", null);
    private void HandleSettingsUpdate(string? id, JsonElement? payload) => ForwardToMesh(id, "settings.update", payload);
    private void HandleUsageGet(string? id) => ForwardToMesh(id, "usage.get", null);

    private static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement;

    private void ForwardToPipe(string? id, string command, JsonElement? payload)
    {
        var pipe = _pipeProvider();
        if (pipe == null) { SendResponse(id, false, error: "Pipe API not available"); return; }
        Track(Task.Run(async () =>
        {
            try { SendResponse(id, true, await pipe.DispatchLocalCommandAsync(command, payload?.Clone() ?? EmptyObject)); }
            catch (Exception ex) { SendResponse(id, false, error: ex.Message); }
        }));
    }

    private void ForwardToMesh(string? id, string method, JsonElement? payload)
    {
        var frame = new MeshCommandFrame { Id = id ?? "", Method = method, Params = payload?.Clone() };
        Track(Task.Run(async () =>
        {
            var result = await _meshRouter.DispatchAsync(frame, new MeshConnectionContext { IsAuthenticated = true });
            SendResponse(id, result.Ok, result.Data, result.Error?.Message);
        }));
    }

    private void Track(Task task)
    {
        lock (_handlerLock) _activeHandlers.Add(task);
        _ = task.ContinueWith(_ => { lock (_handlerLock) _activeHandlers.Remove(task); }, TaskContinuationOptions.ExecuteSynchronously);
    }

    // ---- deploy ----

    private async Task HandleDeployRun(string? id, JsonElement? payload)
    {
        var name = GetString(payload, "name");
        var script = _deployScripts.LoadDeployScripts().FirstOrDefault(s => s.Name == name
            && (GetString(payload, "project") is not { Length: > 0 } p || s.Project == p));
        if (script == null) { SendResponse(id, false, error: "Script not found"); return; }
        var cts = new CancellationTokenSource();
        if (!_runningDeploys.TryAdd(script.Name, cts)) { cts.Dispose(); SendResponse(id, false, error: "Script already running"); return; }
        try
        {
            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + script.Command + "\"");
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            if (Directory.Exists(script.Project)) psi.WorkingDirectory = script.Project;
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start process");
            SendResponse(id, true, new { name = script.Name, started = true });
            _deployScripts.MarkScriptRun(script.Name, script.Project);
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            try { await process.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch { } }
            var output = await stdout + await stderr;
            TrySend("deploy.finished", new
            {
                name = script.Name,
                exitCode = process.HasExited ? process.ExitCode : -1,
                cancelled = cts.IsCancellationRequested,
                output = output.Length > 20000 ? output[^20000..] : output,
            });
        }
        catch (Exception ex)
        {
            OnError?.Invoke("Deploy run error: " + ex.Message);
            SendResponse(id, false, error: "Deploy run failed");
        }
        finally
        {
            _runningDeploys.TryRemove(script.Name, out _);
            cts.Dispose();
        }
    }

    private void HandleDeployCancel(string? id, JsonElement? payload)
    {
        var name = GetString(payload, "name");
        if (name != null && _runningDeploys.TryGetValue(name, out var cts))
        {
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            SendResponse(id, true);
        }
        else SendResponse(id, false, error: "Script not running");
    }

    private static string? GetString(JsonElement? payload, string name) =>
        payload?.ValueKind == JsonValueKind.Object && payload.Value.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
}

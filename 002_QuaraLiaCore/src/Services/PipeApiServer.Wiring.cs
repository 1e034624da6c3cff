using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

/// <summary>
/// Core Named Pipe API Server.
/// Provides a programmable surface-compatible API for external clients (e.g. Claude Code skills).
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    public void RegisterActivitySource(IProjectActivitySource source) => _activitySource = source;

    // Owning-instance for one specific planner session: the registered slot that actually HOLDS it wins over the lazy
    // _plannerProvider fallback, which can resolve to a DIFFERENT slot and dispatch the repair turn against an empty map
    // ("No planning session found with SubChatId"). Resolve the right instance by the session's own ID.
    public PlannerService? ResolveOwningPlanner(string featureId)
        => SnapshotPlanners().FirstOrDefault(p => p.OwnsSession(featureId)) ?? _plannerProvider?.Invoke();

    // Session-scoped variant: the registered slot holding sub-chat session `featureId` is the one authoritative for that session's state.
    private bool PlannerOwnsSession(string featureId) => ResolveOwningPlanner(featureId)?.IsPlanning(featureId) == true;




    public void SetPlannerProvider(Func<PlannerService?> provider)
    {
        _plannerProvider = provider;
    }

    public void SetPlanningStarter(IPlanningStarter starter) => _planningStarter = starter;

    public void SetOrchestrator(TeamOrchestratorService orchestrator) => RegisterOrchestrator(orchestrator);

    /// <summary>
    /// Registers a live per-window TeamOrchestratorService so a second window's orchestrator is reachable by its
    /// (window-unique) team key (get/set_standing_approval, get_active_orchestrator_teams, notify). Idempotent (reference equality);
    /// null is ignored. Pairs with <see cref="UnregisterOrchestrator"/>.
    /// </summary>
    public void RegisterOrchestrator(TeamOrchestratorService o)
    {
        if (o is null) return;
        var count = 0;
        lock (_orchestratorsLock)
        {
            // Reference-equality check keeps repeated registration of the same instance from
            // adding duplicates.
            if (!_orchestrators.Any(x => ReferenceEquals(x, o)))
                _orchestrators.Add(o);
            // The count is captured inside the lock so the log reflects the registry at that
            // moment; logging itself happens outside the lock.
            count = _orchestrators.Count;
        }
        CoreDiagnostics.Log("ORCH_REGISTRY", $"Register server=#{RuntimeHelpers.GetHashCode(this)} orch=#{RuntimeHelpers.GetHashCode(o)} count={count}");
    }

    /// <summary>Removes a per-window orchestrator on window close (reference equality; null tolerated).</summary>
    public void UnregisterOrchestrator(TeamOrchestratorService o)
    {
        if (o is null) return;
        var count = 0;
        lock (_orchestratorsLock)
        {
            _orchestrators.RemoveAll(x => ReferenceEquals(x, o));
            count = _orchestrators.Count;
        }
        CoreDiagnostics.Log("ORCH_REGISTRY", $"Unregister server=#{RuntimeHelpers.GetHashCode(this)} orch=#{RuntimeHelpers.GetHashCode(o)} count={count}");
    }

    /// <summary>
    /// Snapshot of all live per-window orchestrators, so transport threads (pipe handlers, bot pollers)
    /// can enumerate them while register/unregister mutates the registry on UI threads or elsewhere.
    /// Takes the SAME _orchestratorsLock the registry CRUD uses and copies into a fresh list.
    /// </summary>
    private List<TeamOrchestratorService> SnapshotOrchestrators()
    {
        // Callers iterate this copy, so register and unregister on other threads cannot invalidate
        // their enumeration.
        lock (_orchestratorsLock)
            return new List<TeamOrchestratorService>(_orchestrators);
    }

    /// <summary>
    /// Registers a per-window PlannerService so it participates in IsPlanningSession()/get_planning_session's all-instances walk.
    /// Idempotent (reference equality); null is ignored. Pairs with <see cref="UnregisterPlanner"/>.
    /// </summary>
    public void RegisterPlanner(PlannerService p)
    {
        if (p is null) return;
        lock (_plannersLock)
        {
            if (!_planners.Any(x => ReferenceEquals(x, p)))
                _planners.Add(p);
        }
    }

    /// <summary>
    /// Removes a PlannerService on window close (reference equality; null tolerated). A no-op if never registered.
    /// </summary>
    public void UnregisterPlanner(PlannerService p)
    {
        if (p is null) return;
        lock (_plannersLock)
            _planners.RemoveAll(x => ReferenceEquals(x, p));
    }

    /// <summary>Snapshot of all live per-window planners, for transport threads to iterate without holding _plannersLock across the walk.</summary>
    private List<PlannerService> SnapshotPlanners()
    {
        lock (_plannersLock)
            return new List<PlannerService>(_planners);
    }

    public void SetTeamNotes(TeamNotesService notes)
    {
        _teamNotes = notes;
    }

    public void SetBacklog(BacklogService backlog) => _backlog = backlog;

    public void SetSessionLookup(Func<string, IChatSession?> lookup) => _sessionLookup = lookup;

    public void SetTabHostProvider(Func<ITabHost?> provider) => _tabHostProvider = provider;

    public void SetDelegateHandler(ISubChatDelegateHandler handler) => _delegateHandler = handler;

    public void SetUiDispatcher(IUiDispatcher dispatcher)
    {
        _uiDispatcher = dispatcher;
    }

    public void SetDaemonWorkingDirectoryLookup(Func<string, string> lookup)
    {
        _daemonWorkingDirectoryLookup = lookup;
    }

    public void SetVectorMemory(IVectorMemory vectorMemory)
    {
        _vectorMemory = vectorMemory;
    }

    public void SetContextReadSessionLookup(Func<string, IContextReadSession?> lookup)
    {
        _contextReadSessionLookup = lookup;
    }

    public void SetContextWriteSessionRunner(Func<string, Func<IContextWriteSession, object>, object> runner)
    {
        _contextWriteSessionRunner = runner;
    }

    public void SetTaskPreambleInjector(Func<string, string, bool> injector)
    {
        _taskPreambleInjector = injector;
    }

    public void SetVault(SecretVaultService vault)
    {
        _vault = vault;
    }

    public void SetS3MediaClient(S3MediaClient client) => _s3MediaClient = client;

    public void SetMailCommands(MailCommands m) => _mailCommands = m;

    public void SetStorageCommands(StorageCommands s) => _storageCommands = s;




    public void SetChatHistory(ChatHistoryService chatHistory)
    {
        _chatHistory = chatHistory;
    }

    public void SetSubChatHistory(SubChatHistoryService svc) => _subChatHistory = svc;

    public void SetTaskSpec(TaskSpecService taskSpec)
    {
        _taskSpec = taskSpec;
    }

    public void SetTeamFeedback(TeamFeedbackService feedback)
    {
        _teamFeedback = feedback;
    }

    public void SetFeedbackReportService(FeedbackReportService svc) => _feedbackReport = svc;

    public void SetTokenUsageStats(TokenUsageStatsService stats) => _tokenUsageStats = stats;

    public void SetCostCalculator(CostCalculator calc) => _costCalculator = calc;

    public void SetUsageRatioService(UsageRatioService ratioService) => _usageRatioService = ratioService;




    public void SetProjectRegistry(ProjectRegistryService registry)
    {
        _projectRegistry = registry;
    }

    public void SetDecisionLog(DecisionLogService decisionLog) => _decisionLog = decisionLog;

    public void SetSshClient(SshClientService sshClient) => _sshClient = sshClient;

    public void SetSecretUseDispatcher(SecretUseDispatcher dispatcher) => _secretUseDispatcher = dispatcher;

    public void SetDevKbService(DevKbService devKb) => _devKbService = devKb;

    // Ungrouped tools (small, independent services).

    public void SetScheduleService(ScheduleService schedule) => _scheduleService = schedule;

    public void SetAliasRegistry(AliasRegistryService aliasRegistry) => _aliasRegistry = aliasRegistry;

    /// <summary>In v2 the Team Notifier and Inbox Coordinator are owned by the root-owned IProjectHost/ProjectSession/WindowSession (not AppContext); MainWindow wires them through this setter, mirroring the _teamNotes / _vectorMemory / _secretUseDispatcher pattern above.</summary>
    public void SetTeamNotifier(TeamCompletionNotifierService notifier) => _teamNotifier = notifier;

    public void SetInboxCoordinator(InboxCoordinator coordinator) => _inboxCoordinator = coordinator;




    public void SetTodoStorage(TodoStorageService todoStorage)
    {
        _todoStorage = todoStorage;
        // Removes any injected project-file reader so the file-backed default applies —
        // Confirms the same invalidation contract described on <see cref="SetProjectTodoReader"/>.
        _projectTodoReader = null;
    }

    public void SetProjectTodoReader(ProjectTodoReader projectTodoReader) => _projectTodoReader = projectTodoReader;

    /// <summary>Wires the registry of the on-disk cognit/*.json files under its DataDir.</summary>
    public void SetCognitRegistry(CognitRegistry cognitRegistry) => _cognitRegistry = cognitRegistry;

    public void SetLlmRoleRouter(LlmRoleRouter llmRouter) => _llmRouter = llmRouter;

    public void SetOpenAiProviderRegistry(OpenAiProviderRegistry providerRegistry) => _providerRegistry = providerRegistry;

    public void SetOpenAiCompatibleService(OpenAiCompatibleService openAiService) => _openAiService = openAiService;

    public void SetRoleBreakerState(Func<string, (bool Open, string SnapshotJson)> breakerState) => _roleBreakerState = breakerState;

    public void SetNotepadStore(NotepadFileStore notepadStore) => _notepadStore = notepadStore;








    public void SetBuildWarningStorage(BuildWarningStorageService storage) => _buildWarningStorage = storage;

    public void SetIgnoredBuildWarningCodes(Func<IReadOnlyList<string>> provider) => _ignoredBuildWarningCodes = provider;

    public void SetResourceLeakWatchdog(ResourceLeakWatchdogService watchdog) => _leakWatchdog = watchdog;

    public void SetPdfSidecar(PdfSidecarService pdfSidecar) => _pdfSidecar = pdfSidecar;

    /// <summary>Wires the settings → "Validate JSON..." service — a generic identified-errors report for the mcp tool json.validate (on-demand only; never the way already-good JSON is checked). Registered by MainWindow at startup — HandleJsonValidate degrades to a clean error when unwired.</summary>
    public void SetJsonValidation(JsonValidationService svc) => _jsonValidation = svc;

    public void SetSettings(SettingsService settingsService, AppSettings settings)
    {
        _settingsService = settingsService;
        _settings = settings;
    }




    /// <summary>Wires the software Secretary's action service; null until MainWindow constructs and passes it, HandleSecretary* returns "not available" then.</summary>
    public void SetSecretary(SecretaryService s) => _secretary = s;

    /// <summary>Wires the Secretary's writable standing-instruction store — same role as _standingInstructions for the RO store. Falls back to _secretary.StandingInstructions for existing callers that only call SetSecretary.</summary>
    public void SetStandingInstructionStore(SecretaryStandingInstructionStore s) => _standingInstructions = s;

    /// <summary>Wires the mesh handshake's 8-digit pairing-code minter (Mesh group 12) only when the mesh client is up (null otherwise) — the desktop's start passes its MachineEnrollmentService.MintForAnotherMachineAsync. Null-safe: HandleMachinePairingCode reports that pairing is not available, matching the other opt-in services' NotConfigured paths.</summary>
    public void SetPairingCodeMinter(Func<CancellationToken, Task<(bool Ok, string Code, string? Error, bool Held)>>? minter) => _pairingCodeMinter = minter;

    /// <summary>Wires mesh-pipe frames for mesh_call (Mesh group 4): local command dispatch plus this endpoint's state-specific link view.</summary>
    public void SetMachineCallContext(IMachineCallContext context) => _machineCallContext = context;

    /// <summary>Runs one existing local named-pipe command through the exact same handler table and handler code as a local client. This is the inbound bridge behind mesh_call targeting SelfMachineId; targeted handler exceptions are deliberately not masked.</summary>
    public Task<object> DispatchLocalCommandAsync(string command, JsonElement? @params) =>
        _handlers.TryGetValue(command, out var handler)
            ? handler(@params.GetValueOrDefault())
            : throw new InvalidOperationException($"unknown method '{command}'");

    /// <summary>
    /// Methods are registered one by one, so if a name has no pipe handler, the names before it
    /// stay registered on the router when this throws.
    /// </summary>
    public void RegisterOnMeshRouter(MeshRouter router, IEnumerable<string> methodNames)
    {
        ArgumentNullException.ThrowIfNull(router);
        ArgumentNullException.ThrowIfNull(methodNames);

        foreach (var method in methodNames)
        {
            if (!_handlers.TryGetValue(method, out var pipeHandler))
                throw new ArgumentException($"No pipe handler registered for method '{method}'.", nameof(methodNames));

            router.Register(method, async (command, _) =>
            {
                // A command without params gets EmptyParamsObject, so the pipe handler always sees
                // an object rather than an Undefined element.
                JsonElement @params = command.Params ?? EmptyParamsObject;
                // MeshErrorException is rethrown first so it is never rewrapped. Argument and
                // InvalidOperation failures become INVALID_PARAMS carrying the original message;
                // anything else propagates unchanged.
                try { return await pipeHandler(@params); }
                catch (MeshErrorException) { throw; }
                catch (ArgumentException ex) { throw new MeshErrorException("INVALID_PARAMS", ex.Message); }
                catch (InvalidOperationException ex) { throw new MeshErrorException("INVALID_PARAMS", ex.Message); }
            });
        }
    }

    /// <summary>
    /// The tab host is read through the UI dispatcher. This returns null when no dispatcher is
    /// wired, it is unavailable, no tab host exists, or no item has this id.
    /// </summary>
    private async Task<ISubChatItem?> FindSubChatItem(string id)
    {
        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable) return null;
        return await dispatcher.InvokeAsync(() =>
        {
            var tabHost = _tabHostProvider?.Invoke();
            if (tabHost is null) return null;
            return tabHost.GlobalSubChatItems.FirstOrDefault(s => s.Id == id);
        });
    }

    public void Start()
    {
        _startTime = DateTime.UtcNow;
        // On non-Windows _cts and _listenTask stay null; Dispose tolerates that through the
        // null-conditional calls.
        if (!_isWindows())
        {
            CoreDiagnostics.Log("PIPE_API", "Server not started: named-pipe surface is Windows-only (PipeSecurity/WindowsIdentity)");
            return;
        }
        _cts = new CancellationTokenSource();
        _listenTask = Task.Run(ListenLoopAsync);
        CoreDiagnostics.Log("PIPE_API", "Server started");
    }

    public void Dispose()
    {
        // Only the first Dispose proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // Cancel first so the listen loop stops accepting. Both waits are bounded (500 ms, then 2
        // s) so shutdown cannot hang on a stuck client.
        try { _cts?.Cancel(); } catch { /* best-effort shutdown */ }
        try { _listenTask?.Wait(TimeSpan.FromMilliseconds(500)); } catch { /* best-effort shutdown */ }

        Task[] inflight;
        // The in-flight list is copied under its lock so connections finishing concurrently can
        // remove themselves while we wait.
        lock (_inflightLock)
            inflight = _inflightConnections.ToArray();
        if (inflight.Length != 0)
        {
            try { Task.WaitAll(inflight, TimeSpan.FromSeconds(2)); } catch { /* best-effort shutdown */ }
        }

        _cts?.Dispose();
        _connectionGate.Dispose();
        CoreDiagnostics.Log("PIPE_API", "Server shutdown");
    }

    private async Task HandleConnectionAsync(NamedPipeServerStream pipe)
    {
        // Only the request read observes this token; the handler and the reply write run without
        // it.
        using var connCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            // leaveOpen keeps the pipe alive when the reader and writer are disposed; the caller
            // owns the pipe. A leading BOM is consumed, not passed to the JSON parser.
            using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            // AutoFlush lets the single WriteLineAsync reach the client without an explicit flush.
            await using var writer = new StreamWriter(pipe, Encoding.UTF8, bufferSize: -1, leaveOpen: true) { AutoFlush = true };

            // This runs before the inner try, so an oversized line is logged as a connection error
            // and gets no reply. Running past the 30s deadline is logged as a timeout.
            var line = await ReadBoundedLineAsync(reader, MaxTranscriptBytesTotal, connCts.Token);
            // Blank input or an immediate EOF closes the connection without any response.
            if (string.IsNullOrWhiteSpace(line)) return;

            var command = "";
            var success = false;
            string response;
            try
            {
                // Malformed JSON or a missing "command" fails with exceptions outside the mapped
                // types below, so the client only sees "Internal error". A non-string command
                // fails in GetString with InvalidOperationException, and its message is returned.
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                command = root.GetProperty("command").GetString() ?? "";
                var hasParams = root.TryGetProperty("params", out var paramsElement);

                // For settings.set only the key is logged, which keeps setting values out of the
                // diagnostic log.
                if (command.Equals("settings.set", StringComparison.OrdinalIgnoreCase))
                {
                    var key = hasParams ? GetString(paramsElement, "key") ?? "?" : "?";
                    CoreDiagnostics.Log("PIPE_API", $"Request: {command} key={key}");
                }
                else
                {
                    CoreDiagnostics.Log("PIPE_API", $"Request: {command}");
                }

                if (!_handlers.TryGetValue(command, out var handler))
                {
                    response = JsonSerializer.Serialize(new { success = false, error = $"Unknown command: {command}" }, CompactJson);
                }
                else
                {
                    // When "params" is absent, handlers receive a default JsonElement (ValueKind
                    // Undefined) and must tolerate it.
                    var result = await handler(hasParams ? paramsElement : default);
                    response = BuildSuccessEnvelope(result);
                    success = true;
                }
            }
            catch (ArgumentException ex)
            {
                CoreDiagnostics.Log("PIPE_API", $"Validation error [{command}]: {ex.Message}");
                response = JsonSerializer.Serialize(new { success = false, error = ex.Message }, CompactJson);
            }
            catch (InvalidOperationException ex)
            {
                CoreDiagnostics.Log("PIPE_API", $"Operation error [{command}]: {ex.Message}");
                response = JsonSerializer.Serialize(new { success = false, error = ex.Message }, CompactJson);
            }
            catch (TaskCanceledException)
            {
                CoreDiagnostics.Log("PIPE_API", $"Dispatcher cancelled [{command}] (app shutting down)");
                response = JsonSerializer.Serialize(new { success = false, error = "Application is shutting down" }, CompactJson);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("PIPE_API", $"Handler error [{command}]: {ex.GetType().Name}: {ex.Message}");
                response = JsonSerializer.Serialize(new { success = false, error = "Internal error" }, CompactJson);
            }

            CoreDiagnostics.Log("PIPE_API", $"Response [{command}]: ok={success}");
            await writer.WriteLineAsync(response);
        }
        catch (OperationCanceledException)
        {
            CoreDiagnostics.Log("PIPE_API", "Connection timed out");
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("PIPE_API", $"Connection error: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads one request line without trusting the client to send a newline. '\n' ends the line and
    /// '\r' is dropped, so "{..}\r\n" returns "{..}". End of stream returns the partial text, or
    /// null if nothing was read. The limit counts decoded characters, and going over it throws.
    /// </summary>
    private static async Task<string?> ReadBoundedLineAsync(StreamReader reader, int maxLength, CancellationToken ct)
    {
        var sb = new StringBuilder(Math.Min(4096, maxLength));
        var buffer = new char[4096];
        while (!ct.IsCancellationRequested)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(), ct);
            if (read == 0)
                return sb.Length > 0 ? sb.ToString() : null;

            for (var i = 0; i < read; i++)
            {
                var ch = buffer[i];
                if (ch == '\n')
                {
                    // Even a complete line is refused once the deadline has passed, so a request
                    // that finishes arriving late is never dispatched.
                    ct.ThrowIfCancellationRequested();
                    return sb.ToString();
                }
                if (ch == '\r') continue;
                if (sb.Length >= maxLength)
                    throw new InvalidOperationException($"Input exceeds maximum length of {maxLength} characters");
                sb.Append(ch);
            }
        }
        ct.ThrowIfCancellationRequested();
        return sb.ToString();
    }

    /// <summary>
    /// Order matters. GetFullPath first collapses relative segments and "..", so "C:\p\..\x" is
    /// judged as "C:\x". The UNC check runs on that normalized form. The deny-list check runs on
    /// the path GetFinalPath returns, not on the caller's spelling.
    /// </summary>
    private static string ValidateProjectPath(string path, string paramName = "projectPath")
    {
        var fullPath = Path.GetFullPath(path);
        if (fullPath.StartsWith("\\\\", StringComparison.Ordinal))
            throw new ArgumentException($"UNC paths are not allowed for {paramName}");

        var finalPath = Infrastructure.Win32Path.GetFinalPath(fullPath)
            ?? throw new ArgumentException($"Directory does not exist or cannot be resolved: {fullPath}");
        if (!Directory.Exists(finalPath))
            throw new ArgumentException($"Path is not a directory: {finalPath}");
        if (ProjectPathPolicy.IsDeniedRoot(finalPath))
            throw new ArgumentException($"System directories are not allowed for {paramName}: {finalPath}");
        return finalPath;
    }

    /// <summary>
    /// GetEntryAssembly can be null when hosted by unmanaged code, hence the executing-assembly
    /// fallback.
    /// </summary>
    private Task<object> HandlePing(JsonElement p) =>
        Task.FromResult<object>(new
        {
            version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(),
            uptime = (DateTime.UtcNow - _startTime).ToString()
        });

    internal async Task<object> HandleMachinePairingCode(JsonElement p)
    {
        var minter = _pairingCodeMinter
            ?? throw new InvalidOperationException("Machine pairing is not available — sign in on the desktop first.");
        var (ok, code, error, held) = await minter(CancellationToken.None);
        // Held is checked before Ok, so a held minter reports a busy enrollment whatever else it
        // returned.
        if (held)
            throw new InvalidOperationException("Another machine enrollment is in progress — try again in a moment.");
        if (!ok)
            throw new InvalidOperationException(error ?? "could not mint a pairing code");
        return new { code, note = "The new machine will stay pending until you Approve it on an existing machine." };
    }

    internal Task<object> HandleMachineWhoami(JsonElement p)
    {
        // The live mesh context's identity wins. The on-disk MachineIdentity is only read when the
        // context is unwired or has no id, and both fields come back null if neither source has
        // one.
        var self = _machineCallContext?.TryReadSelfIdentity();
        var machineId = self?.Item1;
        var displayName = self?.Item2;
        if (machineId is null)
        {
            var identity = MachineIdentity.TryLoad(MeshDirResolver());
            machineId = identity?.MachineId;
            displayName = identity?.DisplayName;
        }
        return Task.FromResult<object>(new { machineId, displayName });
    }

    private static InvalidOperationException MachineAddressingUnavailable() =>
        new("machine addressing not available — sign in on the desktop first");

    /// <summary>
    /// Uses the method's client budget rounded up, e.g. 90.5 s becomes 91; methods without a budget
    /// get 120 s.
    /// </summary>
    private static int DefaultMachineCallTimeoutSeconds(string method) =>
        NodeMethods.TryGetClientBudget(method, out var budget) ? (int)Math.Ceiling(budget.TotalSeconds) : 120;

    /// <summary>
    /// Produces e.g. "mesh link is disconnected (last error: refused) — cannot reach 'm1'"; the
    /// parenthetical is left out when there is no last error.
    /// </summary>
    private static InvalidOperationException LinkDown(string linkState, string? lastError, string machineId) =>
        new($"mesh link is {linkState}{(string.IsNullOrEmpty(lastError) ? "" : $" (last error: {lastError})")} — cannot reach '{machineId}'");

    internal async Task<object> HandleMachineCall(JsonElement p)
    {
        var context = _machineCallContext ?? throw MachineAddressingUnavailable();

        var method = GetString(p, "method");
        if (string.IsNullOrWhiteSpace(method))
            throw new ArgumentException("method is required and must not be blank");
        var machineId = GetString(p, "machineId");
        if (string.IsNullOrWhiteSpace(machineId))
            throw new ArgumentException("machineId is required and must not be blank");

        // Absent or JSON-null params, or a non-object request, forward as no params at all rather
        // than as a null element.
        JsonElement? callParams = p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("params", out var rawParams)
            && rawParams.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            ? rawParams
            : null;

        var timeoutSeconds = GetInt(p, "timeoutSeconds", DefaultMachineCallTimeoutSeconds(method));
        if (timeoutSeconds <= 0)
            throw new ArgumentException("timeoutSeconds must be positive");

        // A call to this machine skips the link-state and roster checks, so it works while the
        // mesh link is down.
        if (machineId == context.SelfMachineId)
        {
            using var localCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            try
            {
                // WaitAsync bounds the await even if the local dispatch ignores the token.
                var localResult = await context.DispatchLocalAsync(method, callParams, localCts.Token)
                    .WaitAsync(TimeSpan.FromSeconds(timeoutSeconds))
                    .ConfigureAwait(false);
                return new { machineId, method, local = true, result = localResult };
            }
            catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException && localCts.IsCancellationRequested)
            {
                throw new InvalidOperationException($"timeout after {timeoutSeconds}s (local dispatch of '{method}')");
            }
        }

        var (linkState, lastError) = context.LinkState;
        var linkDown = !string.Equals(linkState, "connected", StringComparison.OrdinalIgnoreCase);

        if (!context.Machines.Any(m => m.MachineId == machineId))
        {
            // With an empty roster and a down link, the link state is the useful error rather than
            // "unknown machineId".
            if (context.Machines.Count == 0 && linkDown)
                throw LinkDown(linkState, lastError, machineId);
            var enrolled = string.Join(", ", context.Machines.Select(m => m.MachineId));
            throw new ArgumentException($"unknown machineId '{machineId}' — enrolled machines: {(enrolled.Length == 0 ? "(none)" : enrolled)}");
        }

        // Reached only for a machine that is on the roster, so a down link is reported as
        // unreachable rather than as a bad id.
        if (linkDown)
            throw LinkDown(linkState, lastError, machineId);

        // The payload size is measured and checked before sending, so an oversized frame fails
        // here with the method name and size instead of at the link.
        if (callParams is { } payload)
        {
            var size = MeshFrameLimits.MeasureSerializedBytes(payload);
            if (size > 5177344L)
                throw new OversizedMeshFrameException(method, size, 5177344L);
        }

        try
        {
            var frame = await context.SendCommandAsync(method, machineId, callParams, TimeSpan.FromSeconds(timeoutSeconds), CancellationToken.None)
                .ConfigureAwait(false);
            if (frame.Ok)
                return new { machineId, method, local = false, result = (object?)frame.Data };
            // A remote failure becomes InvalidOperationException, so the pipe client receives the
            // remote message verbatim.
            throw new InvalidOperationException(frame.Error?.Message ?? "remote error");
        }
        catch (TimeoutException ex)
        {
            var detail = ex.Message;
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail)
                ? $"timeout after {timeoutSeconds}s"
                : $"timeout after {timeoutSeconds}s — {detail}");
        }
    }
}

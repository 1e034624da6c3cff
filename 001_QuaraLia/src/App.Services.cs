using System.Threading;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Tools;
using QuaraLia.Infrastructure;
using QuaraLia.Services;
using QuaraLia.Services.Executor;
using QuaraLia.ViewModels;

namespace QuaraLia;

/// <summary>
/// The shared services the tab host hands to its dispatcher and to every tab (CreateTab copies
/// them, the dispatcher's on the first tab only), so they are built before the first tab: the LLM
/// routing stack, token stats and the limit governors, the per-process stores, the secretary, the
/// notifiers and the schedules; the watchers (workspace git scan, resource-leak watchdog,
/// standing-instruction scheduler, sync coordinator); and the cloud token renewal. Those holding
/// timers or files are disposed on exit, last built first.
/// </summary>
public partial class App
{
    private readonly List<IDisposable> _ownedServices = new();
    private ResourceLeakWatchdogService? _leakWatchdog;
    private SecretaryStandingInstructionScheduler? _standingScheduler;

    private void WireServices(TabHostViewModel tabHost, SettingsService settingsService, AppSettings settings,
        IUiDispatcher ui, IPeriodicTimerFactory timers, UsageService usageService, ChatHistoryService chatHistory,
        BacklogService backlog, ProjectRegistryService projectRegistry, CloudAuthService cloudAuth, SecretVaultService vault,
        GitService gitService, NotificationService notificationService)
    {
        T Own<T>(T service) where T : IDisposable { _ownedServices.Add(service); return service; }
        // Relative file links in rendered messages open against the active chat's folder.
        MarkdownFlowDocumentRenderer.WorkingDirectoryProvider = () => tabHost.ActiveTab?.WorkingDirectory ?? "";
        // One-shot Claude turns for the router's fallbacks, read against the CLI path current at call time.
        Func<string, string, CancellationToken, Task<string>> claudeOneShot = async (prompt, system, ct) =>
            await new ClaudeCliService { ClaudeExePath = tabHost.ClaudeExePath }.RunOneShotAsync(prompt, system, ct) ?? "";

        // The LLM routing stack as RoleRoutingDiskReader.BuildRouter builds it, over the live settings and vault.
        var ollama = Own(new OllamaService());
        ollama.Configure(settings.Ollama);
        ollama.StartHealthCheck();
        // Providers on another machine go through the mesh client (built later, in MainWindow, once
        // enrolled); one on this machine is served from its host.json.
        var openAi = Own(new OpenAiCompatibleService(vault, new TabHostMeshLlmNodeLink(tabHost),
            new LocalLlmHost(Core.Mesh.MachineIdentity.TryLoad(HeadlessLifecycleManager.MeshDir)?.MachineId ?? "", HeadlessLifecycleManager.MeshDir)));
        var providers = new OpenAiProviderRegistry(settingsService, settings);
        var cognits = new CognitRegistry(settingsService, settings, ui);
        var tokenStats = Own(new TokenUsageStatsService { AccountEmailProvider = () => usageService.ActiveEmail, MachineIdProvider = () => tabHost.MeshClient?.SelfMachineId });
        _cognitActivityTracker = new CognitActivityTracker { MachineNameResolver = machineId => tabHost.MeshClient?.Machines.FirstOrDefault(m => m.MachineId == machineId)?.Descriptor };
        // The router's Cognit call ledger also feeds the learned mesh-node budgets and takes their late answers.
        var cognitLedger = new CognitCallLedger();
        var ledgerDurations = new CognitLedgerDurationSource(cognitLedger);
        RoleBudgets.LearnedBudgetProvider = new AdaptiveRoleBudget(ledgerDurations).LearnedBudget;
        RoleBudgets.LateAnswerSink = ledgerDurations.Record;
        var router = new LlmRoleRouter(openAi, cognits, providers, ollama, new RolePromptService(), cognitLedger, tokenStats, _cognitActivityTracker);
        tabHost.OllamaService = ollama;
        tabHost.OpenAiCompatibleService = openAi;
        tabHost.ProviderRegistry = providers;
        tabHost.CognitRegistry = cognits;
        tabHost.CognitActivity = _cognitActivityTracker;
        tabHost.TokenStats = tokenStats;
        tabHost.LlmRouter = router;
        tabHost.ToolRegistry = DefaultToolset.Create();
        tabHost.ChangelogClaudeOneShot = claudeOneShot;
        tabHost.SecretaryConversation = new SecretaryConversationManager(cognits, providers, openAi, () => tabHost.ClaudeExePath);
        // Executors ask the manager for what their tools deny through escalation requests (the app data's escalation queue).
        var escalations = new Services.Escalation.EscalationQueue(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia"));
        _ = escalations.LoadAsync();
        var executorTools = new ExecutorToolDispatcher(new AbstractToolResolver(), new AbstractToolProcessRunner());
        executorTools.RegisterTool(new EscalationRequestTool(escalations));
        tabHost.ExecutorAgentService = new ExecutorAgentService(openAi, executorTools);
        // The team's dev/review turns run on the role's assigned Cognit when it has one
        // (InProcessCliBackendFactory.Create tries it first), under the live settings' iteration cap.
        Core.Mesh.InProcessCliBackendFactory.CognitExecutorProvider = () => new Core.Mesh.CognitExecutorDeps(cognits, providers, openAi,
            _ => DefaultToolset.Create(), SettingsService.GetCognitExecutorMaxIterations(settings), router, claudeOneShot);

        // Cost, usage ratio and the limit governors; the reset trigger starts with the usage polling.
        var usageRatio = Own(new UsageRatioService(usageService, tokenStats));
        var governor = new LimitGovernor(usageService, settings, settingsService, usageRatio, tokenStats);
        tabHost.CostCalculator = new CostCalculator();
        tabHost.UsageRatio = usageRatio;
        tabHost.LimitGovernor = governor;
        var limitState = new LimitGovernorService(usageService);
        tabHost.LimitGovernorService = limitState;
        tabHost.LimitResetTrigger = new LimitResetTrigger(usageService, () => usageService.ActiveEmail ?? "", usageService, timers, governor.ParkedWindow, tabHost.AnyAutonomousWorkParked);

        // The per-process stores and the plain services every tab shares.
        var todoStorage = new TodoStorageService();
        var todoReader = new ProjectTodoReader(todoStorage);
        var chatBriefStorage = new ChatBriefStorageService();
        var coldCatchUp = new SecretaryColdCatchUpStore();
        tabHost.UiDispatcher = ui;
        tabHost.TodoStorageService = todoStorage;
        tabHost.ProjectTodoReader = todoReader;
        tabHost.ChatBriefStorage = chatBriefStorage;
        tabHost.ChatBrief = new ChatBriefService(chatHistory, router, chatBriefStorage, claudeOneShot);
        var standingStore = new SecretaryStandingInstructionStore();
        tabHost.StandingInstructionStore = standingStore;
        tabHost.SecretaryColdCatchUp = coldCatchUp;
        tabHost.LimitInterruptLatch = new LimitInterruptLatchStore();
        tabHost.SubChatPanelStateStorage = new SubChatPanelStateStorageService();
        tabHost.DecisionLog = new DecisionLogService();
        tabHost.BuildWarningStorage = new BuildWarningStorageService();
        tabHost.BuildWarningStorage.SetIgnoredBuildWarningCodes(() => settings.IgnoredBuildWarningCodes ?? []);
        tabHost.DocumentsProject = new DocumentsProjectService(settings, projectRegistry);
        tabHost.KnowledgeBase = new KnowledgeBaseService();
        tabHost.TaskSpec = new TaskSpecService();
        var vectorMemory = new VectorMemoryService();
        vectorMemory.InitializeAsync();
        tabHost.VectorMemory = vectorMemory;
        tabHost.PdfSidecar = new PdfSidecarService();
        tabHost.S3MediaClient = new S3MediaClient(cloudAuth);
        tabHost.GeneralChat = new GeneralChatService(chatHistory);
        tabHost.CommitMessageTracker = new CommitMessageActivityTracker();
        tabHost.ChatClosureWatchdog = new ChatClosureWatchdog();

        // The team's planner, shared by every tab, as the daemon builds it: a Claude CLI turn in the
        // feature's project folder, and the coordinator that plans the backlog's new features.
        var planner = new PlannerService(async (prompt, wd, ct) =>
            await new ClaudeCliService { ClaudeExePath = tabHost.ClaudeExePath, WorkingDirectory = wd }.RunOneShotAsync(prompt, null, ct)
            ?? throw new InvalidOperationException("the planner's CLI turn gave no answer."));
        Own(new PlanningCoordinator(backlog, ui, planner, () => settings.AutoApprovePlans)).Initialize();
        tabHost.Planner = planner;

        // The secretary, as the daemon's TryStartSecretary builds it; the settings switch it on and off.
        var journal = new SecretaryJournalService();
        var writer = new SecretaryDebtWriter(todoReader, backlog, journal, new SecretaryPassStatsStore(), chatId => chatHistory.Load(chatId)?.ProjectPath ?? "",
            enableTodoMaterialization: true, enableBacklogMaterialization: true);
        var secretary = Own(new SecretaryService(chatHistory, new SecretaryCursorStore(), journal,
            new SecretaryClassifier(router, new RolePromptService(), claudeOneShot),
            observationEnabled: () => settings.SecretaryObservationEnabled,
            setObservationEnabled: enabled => { settings.SecretaryObservationEnabled = enabled; settingsService.Save(settings); },
            debtWriter: writer,
            completeMaterializedItem: writer.TryCompleteMaterializedItem,
            coldStore: coldCatchUp,
            cancelMaterializedProposal: writer.TryCancelMaterializedProposal,
            autoCancelEnabled: () => settings.SecretaryAutoCancelStaleProposals,
            stalenessCandidates: writer.FindStaleProposalCandidates,
            stalenessTodoCandidates: writer.FindStaleTodoCandidates,
            retireMaterializedTodo: writer.TryRetireMaterializedTodo));
        secretary.Start();
        tabHost.Secretary = secretary;

        // The completion notifiers deliver into the open chat sessions; their pending queues come back from disk.
        // A chat not open is revived from its history in a background tab; turn-starting notices are held
        // while the usage window is exhausted and flushed when the limit state turns Ok again.
        var reviveHost = new WpfChatReviveHost(tabHost, tabHost.FindSessionByChatId, notificationService);
        var subChatNotifier = Own(new SubChatCompletionNotifierService(ui));
        subChatNotifier.SetSessionLookup(tabHost.FindSessionByChatId);
        subChatNotifier.SetChatReviveLauncher((chatId, path) => ChatReviveLauncher.ReviveChatAsync(reviveHost, chatId, path!));
        subChatNotifier.SetChatExistsProbe(chatHistory.Exists);
        subChatNotifier.SetLimitHoldGate(() => limitState.State != LimitState.Ok);
        // Delivered escalation notices are dropped from the chat's in-memory inbox, as the inbox coordinator does.
        subChatNotifier.SetInMemoryRemover((chatId, match) => tabHost.FindSessionByChatId(chatId)?.RemoveQueuedByCorrelation(match) ?? 0);
        subChatNotifier.Load();
        tabHost.SubChatNotifier = subChatNotifier;
        var teamNotifier = Own(new TeamCompletionNotifierService(backlog, ui));
        teamNotifier.SetSessionLookup(tabHost.FindSessionByChatId);
        teamNotifier.SetChatReviveLauncher((chatId, path) => ChatReviveLauncher.ReviveChatAsync(reviveHost, chatId, path));
        teamNotifier.SetChatExistsProbe(chatHistory.Exists);
        teamNotifier.SetLimitHoldGate(() => limitState.State != LimitState.Ok);
        teamNotifier.Load();
        tabHost.TeamNotifier = teamNotifier;
        // Cognit milestones and auto-retires over the router's call ledger: an inbox alert through the
        // team notifier, and a failing Cognit's role slot freed in settings.json and in the live registry the
        // router reads (whose next settings save would otherwise write the slot back).
        var settingsDir = System.IO.Path.GetDirectoryName(settingsService.SettingsFilePath)!;
        _cognitMilestoneSeam = Own(new CognitCallLedgerSeam(cognitLedger, new CognitMilestoneMarkerStore(settingsDir)));
        _cognitMilestoneMonitor = Own(new CognitMilestoneMonitor(_cognitMilestoneSeam, teamNotifier,
            cognitId => cognits.GetRolesForCognit(cognitId).FirstOrDefault(), settingsDir,
            retire: (dir, role) => { RoleAssignmentDaemonWriter.Apply(dir, role, null, true); cognits.SetRoleAssignment(role, null); }));
        // The daily check of the user's own feedback reports: one shipped since the last poll is announced through the team notifier.
        Own(new FeedbackInboxPoller(new FeedbackReportService(cloudAuth), teamNotifier, settingsService, settings, ui, timerFactory: timers)).Start();
        limitState.OnLimitStateChanged += state => { if (state == LimitState.Ok) { subChatNotifier.FlushLimitHeld(); teamNotifier.FlushLimitHeld(); } };
        // A chat that becomes active gets the notices queued for it.
        tabHost.OnActiveChatSessionChangedCallback = chatId => { subChatNotifier.FlushPendingForChat(chatId); teamNotifier.FlushPendingForChat(chatId); };
        // The secretary's deferred commitments: once a commitment's backlog item or todo is done, its debt
        // goes into its chat through the team notifier's pending queue, or, with the chat gone, into a
        // secretary todo of its project.
        secretary.SetDeferredCommitmentMonitor(new DeferredCommitmentMonitor(journal,
            DeferredCommitmentMonitor.BacklogDoneCheck(backlog), DeferredCommitmentMonitor.TodoClosedOrAbsentCheck(todoStorage),
            chatHistory.Exists, chatId => chatHistory.Load(chatId)?.ProjectPath,
            (chatId, text, nowUtc, id, triggerTurn, projectPath) => teamNotifier.EnqueuePendingIfAbsent(chatId, text, nowUtc, id, triggerTurn, projectPath),
            DeferredCommitmentMonitor.SecretaryTodoFallback(todoReader, chatId => chatHistory.Load(chatId)?.ProjectPath)));

        // The standing instructions: each due one gets a secretary pass, whose post goes into the
        // chat through the team notifier's pending queue (read-only: no Claude turn), as the
        // daemon's schedules deliver theirs.
        var standingPass = new SecretaryStandingInstructionPass(standingStore, router,
            (chatId, count) => chatHistory.LoadTailWithTotal(chatId, count).Messages, chatHistory.GetMaxSeq, null,
            machineId => tabHost.MeshClient?.Machines.FirstOrDefault(m => m.MachineId == machineId) is { Descriptor: { Length: > 0 } name } ? name : machineId,
            (chatId, text, createdAt, key, readOnly, projectPath) =>
                teamNotifier.EnqueuePendingIfAbsent(chatId, text, createdAt, key, triggersClaudeTurn: !readOnly, projectPath));
        _standingScheduler = new SecretaryStandingInstructionScheduler(timers, standingStore,
            () => settings.SecretaryStandingInstructionsEnabled, limitState, governor,
            chatId => ui.Invoke(() => tabHost.FindSessionByChatId(chatId)?.IsProcessing == true),
            chatId => chatHistory.GetMaxSeq(chatId), standingPass.RunDueAsync);
        _standingScheduler.Start();
        tabHost.StandingInstructionScheduler = _standingScheduler;

        // The watchers: the workspace git scan over the registered projects less the blacklisted
        // folders (Project changes, the all-tabs dirty refresh), and the resource-leak watchdog
        // over the same projects and the process table (the settings switch it off).
        tabHost.WorkspaceGitScan = new WorkspaceGitScanService(() => projectRegistry.Projects,
            path => projectRegistry.GetAutoRegisterBlacklist().Any(b => Core.Infrastructure.PathHelper.PathEqualsSafe(b, path)), gitService);
        _leakWatchdog = new ResourceLeakWatchdogService(ui, timers, () => projectRegistry.Projects, new DotNetProcessSnapshot());
        _leakWatchdog.Configure(settings);
        _leakWatchdog.Start();
        tabHost.ResourceLeakWatchdog = _leakWatchdog;
        // The experience library's daily exchange with the cloud over the registered projects (a tick skips while signed out).
        Own(new ExperienceSyncService(cloudAuth, settingsService, ui, () => tabHost.ActiveTab?.WorkingDirectory,
            () => projectRegistry.Projects.Select(p => p.Path))).StartAutoSync();

        // Session activity pushes the open chat to the cloud (debounced); a full reconcile runs
        // the whole chat history. Nothing is sent while cloud sync is off in the settings.
        var chatSync = new ChatSyncEngine(cloudAuth.CreateAuthenticatedRequest, (req, ct) => CloudAuthService.Http.SendAsync(req, ct),
            CloudAuthService.BaseUrl, chatHistory, Environment.MachineName,
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia"),
            onError: ex => DiagnosticLogger.Log("CHAT_SYNC", ex.Message));
        tabHost.CloudSync = new CloudSyncService(chatSync);
        tabHost.SyncCoordinator = Own(new SyncTriggerCoordinator(timers,
            chatId => settings.CloudSyncEnabled ? chatSync.SyncSingleChatAsync(chatId, CancellationToken.None) : Task.CompletedTask,
            _ => settings.CloudSyncEnabled ? chatSync.SyncChatHistoryAsync(CancellationToken.None) : Task.CompletedTask));

        // The cloud sign-in's token is renewed before it runs out (a signed-out check does nothing).
        Own(new CloudTokenRenewalService(cloudAuth, timers)).Start();
    }

    /// <summary>
    /// The LLM node link over the mesh client the tab host holds when a call comes; with none (not
    /// enrolled, or not built yet) every machine is offline.
    /// </summary>
    private sealed class TabHostMeshLlmNodeLink(TabHostViewModel tabHost) : ILlmNodeLink
    {
        private Core.Mesh.MeshLlmNodeLink Link => new(tabHost.MeshClient!);

        public bool IsMachineOnline(string machineId) => tabHost.MeshClient is not null && Link.IsMachineOnline(machineId);

        public Task<(List<OpenAiModelInfo> Models, string? Error)> ListModelsAsync(
            string machineId, string nodeLocalEndpoint, string? apiKey, CancellationToken ct)
            => Link.ListModelsAsync(machineId, nodeLocalEndpoint, apiKey, ct);

        public IAsyncEnumerable<OpenAiStreamEvent> ChatAsync(string machineId, string nodeLocalEndpoint, string model,
            List<OpenAiChatMessage> messages, List<OpenAiToolDefinition>? tools, float temperature, int maxTokens, CancellationToken ct)
            => Link.ChatAsync(machineId, nodeLocalEndpoint, model, messages, tools, temperature, maxTokens, ct);
    }

    private void DisposeOwnedServices()
    {
        // The watchdog's timer stops, and the scheduler's running passes drain (bounded, the
        // process is going away) before the services they call are disposed.
        _leakWatchdog?.Stop();
        try { _standingScheduler?.StopAsync().Wait(TimeSpan.FromSeconds(3)); }
        catch (Exception ex) { WriteStartupLog($"Standing-instruction scheduler stop failed: {ex.Message}"); }
        // Each dispose is timed and logged; one that throws doesn't stop the rest.
        for (int i = _ownedServices.Count - 1; i >= 0; i--)
            ShutdownTiming.Time("SHUTDOWN", _ownedServices[i].GetType().Name, _ownedServices[i].Dispose);
        _ownedServices.Clear();
    }
}

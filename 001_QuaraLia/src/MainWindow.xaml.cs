using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;
using QuaraLia.Services.Components;
using QuaraLia.Services.Reputation;
using QuaraLia.ViewModels;
using QuaraLia.Views;

namespace QuaraLia;

/// <summary>
/// The main window: hosts the tab host's project tabs (each with its chat sub-tabs, the
/// ChatControl and the composer), the menu that opens the other windows, and the status bar.
/// It builds, starts and stops the local named-pipe API (<see cref="PipeApiServer"/>) and the
/// relay client and hands both to the tab host.
/// </summary>
public partial class MainWindow : Window
{
    private readonly TabHostViewModel _tabHost;
    private readonly SettingsService _settingsService;
    private readonly AppSettings _settings;
    private readonly GitService _gitService;
    private readonly ProjectRegistryService _projectRegistry;
    private readonly ChatHistoryService _chatHistory;
    private readonly DevKbService _devKb;
    private readonly CloudAuthService _cloudAuth;
    private readonly SecretVaultService _vault;
    private readonly UpdateService _updateService;
    private readonly PipeApiServer _pipeApi;
    private readonly RelayClientService _relayClient;
    private readonly DeployScriptMenuController _deployScripts;
    private readonly DeferredUpdateController _deferredUpdate;
    private readonly ScheduleService _schedules;
    private SshClientService? _sshClient;
    private ReputationStore? _reputation;
    private ShutdownTrayController? _shutdownTray;
    private readonly Dictionary<string, Window> _commitWindows = new(StringComparer.OrdinalIgnoreCase);
    private TeamPanelWindow? _teamPanel;

    /// <summary>
    /// The desktop's mesh client (to the local daemon), for the views that talk to other machines.
    /// The tab host holds the same instance (TabHostViewModel.MeshClient).
    /// </summary>
    internal static MeshClientService? MeshClient { get; private set; }

    /// <summary>Set by App once the headless daemon controller exists (the Components window shows it).</summary>
    internal HeadlessRuntimeController? HeadlessController { get; set; }

    /// <summary>The choice made when closing with work running (ShutdownChoiceWindow); App's exit reads it.</summary>
    internal ShutdownPlan? ShutdownPlan { get; private set; }
    /// <summary>Set by App with its machine enrollment (the Headless admin window enrolls through it).</summary>
    internal MachineEnrollmentService? MachineEnrollment { get; set; }
    /// <summary>Set by App with the usage service every tab shares (the Machines window's own row reads it).</summary>
    internal UsageService? Usage { get; set; }

    public MainWindow(TabHostViewModel tabHost, SettingsService settingsService, AppSettings settings,
        GitService gitService, ProjectRegistryService projectRegistry, ChatHistoryService chatHistory,
        DevKbService devKb, UpdateService updateService, CloudAuthService cloudAuth, SecretVaultService vault,
        BacklogService backlog)
    {
        _tabHost = tabHost;
        _settingsService = settingsService;
        _settings = settings;
        _gitService = gitService;
        _projectRegistry = projectRegistry;
        _chatHistory = chatHistory;
        _devKb = devKb;
        _updateService = updateService;
        _cloudAuth = cloudAuth;
        _vault = vault;

        InitializeComponent();
        DataContext = _tabHost;

        // The activity aggregator is wired right after the host is built (see
        // TabHostViewModel.ActivityAggregator); later tabs are hooked by CreateTab.
        var ui = new WpfUiDispatcher();
        _tabHost.BackgroundActivity ??= new BackgroundActivityService(ui);
        _tabHost.ActivityAggregator = new ActivityAggregator(ui, _tabHost, _tabHost.BackgroundActivity, backlog);
        // Commit-message and Cognit calls join the busy fold through the trackers App built.
        _tabHost.ActivityAggregator.RegisterCommitMessageSource(_tabHost.CommitMessageTracker!);
        _tabHost.ActivityAggregator.RegisterCognitSource(_tabHost.CognitActivity!);

        // The update flow: Help > Install update downloads the offered version, and the download is
        // applied when ready (ApplyReadyUpdate), or once nothing is busy when the user defers it.
        _deferredUpdate = new DeferredUpdateController(_tabHost.ActivityAggregator, new DispatcherPeriodicTimerFactory(),
            (path, version) => _updateService.ApplyUpdate(path, version));
        _tabHost.Update.OnReadyToApply += (path, version) => ui.Post(() => ApplyReadyUpdate(path, version));

        // The local named-pipe API: built and wired here, handed to the host before the first
        // tab exists so every tab and the shared dispatcher see it.
        _pipeApi = new PipeApiServer();
        _pipeApi.SetUiDispatcher(ui);
        _pipeApi.SetSettings(_settingsService, _settings);
        _pipeApi.SetChatHistory(_chatHistory);
        _pipeApi.SetProjectRegistry(_projectRegistry);
        _pipeApi.SetDevKbService(_devKb);
        _pipeApi.SetVault(_vault);
        // The shared services App built for the tab host (the LLM stack, token stats, stores, secretary).
        _pipeApi.SetTokenUsageStats(_tabHost.TokenStats!); _pipeApi.SetCostCalculator(_tabHost.CostCalculator!); _pipeApi.SetUsageRatioService(_tabHost.UsageRatio!);
        _pipeApi.SetDecisionLog(_tabHost.DecisionLog!); _pipeApi.SetTeamNotifier(_tabHost.TeamNotifier!);
        _pipeApi.SetTodoStorage(_tabHost.TodoStorageService!); _pipeApi.SetProjectTodoReader(_tabHost.ProjectTodoReader!);
        _pipeApi.SetCognitRegistry(_tabHost.CognitRegistry!); _pipeApi.SetLlmRoleRouter(_tabHost.LlmRouter!);
        _pipeApi.SetOpenAiProviderRegistry(_tabHost.ProviderRegistry!); _pipeApi.SetOpenAiCompatibleService(_tabHost.OpenAiCompatibleService!);
        // roles.list shows each role's node breaker (open/reason) through the routing rows' breaker seam.
        _pipeApi.SetRoleBreakerState(RoleRoutingRows.BreakerSeam(_tabHost.CognitRegistry!, _tabHost.ProviderRegistry!, _tabHost.OpenAiCompatibleService!));
        _pipeApi.SetBuildWarningStorage(_tabHost.BuildWarningStorage!); _pipeApi.SetIgnoredBuildWarningCodes(() => _settings.IgnoredBuildWarningCodes ?? []);
        _pipeApi.SetPdfSidecar(_tabHost.PdfSidecar!); _pipeApi.SetS3MediaClient(_tabHost.S3MediaClient!);
        _pipeApi.SetSecretary(_tabHost.Secretary!); _pipeApi.SetStandingInstructionStore(_tabHost.StandingInstructionStore!);
        _pipeApi.SetResourceLeakWatchdog(_tabHost.ResourceLeakWatchdog!);
        // The tabs' chats, the backlog and the team stores; the sub-chat delegation runs in the tab host.
        _pipeApi.SetTabHostProvider(() => _tabHost); _pipeApi.SetSessionLookup(_tabHost.FindSessionByChatId);
        _pipeApi.SetContextWriteSessionRunner((chatId, body) => _tabHost.FindSessionByChatId(chatId) is { } s ? body(new PipeApiServer.ChatSessionWriteAdapter(s)) : null!);
        _pipeApi.SetBacklog(backlog); _pipeApi.RegisterActivitySource(_tabHost.ActivityAggregator);
        _pipeApi.SetTeamNotes(_tabHost.SharedTeamDispatcher.TeamNotesService); _pipeApi.SetSubChatHistory(_tabHost.SubChatHistory);
        _pipeApi.SetDelegateHandler(new SubChatDelegateHandler(() => _tabHost, _chatHistory, _tabHost.SubChatHistory));
        var teamFeedback = new TeamFeedbackService(backlog);
        teamFeedback.SubscribeToOrchestrator(_tabHost.SharedTeamDispatcher);
        // The team pipeline's task ends are the developer's reputation (the Reputation window lists it).
        _reputation = new ReputationStore();
        _tabHost.SharedTeamDispatcher.OnPhaseCompleted += (featureId, phaseId, status) => _ = _reputation.RecordPhaseOutcome("developer", featureId, status);
        Closed += (_, _) => teamFeedback.Dispose();
        _pipeApi.SetTeamFeedback(teamFeedback); _pipeApi.SetTaskSpec(_tabHost.TaskSpec!);
        _pipeApi.SetPlannerProvider(() => _tabHost.Planner); _pipeApi.SetPlanningStarter(_tabHost.Planner!); _pipeApi.RegisterPlanner(_tabHost.Planner!);
        var inbox = new InboxCoordinator(_tabHost.TeamNotifier!);
        inbox.SetSessionLookup(_tabHost.FindSessionByChatId);
        // The team notifier clears the inbox items of a feature the coordinator no longer needs to act on.
        _tabHost.TeamNotifier!.SetInboxSuppressor(inbox.SuppressAnswered);
        // The sub-chat notifier's pending queue (and the escalations it delivered) is the sub-chat source; the backlog's statuses gate the listings.
        var subChatNotifier = _tabHost.SubChatNotifier!;
        inbox.SetSubChatLister(subChatNotifier.ListPending); inbox.SetSubChatAllLister(subChatNotifier.ListAllPending);
        inbox.SetSubChatRemover(subChatNotifier.RemovePending); inbox.SetSubChatAnyChatRemover(subChatNotifier.RemovePendingAnyChat);
        inbox.SetSubChatIdRemover(subChatNotifier.RemoveByIds); inbox.SetSubChatIdAnyChatRemover(subChatNotifier.RemoveByIdAnyChat);
        inbox.SetSubChatInMemoryEscalationRemover(subChatNotifier.DropDeliveredInMemory);
        inbox.SetBacklogStatusSnapshot(() => backlog.GetFeatures().ToDictionary(f => f.Id, f => f.Status));
        _pipeApi.SetInboxCoordinator(inbox);
        var aliases = new AliasRegistryService();
        aliases.Load();
        _pipeApi.SetAliasRegistry(aliases); _pipeApi.SetNotepadStore(new NotepadFileStore()); _pipeApi.SetJsonValidation(new JsonValidationService());
        // SSH and secret use over the vault; the cloud's feedback reports, mail and storage (media fetched through the cache, as on the daemon).
        _sshClient = new SshClientService(_vault);
        _sshClient.SetCloudAuth(_cloudAuth); _sshClient.Load();
        _pipeApi.SetSshClient(_sshClient); _pipeApi.SetSecretUseDispatcher(new SecretUseDispatcher(_vault, _sshClient));
        _pipeApi.SetFeedbackReportService(new FeedbackReportService(_cloudAuth));
        var mediaCache = new MediaCacheService(_tabHost.S3MediaClient!);
        Func<Guid, CancellationToken, Task<string>> materializeMedia = async (mediaId, ct) =>
            await mediaCache.GetOrDownloadAsync(mediaId, ct: ct) ?? throw new InvalidOperationException($"media {mediaId} could not be downloaded.");
        _pipeApi.SetMailCommands(new MailCommands(new MailCloudClient(_cloudAuth), materializeMedia));
        _pipeApi.SetStorageCommands(new StorageCommands(new StorageCloudClient(_cloudAuth, _tabHost.S3MediaClient!), materializeMedia));
        _tabHost.PipeApiServer = _pipeApi;

        // Where a notice or a fire with no open chat goes: its creator chat while it exists, else the
        // general chat of its project, of the active tab's project, or the global one.
        var targetResolver = new SystemMessageTargetResolver(_tabHost.GeneralChat!, _chatHistory.Exists, () => _tabHost.ActiveTab?.ProjectPath);
        subChatNotifier.SetTargetResolver(targetResolver); _tabHost.TeamNotifier!.SetTargetResolver(targetResolver);
        // The secretary's work consult, handed to every tab: one message per resolved chat through the team notifier,
        // skipped while the same consult is still pending there.
        _tabHost.ConsultSecretaryWork = new SecretaryConsultService(targetResolver, d => _tabHost.TeamNotifier!.NotifyChatConsult(d.ChatId, d.Text, d.ProjectPath, d.CorrelationId)
            ? ConsultDeliveryOutcome.Delivered : ConsultDeliveryOutcome.SkippedAsDuplicate).Consult;

        // The schedules (alarms, Send later), fired through the tabs' chats and handed, before the
        // first tab exists, to the host, the pipe API and the activity fold. A wait for the usage
        // limits holds while the active account is rate limited.
        _schedules = new ScheduleService(unmetConditions: (entry, _) =>
            entry.WaitForLimitRecovery && _tabHost.ActiveTab?.SharedChatServices?.Usage?.IsRateLimited == true ? ["usage limits"] : []);
        _schedules.Start(new ScheduleFireHandler(_schedules, ui, new DispatcherPeriodicTimerFactory(),
            chatId => _tabHost.Tabs.SelectMany(t => t.ChatSessions).FirstOrDefault(s => s.OwnsChatId(chatId)), () => _tabHost, targetResolver));
        _tabHost.ScheduleService = _schedules;
        _pipeApi.SetScheduleService(_schedules);
        _tabHost.ActivityAggregator.SetScheduleService(_schedules);

        // The relay client (phone app link), likewise handed to the host for every tab.
        _relayClient = new RelayClientService(_cloudAuth, _tabHost, _chatHistory, ui);
        _relayClient.OnError += message => DiagnosticLogger.Log("RELAY", message);
        _tabHost.RelayClient = _relayClient;
        // schedule.* over the relay, on these schedules; this host fires them into its own chats and its
        // team notifier's pending queue, so it holds the pending-queue write authority.
        new Core.Mesh.MeshScheduleService(_schedules, () => true, _tabHost.TeamNotifier!).Register(_relayClient.MeshRouter);
        // Chat sharing through the cloud (File > Share chat).
        _tabHost.ChatShare = new ChatShareCloudClient(_cloudAuth);
        // Guest links, built after chat share; while signed in, the intake pump brings each guest's
        // new question into the link's chat through the sub-chat notifier.
        _tabHost.GuestLinks = new GuestLinkCloudClient(_cloudAuth);
        var guestIntake = new GuestIntakePump(new GuestLinkCloudClientGateway(_tabHost.GuestLinks), () => DateTime.UtcNow,
            q => subChatNotifier.NotifyGuestQuestion(q.ChatId, q.GuestName ?? "", q.LinkTitle ?? "", q.Seq, q.Text),
            isOwnerSignedIn: () => _cloudAuth.IsAuthenticated);
        guestIntake.Start();
        Closed += (_, _) => _ = guestIntake.DisposeAsync();

        ConnectMesh();

        var deployScriptStore = new DeployScriptService();
        Func<IReadOnlyList<KnownProject>> knownProjects = () => _projectRegistry.Projects.Select(p => new KnownProject(p.Name, p.Path, p.GitRemoteUrl)).ToList();
        _deployScripts = new DeployScriptMenuController(deployScriptStore, new WpfUserPromptDialogs(), _tabHost.BuildWarningStorage) { KnownProjectsProvider = knownProjects };
        // The status bar's inbox: every chat's pending items, each opening its chat.
        _tabHost.InboxPanel = new InboxPanelViewModel(inbox.ListAllPending, inbox.DismissById) { NavigateToChat = id => _tabHost.OpenChatById?.Invoke(id) };
        _tabHost.InboxPanel.StartAutoRefresh();
        _deployScripts.PopulateMenu(this, () => _tabHost.ActiveTab);

        // The tab host's hooks: chat links (the Secretary dashboard) switch to the open chat that owns the id, a
        // stored chat that is not open being restored into its project's tab first;
        // the AI-script notice (once the scripts are loaded) opens the deploy-script editor, and the hub's Team panel
        // button the team panel; the multi-device S3 banner reads the mesh roster and this machine's mesh id, and S3
        // counts as configured once saved.
        _tabHost.OpenChatById = chatId =>
        {
            if (_tabHost.FindSessionByChatId(chatId) is null && _chatHistory.Load(chatId) is { ProjectPath: { Length: > 0 } path })
                FindOrCreateTab(path).RestoreChatTab(path, chatId);
            if (_tabHost.FindSessionByChatId(chatId) is not { } session || _tabHost.Tabs.FirstOrDefault(t => t.ChatSessions.Contains(session)) is not { } tab) return false;
            _tabHost.ActiveTab = tab;
            tab.ActiveSubTab = session.LinkedSubTab ?? tab.ActiveSubTab;
            return true;
        };
        _tabHost.OnOpenDeployScriptsRequested = () => _deployScripts.EditDeployScriptsJson(this, () => _tabHost.ActiveTab);
        _tabHost.Hub.OpenTeamPanelRequested += () => TeamPanel_Click(this, new RoutedEventArgs());
        _tabHost.RefreshAiScriptTrustNotice(deployScriptStore.LoadDeployScripts(), knownProjects());
        _tabHost.IsS3Configured = () => _settings.S3Media != null;
        _tabHost.OwnMachineIdProvider = () => _tabHost.MeshClient?.SelfMachineId;
        _tabHost.MachinesProvider = async ct =>
        {
            if (_tabHost.MeshClient is not { } mesh) return [];
            await mesh.RefreshMachinesAsync(ct);
            return mesh.Machines.Select(m => new MachineInfo { MachineName = m.MachineId }).ToList();
        };
        Loaded += (_, _) => _ = _tabHost.RefreshMultiDeviceBannerAsync();

        Loaded += (_, _) =>
        {
            _pipeApi.Start();
            MeshClient?.Start();
            // The relay runs only when both remote access and cloud sync are on (as RemoteAccessWindow toggles it).
            if (_settings.RemoteAccessEnabled && _settings.CloudSyncEnabled) _relayClient.Enable();
        };
        Closing += MainWindow_Closing;
        Closed += (_, _) => StopServers();
        // A chat's shown rows are reconciled with its stored history when the window comes back to the front.
        Activated += (_, _) => _ = _tabHost.GuiReconcile.ReconcileActiveTabAsync("activated");
    }

    /// <summary>
    /// The machine mesh (other machines of the user), once this machine is enrolled and signed in: built here
    /// and, after a later sign-in, by App's sign-in handler. True when a client was built.
    /// </summary>
    internal bool ConnectMesh()
    {
        var enrollment = Core.Mesh.RelayEnrollment.LoadOrNull(HeadlessLifecycleManager.MeshDir);
        if (MeshClient != null || enrollment == null || !_cloudAuth.IsAuthenticated) return false;
        MeshClient = new MeshClientService(enrollment.RelayUrl, enrollment.ProfileId, _cloudAuth.GetBearerToken, HeadlessLifecycleManager.MeshDir);
        _tabHost.MeshClient = MeshClient;
        // mesh_call and the machine commands of the pipe go through the mesh; calls to this machine through the pipe itself.
        _pipeApi.SetMachineCallContext(new DesktopMachineCallContext(MeshClient, _pipeApi));
        if (IsLoaded) MeshClient.Start();
        return true;
    }

    /// <summary>Brings a window back from the taskbar and to the front.</summary>
    internal static void RestoreAndActivate(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        if (!window.IsVisible) window.Show();
        window.Activate();
    }

    /// <summary>Keeps the dependency-setup log scrolled to its last line.</summary>
    public void ScrollDependencyLog()
    {
        if (FindName("DependencyLogBox") is System.Windows.Controls.TextBox box) box.ScrollToEnd();
    }

    // ---- project audits (the Orchestrator window's buttons) ----

    /// <summary>
    /// Runs an audit of a project: the project is chosen in FullProjectReviewDialog and the
    /// audit request goes to a new chat in that project.
    /// </summary>
    internal void RunAudit(AuditKind kind)
    {
        var tab = _tabHost.ActiveTab;
        var dialog = new FullProjectReviewDialog(_projectRegistry, tab?.WorkingDirectory ?? "", kind: kind) { Owner = this };
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedProjectPath)) return;
        StartChatWithPrompt(dialog.SelectedProjectPath, AuditPrompt(kind));
    }

    internal void RunFullProjectReview() => RunAudit(AuditKind.Bugs);

    internal void RunDocumentProject()
    {
        var path = _tabHost.ActiveTab?.WorkingDirectory;
        if (string.IsNullOrEmpty(path)) return;
        StartChatWithPrompt(path,
            "Document this project: read the code and write or update its documentation (README and docs/) so that it tells what the project does, how it is built and how its parts meet.");
    }

    internal void RunProductComparison()
    {
        var path = _tabHost.ActiveTab?.WorkingDirectory;
        if (string.IsNullOrEmpty(path)) return;
        StartChatWithPrompt(path,
            "Compare this product with the comparable products you know: list what they offer that this one lacks and what this one does better, with the evidence from the code.");
    }

    private static string AuditPrompt(AuditKind kind) => kind switch
    {
        AuditKind.Security => "Run a security audit of this project: find vulnerabilities, unsafe handling of secrets and input, and report each with its location and a fix.",
        AuditKind.Performance => "Run a performance audit of this project: find slow paths, needless allocations and blocking calls, and report each with its location and a fix.",
        AuditKind.Completeness => "Run a completeness audit of this project: find unfinished features, stubs, TODOs and missing error handling, and report each with its location.",
        AuditKind.Legal => "Run a legal audit of this project: check licences of dependencies and included code, and report conflicts and missing notices.",
        _ => "Run a full review of this project: architecture, correctness, tests and maintainability; report the findings ordered by importance.",
    };

    private void StartChatWithPrompt(string projectPath, string prompt)
    {
        var tab = FindOrCreateTab(projectPath);
        var subTab = tab.RestoreChatTab(projectPath);
        if (subTab == null) return;
        tab.ActiveSubTab = subTab;
        subTab.LinkedChatSession?.SendMessage(prompt);
    }

    private MainViewModel FindOrCreateTab(string projectPath)
    {
        var tab = _tabHost.Tabs.FirstOrDefault(t => Core.Infrastructure.PathHelper.PathEqualsSafe(t.ProjectPath, projectPath));
        if (tab == null)
        {
            tab = _tabHost.CreateTab();
            tab.ProjectPath = projectPath;
        }
        _tabHost.ActiveTab = tab;
        return tab;
    }

    /// <summary>
    /// Applies a downloaded update. While work runs the user chooses in UpdateBusyDialog: update once
    /// everything finishes (the deferred-update controller), now (the running work is stopped), or later.
    /// </summary>
    private void ApplyReadyUpdate(string path, string version)
    {
        _deferredUpdate.Cancel();
        if (_updateService.ApplyUpdate(path, version) != ApplyUpdateResult.BlockedByActivity) return;
        switch (UpdateBusyDialog.Show(this, _tabHost.ActivityAggregator?.GetBusyItemNames() ?? [], version))
        {
            case UpdateBusyChoice.Defer: _deferredUpdate.Arm(path, version); break;
            case UpdateBusyChoice.UpdateNow: _updateService.ApplyUpdate(path, version, force: true); break;
        }
    }

    // ---- menu ----

    /// <summary>
    /// Opens a project in a tab, chosen in the project list (ProjectSelectionOverlay): a known
    /// project, a folder, a new project, the documents project or one-time work, on this machine.
    /// </summary>
    private void NewProjectTab_Click(object sender, RoutedEventArgs e)
    {
        var overlay = new ProjectSelectionOverlay();
        var window = ShowInWindow("Open project", overlay, null);
        overlay.Initialize(_projectRegistry, new DocumentsProjectService(_settings, _projectRegistry), _gitService,
            new NewProjectService(_projectRegistry),
            () => new NewProjectHostResolution(new Core.Mesh.HostMachineOption { IsLocal = true, IsSelectable = true }),
            () => Core.Infrastructure.PathHelper.EffectiveNewProjectsRoot(_settings.NewProjectsRoot));
        overlay.Cancelled += window.Close;
        overlay.ProjectSelected += path =>
        {
            window.Close();
            var tab = FindOrCreateTab(path);
            if (tab.SubTabs.Count == 0) tab.ActiveSubTab = tab.RestoreChatTab(path);
        };
    }

    /// <summary>
    /// Schedules the composer's text for the active chat (SendLaterWindow): at a clock time, after a
    /// wait, or when the limits recover.
    /// </summary>
    private async void SendLater_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.ActiveTab is not { ScheduleService: { } schedules } tab || tab.ActiveChatSession is not { } session) return;
        bool hasChat = !string.IsNullOrEmpty(session.CurrentChatId);
        if (!SendLaterGate.CanSendLater(true, session.InputText, false, false, hasChat, true))
        {
            var reason = SendLaterGate.DisabledReason(session.InputText, false, false, hasChat, true);
            if (reason.Length > 0) MessageBox.Show(this, reason, "Send later");
            return;
        }
        var dialog = new SendLaterWindow(tab.SharedChatServices?.Usage?.IsRateLimited == true) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } result) return;
        SendLaterScheduling.TryResolve(result, DateTime.UtcNow, out bool waitForLimits, out int? delay);
        await schedules.CreateAsync(session.CurrentChatId, session.InputText, ScheduleMode.OneShot, delay, null,
            ScheduleTarget.ChatId, session.CurrentChatId, true, null,
            waitForLimitRecovery: waitForLimits, quietChatId: session.CurrentChatId);
        session.InputText = "";
    }

    private void CloseProjectTab_Click(object sender, RoutedEventArgs e)
    {
        var tab = _tabHost.ActiveTab;
        if (tab == null) return;
        int index = _tabHost.Tabs.IndexOf(tab);
        _tabHost.Tabs.Remove(tab);
        // Each chat is closed first (saved, and dropped from the saved open-tab list), so the tab does not reopen at the
        // next start; the active one goes last, so no other becomes active meanwhile.
        foreach (var subTab in tab.SubTabs.OrderBy(s => s.IsActive).ToList()) tab.CloseSubTab(subTab);
        tab.Dispose();
        _tabHost.ActiveTab = _tabHost.Tabs.Count == 0 ? null : _tabHost.Tabs[Math.Min(index, _tabHost.Tabs.Count - 1)];
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void ComposerBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends; Shift+Enter is a new line.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        var session = _tabHost.ActiveTab?.ActiveChatSession;
        if (session?.SendCommand.CanExecute(null) == true) session.SendCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// The chat view's message actions (its Loaded repeats on every tab switch, so each handler is
    /// attached once): reply and quote go into the active chat's composer, a message is saved to the
    /// notepad, and a bookmark or heart is saved with the chat.
    /// </summary>
    private void ChatControl_Loaded(object sender, RoutedEventArgs e)
    {
        var chat = (ChatControl)sender;
        chat.ReplyRequested -= ChatReply; chat.ReplyRequested += ChatReply;
        chat.InsertQuoteRequested -= ChatQuote; chat.InsertQuoteRequested += ChatQuote;
        chat.SaveToNotepadRequested -= ChatSaveToNotepad; chat.SaveToNotepadRequested += ChatSaveToNotepad;
        chat.BookmarkToggled -= ChatMarkToggled; chat.BookmarkToggled += ChatMarkToggled;
        chat.HeartToggled -= ChatMarkToggled; chat.HeartToggled += ChatMarkToggled;
    }

    private void ChatReply(MessageViewModel message) => _tabHost.ActiveTab?.ActiveChatSession?.QuoteIntoInput(message, message.Text, 500);
    private void ChatQuote(MessageViewModel message, string text) => _tabHost.ActiveTab?.ActiveChatSession?.QuoteIntoInput(message, text, null);
    private void ChatSaveToNotepad(MessageViewModel message) => _tabHost.ActiveTab?.SaveToNotepad(message);
    private void ChatMarkToggled() => _tabHost.ActiveTab?.ActiveChatSession?.SaveChatHistory();

    private void ShowOwned(Window window)
    {
        window.Owner = this;
        window.Show();
    }

    /// <summary>Shows a control in a plain window of its own, over this one.</summary>
    private Window ShowInWindow(string title, FrameworkElement content, object? dataContext)
    {
        content.DataContext = dataContext;
        var window = new Window
        {
            Title = title,
            Content = content,
            Width = 720,
            Height = 560,
            Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
        };
        ShowOwned(window);
        return window;
    }

    private void ChatInfo_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.ActiveTab?.ActiveChatSession is { } session)
            new ChatInfoWindow(new ChatInfoViewModel(session)
            {
                OnOpenTask = task => ShowOwned(new TextViewerWindow($"Task — {task.Title}", TaskPreambleFormatter.Build(task))),
                OnOpenSubChats = () => SubChats_Click(this, e),
                OnOpenTeam = () => TeamPanel_Click(this, e),
            }) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Opens the active chat's brief with the shared brief services and the secretary tab; while the
    /// window is open, the chat's ended turns count as new messages for it.
    /// </summary>
    private void ChatBrief_Click(object sender, RoutedEventArgs e)
    {
        Func<string?> chatId = () => _tabHost.ActiveTab?.ActiveChatSession?.CurrentChatId;
        var brief = new ChatBriefPanelViewModel(chatId);
        if (_tabHost is { ChatBriefStorage: { } storage, ChatBrief: { } service })
            brief.WireServices(storage, service, _chatHistory, _settingsService, _settings, _tabHost.SecretaryColdCatchUp,
                _tabHost.StandingInstructionStore is { } store ? new SecretaryTabViewModel(chatId, store, () => _settings.SecretaryStandingInstructionsEnabled,
                    conversationProvider: id => _tabHost.SecretaryConversation?.GetOrCreate(id, _tabHost.ActiveTab?.EffectiveProjectName ?? "", _tabHost.ActiveTab?.WorkingDirectory)) : null);
        var session = _tabHost.ActiveTab?.ActiveChatSession;
        Action<ChatSessionViewModel> turnEnded = _ => brief.OnNewMessagesAvailable();
        if (session != null) session.TurnEnded += turnEnded;
        brief.SubscribeToStorageChanges();
        ShowInWindow("Chat brief", new ChatBriefPanel(), brief).Closed += (_, _) =>
        {
            brief.UnsubscribeFromStorageChanges();
            if (session != null) session.TurnEnded -= turnEnded;
        };
        brief.OnActivated();
    }

    private void Archive_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.ActiveTab is not { } tab) return;
        tab.Archive.Refresh(tab.ProjectPath);
        // Preview shows the chosen chat's messages (the shared preview's archived chat) beside the list.
        var preview = new ChatControl();
        preview.SetBinding(ChatControl.MessagesProperty, new System.Windows.Data.Binding("ArchivedChat.Messages") { Source = _tabHost.FilePreview });
        ShowInWindow("Chat archive", new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Children = { new ArchiveControl(), preview } }, tab.Archive);
    }

    private void TeamChat_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.ActiveTab?.Team is { } team) ShowOwned(new TeamChatWindow { DataContext = team, Title = $"Team chat — {team.ProjectName}" });
    }

    private void Hub_Click(object sender, RoutedEventArgs e) => ShowInWindow("Orchestration hub", new HubPopup(), _tabHost.Hub);

    /// <summary>
    /// Lists every sub-chat; a double-click opens it (SubChatWindow; a review in its review window, which holds
    /// the review's controls) and the context menu edits its hand-off instructions (EditHandoffInstructionsWindow),
    /// dismisses, stops or investigates it, or goes to its chat.
    /// </summary>
    private void SubChats_Click(object sender, RoutedEventArgs e)
    {
        var list = new System.Windows.Controls.ListBox { ItemsSource = _tabHost.GlobalSubChatItems, DisplayMemberPath = nameof(SubChatItemViewModel.Title) };
        System.Windows.Controls.MenuItem Entry(string header, RelayCommand command)
        {
            var entry = new System.Windows.Controls.MenuItem { Header = header };
            entry.Click += (_, _) => command.Execute(list.SelectedItem);
            return entry;
        }
        list.ContextMenu = new System.Windows.Controls.ContextMenu { Items =
        {
            Entry("Edit hand-off instructions...", _tabHost.GlobalEditHandoffInstructionsCommand),
            Entry("Dismiss", _tabHost.GlobalDismissSubChatItemCommand),
            Entry("Stop", _tabHost.GlobalStopSubChatItemCommand),
            Entry("Investigate", _tabHost.GlobalInvestigateSubChatCommand),
            Entry("Go to its chat", _tabHost.NavigateToSubChatCommand),
        } };
        list.MouseDoubleClick += (_, _) => (list.SelectedItem is SubChatItemViewModel { IsReview: true }
            ? _tabHost.GlobalOpenReviewSubChatCommand : _tabHost.GlobalOpenSubChatCommand).Execute(list.SelectedItem);
        ShowInWindow("Sub-chats", list, null);
    }

    private void BackgroundActivity_Click(object sender, RoutedEventArgs e)
        => ShowInWindow("Background activity", new BackgroundActivityPanel { Activities = _tabHost.BackgroundActivity?.Activities }, null);

    /// <summary>Asks what skill to explore and sends it to the active chat.</summary>
    private void ExploreSkill_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.ActiveTab?.ActiveChatSession is not { } session) return;
        var dialog = new ExploreSkillDialog { Owner = this };
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.UserInput))
            session.SendMessage(dialog.UserInput);
    }

    /// <summary>Shares the active chat through the chat-share cloud (when it is configured).</summary>
    private void ShareChat_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.ActiveTab?.ActiveChatSession is not { } session) return;
        if (_tabHost.ChatShare is not { } client)
        {
            MessageBox.Show(this, "Chat sharing is not configured.", "Share chat", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new ShareChatWindow(new ShareChatViewModel(client, session.CurrentChatId, session.Title, _tabHost.Digests)) { Owner = this }.ShowDialog();
    }

    private void SecretaryDashboard_Click(object sender, RoutedEventArgs e) =>
        ShowInWindow("Secretary dashboard", new SecretaryDashboardControl(), _tabHost.SecretaryDashboard);

    private void Storage_Click(object sender, RoutedEventArgs e)
    {
        var storage = new StorageManagerViewModel(new StorageCloudClient(_cloudAuth, new S3MediaClient(_cloudAuth)), _cloudAuth);
        ShowInWindow("Cloud storage", new StorageManagerControl(), storage);
        _ = storage.RefreshAsync();
    }

    private void ResourceLeaks_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.ResourceLeakWatchdog is not { } watchdog) return;
        // The watchdog's findings and the stored build warnings whose code is not ignored, read again after "Ignore code".
        Func<IReadOnlyList<ResourceLeakFinding>> findings = () => watchdog.CurrentFindings.Concat(
            (_tabHost.BuildWarningStorage?.LoadAll() ?? []).SelectMany(kv => kv.Value)
                .Where(w => !BuildWarningFilter.IsIgnored(w.Code, _settings.IgnoredBuildWarningCodes ?? []))
                .Select(w => new ResourceLeakFinding { Signal = ResourceLeakSignal.BuildWarning, ProjectPath = w.ProjectPath,
                    ProjectName = w.ProjectName, Code = w.Code, Detail = w.Text })).ToList();
        ShowOwned(new ResourceLeakDetailsWindow(findings(), watchdog.IncompleteScans, watchdog.AnyScanIncomplete,
            _settings, _settingsService, findings));
    }

    private void Orchestrator_Click(object sender, RoutedEventArgs e)
        => ShowOwned(new OrchestratorWindow(_tabHost.Hub, _tabHost.ActivityAggregator!, this));

    /// <summary>Shows the one team panel window (closing it only hides it) and the panel itself.</summary>
    private void TeamPanel_Click(object sender, RoutedEventArgs e)
    {
        _tabHost.ShowTeamPanelCommand.Execute(null);
        RestoreAndActivate(_teamPanel ??= new TeamPanelWindow(_tabHost) { Owner = this });
    }

    private void ProjectChanges_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.WorkspaceGitScan is not { } scan) return;
        ShowOwned(new ProjectChangesWindow(scan, _gitService, _tabHost.ClaudeExePath, _settingsService,
            _tabHost.ActiveTab?.ProjectPath,
            path => _gitService.FetchAsync(path),
            () => _tabHost.ActiveTab?.ActiveChatSession?.ReviewStatus ?? (false, 0, 0),
            _tabHost.CommitMessageTracker)
        {
            // One CommitWindow per repository: a second Commit click brings the open one forward.
            ExternalCommitWindowLookup = root => _commitWindows.GetValueOrDefault(root),
            CommitWindowOpened = (root, window) =>
            {
                _commitWindows[root] = window;
                window.Closed += (_, _) => _commitWindows.Remove(root);
            },
        });
    }

    /// <summary>
    /// Lists the active project's features; a double-click edits that feature's dependencies
    /// (DependencyEditorWindow), written through the backlog.
    /// </summary>
    private void FeatureDependencies_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.ActiveTab?.Team is not { } team || _tabHost.Backlog is not { } backlog) return;
        var list = new System.Windows.Controls.ListBox { ItemsSource = team.Features, DisplayMemberPath = nameof(BacklogFeature.Title) };
        ShowInWindow($"Feature dependencies — {team.ProjectName}", list, null);
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is not BacklogFeature feature) return;
            new DependencyEditorWindow(DependencyEditing.BuildCandidates(backlog.GetFeatures(feature.ProjectPath), feature), ids =>
            {
                var r = backlog.SetDependencies(feature.Id, ids.ToList());
                return DependencyEditing.MapResult(new SetDependenciesResult(r.Accepted, r.Changed, r.Reason, r.DependsOn), ids);
            }) { Owner = this }.ShowDialog();
        };
    }

    private void GitClient_Click(object sender, RoutedEventArgs e) => ShowOwned(new GitClientWindow(_gitService, _projectRegistry));

    private void Alarms_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.ScheduleService is { } schedules) ShowOwned(new AlarmsWindow(schedules));
    }

    private void SendLaterQueue_Click(object sender, RoutedEventArgs e)
    {
        if (_tabHost.ActiveTab is { } tab) ShowOwned(new SendLaterQueueWindow(tab));
    }

    private void JsonValidator_Click(object sender, RoutedEventArgs e) => ShowOwned(new JsonValidatorWindow(new JsonValidationService()));

    private void SecretVault_Click(object sender, RoutedEventArgs e) => new SecretVaultDialog(_vault) { Owner = this, AuditService = new SecretVaultAuditService() }.ShowDialog();

    private void StoreHygiene_Click(object sender, RoutedEventArgs e) => ShowOwned(new StoreHygieneWindow(_chatHistory));

    private void Components_Click(object sender, RoutedEventArgs e)
    {
        var managers = new List<IComponentManager>
        {
            new QuaraliaComponentManager(_updateService, (App)Application.Current),
            new ClaudeCliComponentManager(new CliUpdateService(_tabHost.ClaudeExePath)),
            new ImlApiComponentManager(),
            new HeadlessComponentManager(),
        };
        ShowOwned(new ComponentsWindow(managers, HeadlessController, _cloudAuth, MachineEnrollment));
    }

    private void Infrastructure_Click(object sender, RoutedEventArgs e)
        => ShowOwned(new InfrastructureWindow(_sshClient ??= new SshClientService(_vault), _cloudAuth));

    private void Machines_Click(object sender, RoutedEventArgs e)
    {
        // The own row's usage and account come from the usage service App builds and every tab shares.
        var usage = Usage;
        if (MeshClient is { } mesh) ShowOwned(new ProfileMachinesWindow(mesh, usage: usage, settings: _settings, settingsService: _settingsService,
            selfAccountReader: () => usage?.ActiveEmail is { Length: > 0 } email ? MachineAccountFormatter.SignedIn(email) : MachineAccountFormatter.NotSignedIn(),
            acknowledgedMachines: new AcknowledgedMachinesStore()));
        else MessageBox.Show(this, "The local daemon is not connected.", "Machines", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Remote access; its "Open Settings" (shown while signed out) opens the cloud sign-in.</summary>
    private void RemoteAccess_Click(object sender, RoutedEventArgs e)
    {
        var window = new RemoteAccessWindow(_settings, _settingsService, _cloudAuth, _relayClient);
        window.Closed += (_, _) => { if (window.OpenSettingsRequested) CloudAuth_Click(sender, e); };
        ShowOwned(window);
    }

    /// <summary>
    /// Signs this machine's Claude CLI in: the CLI's sign-in page opens in this machine's Edge
    /// profile and the code it shows is pasted in AuthCodePromptWindow.
    /// </summary>
    private async void ClaudeSignIn_Click(object sender, RoutedEventArgs e)
    {
        using var login = new NodeLoginManager(new ProductionLoginProcessFactory());
        var start = await login.StartAsync();
        if (start.SessionId is not { } sessionId || start.LoginUrl is not { } url)
        {
            MessageBox.Show(this, $"Sign-in could not start: {start.Error}", "Claude sign-in", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var machineId = Core.Mesh.MachineIdentity.LoadOrCreate(HeadlessLifecycleManager.MeshDir).MachineId;
        OAuthBrowserLauncher.OpenUrlInPersistentProfile(url, OAuthBrowserLauncher.GetMachineProfileDir(machineId));
        if (await AuthCodePromptWindow.CreateCallback(this)(CancellationToken.None) is not { } code) return;
        var result = await login.SubmitCode(sessionId, code);
        MessageBox.Show(this, result.State == LoginState.Ok ? $"Signed in as {result.Email}." : $"Sign-in failed: {result.Error}", "Claude sign-in");
    }

    private void CloudAuth_Click(object sender, RoutedEventArgs e) => ShowOwned(new CloudAuthWindow(_cloudAuth));

    private void Reputation_Click(object sender, RoutedEventArgs e) => ShowOwned(new ReputationWindow(_reputation ??= new ReputationStore()));

    private void KeyboardShortcuts_Click(object sender, RoutedEventArgs e) => ShowOwned(new KeyboardShortcutsWindow());

    private void About_Click(object sender, RoutedEventArgs e)
        => new AboutWindow(_tabHost.ActiveTab?.WorkingDirectory, _chatHistory, _devKb) { Owner = this }.ShowDialog();

    // ---- shutdown ----

    private bool AnyChatWorking => _tabHost.Tabs.Any(t => t.ChatSessions.Any(s => s.IsProcessing));

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // With chats still working the user chooses (ShutdownDecision): close now or once the work has
        // finished, keeping the manager (the headless daemon) running or closing everything; a close that
        // waits for the work is not asked again.
        if (AnyChatWorking && _shutdownTray == null)
        {
            var choice = new ShutdownChoiceWindow("Some chats are still working; closing stops them.", isBusy: true) { Owner = this };
            choice.ShowDialog();
            var plan = ShutdownDecision.Decide(UpdateService.IsUpdateActive, true, choice.Result, choice.Timing);
            if (plan.Gate == ShutdownGate.BlockedByUpdate)
                MessageBox.Show(this, "An update is being installed; QuaraLia restarts once it is done.", "QuaraLia");
            if (plan.Gate is ShutdownGate.Armed or ShutdownGate.ArmedAwaitingManagerStop) ShutdownPlan = plan;
            if (plan.Gate == ShutdownGate.ArmedAwaitingManagerStop) CloseWhenWorkFinished();
            e.Cancel = plan.Gate != ShutdownGate.Armed;
            if (e.Cancel) return;
        }
        _shutdownTray?.Dispose();
        // The team panel window closes with this one instead of hiding the panel.
        if (_teamPanel != null) _teamPanel.AllowClose = true;
        // Every chat is saved and the open chats are written to settings before the tabs go.
        foreach (var tab in _tabHost.Tabs)
            foreach (var session in tab.ChatSessions)
                session.SaveChatHistory(persistTabs: false);
        try { _settingsService.Save(_settings); }
        catch (Exception ex) { DiagnosticLogger.Log("SHUTDOWN", $"Saving settings failed: {ex.Message}"); }
    }

    /// <summary>
    /// "Close after the current work has finished": the window hides to the tray icon (ShutdownTrayController)
    /// and closes once no chat is working; the icon's Close now closes at once, its Cancel reopens the window.
    /// </summary>
    private void CloseWhenWorkFinished()
    {
        Hide();
        var tray = _shutdownTray = new ShutdownTrayController(Dispatcher);
        var poll = new DispatcherPeriodicTimerFactory().Create(TimeSpan.FromSeconds(2));
        poll.Tick += () => { if (!AnyChatWorking) { poll.Stop(); Close(); } };
        tray.CloseNowRequested += (_, _) => { poll.Stop(); Close(); };
        tray.CancelRequested += (_, _) =>
        {
            poll.Stop();
            tray.Dispose();
            _shutdownTray = null;
            ShutdownPlan = null;
            RestoreAndActivate(this);
        };
        poll.Start();
    }

    private void StopServers()
    {
        _tabHost.PipeApiServer = null;
        _tabHost.RelayClient = null;
        _schedules.Dispose();
        try { _pipeApi.Dispose(); }
        catch (Exception ex) { DiagnosticLogger.Log("SHUTDOWN", $"Pipe API stop failed: {ex.Message}"); }
        try { _relayClient.Dispose(); }
        catch (Exception ex) { DiagnosticLogger.Log("SHUTDOWN", $"Relay stop failed: {ex.Message}"); }
        _sshClient?.Dispose();
        if (MeshClient is { } mesh)
        {
            _tabHost.MeshClient = null;
            MeshClient = null;
            try { mesh.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) { DiagnosticLogger.Log("SHUTDOWN", $"Mesh client stop failed: {ex.Message}"); }
        }
        _tabHost.DisposeAll();
    }
}

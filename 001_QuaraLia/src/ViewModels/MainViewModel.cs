using System.Collections.ObjectModel;
using System.IO;
using QuaraLia.ContextSnapshot;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Models;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// One project tab: its chat sessions (each shown on a chat <see cref="SubTab"/>), the project
/// it works in, its status line and banners, and the services the tab host hands on to it.
/// Built by <see cref="TabHostViewModel.CreateTab"/>.
/// </summary>
public class MainViewModel : ViewModelBase, IDisposable
{
    private readonly ClaudeCliService _firstCli;
    private readonly SettingsService _settingsService;
    private readonly GitService _gitService;
    private readonly ChatHistoryService _chatHistoryService;
    private bool _firstCliTaken;
    private ChatSessionViewModel? _activeChatSession;
    private SubTab? _activeSubTab;
    private string? _projectPath;
    private string _statusText = "Ready";
    private bool _isActiveTab;
    private bool _hasGitRepo;
    private string _gitDirtyText = "";
    private bool _showAuthExpiredBanner;
    private bool _hasNotification;
    private bool _disposed;

    public MainViewModel(ClaudeCliService cli, NotificationService notificationService, SettingsService settingsService,
        AppSettings settings, GitService gitService, FileIndexService fileIndexService, ChatHistoryService chatHistoryService,
        SubChatHistoryService subChatHistoryService, DraftStorageService draftStorageService, ProjectRegistryService projectRegistry,
        ContextSnapshotService contextSnapshotService, UsageService usageService, BacklogService backlogService,
        TeamNotesService teamNotesService, TeamOrchestratorService hostDispatcher, DevKbService? devKbService,
        SubChatService? subChatService = null)
    {
        _firstCli = cli;
        _settingsService = settingsService;
        _gitService = gitService;
        _chatHistoryService = chatHistoryService;
        Settings = settings;
        FileIndex = fileIndexService;
        Orchestrator = hostDispatcher;
        SharedChatServices = new ChatSessionServices
        {
            Notification = notificationService,
            SettingsService = settingsService,
            Settings = settings,
            Git = gitService,
            ChatHistory = chatHistoryService,
            SubChatHistory = subChatHistoryService,
            DraftStorage = draftStorageService,
            Usage = usageService,
            Backlog = backlogService,
            ProjectRegistry = projectRegistry,
            ContextSnapshot = contextSnapshotService,
            DevKb = devKbService,
            SubChat = subChatService,
            // This tab's model failover (probing models with a tool-free turn); the tab host hands the first one to the dispatcher.
            ModelFailover = new ModelFailoverService(cli.ProbeModelAsync),
        };
        Archive = new ArchiveViewModel(chatHistoryService, this);
        Notepad = new NotepadViewModel(new NotepadFileStore());
        Team = TeamViewModel.CreateSharedLiveObserver(backlogService, gitService, "", projectRegistry, notificationService,
            settingsService, settings, hostDispatcher, cli.ClaudeExePath ?? "claude");
        NewChatCommand = new RelayCommand(() => ActiveSubTab = RestoreChatTab(ProjectPath));
        CloseSubTabCommand = new RelayCommand(p => CloseSubTab(p as SubTab ?? ActiveSubTab));
        SaveExpertiseDocumentCommand = new RelayCommand(p =>
        {
            if (p is DigestDocument doc) ActiveChatSession?.RequestSaveExpertiseDocument(doc);
        });
    }

    // ---- services handed on by the tab host ----

    public AppSettings Settings { get; }
    internal ChatSessionServices? SharedChatServices { get; }
    public FileIndexService FileIndex { get; }
    public TeamOrchestratorService Orchestrator { get; }
    public IPlanningActivitySource? Planner { get; set; }
    public ArchiveViewModel Archive { get; }
    public TeamViewModel? Team { get; set; }
    public NotepadViewModel? Notepad { get; set; }
    public ExplorerViewModel Explorer { get; } = new();
    public SubChatPanelViewModel? SubChatPanel { get; set; }
    public HubViewModel? Hub { get; set; }
    public ISharedHeadlessConnection? SharedHeadlessConnection { get; set; }
    public Services.ActivityAggregator? ActivityAggregator { get; set; }

    internal Services.RelayClientService? RelayClient { get; set; }
    internal Services.MeshClientService? MeshClient { get; set; }
    internal Services.KnowledgeBaseService? KnowledgeBase { get; set; }
    internal WorkspaceGitScanService? WorkspaceGitScan { get; set; }
    internal ResourceLeakWatchdogService? ResourceLeakWatchdog { get; set; }
    internal BuildWarningStorageService? BuildWarningStorage { get; set; }
    internal PipeApiServer? PipeApiServer { get; set; }
    internal DecisionLogService? DecisionLog { get; set; }
    internal OllamaService? OllamaService { get; set; }
    internal LlmRoleRouter? LlmRouter { get; set; }
    internal OpenAiCompatibleService? OpenAiCompatibleService { get; set; }
    internal Core.Services.Tools.ToolRegistry? ToolRegistry { get; set; }
    internal TokenUsageStatsService? TokenStats { get; set; }
    internal Services.BackgroundActivityService? BackgroundActivity { get; set; }
    internal LimitGovernor? LimitGovernor { get; set; }
    internal LimitGovernorService? LimitGovernorService { get; set; }
    internal CognitActivityTracker? CognitActivity { get; set; }
    internal TeamCompletionNotifierService? TeamNotifier { get; set; }
    internal ChatClosureWatchdog? ChatClosureWatchdog { get; set; }
    internal GeneralChatService? GeneralChat { get; set; }
    internal ScheduleService? ScheduleService { get; set; }
    internal Func<IReadOnlyList<ConsultItem>, ConsultResult>? ConsultSecretaryWork { get; set; }

    // ---- callbacks the tab host wires ----

    public Action<NotepadViewModel?, string?>? ShowIdeaInPreview { get; set; }
    public Action<string, string, string?>? OpenArchivedChatInPreview { get; set; }
    public Action<SubChatItemViewModel>? OnSubChatItemAdded { get; set; }
    public Action<SubChatItemViewModel>? OnSubChatItemRemoved { get; set; }
    public Action<IReadOnlyList<SubChatItemViewModel>>? OnSubChatItemsRemovedBatch { get; set; }
    public Action? OnAuthenticationExpired { get; set; }
    public Action? OnAuthenticationCleared { get; set; }
    public Action? OnRequestShowNotepadPanel { get; set; }
    public Action<string>? OnActiveChatSessionChanged { get; set; }

    // ---- chats ----

    public ObservableCollection<ChatSessionViewModel> ChatSessions { get; } = new();
    public ObservableCollection<SubTab> SubTabs { get; } = new();

    public RelayCommand NewChatCommand { get; }
    public RelayCommand CloseSubTabCommand { get; }
    public RelayCommand SaveExpertiseDocumentCommand { get; }

    public ChatSessionViewModel? ActiveChatSession
    {
        get => _activeChatSession;
        private set
        {
            if (ReferenceEquals(_activeChatSession, value)) return;
            if (_activeChatSession != null) _activeChatSession.PropertyChanged -= ActiveSession_PropertyChanged;
            _activeChatSession = value;
            if (_activeChatSession != null) _activeChatSession.PropertyChanged += ActiveSession_PropertyChanged;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsProcessing));
            OnPropertyChanged(nameof(ModelName));
            OnPropertyChanged(nameof(WorkingDirectory));
            OnPropertyChanged(nameof(DeferredMessages));
            OnPropertyChanged(nameof(DeferredCount));
            if (_activeChatSession != null) OnActiveChatSessionChanged?.Invoke(_activeChatSession.CurrentChatId);
        }
    }

    /// <summary>The sub-tab shown; choosing a chat sub-tab makes its session the active one.</summary>
    public SubTab? ActiveSubTab
    {
        get => _activeSubTab;
        set
        {
            if (ReferenceEquals(_activeSubTab, value)) return;
            if (_activeSubTab != null) _activeSubTab.IsActive = false;
            _activeSubTab = value;
            if (_activeSubTab != null)
            {
                _activeSubTab.IsActive = true;
                if (_activeSubTab.LinkedChatSession != null) ActiveChatSession = _activeSubTab.LinkedChatSession;
            }
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Opens a chat on a new sub-tab: a stored chat when <paramref name="chatId"/> names one
    /// (an id never saved opens empty under that id), else a new chat. The first chat of a tab
    /// runs on the CLI service the tab was built with; later ones get their own. The sub-tab
    /// becomes the active one unless <paramref name="inBackground"/>; <paramref name="indicator"/>
    /// names its starting TabIndicatorState.
    /// </summary>
    public SubTab? RestoreChatTab(string? projectPath = null, string? chatId = null, string? title = null,
        string? chatFolderId = null, string? modelName = null, string? indicator = null, bool inBackground = false,
        string? providerId = null, string? tabTitle = null)
    {
        var workDir = projectPath ?? ProjectPath ?? "";
        var cli = _firstCliTaken ? NewCliLike(_firstCli) : _firstCli;
        _firstCliTaken = true;
        cli.WorkingDirectory = workDir;
        if (!string.IsNullOrEmpty(modelName)) cli.ModelOverride = modelName;

        var session = new ChatSessionViewModel(new InProcessChatBackend(cli), SharedChatServices!, workDir, chatId)
        {
            MainChatProviderId = providerId,
        };
        if (!string.IsNullOrEmpty(chatId)) session.LoadChat(chatId);
        if (!string.IsNullOrEmpty(title)) session.Title = title;
        session.AuthenticationFailed += () => OnAuthenticationExpired?.Invoke();
        session.SubChatItemAdded += item => OnSubChatItemAdded?.Invoke(item);
        session.SubChatItemRemoved += item => OnSubChatItemRemoved?.Invoke(item);
        session.HistorySaved += PersistOpenTabs;
        session.RemoteMessageSent += text => RelayClient?.PushUserMessage(text, session.CurrentChatId);
        session.TurnEnded += s =>
        {
            if (!IsActiveTab || !ReferenceEquals(s, ActiveChatSession)) HasNotification = true;
        };

        var subTab = new SubTab(SubTabType.Chat, tabTitle ?? session.Title, null, session) { ChatFolderId = chatFolderId };
        if (Enum.TryParse<TabIndicatorState>(indicator, out var state)) subTab.IndicatorState = state;
        ChatSessions.Add(session);
        SubTabs.Add(subTab);
        if (ProjectPath == null && !string.IsNullOrEmpty(workDir)) ProjectPath = workDir;
        if (!inBackground || ActiveSubTab == null) ActiveSubTab = subTab;
        PersistOpenTabs();
        return subTab;
    }

    private ClaudeCliService NewCliLike(ClaudeCliService template) => new()
    {
        ClaudeExePath = template.ClaudeExePath,
        EffortLevel = template.EffortLevel,
        DisabledToolPatterns = template.DisabledToolPatterns,
    };

    /// <summary>Closes a sub-tab; a chat is saved and its CLI stopped.</summary>
    public void CloseSubTab(SubTab? tab)
    {
        if (tab == null) return;
        int index = SubTabs.IndexOf(tab);
        if (index < 0) return;
        SubTabs.RemoveAt(index);
        if (tab.LinkedChatSession is { } session)
        {
            ChatSessions.Remove(session);
            var removed = session.SubChatItems.ToList();
            session.Shutdown();
            if (removed.Count > 0) OnSubChatItemsRemovedBatch?.Invoke(removed);
        }
        if (ReferenceEquals(ActiveSubTab, tab))
        {
            _activeSubTab = null;
            ActiveSubTab = SubTabs.Count == 0 ? null : SubTabs[Math.Min(index, SubTabs.Count - 1)];
            if (ActiveSubTab == null) ActiveChatSession = null;
        }
        PersistOpenTabs();
    }

    /// <summary>Writes this tab's open chats into the settings' open-chat list.</summary>
    private void PersistOpenTabs()
    {
        if (_disposed) return;
        try
        {
            Settings.OpenChatTabs ??= new List<ChatTabEntry>();
            Settings.OpenChatTabs.RemoveAll(e => string.IsNullOrEmpty(e.Path)
                ? string.IsNullOrEmpty(ProjectPath)
                : Core.Infrastructure.PathHelper.PathEqualsSafe(e.Path, ProjectPath));
            foreach (var session in ChatSessions.Where(s => s.Messages.Count > 0))
                Settings.OpenChatTabs.Add(new ChatTabEntry { Path = ProjectPath, ChatId = session.CurrentChatId });
            _settingsService.Save(Settings);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("TAB_PERSIST", $"Saving open chats failed: {ex.Message}");
        }
    }

    /// <summary>Saves a chat message as a new note and shows the notepad.</summary>
    public void SaveToNotepad(MessageViewModel message)
    {
        new NotepadFileStore().CreateIdea(null, message.Text);
        Notepad?.LoadNotes();
        OnRequestShowNotepadPanel?.Invoke();
    }

    /// <summary>Opens an archived chat in the shared preview panel.</summary>
    public void OpenArchivedChatPreview(string chatId, string title, string? projectPath)
        => OpenArchivedChatInPreview?.Invoke(chatId, title, projectPath);

    // ---- project ----

    public string? ProjectPath
    {
        get => _projectPath;
        set
        {
            if (!SetProperty(ref _projectPath, value)) return;
            OnPropertyChanged(nameof(ProjectFolderName));
            OnPropertyChanged(nameof(ProjectParentPath));
            OnPropertyChanged(nameof(EffectiveProjectName));
            OnPropertyChanged(nameof(TabTitle));
            OnPropertyChanged(nameof(WorkingDirectory));
            Explorer.RootPath = value;
            if (Team != null) Team.ProjectPath = value ?? "";
            RefreshDirtyProjects(force: true);
        }
    }

    public string WorkingDirectory => ActiveChatSession?.WorkingDirectory is { Length: > 0 } wd ? wd : ProjectPath ?? "";

    public string ProjectFolderName => string.IsNullOrEmpty(ProjectPath)
        ? ""
        : Path.GetFileName(ProjectPath.TrimEnd('\\', '/'));

    public string ProjectParentPath => string.IsNullOrEmpty(ProjectPath)
        ? ""
        : Path.GetDirectoryName(ProjectPath.TrimEnd('\\', '/')) ?? "";

    public string EffectiveProjectName => ProjectFolderName is { Length: > 0 } name ? name : "No project";

    public string TabTitle => EffectiveProjectName;

    public bool HasGitRepo
    {
        get => _hasGitRepo;
        private set => SetProperty(ref _hasGitRepo, value);
    }

    public string GitDirtyText
    {
        get => _gitDirtyText;
        private set => SetProperty(ref _gitDirtyText, value);
    }

    /// <summary>Re-reads the project's git status for the footer (branch, dirty and unpushed counts).</summary>
    public void RefreshDirtyProjects(bool force = false) => _ = RefreshGitStatusAsync();

    private async Task RefreshGitStatusAsync()
    {
        var path = ProjectPath;
        if (string.IsNullOrEmpty(path))
        {
            HasGitRepo = false;
            GitDirtyText = "";
            return;
        }
        try
        {
            bool isRepo = await _gitService.IsGitRepositoryAsync(path);
            var (branch, dirty, unpushed) = isRepo ? await _gitService.GetStatusAsync(path) : (null, 0, 0);
            if (!string.Equals(path, ProjectPath, StringComparison.Ordinal)) return;
            HasGitRepo = isRepo;
            GitDirtyText = !isRepo ? "" : $"{branch} · {dirty} changed · {unpushed} unpushed";
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("GIT", $"Status of {path} failed: {ex.Message}");
        }
    }

    // ---- status ----

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value ?? "");
    }

    public bool IsProcessing => ActiveChatSession?.IsProcessing ?? false;

    public string ModelName => ActiveChatSession?.ModelName ?? "";

    public bool IsActiveTab
    {
        get => _isActiveTab;
        set
        {
            if (SetProperty(ref _isActiveTab, value) && value) HasNotification = false;
        }
    }

    /// <summary>A chat of this tab finished while the user was looking elsewhere.</summary>
    public bool HasNotification
    {
        get => _hasNotification;
        set => SetProperty(ref _hasNotification, value);
    }

    /// <summary>How full the active chat's context is, as the CLI last reported it.</summary>
    public string ContextPctText => "";

    public string SummarizationPctText => ActiveChatSession is { LastSummarizedIndex: >= 0 } s && s.Messages.Count > 0
        ? $"{100 * (s.LastSummarizedIndex + 1) / s.Messages.Count}% summarized"
        : "";

    public bool ShowRateLimitBanner => false;
    public string RateLimitCountdown => "";

    public bool ShowReviewRunningBanner => ActiveChatSession?.SubChatItems.Any(s => s.Type == SubChatItemType.Review && s.IsRunning) ?? false;

    public string ReviewRunningBannerText =>
        ActiveChatSession?.SubChatItems.FirstOrDefault(s => s.Type == SubChatItemType.Review && s.IsRunning) is { } review
            ? ReviewCtaText.BuildReviewingText(review.ReviewRound, review.ReviewMaxRounds, hasOrphanedReviews: false,
                review.IsReviewFinishing, review.IsReviewPaused)
            : "";

    /// <summary>The active chat's messages waiting behind a deferral, newest first.</summary>
    public List<DeferredMessageItem> DeferredMessages => DeferredQueue.Build(ActiveChatScheduleEntries());

    /// <summary>Messages queued for later sending in the active chat.</summary>
    public int DeferredCount => DeferredQueue.Select(ActiveChatScheduleEntries()).Count;

    private List<ScheduleEntry> ActiveChatScheduleEntries() =>
        ScheduleService is { } schedules && ActiveChatSession?.CurrentChatId is { Length: > 0 } chatId
            ? schedules.List(chatId)
            : new List<ScheduleEntry>();

    public bool ShowAuthExpiredBanner
    {
        get => _showAuthExpiredBanner;
        private set => SetProperty(ref _showAuthExpiredBanner, value);
    }

    public void SetAuthExpiredBanner(bool expired) => ShowAuthExpiredBanner = expired;

    /// <summary>Stops every chat in flight because the sign-in expired.</summary>
    public void CleanupForAuthExpiry()
    {
        foreach (var session in ChatSessions.ToList())
            session.CancelProcessing(suppressAutoCompactResume: true);
        StatusText = "Sign-in expired";
    }

    private void ActiveSession_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ChatSessionViewModel.IsProcessing):
                OnPropertyChanged(nameof(IsProcessing));
                OnPropertyChanged(nameof(ShowReviewRunningBanner));
                OnPropertyChanged(nameof(ReviewRunningBannerText));
                // A deferred message goes out once its chat is free.
                OnPropertyChanged(nameof(DeferredMessages));
                OnPropertyChanged(nameof(DeferredCount));
                StatusText = IsProcessing ? "Processing..." : "Ready";
                break;
            case nameof(ChatSessionViewModel.ModelName):
                OnPropertyChanged(nameof(ModelName));
                break;
            case nameof(ChatSessionViewModel.WorkingDirectory):
                OnPropertyChanged(nameof(WorkingDirectory));
                break;
            case nameof(ChatSessionViewModel.LastSummarizedIndex):
                OnPropertyChanged(nameof(SummarizationPctText));
                break;
        }
    }

    // ---- dependency setup overlay (first start) ----

    public DependencySetupViewModel DependencySetup { get; } = new();

    // ---- deploy scripts ----

    /// <summary>A deploy script started: a sub-chat item tracks it in the active chat.</summary>
    public SubChatItemViewModel? AddDeployScriptStarted(string scriptName)
    {
        var session = ActiveChatSession;
        if (session == null) return null;
        var item = new SubChatItemViewModel(scriptName, SubChatItemType.Script) { StartTime = DateTime.Now };
        session.AddDelegatedSubChatItem(item);
        return item;
    }

    /// <summary>Footer label of a resource-leak signal.</summary>
    public static string ResourceLeakSignalLabel(ResourceLeakSignal signal) => signal switch
    {
        ResourceLeakSignal.OrphanedProcess => "Orphaned process",
        ResourceLeakSignal.RuntimeAssemblyLockByProcess => "Assembly locked by process",
        ResourceLeakSignal.BuildWarning => "Build warning",
        ResourceLeakSignal.ExcessiveDepth => "Excessive folder depth",
        ResourceLeakSignal.NonStandardBuildOutput => "Non-standard build output",
        ResourceLeakSignal.RepeatedPathSegment => "Repeated path segment",
        _ => signal.ToString(),
    };

    public void Dispose()
    {
        if (_disposed) return;
        foreach (var session in ChatSessions.ToList())
            session.Shutdown();
        _disposed = true;
        Team?.Dispose();
        Notepad?.Shutdown();
        if (_activeChatSession != null) _activeChatSession.PropertyChanged -= ActiveSession_PropertyChanged;
    }
}

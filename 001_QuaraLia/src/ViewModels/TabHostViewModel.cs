using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Models;
using QuaraLia.Services;

namespace QuaraLia.ViewModels
{
    /// <summary>
    /// Composition-root view model for the window. It owns the project tabs, the single shared
    /// TeamOrchestratorService and its pipeline lock, the global sub-chat and team panels, the
    /// activity chip and the app-wide banners. Its state is mutated on the dispatcher thread;
    /// background callbacks are marshalled there and bail once _disposed is set.
    /// </summary>
    public class TabHostViewModel : ViewModelBase, Core.Abstractions.ITabHost
    {
        private readonly NotificationService _notificationService;
        private readonly SettingsService _settingsService;
        private readonly AppSettings _settings;
        private readonly GitService _gitService;
        private readonly UpdateService _updateService;
        private readonly FileIndexService _fileIndexService;
        private readonly ChatHistoryService _chatHistoryService;
        private readonly SubChatHistoryService _subChatHistoryService;
        private readonly DraftStorageService _draftStorageService;
        private readonly ProjectRegistryService _projectRegistry;
        private readonly QuaraLia.ContextSnapshot.ContextSnapshotService _contextSnapshotService;
        private readonly UsageService _usageService;
        private readonly BacklogService _backlogService;
        private readonly TeamNotesService _teamNotesService;
        private readonly DevKbService _devKbService;
        private readonly TeamOrchestratorService _hostDispatcher;
        // Set once the first CreateTab call has wired the shared dispatcher's collaborators.
        private bool _sharedDispatcherWired;
        /// <summary>
        /// Owns the process-wide Team-pipeline file lock for this host's lifetime. When
        /// <see cref="TeamPipelineHostingSuppressed"/> (another host already owns it) this is null and the
        /// dispatcher's own pipeline remains inert via its wiring.
        /// </summary>
        private readonly QuaraLia.Core.Mesh.TeamPipelineOwnership? _teamPipelineOwnership;
        private Core.Services.ChatExportService? _chatExport;
        private Core.Services.ChatImportService? _chatImport;
        private Core.Services.ExpertiseDigestService? _digests;
        private Core.Services.ExpertiseCompactionService? _expertiseCompaction;
        // Set to 1 by DisposeAll; every marshalled callback bails once it is set.
        private int _disposed;

        IReadOnlyList<Core.Abstractions.ISubChatItem> Core.Abstractions.ITabHost.GlobalSubChatItems => GlobalSubChatItems;

        Core.Abstractions.IChatSession? Core.Abstractions.ITabHost.ActiveChatSession => ActiveTab?.ActiveChatSession;

        /// <summary>
        /// True when another QuaraLia host on this machine already owns the Team pipeline, so this
        /// host's own orchestrator must never process the shared backlog (the desktop app would otherwise
        /// project the pipeline concurrently with the headless service - the regression's desktop half).
        /// </summary>
        public bool TeamPipelineHostingSuppressed { get; }

        /// <summary>
        /// Composition-root state: the services below used to sit in
        /// <see cref="MainWindow"/> as <c>internal static</c> members next to the desktop
        /// <c>PipeApiServer</c> - composition state living in a view's CODE-BEHIND (not even the XAML half
        /// of it). That couples the facade's consumers to WPF for no reason (<see cref="MainWindow.MeshClient"/>
        /// is read by ChatBriefService, DraftStorageService, MachineCacheStore, MainViewModel,
        /// TeamOrchestratorService...) and makes every new headless surface reach through the window for
        /// something that already reaches through <see cref="ClaudeExePath"/>, which is VM state. They now
        /// live on the composition-root VM; <c>MainWindow</c> keeps its own fields for its existing
        /// view-side uses, which read the same objects. <c>internal</c>, not public: no consumer outside
        /// QuaraLia/ReleasePackaging now - the desktop host builds what the window used to build.
        /// </summary>
        internal Services.RelayClientService? RelayClient { get; set; }
        internal Services.MeshClientService? MeshClient { get; set; }
        /// <summary>Chat Share cloud client over the Fabric; built only after both the relay and the guest-linking check pass.</summary>
        internal Core.Services.ChatShareCloudClient? ChatShare { get; set; }
        /// <summary>
        /// Guest chat links. The host-side guest authority: the QuaraLia
        /// check RPCs back into this instance to verify a guest session's token + machine sticky. Shares the
        /// chat-share Fabric registration today, so it is built after it; the <c>CHAT_SHARE_URL</c> /
        /// <c>RELAY_AUTH_TOKEN</c> gate is that client's, so chat share alone activates the whole feature.
        /// </summary>
        internal Core.Services.GuestLinkCloudClient? GuestLinks { get; set; }
        /// <summary>
        /// Lazily-built shared <see cref="Core.Services.ExpertiseDigestService"/>, consumed by both
        /// chat-export imminence-warning and chat-import own-line digest management. Lives on the shared VM
        /// so both roads use one authority.
        /// </summary>
        internal Core.Services.ExpertiseDigestService Digests => _digests ?? (_digests = new Core.Services.ExpertiseDigestService((string?)null));
        /// <summary>
        /// Lazily-built shared <see cref="Core.Services.ChatExportService"/> over the SAME
        /// <see cref="Digests"/> and <see cref="_chatHistoryService"/> every per-session consumer uses.
        /// </summary>
        internal Core.Services.ChatExportService ChatExport => _chatExport ?? (_chatExport = new Core.Services.ChatExportService(_chatHistoryService, Digests));
        /// <summary>
        /// Lazily-built shared <see cref="Core.Services.ChatImportService"/> over the SAME
        /// <see cref="Digests"/>.
        /// </summary>
        internal Core.Services.ChatImportService ChatImport => _chatImport ?? (_chatImport = new Core.Services.ChatImportService(_chatHistoryService, (string?)null, Digests));
        /// <summary>
        /// Lazily-built shared <see cref="Core.Services.ExpertiseCompactionService"/> sharing
        /// <see cref="ChatExport"/>'s digest imminence-warning and <see cref="ChatImport"/>'s
        /// digest management. Built once the composition root has wired
        /// <see cref="ChangelogClaudeOneShot"/>; null before that.
        /// </summary>
        internal Core.Services.ExpertiseCompactionService? ExpertiseCompaction => ChangelogClaudeOneShot == null ? null : (_expertiseCompaction ?? (_expertiseCompaction = new Core.Services.ExpertiseCompactionService(ChatExport, ChatImport, Digests, ChangelogClaudeOneShot)));
        internal Core.Services.PipeApiServer? PipeApiServer { get; set; }
        internal SubChatHistoryService SubChatHistory => _subChatHistoryService;
        internal Services.KnowledgeBaseService? KnowledgeBase { get; set; }
        internal Core.Services.WorkspaceGitScanService? WorkspaceGitScan { get; set; }
        internal Core.Services.ResourceLeakWatchdogService? ResourceLeakWatchdog { get; set; }
        internal Core.Services.BuildWarningStorageService? BuildWarningStorage { get; set; }
        internal Core.Services.DocumentsProjectService? DocumentsProject { get; set; }
        internal Core.Services.DecisionLogService? DecisionLog { get; set; }
        internal Core.Services.OllamaService? OllamaService { get; set; }
        internal Core.Services.LlmRoleRouter? LlmRouter { get; set; }
        internal Core.Services.OpenAiCompatibleService? OpenAiCompatibleService { get; set; }
        internal Core.Services.Tools.ToolRegistry? ToolRegistry { get; set; }
        internal Core.Services.OpenAiProviderRegistry? ProviderRegistry { get; set; }
        internal Core.Services.CognitRegistry? CognitRegistry { get; set; }
        internal Core.Services.TokenUsageStatsService? TokenStats { get; set; }
        internal Core.Services.CostCalculator? CostCalculator { get; set; }
        internal Core.Services.UsageRatioService? UsageRatio { get; set; }
        internal Core.Services.LimitGovernor? LimitGovernor { get; set; }
        internal Core.Services.LimitGovernorService? LimitGovernorService { get; set; }
        internal Core.Services.LimitResetTrigger? LimitResetTrigger { get; set; }
        internal Services.BackgroundActivityService? BackgroundActivity { get; set; }
        internal Core.Services.S3MediaClient? S3MediaClient { get; set; }
        internal Core.Services.PdfSidecarService? PdfSidecar { get; set; }
        internal Core.Services.SecretaryService? Secretary { get; set; }
        internal Core.Services.ChatClaimClient? ChatClaim { get; set; }
        internal Services.Executor.ExecutorAgentService? ExecutorAgentService { get; set; }
        internal Core.Abstractions.IUiDispatcher? UiDispatcher { get; set; }
        internal Core.Services.TodoStorageService? TodoStorageService { get; set; }
        internal Core.Services.ProjectTodoReader? ProjectTodoReader { get; set; }
        internal Core.Services.ChatBriefStorageService? ChatBriefStorage { get; set; }
        internal Core.Services.ChatBriefService? ChatBrief { get; set; }
        internal Core.Services.SecretaryStandingInstructionStore? StandingInstructionStore { get; set; }
        internal Core.Services.SecretaryStandingInstructionScheduler? StandingInstructionScheduler { get; set; }
        internal Core.Services.LimitInterruptLatchStore? LimitInterruptLatch { get; set; }
        internal CloudSyncService? CloudSync { get; set; }
        internal Core.Services.TaskSpecService? TaskSpec { get; set; }
        internal Core.Services.VectorMemoryService? VectorMemory { get; set; }
        /// <summary>The one planner every tab shares (its coordinator is built and disposed by App).</summary>
        internal Core.Services.PlannerService? Planner { get; set; }
        internal Core.Services.SecretaryColdCatchUpStore? SecretaryColdCatchUp { get; set; }
        internal SecretaryConversationManager? SecretaryConversation { get; set; }
        /// <summary>
        /// ExpertiseCompaction is null while this is unset.
        /// </summary>
        internal Func<string, string, CancellationToken, Task<string>>? ChangelogClaudeOneShot { get; set; }
        /// <summary>Composition-root state: see the block above RelayClient.</summary>
        internal Core.Services.CommitMessageActivityTracker? CommitMessageTracker { get; set; }
        internal Core.Services.CognitActivityTracker? CognitActivity { get; set; }
        internal Core.Services.SubChatPanelStateStorageService? SubChatPanelStateStorage { get; set; }
        internal Services.SubChatCompletionNotifierService? SubChatNotifier { get; set; }
        internal Core.Services.TeamCompletionNotifierService? TeamNotifier { get; set; }
        internal Core.Services.ChatClosureWatchdog? ChatClosureWatchdog { get; set; }
        internal Func<string, bool>? OpenChatById { get; set; }
        /// <summary>The window's LLM-side work-consult implementation, handed to every new tab's view model.</summary>
        internal Func<IReadOnlyList<Core.Services.ConsultItem>, Core.Services.ConsultResult>? ConsultSecretaryWork { get; set; }
        /// <summary>Composition-root state: see the block above RelayClient. The conversation service's per-chat refresh.</summary>
        internal Core.Services.GeneralChatService? GeneralChat { get; set; }
        internal Core.Services.ScheduleService? ScheduleService { get; set; }
        /// <summary>Composition-root state: see the block above RelayClient. The SECRETARY no-body rule's salvage.</summary>
        internal Action<SystemTriggerSalvage>? SystemTriggerSalvage { get; set; }
        /// <summary>Composition-root state: see the block above RelayClient.</summary>
        internal Services.SyncTriggerCoordinator? SyncCoordinator { get; set; }
        /// <summary>Composition-root state: see the block above RelayClient. Feeds both owned Conversation services.</summary>
        internal Action<string>? OnActiveChatSessionChangedCallback { get; set; }

        // The ActivityAggregator is the host's ONE busy authority -
        // it subscribes to every chat-session / sub-chat-item the host creates (CreateTab hooks
        // each new MainViewModel; the two tab-less global sub-chat sources - the deploy runner
        // pump and the standalone desktop-settings sub-chat - are wired from their creation sites).
        // WPF layer only (subscribing here = WPF; its consumers, ActivityIndicatorPresenter
        // + SafetyVerdicts, stay in QuaraLia.Core). Constructor-wired right after this construction
        // (MainWindow builds it in its own ctor); late, the setter reconciles the subscriptions over
        // existing tabs.
        public Services.ActivityAggregator? ActivityAggregator
        {
            get => _activityAggregator;
            set
            {
                // Reassigning the same instance is a no-op, so the handler is never attached
                // twice.
                if (ReferenceEquals(_activityAggregator, value))
                {
                    return;
                }
                // The old source is detached before the swap, so only one aggregator drives the
                // chip.
                if (_activityAggregator != null)
                {
                    _activityAggregator.OnBusyChanged -= OnActivityIndicatorSourceChanged;
                }
                _activityAggregator = value;
                if (_activityAggregator != null)
                {
                    _activityAggregator.OnBusyChanged += OnActivityIndicatorSourceChanged;
                }
                // Recomputes even when set to null, which rebuilds the chip from an empty local
                // list.
                RecomputeActivityIndicator();
            }
        }

        /// <summary>
        /// Late-wired exactly like the aggregator, because the
        /// poller must observe E assembly, which exists only after this construction (MainWindow
        /// builds E in its own ctor). Its <see cref="QuaraLia.Services.MachineActivityPoller.Changed"/>
        /// edges are routed through the same recompute as the aggregator's.
        /// </summary>
        internal QuaraLia.Services.MachineActivityPoller? ActivityPoller
        {
            get => _activityPoller;
            set
            {
                if (ReferenceEquals(_activityPoller, value))
                {
                    return;
                }
                if (_activityPoller != null)
                {
                    _activityPoller.Changed -= OnActivityIndicatorSourceChanged;
                }
                _activityPoller = value;
                if (_activityPoller != null)
                {
                    _activityPoller.Changed += OnActivityIndicatorSourceChanged;
                }
                RecomputeActivityIndicator();
            }
        }

        /// <summary>
        /// Read by each CreateTab and by the dispatcher's backend factory every time it fires, so a
        /// change reaches later tabs and later launches. A null value falls back to "claude" in the
        /// factory.
        /// </summary>
        public string ClaudeExePath { get; set; } = "claude";

        public bool IsAuthenticationExpired => _authLatch.IsExpired;

        /// <summary>
        /// One latch for the whole host, shared by every tab; see AuthExpiryLatch.
        /// </summary>
        private readonly AuthExpiryLatch _authLatch = new();

        public event Action? OnAuthenticationExpired;
        public event Action? OnAuthenticationCleared;

        /// <summary>Producer emit: the single rank-2 cache holder calls this on an authentication-expired / OAuth-revoked determination. Dispatcher-thread.</summary>
        public void NotifyAuthenticationExpired()
        {
            // With no Application (headless or shutting down) the call returns before touching the
            // latch. The expired state is therefore never entered without the banner pass below.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            // Only the first report after a clear queues the teardown; repeats return here.
            if (!_authLatch.TryExpire())
            {
                return;  // Already expired - don't spam the banner.
            }

            // BeginInvoke even on the dispatcher thread, so the stop and banner pass always runs
            // after the current call returns.
            dispatcher.BeginInvoke(new Action(() =>
            {
                // Stop every chat session in flight (dispatcher thread: SessionStopped carries
                // app-wide consequences, and the chat sessions live under MainViewModel).
                foreach (var tab in Tabs.ToArray())
                {
                    // Sessions stop before banners go up and before OnAuthenticationExpired
                    // listeners run.
                    tab.CleanupForAuthExpiry();
                }
                // The Tabs snapshot is taken inside the queued call, so tabs added between the
                // latch flip and this pass are included. A tab created afterwards gets its banner
                // from CreateTab.
                SetAuthExpiredBannerAll(Tabs.ToArray().Select<MainViewModel, Action<bool>>(t => t.SetAuthExpiredBanner), true);
                this.OnAuthenticationExpired?.Invoke();
            }));
        }

        /// <summary>A validated-OK probe result clears the latch. Dispatcher-thread only.</summary>
        public void ClearAuthenticationExpired()
        {
            // Re-posts itself when called off the dispatcher; with no Application it runs inline.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(ClearAuthenticationExpired));
                return;
            }

            // The clear is unconditional: banners are reset and OnAuthenticationCleared fires even
            // when the latch was never set.
            _authLatch.Clear();
            SetAuthExpiredBannerAll(Tabs.ToArray().Select<MainViewModel, Action<bool>>(t => t.SetAuthExpiredBanner), false);
            this.OnAuthenticationCleared?.Invoke();
        }

        /// <summary>
        /// Applies the banner flag to every tab's banner AND to the source's own wide session banner
        /// (the wide banner replaces the narrow one process-wide;
        /// a verified fact gets the wide surface even where the tab-rotation caller ignores it).
        /// Pulled out of the closures so the surface set is unit-pinned; pure over its inputs.
        /// </summary>
        internal static void SetAuthExpiredBannerAll(
            IEnumerable<System.Action<bool>> sessionBannerSetters,
            bool value)
        {
            // An empty sequence sets nothing.
            foreach (var sessionBannerSetter in sessionBannerSetters)
            {
                sessionBannerSetter(value);
            }
        }

        public BacklogService? Backlog => _backlogService;

        public ObservableCollection<MainViewModel> Tabs { get; } = new();

        /// <summary>Stage-0 fix (2026-05-28): broadcast a dirty-project refresh to every open Chat tab/project. Proactive-update invariant — delegates to each tab's <see cref="MainViewModel.RefreshDirtyProjects"/>.</summary>
        public async void RefreshDirtyProjectsAllTabs()
        {
            // async void, so every exception is caught here and none reaches the dispatcher's
            // unhandled-exception handler.
            try
            {
                // The workspace cache populator must run BEFORE the per-tab refresh. Otherwise
                // the per-tab refresh below always reads a stale cache (warmup-time snapshot) on
                // every call. The cache populator's periodic loop is a 6-hour safety net only;
                // triggering a forced rescan here keeps it responsive to user-driven changes.
                var workspaceScan = Tabs.FirstOrDefault()?.WorkspaceGitScan;
                // Stays false when there is no tab, no scan service, or the rescan throws. Each
                // tab then forces its own scan.
                bool cacheIsFresh = false;
                if (workspaceScan != null)
                {
                    try
                    {
                        await workspaceScan.ScanAsync(CancellationToken.None, forceRefresh: true);
                        cacheIsFresh = true;
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogger.Log("GIT",
                            $"Workspace rescan for all tabs failed, falling back to per-tab forced scans: {ex.GetType().Name}: {ex.Message}");
                    }
                }
                // Snapshot, since the await above lets Tabs change before this loop runs.
                foreach (var tab in Tabs.ToList())
                {
                    // If the shared cache already refreshed itself, per-tab readers consume the
                    // fresh snapshot at force: false. Otherwise, fall back to per-tab force: true
                    // so each tab does its own scan (slower but correct).
                    tab.RefreshDirtyProjects(force: !cacheIsFresh);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("GIT", $"RefreshDirtyProjectsAllTabs failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // ── Global Sub-Chat Panel ──
        private SubChatPanelViewModel? _subChatPanel;
        /// <summary>
        /// Built on first read with whatever SubChatPanelStateStorage holds at that moment. A
        /// storage assigned later does not reach a panel already built.
        /// </summary>
        public SubChatPanelViewModel SubChatPanel => _subChatPanel ?? (_subChatPanel = new SubChatPanelViewModel(SubChatPanelStateStorage));

        private FilePreviewViewModel? _filePreview;
        public FilePreviewViewModel FilePreview => _filePreview ?? (_filePreview = new FilePreviewViewModel());

        // Open an archived chat as a
        // READ-ONLY slot in the shared SubChatPanel. Called by the owning tab's ArchiveChatsViewModel
        // via its hook (set where the tab is created, below) - never by ArchiveChatsViewModel
        // directly, which stays host/WPF-agnostic. The preview VM is created here (host-side stateful
        // factory) and handed to FilePreviewViewModel via OpenArchivedChat, which constructs the
        // FilePreviewSlot on this same (dispatcher) thread. The preview's own async load is started
        // AFTER that handoff, off the collection-mutation stack.
        public void OpenArchivedChatPreview(string chatId, string title, string projectPath)
        {
            // A null or empty id opens nothing.
            if (string.IsNullOrEmpty(chatId))
            {
                return;
            }
            var preview = new ArchiveChatPreviewViewModel(_chatHistoryService);
            // OpenArchivedChat's dedup-first ordering proof: reopening an already-open
            // archived chat activates the existing tab as-is and returns false - no detect, no
            // snapshot capture, no frames - so the preview view can't emit a spurious "messages
            // became available" bar and the user's open tabs are never mutated.
            if (FilePreview.OpenArchivedChat(preview, chatId, title ?? string.Empty))
            {
                // The load starts only when OpenArchivedChat opened a new slot; reopening just
                // activates the existing one.
                preview.LoadAsync(chatId, title ?? string.Empty, projectPath ?? string.Empty, CancellationToken.None);
            }
        }

        // Rebinds the shared SubChatPanel to whichever tab is active. Called explicitly at every
        // ActiveTab assignment and from ActiveTab_PropertyChanged — an IsActiveTab flip alone no
        // longer rebinds; the panel follows the focused chat.
        private void RebindSubChatPanel()
        {
            // A null active tab or session rebinds the panel to nothing.
            SubChatPanel.Rebind(_activeTab?.ActiveChatSession);
        }

        public ObservableCollection<SubChatItemViewModel> GlobalSubChatItems { get; } = new();

        private System.Windows.Threading.DispatcherTimer? _globalSubChatTimer;

        private bool _hasGlobalSubChatItems;
        public bool HasGlobalSubChatItems
        {
            get => _hasGlobalSubChatItems;
            private set
            {
                // ShowGlobalSubChatPanel is re-raised only when the flag flips.
                if (SetProperty(ref _hasGlobalSubChatItems, value))
                {
                    // General chat section keeps the panel visible with zero items, so
                    // the Border's own visibility now rides on a computed property.
                    OnPropertyChanged(nameof(ShowGlobalSubChatPanel));
                }
            }
        }

        private string _globalSubChatHeaderText = "";
        public string GlobalSubChatHeaderText
        {
            get => _globalSubChatHeaderText;
            private set => SetProperty(ref _globalSubChatHeaderText, value);
        }

        // The "General" first-class section: every
        // detection below reads the ONE current view-model, so this is inherently
        // AllProjects-only. Null-safe: when no tab or no service exists, the section hides.
        private bool _hasGeneralSection;
        public bool HasGeneralSection
        {
            get => _hasGeneralSection;
            private set => SetProperty(ref _hasGeneralSection, value);
        }

        private string _generalSectionTitle = "";
        public string GeneralSectionTitle
        {
            get => _generalSectionTitle;
            private set => SetProperty(ref _generalSectionTitle, value);
        }

        private int _generalSectionUnread;
        public int GeneralSectionUnread
        {
            get => _generalSectionUnread;
            private set
            {
                if (SetProperty(ref _generalSectionUnread, value))
                {
                    OnPropertyChanged(nameof(HasGeneralUnread));
                    OnPropertyChanged(nameof(ShowGlobalSubChatPanel));
                }
            }
        }

        private string? _generalSectionChatId;
        private string? _generalSectionProjectPath;

        /// <summary>
        /// Example: with no sub-chats and 3 unread general messages, ShowGlobalSubChatPanel stays
        /// true.
        /// </summary>
        public bool HasGeneralUnread => _generalSectionUnread > 0;

        /// <summary>
        /// The panel shows while there are global sub-chats, or while the general chat
        /// root has unread output, so the user is never blind to it.
        /// </summary>
        public bool ShowGlobalSubChatPanel => HasGlobalSubChatItems || HasGeneralUnread;

        /// <summary>Recomputed on the current project Overview refresh and on ActiveTab change; hides when the active tab has no general service (e.g. headless-build callers).</summary>
        internal void RefreshGeneralSection()
        {
            var gen = GeneralChat;
            var tab = ActiveTab;
            // Without the general service or an active tab, the section hides and its id, path and
            // unread count are reset. The title keeps its last value.
            if (gen == null || tab == null)
            {
                HasGeneralSection = false;
                GeneralSectionUnread = 0;
                _generalSectionChatId = null;
                _generalSectionProjectPath = null;
                return;
            }

            var desc = gen.DescribeSection(tab.ProjectPath);
            _generalSectionChatId = desc.ChatId;     // would-be id while absent (stable per project until opened)
            _generalSectionProjectPath = desc.ProjectPath;
            GeneralSectionTitle = desc.Title;
            GeneralSectionUnread = desc.UnreadCount;
            // Set last, so a binding reacting to it finds the title and count already filled.
            HasGeneralSection = true;
        }

        /// <summary>Resolve-or-create then open the general chat in a tab.</summary>
        private void ExecuteOpenGeneralChat()
        {
            var gen = GeneralChat;
            var tab = ActiveTab;
            if (gen == null || tab == null)
            {
                return;
            }

            // Resolving also creates the id when none exists yet.
            string id = gen.ResolveOrCreateId(tab.ProjectPath);
            // Focus-if-open: an already-open general chat is switched to rather than reopened.
            var existing = tab.ChatSessions.FirstOrDefault(s => s.CurrentChatId == id)?.LinkedSubTab;
            // Already open in this tab: switch to it instead of opening a second copy.
            if (existing != null)
            {
                tab.ActiveSubTab = existing;
            }
            else
            {
                // RestoreChatTab resolves the freshly minted UUID and opens the chat (a never-opened id is the
                // resume pipeline's empty state) - same path the tab-bar chip uses.
                var tabModel = tab.RestoreChatTab(tab.ProjectPath, id, null, null, null, null);
                // A null result leaves the current sub-tab unchanged.
                if (tabModel != null)
                {
                    tab.ActiveSubTab = tabModel;
                }
            }
            // Refreshed so the section's id and unread count follow the chat just opened.
            RefreshGeneralSection();
        }

        private bool _hasActiveGlobalSubChats;
        /// <summary>
        /// True when at least one global sub-chat is currently active (>= 2/3 of max
        /// runtime or manual stop/help). Drives the global elapsed-tick timer; mirrors
        /// the per-tab ChatSessionViewModel.HasActiveSubChats pattern.
        /// </summary>
        public bool HasActiveGlobalSubChats
        {
            get => _hasActiveGlobalSubChats;
            private set => SetProperty(ref _hasActiveGlobalSubChats, value);
        }

        /// <summary>
        /// Recomputes <see cref="HasActiveGlobalSubChats"/> from the current
        /// GlobalSubChatItems. Cheap: runs on add/remove/header-update and a 1s elapsed tick.
        /// </summary>
        private void RecomputeActiveGlobalSubChats()
        {
            // Runs on every header update, including each 1 s timer tick, so the general section
            // refreshes that often too.
            var counts = SubChatActivityAggregator.Compute(GlobalSubChatItems);
            HasActiveGlobalSubChats = counts.HasActive;
            // Same triggers as the panel refresh: item set changed, or (tick-throttled) an
            // item went active - the general line tracks both.
            RefreshGeneralSection();
        }

        private MainViewModel? _activeTab;
        public MainViewModel? ActiveTab
        {
            get => _activeTab;
            set
            {
                // Same tab: nothing runs, including the observer callback.
                if (ReferenceEquals(_activeTab, value)) return;
                if (_activeTab != null)
                {
                    // The old tab's handler is detached before it is deactivated, so it stops
                    // relaying footer properties.
                    _activeTab.PropertyChanged -= ActiveTab_PropertyChanged;
                    _activeTab.IsActiveTab = false;
                }
                // Every step below reads _activeTab, so it is assigned before any refresh runs.
                _activeTab = value;
                if (_activeTab != null)
                {
                    _activeTab.PropertyChanged += ActiveTab_PropertyChanged;
                    _activeTab.IsActiveTab = true;
                }
                OnPropertyChanged(nameof(ActiveTab));
                FocusTeamDispatcher();
                RaiseAllStatusBarProperties();
                RefreshGeneralSection();
                // Rebuilt after the assignment because BoardShows picks the focused board by
                // _activeTab.
                DispatchRebuild();
                RecomputeTeamPanelVisibility();
                // Refresh the expanded highlight on workspace change only while the
                // panel is open.
                if (IsTeamPanelVisible) { UpdatePanelExpansion(); }

                // Main-window-state observer:
                // fires AFTER ActiveTab is fully mutated (subscriptions + flags set, UI props raised), so the observer's
                // ActiveTab getter sees the post-change value. Source-agnostic - tab click, Previous/Next buttons,
                // Ctrl+Left/Right, and tab close all funnel through this setter, so every path fires once.
                var activeSessionChatId = _activeTab?.ActiveChatSession?.CurrentChatId;
                // A tab with no session, or a session without a chat id, fires no callback.
                if (activeSessionChatId != null)
                {
                    OnActiveChatSessionChangedCallback?.Invoke(activeSessionChatId);
                }

                // Global sub-chat panel is focused-chat-scoped:
                // rebind after the chat model is mutated, so any new consumer of allocated panel VMs reads the
                // post-change ActiveTab/ActiveChatSession state.
                RebindSubChatPanel();
                // The tab-content lifecycle -
                // ApplyPanelTabContentLifecycle's one chokepoint.
                ApplyPanelTabContentLifecycle();
            }
        }

        /// <summary>The shared team dispatcher focuses the active tab's project (no project unfocuses it).</summary>
        private void FocusTeamDispatcher() => _hostDispatcher.Configure(ClaudeExePath, _activeTab?.ProjectPath, _settings);

        internal async Task RenewActiveChatClaimAsync()
        {
            // Without a claim client there is nothing to renew.
            if (ChatClaim == null)
            {
                return;
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // The active session is read on the dispatcher; the renewal itself continues on the
            // caller's context.
            var session = dispatcher == null || dispatcher.CheckAccess()
                ? ActiveTab?.ActiveChatSession
                : await dispatcher.InvokeAsync(() => ActiveTab?.ActiveChatSession);
            if (session != null)
            {
                await session.RenewClaimAsync();
            }
        }

        // Usage display
        private string _sessionPctText = "";
        public string SessionPctText { get => _sessionPctText; set => SetProperty(ref _sessionPctText, value); }

        private string _sessionExtraText = "";
        public string SessionExtraText { get => _sessionExtraText; set => SetProperty(ref _sessionExtraText, value); }

        private string _weekPctText = "";
        public string WeekPctText { get => _weekPctText; set => SetProperty(ref _weekPctText, value); }

        private string _weekExtraText = "";
        public string WeekExtraText { get => _weekExtraText; set => SetProperty(ref _weekExtraText, value); }

        private string _usageText = "";
        public string UsageText { get => _usageText; set => SetProperty(ref _usageText, value); }

        private string _usageTooltipText = "";
        public string UsageTooltipText { get => _usageTooltipText; set => SetProperty(ref _usageTooltipText, value); }

        private string _usageStatusText = "";
        public string UsageStatusText { get => _usageStatusText; set => SetProperty(ref _usageStatusText, value); }

        private string _usageLastUpdatedText = "";
        public string UsageLastUpdatedText { get => _usageLastUpdatedText; set => SetProperty(ref _usageLastUpdatedText, value); }

        public ICommand? RefreshUsageCommand { get; set; }

        private bool _hasSyncError;
        public bool HasSyncError { get => _hasSyncError; set => SetProperty(ref _hasSyncError, value); }

        private string _syncErrorText = "";
        public string SyncErrorText { get => _syncErrorText; set => SetProperty(ref _syncErrorText, value); }
        private string _activityBadgeText = "Idle";
        public string ActivityBadgeText
        {
            get => _activityBadgeText;
            private set => SetProperty(ref _activityBadgeText, value);
        }

        private System.Windows.Media.Brush _activityBadgeBrush = System.Windows.Media.Brushes.Gray;
        public System.Windows.Media.Brush ActivityBadgeBrush
        {
            get => _activityBadgeBrush;
            private set => SetProperty(ref _activityBadgeBrush, value);
        }

        // WPF minimal placement (view-owns-template is a
        // presentation affair): peers exist but are unreachable in local-only mode, so the
        // chip shows a marker instead of pretending the fleet is idle. Derived in the
        // recompute from the SAME snapshots the popup reads - no extra poll.
        private bool _activityHasUnreachable;
        public bool ActivityHasUnreachable
        {
            get => _activityHasUnreachable;
            private set => SetProperty(ref _activityHasUnreachable, value);
        }

        private string _activityTooltipText = "Nothing is running.";
        public string ActivityTooltipText
        {
            get => _activityTooltipText;
            private set => SetProperty(ref _activityTooltipText, value);
        }

        /// <summary>The SafetyVerdictRows behind the chip's popup - UI-free data, the row template is the view's decoration (MVVM retirement of the StatusBarSafetyVerdictRow code-behind).</summary>
        private IReadOnlyList<SafetyVerdictRow> _safetyVerdictRows = Array.Empty<SafetyVerdictRow>();
        public IReadOnlyList<SafetyVerdictRow> SafetyVerdictRows
        {
            get => _safetyVerdictRows;
            private set => SetProperty(ref _safetyVerdictRows, value);
        }

        /// <summary>The chip popup's per-host groups (MVVM replacement of the StatusBarActivityHostGroup code-behind; the merged read lives in ActivityRollup).</summary>
        private IReadOnlyList<HostActivityGroup> _activityGroups = Array.Empty<HostActivityGroup>();
        public IReadOnlyList<HostActivityGroup> ActivityGroups
        {
            get => _activityGroups;
            private set => SetProperty(ref _activityGroups, value);
        }

        /// <summary>The SAME signal the
        /// banner bound to - true while EITHER cache update OR a CLI download/swap is running.</summary>
        private bool UpdateOrCliSwapInProgress => Update.IsUpdating || Update.CliUpdating;

        /// <summary>Either source (aggregator bus / poller edge) requests a
        /// recompute; consumers (chip + popups) observe this VM's properties, so the thread
        /// hop happens HERE, not by consumer convention - a poller edge (timer thread) must
        /// never mutate chip properties off the dispatcher. Inline on the dispatcher.</summary>
        private void OnActivityIndicatorSourceChanged()
        {
            // With no UI dispatcher, or one that reports itself unavailable, the recompute runs on
            // the calling thread.
            var dispatcher = UiDispatcher;
            if (dispatcher != null && dispatcher.IsAvailable && !dispatcher.CheckAccess())
            {
                dispatcher.Post(RecomputeActivityIndicator);
                return;
            }

            RecomputeActivityIndicator();
        }

        /// <summary>
        /// Convergent recompute: the
        /// chip's LOCAL half is the aggregator's; its FLEET half is the poller's snapshots,
        /// merged in <see cref="ActivityRollup.Merge"/>; the verdict rows are the pure
        /// consensus over both. The dispatcher thread is the single publish point (the
        /// observable consumers), entered via <see cref="OnActivityIndicatorSourceChanged"/>.
        /// </summary>
        private void RecomputeActivityIndicator()
        {
            // Both sources are read once into locals. Either may be null, giving an empty local
            // list or no fleet snapshots.
            var aggregator = _activityAggregator;
            var poller = _activityPoller;
            var localItems = aggregator?.GetLocalActivityItems() ?? Array.Empty<ActivityItem>();
            var snapshots = poller?.Snapshots ?? Array.Empty<MachineActivitySnapshot>();

            var rollup = ActivityRollup.Merge(localItems, snapshots);

            // Dedicated-handler work in the mesh (the one self-dispatch bypass) is fleet load
            // the local aggregator cannot see - add it at the consensus candidacy boundary so
            // the halt matrix counts it even when no agent thread is busy.
            int dedicatedAgentCount = 0;
            // Groups with a MachineId are the non-local ones; BuildActivityGroup treats a null
            // MachineId as the local machine. Example: two local items, plus peers holding 3 and 1
            // items, give LocalItemCount 2 and RemoteItemCount 4.
            foreach (var g in rollup.Groups)
            {
                if (g.MachineId != null)
                {
                    dedicatedAgentCount += g.Items.Count;
                }
            }

            var safetyRows = SafetyVerdicts.Evaluate(new SafetyInputs(
                LocalItemCount: localItems.Count,
                RemoteItemCount: dedicatedAgentCount,
                UnreachableMachineCount: rollup.Unreachable,
                UpdateOrCliSwapInProgress: UpdateOrCliSwapInProgress));

            // One map, built once per recompute: the reason label for each unreachable peer.
            var unreachableReasons = new Dictionary<string, string?>(StringComparer.Ordinal);
            // Only unreachable peers get an entry. A repeated MachineId keeps the last snapshot's
            // reason. Keys are ordinal, so ids that differ only in case stay separate.
            foreach (var s in snapshots)
            {
                if (!s.Reachable)
                {
                    unreachableReasons[s.MachineId] = s.UnavailableReason;
                }
            }

            // Badge and tooltip come from the merged rollup, so local and fleet work both count.
            var combinedBadge = ActivityIndicatorPresenter.BuildBadge(
                rollup.Total,
                rollup.Unreachable);
            ActivityBadgeText = combinedBadge.Text;
            ActivityBadgeBrush = ResolveBrush(combinedBadge.BrushKey);
            ActivityHasUnreachable = combinedBadge.ShowUnreachableMarker;
            ActivityTooltipText = ActivityIndicatorPresenter.BuildTooltip(
                rollup.Total,
                rollup.Unreachable);

            var rows = new List<SafetyVerdictRow>(safetyRows.Count);
            foreach (var verdict in safetyRows)
            {
                rows.Add(new SafetyVerdictRow
                {
                    ActionLabel = ActivityIndicatorPresenter.VerdictActionLabel(verdict.Action),
                    Reason = verdict.Reason,
                    DotBrush = ResolveBrush(ActivityIndicatorPresenter.VerdictBrushKey(verdict.Kind)),
                });
            }

            // Each recompute assigns a new list, so bindings see a reference change every time.
            SafetyVerdictRows = rows;

            var groups = new List<HostActivityGroup>(rollup.Groups.Count);
            foreach (var group in rollup.Groups)
            {
                groups.Add(BuildActivityGroup(group, unreachableReasons));
            }

            ActivityGroups = groups;
        }

        /// <summary>One merged machine group, presented (the former StatusBarActivityHostGroup._host assembly, MVVM-side).</summary>
        private static HostActivityGroup BuildActivityGroup(
            MachineActivityGroup g,
            IReadOnlyDictionary<string, string?> reasons)
        {
            // A null MachineId marks the local machine.
            bool isLocal = g.MachineId == null;

            string unknownText = "";
            // Example: reason "timeout" gives "activity unknown - timeout"; a null, empty or blank
            // reason gives "activity unknown". The local group has no id, so it always takes the
            // bare text.
            if (!g.Reachable)
            {
                string? reason = g.MachineId != null && reasons.TryGetValue(g.MachineId, out var r)
                    ? r
                    : null;

                unknownText = string.IsNullOrWhiteSpace(reason)
                    ? "activity unknown"
                    : $"activity unknown - {reason}";
            }

            var items = new List<HostActivityRow>(g.Items.Count);
            foreach (var item in g.Items)
            {
                items.Add(new HostActivityRow { Text = ActivityIndicatorPresenter.ActivityRowText(item) });
            }

            // Local groups show no online/offline text, but the brush still follows Reachable.
            return new HostActivityGroup
            {
                HostName = g.DisplayName,
                StateText = isLocal ? "" : (g.Reachable ? "online" : "offline"),
                StateBrush = ResolveBrush(g.Reachable ? "SuccessBrush" : "TextSecondaryBrush"),
                IsReachable = g.Reachable,
                Items = items,
                UnknownText = unknownText,
            };
        }

        // The one WPF-ownership reader for the installed theme brushes:
        // looks the key up in the application resources and falls back to gray when no theme supplies it.
        private static System.Windows.Media.Brush ResolveBrush(string key)
        {
            // Falls back to gray when there is no Application or no brush under that key.
            return System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.Gray;
        }

        // "Multi-device S3" banner: shown to a solo user (own S3 machine, no other machine in
        // MachineRegistry/) when the previously-dismissed branch does not hold.
        private bool _showMultiDeviceS3Banner;
        public bool ShowMultiDeviceS3Banner
        {
            get => _showMultiDeviceS3Banner;
            set => SetProperty(ref _showMultiDeviceS3Banner, value);
        }

        public string MultiDeviceS3BannerText => MultiDeviceS3BannerTextValue;
        public const string MultiDeviceS3BannerTextValue =
            "Connect your S3 storage to sync media across multiple devices.";

        public ICommand DismissMultiDeviceS3BannerCommand { get; }
        public ICommand OpenS3SettingsCommand { get; }

        /// <summary>
        /// Late-injection hook for the S3-configured check (pokeNot-backed in production;
        /// <c>false</c> when left unset).
        /// </summary>
        public Func<bool> IsS3Configured { get; set; } = static () => false;

        /// <summary>
        /// Late-injection hooks for the Activate Banner Rule. The host wires these after
        /// E collaborators exist. The router wiring runs this refresh on startup, Settings
        /// activation, and manual Machines refresh; rejected runs do not trigger it.
        /// </summary>
        public Func<string?>? OwnMachineIdProvider { get; set; }
        public Func<System.Threading.CancellationToken, Task<List<MachineInfo>>>? MachinesProvider { get; set; }
        public Action? OnOpenS3SettingsRequested { get; set; }

        /// <summary>
        /// Re-evaluate the S3 multi-device banner. Best-effort: a transport throw hides the
        /// banner rather than surfacing the exception. Asserts the dismiss flag is clear
        /// whenever S3 is currently configured (self-heal on a Settings import carrying
        /// the key).
        /// </summary>
        public async Task RefreshMultiDeviceBannerAsync(System.Threading.CancellationToken ct = default)
        {
            // With the providers unwired, the banner keeps its current value.
            if (MachinesProvider == null || OwnMachineIdProvider == null)
            {
                return;
            }

            bool s3Configured;
            try
            {
                s3Configured = IsS3Configured();
            }
            catch
            {
                // IsS3Configured is a late-injected provider; a throw here would otherwise
                // escape the async void caller (WPF App.OnDispatcherUnhandledException
                // would loop the dispatcher trying to relaunch MainWindow). Treat as
                // unknown-S3 - no banner this tick, no false "self-healed" clearing.
                s3Configured = false;
            }

            // Self-heal: a stored dismissal is cleared while S3 is configured, so the banner can
            // show again if S3 later goes away. Only a true flag is cleared.
            if (s3Configured && _settings.S3MultiDeviceBannerDismissed == true)
            {
                _settings.S3MultiDeviceBannerDismissed = null;
                // A failed save keeps the cleared flag in memory only; the next start reads the
                // stored value.
                try { _settingsService.Save(_settings); } catch { /* best-effort */ }
            }

            List<MachineInfo> machines;
            try
            {
                // ConfigureAwait(false) means everything after this may run off the dispatcher,
                // hence the marshal at the end.
                machines = await MachinesProvider(ct).ConfigureAwait(false);
            }
            catch
            {
                // A provider throw or a cancellation returns here and leaves
                // ShowMultiDeviceS3Banner as it was.
                return;
            }

            var ownId = OwnMachineIdProvider();
            var dismissed = _settings.S3MultiDeviceBannerDismissed == true;
            bool shouldShow = MultiDeviceBannerPolicy.ShouldShow(
                ownMachineId: ownId,
                machines: machines,
                isS3Configured: s3Configured,
                dismissed: dismissed);

            // Marshal the bool write onto the dispatcher: ShowMultiDeviceS3Banner is
            // UI-visible; the compute + collection read stay off-thread.
            var appForRefresh = System.Windows.Application.Current;
            var refreshDispatcher = appForRefresh?.Dispatcher;
            // Writes inline when already on the dispatcher or when there is no Application.
            if (refreshDispatcher != null && !refreshDispatcher.CheckAccess())
            {
                await refreshDispatcher.InvokeAsync(() => ShowMultiDeviceS3Banner = shouldShow);
            }
            else
            {
                ShowMultiDeviceS3Banner = shouldShow;
            }
        }

        /// <summary>Earned-trust notice banner: shown ONCE, the first time a known project holds AI-added scripts. Follows the S3 multi-device banner's shape.</summary>
        private bool _showAiScriptTrustBanner;
        public bool ShowAiScriptTrustBanner
        {
            get => _showAiScriptTrustBanner;
            set => SetProperty(ref _showAiScriptTrustBanner, value);
        }

        private string _aiScriptTrustBannerText = "";
        public string AiScriptTrustBannerText
        {
            get => _aiScriptTrustBannerText;
            set => SetProperty(ref _aiScriptTrustBannerText, value);
        }

        public ICommand DismissAiScriptTrustBannerCommand { get; }
        public ICommand OpenDeployScriptsCommand { get; }

        /// <summary>Late-injection hook the owner wires to open the Deploy window (mirrors <see cref="OnOpenS3SettingsRequested"/>).</summary>
        public Action? OnOpenDeployScriptsRequested { get; set; }

        /// <summary>Show the one-time banner if AI-added scripts exist on a known project, then mark the notice shown (idempotent hook, callable once per eligible case).</summary>
        public void RefreshAiScriptTrustNotice(
            IReadOnlyList<DeployScriptDefinition>? scripts,
            IReadOnlyList<Core.Services.KnownProject>? knownProjects)
        {
            // Null means the script load has not finished. Returning before the mark keeps the
            // one-time notice available.
            if (scripts is null)
            {
                return; // startup caller contract: caller runs AFTER the deploy-script load completes
            }
            // Evaluated with the flag as it stood before this call marks it.
            var result = AiScriptTrustNoticePolicy.Evaluate(
                scripts, knownProjects, _settings.AiScriptTrustNoticeShown == true);
            // Mark the notice shown once considered (banner OR not).
            if (_settings.AiScriptTrustNoticeShown != true)
            {
                // Marked shown whether or not the banner appears.
                _settings.AiScriptTrustNoticeShown = true;
                try { _settingsService.Save(_settings); }
                catch
                {
                    // Best-effort: a missed persist re-shows the (idempotent) notice next startup.
                }
            }
            if (!result.Show)
            {
                return;
            }
            AiScriptTrustBannerText = AiScriptTrustNoticePolicy.BuildText(result.NeedTrustCount, result.FlaggedCount);
            ShowAiScriptTrustBanner = true;
        }

        public UpdateViewModel Update { get; }
        public HubViewModel Hub { get; }

        /// <summary>
        /// The one merged view over the shared team dispatcher and the sub-chats, and the sub-chat
        /// spawn gate; built with the dispatcher, handed to every tab, disposed with the host.
        /// </summary>
        internal Services.Orchestration.OrchestrationHubService OrchestrationHub { get; }
        /// <summary>The ad-hoc sub-chats registry the hub reads; every tab's chat services start sub-chats on it.</summary>
        internal SubChatService SubChats { get; } = new();

        private SecretaryDashboardViewModel? _secretaryDashboard;
        /// <summary>
        /// The Secretary dashboard over every registered project (team activity, tasks waiting on
        /// the user, open to-dos): built and first filled on first use, disposed with the host.
        /// </summary>
        internal SecretaryDashboardViewModel SecretaryDashboard
        {
            get
            {
                if (_secretaryDashboard != null) return _secretaryDashboard;
                _secretaryDashboard = new SecretaryDashboardViewModel(_backlogService,
                    ProjectTodoReader ?? new Core.Services.ProjectTodoReader(TodoStorageService ?? new Core.Services.TodoStorageService()),
                    _projectRegistry, sessionExists: id => FindSessionByChatId(id) != null,
                    historyExists: _chatHistoryService.Exists, UiDispatcher, OpenChatById,
                    askInChat: (chatId, question, _) =>
                    {
                        // A closed chat is opened from the history first.
                        if (FindSessionByChatId(chatId) == null) OpenChatById?.Invoke(chatId);
                        FindSessionByChatId(chatId)?.SendMessage(question);
                    });
                _ = _secretaryDashboard.RefreshAsync();
                return _secretaryDashboard;
            }
        }

        private bool _isTeamPanelVisible;
        public bool IsTeamPanelVisible
        {
            get => _isTeamPanelVisible;
            private set
            {
                if (SetProperty(ref _isTeamPanelVisible, value))
                {
                    OnPropertyChanged(nameof(SecretaryCardMargin));
                    OnPropertyChanged(nameof(ScrollButtonMargin));
                    OnPropertyChanged(nameof(ShowDockedTeamPanel));
                    OnPropertyChanged(nameof(TeamPanelLayoutState));
                }
            }
        }

        private bool _isTeamPanelDocked;
        public bool IsTeamPanelDocked
        {
            get => _isTeamPanelDocked;
            set
            {
                // Persisted and notified only when the value changes. A failed save is ignored and
                // the in-memory state stands.
                if (SetProperty(ref _isTeamPanelDocked, value))
                {
                    _settings.TeamPanelDocked = value;
                    try { _settingsService.Save(_settings); } catch { }
                    OnPropertyChanged(nameof(IsTeamPanelFloating));
                    OnPropertyChanged(nameof(TeamPanelDockChecked));
                    OnPropertyChanged(nameof(TeamPanelFloatChecked));
                    OnPropertyChanged(nameof(ShowDockedTeamPanel));
                    OnPropertyChanged(nameof(TeamPanelLayoutState));
                    OnPropertyChanged(nameof(SecretaryCardMargin));
                    OnPropertyChanged(nameof(ScrollButtonMargin));
                }
            }
        }

        // The user's explicit "hide the team panel" preference (persisted).
        private bool _userHidden;
        // Set while a forced view of the Orchestrator tab was requested (Show Panel / pill navigation).
        private bool _orchestratorTabRequested;

        // ── Panel tab (Orchestrator / Archived chats) ──
        private TeamPanelTab _activePanelTab;
        // The effective tab the gates were last raised for.
        private TeamPanelTab _raisedPanelTab;
        public TeamPanelTab ActivePanelTab
        {
            get => _activePanelTab;
            set
            {
                // Capture the EFFECTIVE tab before updating: a preference set while Orchestrator
                // is hidden never moves the effective tab.
                var previousEffective = EffectivePanelTab;
                // Same value: nothing is saved or raised.
                if (!SetProperty(ref _activePanelTab, value)) { return; }
                // Click-driven change ends the force-to-Orchestrator window — even when Orchestrator is
                // re-chosen while the tab is hidden (otherwise the request flag would force it back the
                // moment the panel re-shows).
                if (value != TeamPanelTab.Orchestrator) { _orchestratorTabRequested = false; }
                // Persisted as the enum name; the constructor restores it with
                // TeamPanelTabState.Restore.
                _settings.TeamPanelActiveTab = value.ToString();
                try { _settingsService.Save(_settings); } catch { /* best-effort */ }
                // Relay every gate covering the effective tab, then push the values into anything
                // already rendering.
                RaisePanelTabGates();
                // The Notepad content hides on tab exit; a notepad save in flight must not finish
                // against torn-down content, so shutdown cancels the pending edit-saved refresh.
                if (previousEffective == TeamPanelTab.Notepad)
                {
                    // Runs only when Notepad was the effective tab before this change. A throw is
                    // logged and the switch continues.
                    try { ActiveTab?.Notepad?.Shutdown(); }
                    catch (Exception ex) { DiagnosticLogger.Log("NOTEPAD_SHUTDOWN_ERROR", ex.Message); }
                }
                // Runs after the gates, so the content lifecycle sees the new effective tab.
                ApplyPanelTabContentLifecycle();
            }
        }

        // ActiveTab's setter and ActiveTab_PropertyChanged both call it at their tail, so a later
        // tab rehydration hears the current lifecycle without a second channel.
        private void ApplyPanelTabContentLifecycle()
        {
            // Runs on every call, not only on a change, so re-entering Archive or Notepad reloads
            // it. The other tabs do nothing here.
            switch (EffectivePanelTab)
            {
                case TeamPanelTab.Archive:
                    // Uses the active session's working directory, which is null when there is no
                    // session.
                    ActiveTab?.Archive?.Refresh(ActiveTab?.ActiveChatSession?.WorkingDirectory);
                    break;
                case TeamPanelTab.Notepad:
                    // Reload every time the tab (re-)enters view, not on switch-in
                    // alone - another surface may have mutated the notes folder
                    // while this tab was hidden.
                    ActiveTab?.Notepad?.Activate();
                    ActiveTab?.Notepad?.LoadNotes();
                    break;
            }
        }

        // Reveals the shared panel on the Notepad tab, even while it is hidden behind
        // Orchestrator/Archived chats.
        internal void ShowNotepadPanel()
        {
            // Tab first, then unhide, so the panel appears already on Notepad.
            ActivePanelTab = TeamPanelTab.Notepad;
            // Revealing the Notepad tab clears any userHidden.
            SetTeamPanelUserHidden(false);
            RecomputeTeamPanelVisibility();
            if (IsTeamPanelVisible) { UpdatePanelExpansion(); }
        }

        /// <summary>
        /// Orchestrator tab visibility gate:
        /// shown when ANY project has task rows, when any team renders in the panel, OR while a forced view
        /// was requested (Show Panel / a pill navigation raises <c>_orchestratorTabRequested</c>).
        /// </summary>
        public bool ShowOrchestratorPanelTab => HasAnyTeamTasks || HasAnyTeamFeatures || _orchestratorTabRequested;
        public TeamPanelTab EffectivePanelTab => TeamPanelTabState.Resolve(_activePanelTab, ShowOrchestratorPanelTab);
        public bool IsOrchestratorPanelTab => EffectivePanelTab == TeamPanelTab.Orchestrator;
        public bool IsArchivePanelTab => EffectivePanelTab == TeamPanelTab.Archive;
        public bool IsNotepadPanelTab => EffectivePanelTab == TeamPanelTab.Notepad;
        /// <summary>
        /// The third explorer surface - content
        /// (ExplorerPanelView) hosted in the OWNING tab's tree column, re-parented here
        /// via ContentPresenter.Content like every other sub-panel.
        /// </summary>
        public bool IsExplorerPanelTab => EffectivePanelTab == TeamPanelTab.Explorer;

        // Forces the Orchestrator tab into view (the chip / pill navigation verbs).
        private void RequestOrchestratorTab()
        {
            // The flag is set before the assignment so the setter already resolves with
            // Orchestrator shown; for an Orchestrator value the setter keeps the flag.
            _orchestratorTabRequested = true;
            ActivePanelTab = TeamPanelTab.Orchestrator;
            // Needed when ActivePanelTab already was Orchestrator. The setter then returns early,
            // and only this call raises the gates for the flag change.
            ApplyOrchestratorTabAvailability();
        }

        private void RaisePanelTabGates()
        {
            // Records what was raised, so ApplyOrchestratorTabAvailability can skip when nothing
            // moved.
            _raisedPanelTab = EffectivePanelTab;
            OnPropertyChanged(nameof(ShowOrchestratorPanelTab));
            OnPropertyChanged(nameof(EffectivePanelTab));
            OnPropertyChanged(nameof(IsOrchestratorPanelTab));
            OnPropertyChanged(nameof(IsArchivePanelTab));
            OnPropertyChanged(nameof(IsNotepadPanelTab));
            OnPropertyChanged(nameof(IsExplorerPanelTab));
        }

        // Re-raises the tab gates only when the effective tab actually moved.
        private void ApplyOrchestratorTabAvailability()
        {
            // Raised every time, because the counts can change this flag even when the effective
            // tab stays put.
            OnPropertyChanged(nameof(ShowOrchestratorPanelTab));
            // Example: with Archive preferred, the effective tab stays Archive whether
            // Orchestrator shows or not. Nothing more is raised and Archive content is not
            // reloaded.
            if (EffectivePanelTab == _raisedPanelTab)
            {
                return;
            }
            RaisePanelTabGates();
            ApplyPanelTabContentLifecycle();
        }

        public RelayCommand SelectPanelTabCommand { get; }

        /// <summary>
        /// Reads the backlog on every get.
        /// </summary>
        public string OrchestratorTabTitle => TeamPanelTabState.OrchestratorTitle(TotalPendingCount);

        /// <summary>
        /// The floating-team-panel windowing affordance:
        /// exactly two dock states - docked in the middle panel, or a real top-level window
        /// that can be dragged to a secondary monitor and resized from its edges.
        /// </summary>
        public bool IsTeamPanelFloating => !IsTeamPanelDocked;

        /// <summary>
        /// The View-menu radio shape's setter semantics, PURE so the unit tests can
        /// pin them without booting the window: a
        /// checked radio button selects its dock state, while the UNCHECK event (which fires
        /// on ANY selection change, including a programmatic tab switch) is a no-op:
        /// returns the CURRENT docked state so the caller sets nothing.
        /// </summary>
        public static bool ApplyTeamPanelDockCheck(bool currentDocked, bool selectsDocked, bool isChecked) =>
            isChecked ? selectsDocked : currentDocked;

        /// <summary>
        /// Bound to "Dock Team Panel" (IsChecked). A consumed set re-notifies so the
        /// binding does not show a refused change.
        /// </summary>
        public bool TeamPanelDockChecked
        {
            get => IsTeamPanelDocked;
            set
            {
                // Example: docked is true and the Dock item unchecks (value false). Next stays
                // true, nothing changes, and the re-raise below restores the check. When Float is
                // checked instead, next is false and the panel undocks.
                bool next = ApplyTeamPanelDockCheck(IsTeamPanelDocked, selectsDocked: true, value);
                if (next != IsTeamPanelDocked)
                {
                    // The IsTeamPanelDocked setter saves and raises every dependent property, this
                    // one included.
                    IsTeamPanelDocked = next;
                    return;
                }

                // The explicit consumed-setter path is session-local and transient: refresh LIVE observers only,
                // never a durable Settings save.
                RunOnUI(() => OnPropertyChanged(nameof(TeamPanelDockChecked)));
            }
        }

        /// <summary>
        /// Bound to "Float Team Panel" (IsChecked).
        /// </summary>
        public bool TeamPanelFloatChecked
        {
            get => !IsTeamPanelDocked;
            set
            {
                bool next = ApplyTeamPanelDockCheck(IsTeamPanelDocked, selectsDocked: false, value);
                if (next != IsTeamPanelDocked)
                {
                    IsTeamPanelDocked = next;
                    return;
                }

                // The explicit consumed-setter path is session-local and transient: refresh LIVE observers only,
                // never a durable Settings save.
                RunOnUI(() => OnPropertyChanged(nameof(TeamPanelFloatChecked)));
            }
        }

        /// <summary>
        /// Always true.
        /// </summary>
        public bool CanShowTeamPanel => true;  // Team panel always available (empty state shown when no features)

        /// <summary>
        /// True while the team panel is both visible and docked as the middle column (not
        /// floating in its own window).
        /// </summary>
        public bool ShowDockedTeamPanel => IsTeamPanelVisible && IsTeamPanelDocked;

        public TeamPanelState TeamPanelLayoutState
        {
            get
            {
                // Hidden outranks the dock state.
                if (!IsTeamPanelVisible)
                {
                    return TeamPanelState.Hidden;
                }

                return IsTeamPanelDocked ? TeamPanelState.Docked : TeamPanelState.Floating;
            }
        }

        /// <summary>
        /// Pure visibility decision for the team panel's OWN visibility state:
        /// explicit <paramref name="userHidden"/> wins, otherwise shown.
        /// </summary>
        public static bool ComputeTeamPanelVisible(bool userHidden) => !userHidden;

        private void RecomputeTeamPanelVisibility()
        {
            // UpdatePanelExpansion runs only on the hidden-to-visible edge, not on every
            // recompute.
            bool wasVisible = IsTeamPanelVisible;
            IsTeamPanelVisible = ComputeTeamPanelVisible(_userHidden);

            // Happens when user opens chat from collapsed nav while floating window is closed.
            if (!wasVisible && IsTeamPanelVisible)
            {
                UpdatePanelExpansion();
            }
        }

        /// <summary>
        /// Single atomic set site for the user's explicit panel preference - the
        /// only fact <see cref="ComputeTeamPanelVisible"/> reads. Persists the
        /// value the same settings-save way as every other durable UI choice, and
        /// recomputes visibility when it changed.
        /// </summary>
        private void SetTeamPanelUserHidden(bool hidden)
        {
            // Unchanged value: no save and no recompute.
            if (_userHidden == hidden)
            {
                return;
            }
            _userHidden = hidden;
            // Field and settings are updated together, so the stored value matches what
            // ComputeTeamPanelVisible reads.
            _settings.TeamPanelUserHidden = hidden;
            try { _settingsService.Save(_settings); } catch { /* best-effort */ }
            // Hiding the panel ends the force-to-Orchestrator window.
            if (hidden)
            {
                _orchestratorTabRequested = false;
                ApplyOrchestratorTabAvailability();
            }
            RecomputeTeamPanelVisibility();
        }

        /// <summary>
        /// The team panel is a floating panel, never an in-layout column: the chat
        /// area keeps its FULL size - flash card width included - in every state.
        /// </summary>
        public static Thickness ComputeSecretaryCardMargin(
            TeamPanelState state,
            double availableWidth = double.PositiveInfinity,
            double cardWidth = SecretaryCardWidth)
        {
            // Every state and width yields the same inset: 12 right, 8 bottom.
            return new Thickness(0, 0, 12, 8);
        }

        public const double SecretaryCardWidth = 340;

        public Thickness SecretaryCardMargin =>
            ComputeSecretaryCardMargin(TeamPanelLayoutState, double.PositiveInfinity, SecretaryCardWidth);

        public static Thickness ComputeScrollButtonMargin(TeamPanelState state)
        {
            return new Thickness(0, 0, 12, 8);
        }

        public Thickness ScrollButtonMargin => ComputeScrollButtonMargin(TeamPanelLayoutState);

        private bool _isAllProjectsMode;
        public bool IsAllProjectsMode
        {
            get => _isAllProjectsMode;
            private set
            {
                if (SetProperty(ref _isAllProjectsMode, value))
                {
                    OnPropertyChanged(nameof(TeamPanelHeaderText));
                    OnPropertyChanged(nameof(ShowGlobalEmptyState));
                    OnPropertyChanged(nameof(TeamPanelEmptyStateText));
                    OnPropertyChanged(nameof(HasTeamPanelContent));
                    RecomputeTeamPanelVisibility();
                }
            }
        }

        public string TeamPanelHeaderText => IsAllProjectsMode ? "Team Orchestrator — All Projects" : "Team Orchestrator";

        public bool ShowGlobalEmptyState => !HasAnyTeamFeatures;

        public string TeamPanelEmptyStateText => IsAllProjectsMode
            ? "No projects have any tasks."
            : "This project has no tasks.";

        public ObservableCollection<TeamViewModel> TeamPanelProjects { get; } = new();

        /// <summary>The Hive's sole orchestrator surface, shared by the desktop and every headless node.</summary>
        internal TeamOrchestratorService SharedTeamDispatcher => _hostDispatcher;

        /// <summary>Consumer-boundary setter for the runtime's deploy launch path.</summary>
        public void SetDeployChatLauncher(
            System.Func<string, string, System.Threading.Tasks.Task> launcher)
            => _hostDispatcher.SetDeployChatLauncher(launcher);

        /// <summary>Consumer-boundary setter for the fleet-wide spare-budget provider.</summary>
        public void SetFleetBudgetProvider(
            System.Func<QuaraLia.Core.Mesh.FleetBudgetView> provider)
            => _hostDispatcher.FleetBudgetProvider = provider;

        /// <summary>Consumer-boundary account-switch notifier.
        /// Settings->Account switch sites call this after the catalog switch.</summary>
        public void NotifyAccountSwitched() => _hostDispatcher.NotifyAccountSwitched();

        /// <summary>
        /// True only when some team actually renders in the panel.
        /// </summary>
        public bool HasAnyTeamFeatures => TeamPanelProjects.Any(t => t.RendersInPanel);

        public RelayCommand ShowAllProjectsTeamPanelCommand { get; }

        /// <summary>
        /// Counts across all projects, read from the backlog on every get.
        /// </summary>
        public int TotalPendingCount => _backlogService.CountUnfinished();
        public bool HasTeamTasks => TotalPendingCount > 0;
        /// <summary>
        /// Example: one unfinished task in another project and none in the focused one, with no
        /// live session there. All-Projects mode gives true; focused mode gives false.
        /// </summary>
        public bool HasTeamPanelContent => IsAllProjectsMode ? HasTeamTasks : ActiveProjectHasTeamWork;

        /// <summary>
        /// The focused project's own verdict for content-driven surface selection: true when
        /// the project has a LIVE session (team VM's own truth) OR any unfinished backlog work.
        /// AllProjects mode keeps the fleet verdict above.
        /// </summary>
        private bool ActiveProjectHasTeamWork
        {
            get
            {
                var tab = _activeTab;
                if (tab == null)
                {
                    return false;
                }
                // A live session counts even with an empty backlog.
                if (tab.Team?.HasActiveSession ?? false)
                {
                    return true;
                }
                // An empty project path with no live session gives false.
                return !string.IsNullOrEmpty(tab.ProjectPath)
                    && _backlogService.CountUnfinished(tab.ProjectPath) > 0;
            }
        }

        /// <summary>
        /// Persistent backlog state: "there IS work in the backlog". A single-property
        /// forwarder by contract - the count is read from the strip snapshot.
        /// </summary>
        public bool HasAnyTeamTasks => _teamStripCounts.HasAny;

        /// <summary>
        /// Add the System Inbox footer when System has content even if no project tasks
        /// exist. This keeps global request fetching reachable without resurrecting the
        /// old global Team strip or reserving an empty controls row.
        /// </summary>
        public bool ShowBottomStrip => HasAnyTeamTasks || (InboxPanel?.HasSystemInbox ?? false);

        private InboxPanelViewModel? _inboxPanel;
        /// <summary>
        /// Set by
        /// ContentHostViewModel.NotifyOrchestratorPanelBecameHosted - the SINGLE
        /// wiring point for this global surface. Model-level so ShowBottomStrip can
        /// include the footer when System inbox content exists.
        /// </summary>
        public InboxPanelViewModel? InboxPanel
        {
            get => _inboxPanel;
            set
            {
                // Detaches first even when the same instance is assigned again, so reassignment
                // never doubles the handler.
                if (_inboxPanel != null)
                {
                    _inboxPanel.PropertyChanged -= InboxPanel_PropertyChanged;
                }

                _inboxPanel = value;
                if (_inboxPanel != null)
                {
                    _inboxPanel.PropertyChanged += InboxPanel_PropertyChanged;
                }
                OnPropertyChanged(nameof(InboxPanel));
                OnPropertyChanged(nameof(ShowBottomStrip));
            }
        }

        private void InboxPanel_PropertyChanged(object? sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InboxPanelViewModel.HasSystemInbox))
            {
                OnPropertyChanged(nameof(ShowBottomStrip));
            }
        }

        /// <summary>
        /// Every count property reads the one snapshot that RecomputeTeamStripCounts replaces.
        /// </summary>
        public int BacklogCountAll => _teamStripCounts.Backlog;
        public int PlanningCountAll => _teamStripCounts.Planning;
        public int PausedCountAll => _teamStripCounts.Paused;
        public int QueuedCountAll => _teamStripCounts.Queued;
        public int ExecutingCountAll => _teamStripCounts.Executing;
        public int DoneCountAll => _teamStripCounts.Done;
        public int DonePercent => _teamStripCounts.DonePercent;
        public string PipelineCountsText => _teamStripCounts.PipelineCountsText;

        public bool ShowBacklogCount => _teamStripCounts.Backlog > 0;
        public bool ShowPlanningCount => _teamStripCounts.Planning > 0;
        public bool ShowPausedCount => _teamStripCounts.Paused > 0;
        public bool ShowQueuedCount => _teamStripCounts.Queued > 0;
        public bool ShowExecutingCount => _teamStripCounts.Executing > 0;

        private string _stripStateLabel = "";
        public string StripStateLabel
        {
            get => _stripStateLabel;
            private set => SetProperty(ref _stripStateLabel, value);
        }

        private System.Windows.Media.Brush _stripStateBrush = System.Windows.Media.Brushes.Transparent;
        public System.Windows.Media.Brush StripStateBrush
        {
            get => _stripStateBrush;
            private set => SetProperty(ref _stripStateBrush, value);
        }

        // Aggregated phase rows: one per executor worker, deduped by PhaseIndex.
        // Maintained by SyncStripSubscriptions / DispatchStripRecompute / RefreshTeamBadge.
        public ObservableCollection<TeamStripPhaseRowVM> ExecutingPhases { get; } = new();

        private bool _showRun;
        public bool ShowRun
        {
            get => _showRun;
            private set => SetProperty(ref _showRun, value);
        }

        private bool _showSoftPause;
        public bool ShowSoftPause
        {
            get => _showSoftPause;
            private set => SetProperty(ref _showSoftPause, value);
        }

        private bool _showCancelPause;
        public bool ShowCancelPause
        {
            get => _showCancelPause;
            private set => SetProperty(ref _showCancelPause, value);
        }

        private bool _showResume;
        public bool ShowResume
        {
            get => _showResume;
            private set => SetProperty(ref _showResume, value);
        }

        private bool _showReturnToBacklog;
        public bool ShowReturnToBacklog
        {
            get => _showReturnToBacklog;
            private set => SetProperty(ref _showReturnToBacklog, value);
        }

        private bool _showTryResume;
        public bool ShowTryResume
        {
            get => _showTryResume;
            private set => SetProperty(ref _showTryResume, value);
        }

        private bool _showHardStop;
        public bool ShowHardStop
        {
            get => _showHardStop;
            private set => SetProperty(ref _showHardStop, value);
        }

        public RelayCommand RunCommand { get; }
        public RelayCommand SoftPauseCommand { get; }
        public RelayCommand CancelPauseCommand { get; }
        public RelayCommand ResumeCommand { get; }
        public RelayCommand TryResumeCommand { get; }
        public RelayCommand HardStopReturnToBacklogCommand { get; }
        public RelayCommand ReturnToBacklogCommand { get; }

        public RelayCommand ToggleTeamPanelCommand { get; }
        public RelayCommand ShowRightPanelCommand { get; }
        public RelayCommand ShowTeamPanelCommand { get; }
        public RelayCommand HideTeamPanelCommand { get; }
        public RelayCommand GlobalDismissSubChatItemCommand { get; }
        public RelayCommand GlobalStopSubChatItemCommand { get; }
        public RelayCommand GlobalSoftStopReviewCommand { get; }
        public RelayCommand GlobalPauseReviewCommand { get; }
        public RelayCommand GlobalResumeReviewCommand { get; }
        public RelayCommand GlobalForceResumeReviewCommand { get; }
        public RelayCommand GlobalForceCloseReviewCommand { get; }
        public RelayCommand GlobalMoreReviewRoundsCommand { get; }
        public RelayCommand GlobalFewerReviewRoundsCommand { get; }
        public RelayCommand GlobalInvestigateSubChatCommand { get; }
        public RelayCommand GlobalOpenReviewSubChatCommand { get; }
        public RelayCommand GlobalOpenSubChatCommand { get; }
        public RelayCommand GlobalEditHandoffInstructionsCommand { get; }
        /// <summary>"General" section root:
        /// open-or-create the workspace's general chat in a regular tab.</summary>
        public RelayCommand OpenGeneralChatCommand { get; }

        /// <summary>
        /// Click handler for the "Nav URL" button on each sub-chat row:
        /// switch to the parent chat tab, focus it (the tab's LinkedSubTab when the parent chat
        /// has one open), and - for a review - reveal the review's own content through its owning
        /// session. No backend wiring: purely local navigation.
        /// </summary>
        public RelayCommand NavigateToSubChatCommand { get; }

        /// <summary>Fires on EVERY
        /// active-tab change, wherever it originates (ActiveTab setter, SetHubSyncMode, tests). The VM keeps
        /// its per-tab push for tabs not yet wired.</summary>
        public event Action? OnActiveTabChanged;
        /// <summary>
        /// Tracked sets and maps keep each handler attached once and record what DisposeAll must
        /// detach.
        /// </summary>
        private readonly HashSet<ChatSessionViewModel> _busyTrackedSessions = new();
        /// <summary>
        /// Path keys compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, TeamViewModel> _orphanTeamVMs = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Strip-owned per-pipeline snapshot - rebuilt by RecomputeTeamStripCounts; the state/actions below are relay-owned (raw inputs only).</summary>
        private TeamStripCounts _teamStripCounts = TeamStripCounts.Empty;

        // Subscriptions / handlers for strip aggregation across pipelines.
        private readonly Dictionary<TeamOrchestratorService, StripSub> _stripSubs = new();
        /// <summary>
        /// Latest health snapshot per subscribed dispatcher; ReconcileExecutingPhasesFromCache
        /// reads it.
        /// </summary>
        private readonly Dictionary<TeamOrchestratorService, IReadOnlyList<SessionHealthInfo>> _stripHealth = new();

        private readonly HashSet<SubChatItemViewModel> _busySubscribedSubChatItems = new();
        /// <summary>
        /// At most one window per item at a time.
        /// </summary>
        private readonly Dictionary<SubChatItemViewModel, QuaraLia.Views.SubChatWindow> _globalSubChatWindows = new();
        private readonly Dictionary<MainViewModel, PropertyChangedEventHandler> _teamHandlers = new();

        // WPF layer: the single process-wide busy authority. It assembles
        // the locally-knowable in-flight activity; the poller below adds the mesh-wide truth.
        private Services.ActivityAggregator? _activityAggregator;

        // The facade's second busy dataset. The poller observes
        // E assembly's mesh reads only - its Changed edges drive the same recompute the
        // aggregator drives.
        private Services.MachineActivityPoller? _activityPoller;

        /// <summary>
        /// Wiring order matters. Settings-backed panel state is read before any notification can
        /// fire. The shared dispatcher is built and its hosting decided before any tab can reach
        /// it. The static update hooks are installed last-host-wins.
        /// </summary>
        public TabHostViewModel(NotificationService notificationService, SettingsService settingsService, AppSettings settings, GitService gitService, UpdateService updateService, FileIndexService fileIndexService, ChatHistoryService chatHistoryService, SubChatHistoryService subChatHistoryService, DraftStorageService draftStorageService, ProjectRegistryService projectRegistry, QuaraLia.ContextSnapshot.ContextSnapshotService contextSnapshotService, UsageService usageService, BacklogService backlogService, TeamNotesService teamNotesService, Core.Abstractions.IPeriodicTimerFactory periodicTimerFactory, DevKbService? devKbService = null)
        {
            _notificationService = notificationService;
            _settingsService = settingsService;
            _settings = settings;
            // Written to the backing field, not the property, so restoring it neither saves
            // settings again nor raises change events during construction.
            _isTeamPanelDocked = _settings.TeamPanelDocked;
            // Restore takes the stored enum name that the ActivePanelTab setter persists with
            // ToString.
            _activePanelTab = TeamPanelTabState.Restore(_settings.TeamPanelActiveTab);
            // EffectivePanelTab here reads the initial Empty strip counts and the still-empty
            // TeamPanelProjects. The baseline is therefore the tab resolved with nothing to show;
            // RecomputeTeamStripCounts below re-raises the gates if real counts move it.
            _raisedPanelTab = EffectivePanelTab;   // gate baseline: restore leaves the effective tab as-is
            // Field write again: the stored hide preference is taken as-is and not saved back.
            _userHidden = _settings.TeamPanelUserHidden;
            _gitService = gitService;
            _updateService = updateService;
            _fileIndexService = fileIndexService;
            _chatHistoryService = chatHistoryService;
            _subChatHistoryService = subChatHistoryService;
            _draftStorageService = draftStorageService;
            _projectRegistry = projectRegistry;
            _contextSnapshotService = contextSnapshotService;
            _usageService = usageService;
            _backlogService = backlogService;
            // Each backlog event gets two listeners on this host: this badge refresh and the panel
            // rebuild that SubscribeTeamPanelRecompute adds. Both marshal to the dispatcher before
            // touching view state.
            _backlogService.OnChanged += OnBacklogChangedRefreshBadge;
            _backlogService.OnExternalChange += OnBacklogChangedRefreshBadge;
            // Subscribed while Tabs is still empty; tabs added later are hooked through
            // OnTabsChangedRecompute.
            SubscribeTeamPanelRecompute();
            _teamNotesService = teamNotesService;
            _devKbService = devKbService;

            // The single shared dispatcher (owned here so no window teardown disposes it) backs
            // the ALL-PROJECTS strip aggregation every tab's panel shows.
            _hostDispatcher = new TeamOrchestratorService(_backlogService, _gitService)
            {
                SettingsService = _settingsService,
                TeamNotesService = _teamNotesService,
            };

            // Host ownership of the shared dispatcher's firing edge.
            _hostDispatcher.CliBackendFactory = (wd, sp, model, kind) =>
                InProcessCliBackendFactory.CreateDesktopDevBackend(ClaudeExePath ?? "claude", wd, sp, model, kind);
            // Ownership is settled before the first CreateTab can hand _hostDispatcher to a tab.
            // When another host holds the lock, HostingSuppressed is set on the dispatcher before
            // anything can start it, and _teamPipelineOwnership stays null.
            bool acquired = TeamPipelineOwnership.TryAcquire(out _teamPipelineOwnership);
            TeamPipelineHostingSuppressed = !acquired;
            _hostDispatcher.HostingSuppressed = TeamPipelineHostingSuppressed;
            if (!acquired)
            {
                DiagnosticLogger.Log("TEAM_OWNERSHIP",
                    "another host already owns the Team pipeline lock on this machine — desktop starting WITHOUT hosting the pipeline (no second orchestrator).");
            }
            OrchestrationHub = new Services.Orchestration.OrchestrationHubService(_hostDispatcher, SubChats);
            // The hub panel shows this same hub (OrchestrationHubService is also Core's IOrchestrationHub).
            Hub = new HubViewModel(OrchestrationHub, usageService, new WpfUiDispatcher());
            // Registered before open-tab tracking, so on each Tabs change the strip resync runs
            // before the open-tab snapshot rebuild.
            Tabs.CollectionChanged += (_, _) => SyncStripSubscriptions();
            SubscribeOpenTabProjectTracking();
            // Counts are computed before the first strip sync because RecomputeStripState reads
            // PlanningCountAll from the snapshot.
            RecomputeTeamStripCounts();
            SyncStripSubscriptions();

            // These hooks are static on the services, so the most recently constructed host wins.
            // DisposeAll sets them back to null.
            UpdateService.GetProcessingSessions = () => GetProcessingSessions();
            UpdateService.ForceStopAllSessions = () => ForceStopAllSessions();
            // Runtime-awareness gate: no CLI swap underneath active work.
            CliUpdateService.IsWorkActive = () => this.ActivityAggregator?.IsAnythingBusy ?? false;
            CliUpdateService.WorkActiveNames = () => this.ActivityAggregator?.GetBusyItemNames() ?? Array.Empty<string>();
            Update = new UpdateViewModel(updateService, settings, periodicTimerFactory);
            // Status text reaches only the active tab; with no tab it is dropped.
            Update.OnStatusTextChange += text =>
            {
                if (_activeTab != null) _activeTab.StatusText = text;
            };
            // The facade republishes the snapshot on exactly these flags: the update-or-CLI-swap
            // state has no event of its own, so the state that enables the prohibition must be
            // its change event.
            Update.PropertyChanged += (_, e) =>
            {
                // Only the two flags behind UpdateOrCliSwapInProgress trigger this recompute.
                // Other Update property changes do not reach the activity chip through this
                // handler.
                if (e.PropertyName is nameof(UpdateViewModel.IsUpdating)
                    or nameof(UpdateViewModel.CliUpdating))
                {
                    RecomputeActivityIndicator();
                }
            };

            RunCommand = new RelayCommand(RunTeam);
            // Resume and Try Resume run the same sequence as Run.
            ResumeCommand = new RelayCommand(RunTeam);
            TryResumeCommand = new RelayCommand(RunTeam);
            SoftPauseCommand = new RelayCommand(() => _hostDispatcher.SoftPause("ui:SoftPauseCommand"));
            CancelPauseCommand = new RelayCommand(() => _hostDispatcher.ClearPendingSoftPause());
            // The hard-stop button and the return button are one action.
            HardStopReturnToBacklogCommand = new RelayCommand(ReturnAllToBacklog);
            ReturnToBacklogCommand = new RelayCommand(ReturnAllToBacklog);

            // Tab strip: buttons pass the enum value itself, other sources the enum NAME; both
            // are accepted here.
            SelectPanelTabCommand = new RelayCommand(p =>
            {
                // Any other parameter type, or a name that does not parse, is ignored and leaves
                // the tab unchanged.
                switch (p)
                {
                    case TeamPanelTab value:
                        ActivePanelTab = value;
                        break;
                    // The archive column parameterizes with the enum NAME (CommandParameter="Notepad"),
                    // so the same command serves both tab sources.
                    case string name when System.Enum.TryParse<TeamPanelTab>(name, out var parsed):
                        ActivePanelTab = parsed;
                        break;
                }
            });

            // The new hide flag is derived from current visibility: visible becomes hidden, and
            // hidden becomes shown. Showing also forces the Orchestrator tab and All-Projects
            // mode; hiding leaves All-Projects mode.
            ToggleTeamPanelCommand = new RelayCommand(() =>
            {
                // The chip IS the visibility truth - the INVERSE of the explicit-hide flag.
                bool isHidden = !IsTeamPanelVisible;
                SetTeamPanelUserHidden(!isHidden);
                RecomputeTeamPanelVisibility();
                if (IsTeamPanelVisible)
                {
                    // Show the Orchestrator and refresh the board so a panel opened mid-run
                    // shows current phase state.
                    RequestOrchestratorTab();
                    EnterAllProjectsMode();
                    _activeTab?.Team?.Refresh();
                    UpdatePanelExpansion();
                }
                else
                {
                    ExitAllProjectsMode();
                }
            });

            // Unhides without touching tab, mode or expansion.
            ShowRightPanelCommand = new RelayCommand(() =>
            {
                SetTeamPanelUserHidden(false);
                RecomputeTeamPanelVisibility();
            });

            ShowTeamPanelCommand = new RelayCommand(() =>
            {
                SetTeamPanelUserHidden(false);
                RecomputeTeamPanelVisibility();
                if (IsTeamPanelVisible)
                {
                    // The tab-strip chip (and the floating panel's Hide-button counterpart).
                    RequestOrchestratorTab();
                    EnterAllProjectsMode();
                    _activeTab?.Team?.Refresh();
                    UpdatePanelExpansion();
                }
            });

            // SetTeamPanelUserHidden already recomputes visibility and ends the
            // forced-Orchestrator request.
            HideTeamPanelCommand = new RelayCommand(() =>
            {
                SetTeamPanelUserHidden(true);
                ExitAllProjectsMode();
            });

            // Pills: navigation VERBS. The pill OPENS a panel (explicit-hide cleared, the
            // chip's manner) in All-Projects mode.
            ShowAllProjectsTeamPanelCommand = new RelayCommand(() =>
            {
                SetTeamPanelUserHidden(false);
                RecomputeTeamPanelVisibility();
                if (IsTeamPanelVisible)
                {
                    RequestOrchestratorTab();
                    EnterAllProjectsMode();
                    UpdatePanelExpansion();
                }
            });

            // This dismissal is persisted, unlike the AI-script banner's.
            // RefreshMultiDeviceBannerAsync clears it again while S3 is configured.
            DismissMultiDeviceS3BannerCommand = new RelayCommand(() =>
            {
                _settings.S3MultiDeviceBannerDismissed = true;
                try { _settingsService.Save(_settings); } catch { /* best-effort */ }
                ShowMultiDeviceS3Banner = false;
            });

            OpenS3SettingsCommand = new RelayCommand(() => OnOpenS3SettingsRequested?.Invoke());

            // Hides for this run only; RefreshAiScriptTrustNotice already stored the notice as
            // shown.
            DismissAiScriptTrustBannerCommand = new RelayCommand(() => ShowAiScriptTrustBanner = false);

            OpenDeployScriptsCommand = new RelayCommand(() =>
            {
                ShowAiScriptTrustBanner = false;
                OnOpenDeployScriptsRequested?.Invoke();
            });

            // Global sub-chat panel commands
            GlobalDismissSubChatItemCommand = new RelayCommand(p =>
            {
                // With no owning session (tab closed, chat deleted) the item is only removed from
                // the global panel. The owner path also tears down its review state.
                if (p is not SubChatItemViewModel item) return;
                var owner = FindOwnerSession(item);
                if (owner != null) owner.ExecuteDismissSubChatItem(item);
                else RemoveGlobalSubChatItem(item);
            });
            GlobalStopSubChatItemCommand = new RelayCommand(p =>
            {
                if (p is SubChatItemViewModel item) StopSubChatItem(item);
            });
            GlobalSoftStopReviewCommand = new RelayCommand(p =>
            {
                if (p is SubChatItemViewModel item) item.RequestSoftStop();
            });
            GlobalPauseReviewCommand = new RelayCommand(p =>
            {
                if (p is SubChatItemViewModel item) item.RequestPause();
            });
            GlobalResumeReviewCommand = new RelayCommand(p =>
            {
                if (p is SubChatItemViewModel item) item.RequestResume();
            });
            GlobalForceResumeReviewCommand = new RelayCommand(p =>
            {
                if (p is SubChatItemViewModel item) item.RequestForceResume();
            });
            GlobalForceCloseReviewCommand = new RelayCommand(p =>
            {
                if (p is SubChatItemViewModel item) item.RequestForceClose();
            });
            GlobalMoreReviewRoundsCommand = new RelayCommand(p =>
            {
                if (p is SubChatItemViewModel item) item.RequestReviewRoundsAdjust(1);
            });
            GlobalFewerReviewRoundsCommand = new RelayCommand(p =>
            {
                if (p is SubChatItemViewModel item) item.RequestReviewRoundsAdjust(-1);
            });
            GlobalInvestigateSubChatCommand = new RelayCommand(p =>
            {
                if (p is not SubChatItemViewModel item) return;
                var owner = FindOwnerSession(item);
                if (owner != null) owner.ExecuteInvestigateSubChat(item);
                else RemoveGlobalSubChatItem(item);
            });
            GlobalOpenReviewSubChatCommand = new RelayCommand(p =>
            {
                if (p is not SubChatItemViewModel item) return;
                var owner = FindOwnerSession(item);
                if (owner != null) owner.ExecuteOpenReviewSubChat(item);
                else RemoveGlobalSubChatItem(item);
            });
            GlobalOpenSubChatCommand = new RelayCommand(p =>
            {
                if (p is not SubChatItemViewModel item) return;
                ExecuteOpenSubChat(item);
            });
            GlobalEditHandoffInstructionsCommand = new RelayCommand(p =>
            {
                if (p is SubChatItemViewModel item) EditHandoffInstructions(item);
            });
            OpenGeneralChatCommand = new RelayCommand(ExecuteOpenGeneralChat);
            NavigateToSubChatCommand = new RelayCommand(p =>
            {
                if (p is SubChatItemViewModel item) ExecuteNavigateToSubChat(item);
            });
            // Subscribed after every command exists; items added from here on get busy tracking.
            GlobalSubChatItems.CollectionChanged += GlobalSubChatItems_BusyCollectionChanged;
            // First visibility pass from the restored hide preference, before any tab exists.
            RecomputeTeamPanelVisibility();
            // The reconcile tick: the chat each tab shows re-reads its stored history on a period.
            GuiReconcile = new GuiReconcileCoordinator(
                () => Tabs.Select(t => t.ActiveChatSession).OfType<IReconcileTarget>().ToList(),
                () => ActiveTab?.ActiveChatSession,
                body => System.Windows.Application.Current?.Dispatcher.InvokeAsync(body).Task.Unwrap() ?? body());
            _guiReconcileTimer = periodicTimerFactory.Create(TimeSpan.FromSeconds(GuiReconcileCoordinator.PeriodicIntervalSeconds));
            _guiReconcileTimer.Tick += () => _ = GuiReconcile.ReconcileVisibleTabsAsync("periodic");
            _guiReconcileTimer.Start();
        }

        internal GuiReconcileCoordinator GuiReconcile { get; }
        private readonly Core.Abstractions.IPeriodicTimer _guiReconcileTimer;

        // ANY change to the global sub-chat item set (add, removal, reset) must keep the
        // aggregate busy state fresh; each item's IsRunning / IsActive transitions are
        // tracked through SubChatItem_BusyPropertyChanged.
        private void GlobalSubChatItems_BusyCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Reset carries no OldItems, so the tracked set is the only record of prior
            // subscriptions. Every handler is removed, then the current items are subscribed
            // again.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (var item in _busySubscribedSubChatItems)
                {
                    item.PropertyChanged -= SubChatItem_BusyPropertyChanged;
                }
                _busySubscribedSubChatItems.Clear();
                foreach (var item in GlobalSubChatItems)
                {
                    if (_busySubscribedSubChatItems.Add(item))
                    {
                        item.PropertyChanged += SubChatItem_BusyPropertyChanged;
                    }
                }
                ActivityAggregator?.Recompute();
                UpdateGlobalSubChatHeader();
                return;
            }

            // Removals are detached and additions attached, which covers Replace and Move too. The
            // set keeps each item subscribed at most once.
            if (e.OldItems != null)
            {
                foreach (SubChatItemViewModel item in e.OldItems)
                {
                    if (_busySubscribedSubChatItems.Remove(item))
                    {
                        item.PropertyChanged -= SubChatItem_BusyPropertyChanged;
                    }
                }
            }
            if (e.NewItems != null)
            {
                foreach (SubChatItemViewModel item in e.NewItems)
                {
                    if (_busySubscribedSubChatItems.Add(item))
                    {
                        item.PropertyChanged += SubChatItem_BusyPropertyChanged;
                    }
                }
            }
            // This path does not refresh the header; AddGlobalSubChatItem and the remove methods
            // do that themselves.
            ActivityAggregator?.Recompute();
        }

        // Tab-hosted sessions mutate IsProcessing via the base ChatSessionViewModel
        // implementation on every SendMessage / SessionStopped, regardless of which
        // constructor path the session took. Subscribing on collection changes + reacting
        // to IsProcessing transitions keeps the aggregator honest - explicit subscribe at
        // every CreateTab site would be brittle.
        private void HookChatSessionBusyTracking(MainViewModel tab)
        {
            // Sessions already present are hooked now; later ones come through the collection
            // handler.
            tab.ChatSessions.CollectionChanged += ChatSessions_BusyCollectionChanged;
            foreach (var session in tab.ChatSessions)
            {
                SubscribeSessionBusy(session);
            }
        }

        private void ChatSessions_BusyCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (ChatSessionViewModel session in e.OldItems)
                {
                    UnsubscribeSessionBusy(session);
                }
            }
            if (e.NewItems != null)
            {
                foreach (ChatSessionViewModel session in e.NewItems)
                {
                    SubscribeSessionBusy(session);
                }
            }
            ActivityAggregator?.Recompute();
        }

        private void SubscribeSessionBusy(ChatSessionViewModel session)
        {
            // Already tracked: no second subscription.
            if (!_busyTrackedSessions.Add(session))
            {
                return;
            }
            session.PropertyChanged += Session_BusyPropertyChanged;
        }

        private void UnsubscribeSessionBusy(ChatSessionViewModel session)
        {
            if (_busyTrackedSessions.Remove(session))
            {
                session.PropertyChanged -= Session_BusyPropertyChanged;
            }
        }

        private void Session_BusyPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A pending control request counts toward busy, as IsProcessing does.
            if (e.PropertyName is nameof(ChatSessionViewModel.IsProcessing)
                or nameof(ChatSessionViewModel.HasPendingControlRequest))
            {
                ActivityAggregator?.Recompute();
            }
        }

        // Row-level busy
        // tracking for the GLOBAL (cross-parent) sub-chat panel, the twin of
        // ChatSessionViewModel's PropertyChanged:IsRunning recompute (one shared recompute
        // path - ActivityAggregator.Recompute).
        private void SubChatItem_BusyPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SubChatItemViewModel.IsRunning))
            {
                ActivityAggregator?.Recompute();
            }
            // Turning active starts the elapsed timer. Turning inactive only recomputes; the tick
            // stops the timer once nothing is active.
            if (e.PropertyName == nameof(SubChatItemViewModel.IsActive))
            {
                RecomputeActiveGlobalSubChats();
                if (sender is SubChatItemViewModel item && item.IsActive)
                {
                    EnsureGlobalSubChatTimer();
                }
            }
        }

        private void ExecuteOpenSubChat(SubChatItemViewModel item)
        {
            // Review items never open a live view; they show their transcript.
            var liveActive = item.IsReview ? null : item.ActiveSession;
            if (_globalSubChatWindows.TryGetValue(item, out var tw))
            {
                // An existing window is reused unless it is closed, or it shows a live session
                // that has since ended.
                if (tw.IsClosed)
                {
                    _globalSubChatWindows.Remove(item);
                }
                else if (liveActive == null && tw.IsLiveSessionMode)
                {
                    // Live view for a no-longer-active session: close it; fall
                    // through to create a transcript window.
                    tw.Close();
                    _globalSubChatWindows.Remove(item);
                }
                else
                {
                    tw.ReShow();
                    return;
                }
            }
            // No live session and no transcript: nothing opens.
            if (liveActive == null && item.ReviewMessages == null) return; // Orphan but no transcript to show.

            var window = new QuaraLia.Views.SubChatWindow();
            if (liveActive != null)
            {
                window.SetSession(liveActive, item.Title, item, ownsSession: false);
            }
            else
            {
                window.SetTranscript(item);
            }
            var owner = Application.Current?.MainWindow;
            if (owner != null)
            {
                window.Owner = owner;
            }
            _globalSubChatWindows[item] = window;
            // Closing the window removes its own entry.
            window.Closed += (_, _) => _globalSubChatWindows.Remove(item);
            window.Show();
        }

        private void EditHandoffInstructions(SubChatItemViewModel item)
        {
            var dialog = new QuaraLia.Views.EditHandoffInstructionsWindow(item.HandoffInstructions);
            var owner = Application.Current?.MainWindow;
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            // Instructions change only on OK; Cancel keeps the old text.
            if (dialog.ShowDialog() == true)
            {
                item.HandoffInstructions = dialog.Instructions;
            }
        }

        // Lets a per-tab session's close path tear down its parked global WINDOW too.
        internal bool HasGlobalSubChatWindow(SubChatItemViewModel item) => _globalSubChatWindows.ContainsKey(item);

        private void CloseGlobalSubChatWindow(SubChatItemViewModel item)
        {
            // Removed from the map first, so the window's own Closed handler finds nothing left to
            // remove.
            if (_globalSubChatWindows.Remove(item, out var w) && !w.IsClosed)
            {
                // Window may already be in the middle of teardown (app shutdown,
                // user-initiated close) - the item is being removed by the caller
                // regardless, so an already-closing window is benign.
                try { w.Close(); } catch (System.InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Locates the session that owns a global sub-chat item (walks Tabs.ChatSessions.SubChatItems).
        /// Returns null when no tab currently owns the item (e.g. the investigation chat was
        /// deleted, or the project tab was closed mid-flight). Callers must be null-safe.
        /// </summary>
        private ChatSessionViewModel? FindOwnerSession(SubChatItemViewModel item)
        {
            return FindOwnerTab(item).Item2;
        }

        /// <summary>
        /// Locates the tab + session that owns a global sub-chat item and returns both in a
        /// tuple (either component is null when no tab owns the item). The single walk is
        /// encapsulated in <see cref="SubChatOwnerResolver.Resolve{TTab, TSession, TItem}"/>.
        /// </summary>
        private (MainViewModel? tab, ChatSessionViewModel? session) FindOwnerTab(SubChatItemViewModel item)
        {
            return SubChatOwnerResolver.Resolve(
                Tabs,
                tab => tab.ChatSessions,
                session => session.SubChatItems,
                item);
        }

        /// <summary>
        /// Nav URL handler: switch the main window to the parent chat tab that owns the
        /// sub-chat, focus the parent chat itself, then reveal the sub-chat - a review through
        /// its owning session, anything else through the global sub-chat window.
        /// </summary>
        private void ExecuteNavigateToSubChat(SubChatItemViewModel item)
        {
            var (tab, session) = FindOwnerTab(item);

            if (tab != null)
            {
                // The tab is activated before its sub-tab is focused, so the sub-tab change lands
                // in the now-active tab.
                ActiveTab = tab;
                var linked = session?.LinkedSubTab;
                if (linked != null)
                {
                    tab.ActiveSubTab = linked;
                }
            }

            // Reviews open through their owning session. Anything else, including an item with no
            // owner tab, goes to the global window.
            if (item.IsReview && session != null)
            {
                session.ExecuteOpenReviewSubChat(item);
                return;
            }

            ExecuteOpenSubChat(item);
        }

        /// <summary>
        /// Adds a global sub-chat item (called per-tab when a child sub-chat is spawned).
        /// Header text updates from the tab's current state.
        /// </summary>
        internal void AddGlobalSubChatItem(SubChatItemViewModel item)
        {
            // Resolved only when missing; it may stay null while the parent chat is not open.
            if (item.ParentChatTitle == null)
            {
                var resolvedTitle = ResolveParentChatTitle(item.ParentChatKey);
                item.ParentChatTitle = resolvedTitle;
            }

            // Adding runs GlobalSubChatItems_BusyCollectionChanged, which subscribes the item; the
            // header and timer updates follow.
            GlobalSubChatItems.Add(item);
            UpdateGlobalSubChatHeader();
            EnsureGlobalSubChatTimer();
        }

        /// <summary>
        /// Reconcile pass for persistent ParentChatTitle: scans all current global sub-chat
        /// items, re-keys their parent id to the parent's canonical id and refreshes their titles.
        /// </summary>
        private void RefreshParentChatTitles()
        {
            foreach (var item in GlobalSubChatItems.ToArray())
            {
                var parentId = item.ParentChatKey;
                var session = FindSessionByChatId(parentId);
                if (session != null)
                {
                    // PARENT-ID rekey backfill: upgrade
                    // the rehydrated meta key to the parent's canonical (post-first-message) id.
                    var canonical = session.CurrentChatId;
                    // Only a non-empty id that differs from the stored key is written back.
                    if (!string.IsNullOrEmpty(canonical)
                        && !string.Equals(canonical, parentId, StringComparison.Ordinal))
                    {
                        DiagnosticLogger.Log("SUBCHAT_POPUP",
                            $"Re-keyed parent id {parentId} -> {canonical} for '{item.Title}'");
                        // The canonical id goes into ParentChatId when that is set, otherwise into
                        // CreatedByChatId.
                        if (!string.IsNullOrWhiteSpace(item.ParentChatId))
                        {
                            item.ParentChatId = canonical;
                        }
                        else
                        {
                            item.CreatedByChatId = canonical;
                        }
                    }

                    // A blank live title keeps the stored one.
                    var title = session.LinkedSubTab?.Title;
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        item.ParentChatTitle = title;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the navigability state of all persisted sub-chats based on the current open tabs and child sessions.
        /// </summary>
        private void RefreshSubChatNavigability()
        {
            foreach (var item in GlobalSubChatItems.ToArray())
            {
                item.IsNavigable = CanNavigateToSubChat(item);
            }
        }

        /// <summary>
        /// Determines whether a sub-chat item's Nav URL should be available: its parent chat is open in a
        /// live tab, OR a live global window exists, OR a hydrated transcript is present to rebuild in a window.
        /// </summary>
        private bool CanNavigateToSubChat(SubChatItemViewModel item)
        {
            // 1. Parent chat tab is already open in a live tab.
            var (tab, _) = FindOwnerTab(item);
            if (tab != null)
            {
                return true;
            }

            // 2. A live global window exists.
            if (_globalSubChatWindows.TryGetValue(item, out var window) && !window.IsClosed)
            {
                return true;
            }

            // 3. A hydrated transcript is present.
            if (item.ReviewMessages != null)
            {
                return true;
            }

            // 4. Live investigation / standalone session.
            if (!item.IsReview && item.ActiveSession != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up a parent chat's display title by its chat id among the open sessions.
        /// Returns null when not found (caller falls back to "parent unknown").
        /// </summary>
        private string? ResolveParentChatTitle(string parentChatId)
        {
            return FindSessionByChatId(parentChatId)?.LinkedSubTab?.Title;
        }

        /// <summary>
        /// Resolves which open chat session owns the given chat id (empty id matches nothing). An exact
        /// <see cref="ChatSessionViewModel.CurrentChatId"/> match wins; otherwise the single session whose
        /// <see cref="ChatSessionViewModel.OwnsChatId"/> accepts the id is returned, and an ambiguous
        /// ownership resolves to null.
        /// </summary>
        internal ChatSessionViewModel? FindSessionByChatId(string? chatId)
        {
            if (string.IsNullOrEmpty(chatId))
            {
                return null;
            }

            ChatSessionViewModel? owner = null;
            bool ambiguous = false;
            foreach (var tab in Tabs)
            {
                foreach (var session in tab.ChatSessions)
                {
                    // An exact CurrentChatId match returns at once, even if another session's
                    // OwnsChatId would also accept the id.
                    if (session.CurrentChatId == chatId)
                    {
                        return session;
                    }
                    if (session.OwnsChatId(chatId))
                    {
                        if (owner == null)
                        {
                            owner = session;
                        }
                        else if (!ReferenceEquals(owner, session))
                        {
                            ambiguous = true;
                        }
                    }
                }
            }
            // Example: sessions A and B both accept "x" through OwnsChatId and neither has it as
            // current id, so the result is null. If only A accepts it, the result is A.
            return ambiguous ? null : owner;
        }

        /// <summary>Removes a sub-chat item from the global panel (called when user dismisses or project closes).</summary>
        internal void RemoveGlobalSubChatItem(SubChatItemViewModel item)
        {
            CloseGlobalSubChatWindow(item);
            GlobalSubChatItems.Remove(item);
            UpdateGlobalSubChatHeader();
        }

        /// <summary>
        /// Auto-dismiss hook called when a sub-chat session finishes with a success verdict.
        /// Routes through the owning tab's ExecuteDismissSubChatItem when an owner can be
        /// located - that path tears down ReviewOrchestration, drains the review mailbox, and
        /// unclaims scoreboard threads in addition to the global-panel removal - and falls back
        /// to RemoveGlobalSubChatItem only when no owner session exists.
        /// </summary>
        internal void AutoDismissGlobalSubChatItem(SubChatItemViewModel item)
        {
            var owner = FindOwnerSession(item);
            if (owner != null)
            {
                owner.ExecuteDismissSubChatItem(item);
            }
            else
            {
                RemoveGlobalSubChatItem(item);
            }
        }

        /// <summary>
        /// Cancels a single global sub-chat slot: signals the cancel and clears any escalation.
        /// A running non-review slot is then interrupted and its session destroyed exactly as
        /// ExecuteDismissSubChatItem does for tab-owned slots (a cancelled session does not
        /// self-terminate). Static: needs only the item, no tab-owner lookup.
        /// </summary>
        internal static void StopSubChatItem(SubChatItemViewModel item)
        {
            // Cancel is signalled first, for every kind of item.
            item.RequestCancel();
            // A Stop answers the question: a Stop on a help card retires the card in the same gesture.
            item.ClearEscalation();

            // Reviews stop at the cancel signal.
            if (item.IsReview)
            {
                return;
            }
            // A slot that is not running has no session to interrupt.
            if (item.IsRunning)
            {
                item.Interrupt(null);
                item.StopSession();
            }
        }

        /// <summary>Removes a batch of sub-chat items from the global panel with a single header recompute. The per-item RemoveGlobalSubChatItem recomputes the header on every call, so a bulk call pays N full walks of GlobalSubChatItems. One recompute at the end is equivalent: the text and HasGlobalSubChatItems are pure functions of the final collection.</summary>
        internal void RemoveGlobalSubChatItems(IReadOnlyList<SubChatItemViewModel> items)
        {
            // Example: removing 10 items walks GlobalSubChatItems once for the header instead of
            // 10 times.
            foreach (var item in items)
            {
                CloseGlobalSubChatWindow(item);
                GlobalSubChatItems.Remove(item);
            }
            UpdateGlobalSubChatHeader();
        }

        internal void UpdateGlobalSubChatHeader()
        {
            // Both the flag and the active state are recomputed before the early return, so an
            // empty collection also clears HasActiveGlobalSubChats.
            HasGlobalSubChatItems = GlobalSubChatItems.Count > 0;
            RecomputeActiveGlobalSubChats();

            if (!HasGlobalSubChatItems)
            {
                GlobalSubChatHeaderText = "";
                // Hiding the panel — release the elapsed timer so a 1Hz dispatcher tick doesn't keep running in the background.
                _globalSubChatTimer?.Stop();
                _globalSubChatTimer = null;
                return;
            }

            var total = GlobalSubChatItems.Count;
            var running = GlobalSubChatItems.Count(t => t.IsRunning);
            var needsEscalation = GlobalSubChatItems.Count(t => t.NeedsEscalation);

            // Example: 5 items, 2 running and 1 needing help give "Sub-chats (5 total, 2 running,
            // 1 need help)". With none running or escalated, the text is "Sub-chats (5 total)".
            var parts = new List<string> { $"{total} total" };
            if (running > 0) parts.Add($"{running} running");
            if (needsEscalation > 0) parts.Add($"{needsEscalation} need help");
            GlobalSubChatHeaderText = "Sub-chats (" + string.Join(", ", parts) + ")";
        }

        /// <summary>Lazy-init the 1Hz elapsed-tick timer the first time a global sub-chat needs it.</summary>
        private void EnsureGlobalSubChatTimer()
        {
            // At most one timer exists; a new one is created after it stops itself.
            if (_globalSubChatTimer != null) return;
            // Background priority keeps the 1 s tick behind input and rendering work.
            _globalSubChatTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _globalSubChatTimer.Tick += (_, _) =>
            {
                // Snapshot, so the tick walks a fixed list.
                foreach (var item in GlobalSubChatItems.ToList())
                {
                    if (item.IsActive) item.UpdateElapsed();
                }
                UpdateGlobalSubChatHeader();

                // The timer stops itself once nothing is active, and the next item turning active
                // starts a new one. The null-conditional is needed because
                // UpdateGlobalSubChatHeader may already have dropped the timer for an empty panel.
                if (!HasActiveGlobalSubChats)
                {
                    _globalSubChatTimer?.Stop();
                    _globalSubChatTimer = null;
                }
            };
            _globalSubChatTimer.Start();
        }

        private void SubscribeToTeamChanges(MainViewModel tab)
        {
            // Without a Team no handler is stored, so UnsubscribeTeamChanges has nothing to
            // remove.
            if (tab.Team == null)
            {
                DiagnosticLogger.Log("TEAM_SUBSCRIBE", "WARNING: Team is null, badge won't update");
                return;
            }

            PropertyChangedEventHandler handler = (_, e) =>
            {
                if (e.PropertyName == nameof(TeamViewModel.PendingTaskCount))
                {
                    RefreshTeamBadge();
                }
                else if (e.PropertyName is nameof(TeamViewModel.RendersInPanel)
                                             or nameof(TeamViewModel.HasActiveSession))
                {
                    // A tab that forms an entry team
                    // later (sessions load after tab wiring) must flip the panel surface.
                    OnPropertyChanged(nameof(HasAnyTeamFeatures));
                    OnPropertyChanged(nameof(ShowGlobalEmptyState));
                    OnPropertyChanged(nameof(HasTeamPanelContent));
                    ApplyOrchestratorTabAvailability();
                }
            };
            tab.Team.PropertyChanged += handler;
            // Stored per tab, so the exact delegate can be detached later.
            _teamHandlers[tab] = handler;
        }

        private void UnsubscribeTeamChanges(MainViewModel tab)
        {
            // Detaches from the tab's current Team.
            if (_teamHandlers.Remove(tab, out var handler) && tab.Team != null)
            {
                tab.Team.PropertyChanged -= handler;
            }
        }

        /// <summary>
        /// Counts are rebuilt before the strip state because the state's planning flag reads
        /// PlanningCountAll.
        /// </summary>
        private void RefreshTeamBadge()
        {
            OnPropertyChanged(nameof(TotalPendingCount));
            OnPropertyChanged(nameof(HasTeamTasks));
            OnPropertyChanged(nameof(OrchestratorTabTitle));
            OnPropertyChanged(nameof(HasTeamPanelContent));
            RecomputeTeamStripCounts();
            // Recompute the relays from the fresh raw inputs.
            RecomputeStripState();
            ReconcileExecutingPhasesFromCache();
        }

        // ==================== TEAM STRIP — AGGREGATE STATE ====================

        /// <summary>
        /// Maps the AGGREGATE dispatcher state (single shared dispatcher) to a
        /// <see cref="StripStateView"/> via the shared <see cref="TeamPanelAggregator.MapAggregateStateToStrip"/>
        /// mapping. Called on every state / soft-pause / health / badge change (DispatchStripRecompute).
        /// </summary>
        private void RecomputeStripState()
        {
            var (aggregate, aggregateSoftPaused) = ComputeAggregateStripState();
            var strip = TeamPanelAggregator.MapAggregateStateToStrip(
                aggregate,
                aggregateSoftPaused,
                hasPlanningFeatures: PlanningCountAll > 0);

            StripStateLabel = strip.Label;
            // The label, the brush and the planning flag all read the same fresh snapshot count.
            StripStateBrush = ResolveStripStateBrush(aggregate, PlanningCountAll > 0);

            // Each Show* flag mirrors membership in the mapped action set. The buttons bind to
            // these, not to the dispatcher.
            ShowRun = strip.Actions.Contains(StripAction.Run);
            ShowSoftPause = strip.Actions.Contains(StripAction.SoftPause);
            ShowCancelPause = strip.Actions.Contains(StripAction.CancelPause);
            ShowResume = strip.Actions.Contains(StripAction.Resume);
            ShowReturnToBacklog = strip.Actions.Contains(StripAction.ReturnToBacklog);
            ShowTryResume = strip.Actions.Contains(StripAction.TryResume);
            ShowHardStop = strip.Actions.Contains(StripAction.HardStop);
        }

        /// <summary>
        /// Strip-state pill foreground per <see cref="TeamOrchestratorService"/> state.
        /// Running -> PrimaryBrush, SoftPaused / PausedForLimit / PausedForOffline -> WarningBrush,
        /// HardPaused -> AccentBrush, Planning -> InfoBrush, else -> TextSecondaryBrush.
        /// </summary>
        private static System.Windows.Media.Brush ResolveStripStateBrush(
            OrchestratorState state,
            bool planning)
        {
            // WaitingForWork, Stopped and any state not listed share the planning-dependent key.
            string key = state switch
            {
                OrchestratorState.Running => "PrimaryBrush",
                OrchestratorState.SoftPaused => "WarningBrush",
                OrchestratorState.PausedForLimit => "WarningBrush",
                OrchestratorState.PausedForOffline => "WarningBrush",
                OrchestratorState.HardPaused => "AccentBrush",
                _ => planning ? "InfoBrush" : "TextSecondaryBrush",
            };
            return System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.Gray;
        }

        /// <summary>Single shared dispatcher => aggregate state is that dispatcher's state plus its soft-pause flag.</summary>
        private (OrchestratorState aggregate, bool aggregateSoftPaused) ComputeAggregateStripState()
        {
            // There is one dispatcher, so the aggregate is simply its state plus its soft-pause
            // flag.
            var dispatcher = _hostDispatcher;
            return (dispatcher.State, dispatcher.IsSoftPauseRequested);
        }

        /// <summary>Shared dispatcher state - the active-team HTTP route reads this.</summary>
        public OrchestratorState AggregateOrchestratorState => _hostDispatcher.State;

        /// <summary>The shared pipeline's per-project team statuses.</summary>
        public IReadOnlyList<ProjectTeamStatus> ActiveProjectTeamStatuses => _hostDispatcher.GetActiveProjectSnapshots().Item2;

        /// <summary>
        /// The shared pipeline's active-team snapshot.
        /// </summary>
        public (OrchestratorState State, IReadOnlyList<ProjectTeamStatus> Projects) GetActiveTeamSnapshots()
            => _hostDispatcher.GetActiveProjectSnapshots();

        /// <summary>
        /// (Re)subscribes State + Health to the shared dispatcher (called on
        /// construction and whenever tabs are added so the Planning pill can appear).
        /// </summary>
        private void SyncStripSubscriptions()
        {
            // The set only ever holds _hostDispatcher, so after the first call nothing is
            // resubscribed. Each call still recomputes strip state and phases. It runs on
            // construction, on every Tabs change and on every active-tab change.
            var dispatchers = new HashSet<TeamOrchestratorService> { _hostDispatcher };

            foreach (var dispatcher in _stripSubs.Keys.ToList())
            {
                if (!dispatchers.Contains(dispatcher))
                {
                    var sub = _stripSubs[dispatcher];
                    dispatcher.OnStateChanged -= sub.State;
                    dispatcher.OnSoftPauseRequested -= sub.SoftPause;
                    dispatcher.OnHealthSnapshot -= sub.Health;
                    _stripSubs.Remove(dispatcher);
                    _stripHealth.Remove(dispatcher);
                }
            }

            foreach (var dispatcher in dispatchers)
            {
                if (!_stripSubs.ContainsKey(dispatcher))
                {
                    // Captured so the health callback keys _stripHealth by its own dispatcher.
                    var captured = dispatcher;
                    // Kept in _stripSubs so these exact delegate instances can be removed later.
                    var sub = new StripSub(
                        _ => DispatchStripRecompute(),
                        __ => DispatchStripRecompute(),
                        items => OnStripHealthSnapshot(captured, items));
                    dispatcher.OnStateChanged += sub.State;
                    dispatcher.OnSoftPauseRequested += sub.SoftPause;
                    dispatcher.OnHealthSnapshot += sub.Health;
                    _stripSubs[dispatcher] = sub;
                }
            }

            RecomputeStripState();
            ReconcileExecutingPhasesFromCache();
        }

        private void OnStripHealthSnapshot(
            TeamOrchestratorService dispatcher,
            IReadOnlyList<SessionHealthInfo> items)
        {
            // Background aggregation thread - push heavy list computation to dispatcher.
            void Apply()
            {
                // A callback queued before DisposeAll finds the flag set and drops its snapshot.
                if (System.Threading.Volatile.Read(ref _disposed) == 1)
                {
                    return;
                }
                // Also drops snapshots from a dispatcher no longer subscribed, so a late snapshot
                // cannot re-add a removed entry.
                if (!_stripSubs.ContainsKey(dispatcher))
                {
                    return;
                }
                // The latest snapshot replaces the previous one for that dispatcher; the list is
                // stored as given.
                _stripHealth[dispatcher] = items;
                ReconcileExecutingPhasesFromCache();
            }

            // Off-thread callers are posted; on the dispatcher thread the snapshot applies inline.
            var app = System.Windows.Application.Current?.Dispatcher;
            if (app != null && !app.CheckAccess())
            {
                app.BeginInvoke(new Action(Apply));
                return;
            }
            Apply();
        }

        /// <summary>
        /// Rebuilds the aggregated Executing-phases row collection from the latest cached health snapshots of every subscribed pipeline.
        /// Must run on the WPF dispatcher (called from OnStripHealthSnapshot / RebuildTeamPanelProjects path).
        /// </summary>
        private void ReconcileExecutingPhasesFromCache()
        {
            // Checked again when the posted call re-enters.
            if (System.Threading.Volatile.Read(ref _disposed) == 1)
            {
                return;
            }

            var app = System.Windows.Application.Current?.Dispatcher;
            if (app != null && !app.CheckAccess())
            {
                app.BeginInvoke(new Action(ReconcileExecutingPhasesFromCache));
                return;
            }

            // Flattens the latest health list of every subscribed dispatcher into one snapshot.
            var aggregated = new List<SessionHealthInfo>();
            foreach (var items in _stripHealth.Values)
            {
                aggregated.AddRange(items);
            }

            ReconcileExecutingPhases(aggregated);
        }

        private void ReconcileExecutingPhases(IReadOnlyList<SessionHealthInfo> snapshot)
        {
            // Compute-once-consume-many: the backlog read and
            // all landmark classification live in the shared pure function - this VM keeps its
            // storage mapping only.
            var rows = TeamPanelAggregator.ComputeExecutingPhaseRows(
                snapshot,
                _backlogService.GetFeatures(),
                _hostDispatcher.GetProjectState);

            // Remove rows whose project is no longer Running or no longer in snapshot.
            for (int i = ExecutingPhases.Count - 1; i >= 0; i--)
            {
                // Rows are matched by project path, not by position, so there is one executing row
                // per project. The loop walks backwards so RemoveAt keeps the remaining indexes
                // valid.
                bool stillPresent = rows.Any(r => QuaraLia.Core.Infrastructure.PathHelper.PathEqualsSafe(r.ProjectPath, ExecutingPhases[i].ProjectPath));
                if (!stillPresent)
                {
                    ExecutingPhases.RemoveAt(i);
                }
            }

            foreach (var row in rows)
            {
                // Existing rows are updated in place so bound row view models keep their identity.
                // A path that appears twice in rows updates the same entry twice.
                var existing = ExecutingPhases.FirstOrDefault(r => QuaraLia.Core.Infrastructure.PathHelper.PathEqualsSafe(r.ProjectPath, row.ProjectPath));
                if (existing == null)
                {
                    ExecutingPhases.Add(row);
                }
                else
                {
                    existing.Update(row.PhaseIndex, row.TotalPhases, row.PhaseName,
                        row.ReviewRound, row.MaxReviewRounds, row.ProjectLabel,
                        row.FeatureTitle, row.Status, row.StatusDetail);
                }
            }
        }

        private void DispatchStripRecompute()
        {
            // Strip recompute fires a lot - bail on disposal + marshal explicitly to dispatcher.
            void Apply()
            {
                // State first, then phases, as in RefreshTeamBadge.
                if (System.Threading.Volatile.Read(ref _disposed) == 1) return;
                RecomputeStripState();
                ReconcileExecutingPhasesFromCache();
            }

            var app = System.Windows.Application.Current?.Dispatcher;
            if (app != null && !app.CheckAccess())
            {
                app.BeginInvoke(new Action(Apply));
                return;
            }
            Apply();
        }

        // One shared dispatcher: paused workers resume, the dispatcher starts, and the backlog is
        // swept for claimable work.
        private void RunTeam()
        {
            // Paused workers resume before Start. The sweep comes last so the running dispatcher
            // can claim what it finds.
            _hostDispatcher.ResumePausedWorkers();
            _hostDispatcher.Start();
            _hostDispatcher.SweepBacklogForWork(explicitRun: true);
        }

        // Return to Backlog is the operator's HARD STOP: the shared dispatcher stops (cancelling its
        // claim generation, so a stranded task is not re-run), then every in-flight task goes back
        // to the shared backlog.
        private void ReturnAllToBacklog()
        {
            // Stop comes first, so the dispatcher is no longer claiming while in-flight tasks are
            // returned.
            _hostDispatcher.Stop("ui:ReturnAllToBacklog");
            _backlogService.ReturnAllInFlightToBacklog();
        }

        private void RecomputeTeamStripCounts()
        {
            // Seven buckets in the tuple order CountStripBuckets returns; TeamStripCounts takes
            // them positionally in that same order.
            var (b, pl, u, pa, ac, e, d) = _backlogService.CountStripBuckets();
            // The snapshot is replaced before any notification, so every property raised below
            // reads the new counts.
            _teamStripCounts = new TeamStripCounts(b, pl, u, pa, ac, e, d);

            OnPropertyChanged(nameof(HasAnyTeamTasks));
            OnPropertyChanged(nameof(CanShowTeamPanel));
            // May re-raise the tab gates and reload tab content when the Orchestrator tab appears
            // or disappears with the counts.
            ApplyOrchestratorTabAvailability();
            // The System inbox footer can appear when project tasks are absent.
            OnPropertyChanged(nameof(ShowBottomStrip));

            OnPropertyChanged(nameof(BacklogCountAll));
            OnPropertyChanged(nameof(PlanningCountAll));
            OnPropertyChanged(nameof(PausedCountAll));
            OnPropertyChanged(nameof(QueuedCountAll));
            OnPropertyChanged(nameof(ExecutingCountAll));
            OnPropertyChanged(nameof(DoneCountAll));
            OnPropertyChanged(nameof(DonePercent));
            OnPropertyChanged(nameof(PipelineCountsText));

            OnPropertyChanged(nameof(ShowBacklogCount));
            OnPropertyChanged(nameof(ShowPlanningCount));
            OnPropertyChanged(nameof(ShowPausedCount));
            OnPropertyChanged(nameof(ShowQueuedCount));
            OnPropertyChanged(nameof(ShowExecutingCount));
        }

        private IReadOnlyList<(string name, string chatId)> GetProcessingSessions()
        {
            // The update GATE asks "is anything running" and the modal ROW lists
            // name what is running - both read the aggregator, so the two surfaces cannot diverge.
            var aggregator = this.ActivityAggregator;
            if (aggregator != null)
            {
                // Aggregator names carry no chat id, so the update modal gets an empty one.
                return aggregator.GetBusyItemNames()
                    .Select(name => (name: name, chatId: "")).ToList();
            }

            // Defensive fallback for a headless construction path that never wired the
            // aggregator - the pre-point-3 raw enumeration, unchanged.
            var result = new List<(string, string)>();
            // Without an aggregator, the list is built from processing sessions and running global
            // sub-chats.
            foreach (var tab in Tabs)
            {
                foreach (var s in tab.ChatSessions)
                {
                    if (s.IsProcessing)
                        result.Add((s.LinkedSubTab?.Title ?? "Untitled", s.CurrentChatId ?? ""));
                }
            }
            foreach (var t in GlobalSubChatItems)
            {
                if (t.IsRunning)
                    result.Add((t.Title, ""));
            }
            return result;
        }

        private void ForceStopAllSessions()
        {
            // Snapshots, since cancelling may change the collections being walked.
            foreach (var tab in Tabs.ToList())
            {
                foreach (var s in tab.ChatSessions.ToList())
                {
                    if (s.IsProcessing)
                    {
                        var title = s.LinkedSubTab?.Title ?? "Untitled";
                        var chatId = s.CurrentChatId ?? "";
                        DiagnosticLogger.Log("UPDATE", $"[force-stop] cancelled chat session '{title}' (chatId={chatId})");
                        s.CancelProcessing(suppressAutoCompactResume: true, discardEscalation: false);
                    }
                }
            }

            foreach (var t in GlobalSubChatItems.ToList())
            {
                if (t.IsRunning)
                {
                    DiagnosticLogger.Log("UPDATE", $"[force-stop] cancelled sub-chat '{t.Title}'");
                    // Global sub-chats only get the cancel signal here.
                    t.RequestCancel();
                }
            }
        }

        public IReadOnlyList<string> GetOpenChatIds()
        {
            return DistinctOpenChatIds(
                Tabs.SelectMany(tab => tab.ChatSessions).Select(session => session.CurrentChatId));
        }

        // True while the shared dispatcher has a worker paused for a limit, or ANY tab's session
        // still holds parked reviews or a live limit-interrupt latch. Conservative: any fault while
        // walking the tabs reports parked work.
        public bool AnyAutonomousWorkParked()
        {
            // Errs toward true. A throw from the dispatcher check falls through to the walk, and a
            // throw while walking tabs reports parked work.
            try
            {
                if (_hostDispatcher.IsAnyWorkerPausedForLimit)
                {
                    return true;
                }
            }
            catch
            {
                // Defensive: if the projection itself throws, the session-local walk below is
                // still the conservative floor.
            }
            try
            {
                foreach (var tab in Tabs.ToArray())
                {
                    // Enumerate the collection ONCE per tab, inside the try.
                    ChatSessionViewModel[] sessions;
                    // One snapshot per tab; an enumeration that throws answers true.
                    try { sessions = tab.ChatSessions.ToArray(); }
                    catch
                    {
                        // Enumeration itself faulted (tab being torn down mid-walk) -
                        // conservative direction.
                        return true;
                    }
                    foreach (var session in sessions)
                    {
                        if (session.HasParkedReviewsForTrigger() || session.HasLiveLimitInterruptLatch())
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                return true;
            }
            return false;
        }

        // Chat ids open for the writer guard = tab-open sessions EXCEPT headless-owner sessions,
        // whose id is already canonical-store-owned.
        public IReadOnlyList<string> GetOpenChatIdsForWriterGuard()
        {
            return OpenChatIdsExcludingHeadlessOwned(
                Tabs
                    .SelectMany(tab => tab.ChatSessions)
                    .Select(session =>
                    {
                        // A session is excluded only when all three hold: the backend is headless,
                        // it owns the canonical store, and its canonical id equals the session's
                        // current id (ordinal).
                        bool owns = session.CliService is Core.Abstractions.HeadlessChatBackend hc
                                    && hc.OwnsCanonicalStore
                                    && string.Equals(hc.CanonicalChatId, session.CurrentChatId, System.StringComparison.Ordinal);
                        return (session.CurrentChatId, owns);
                    }));
        }

        // "Canonical-store owned": a live headless service whose canonical id IS this one.
        public bool IsChatIdHeadlessOwned(string? chatId)
        {
            return IsHeadlessOwned(chatId, Tabs
                .SelectMany(tab => tab.ChatSessions)
                .Select(session =>
                {
                    if (session.CliService is not Core.Abstractions.HeadlessChatBackend hc)
                    {
                        return ((string?)null, false);
                    }
                    return ((string?)hc.CanonicalChatId, hc.OwnsCanonicalStore);
                }));
        }

        // The shared derivation - distinct, open, non-empty; the session snapshot is an
        // argument everywhere below, never a live read.
        internal static IReadOnlyList<string> DistinctOpenChatIds(IEnumerable<string?> currentChatIds)
        {
            // Ordinal, so ids differing only in case stay separate. Example: ["x", null, "", "x",
            // "X"] gives "x" and "X", in unspecified order.
            var ids = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var id in currentChatIds)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    ids.Add(id!);
                }
            }
            return ids.ToList();
        }

        // Open ids MINUS headless-store-owned ids.
        internal static IReadOnlyList<string> OpenChatIdsExcludingHeadlessOwned(
            IEnumerable<(string? currentChatId, bool ownsStore)> sessions)
        {
            // Example: [("a", false), ("a", true), ("b", false)] gives ["b"]: one owning session
            // removes the id even when another session has it open. Null or empty ids are dropped.
            var open = new HashSet<string>(System.StringComparer.Ordinal);
            var headless = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var (currentChatId, ownsStore) in sessions)
            {
                if (!string.IsNullOrEmpty(currentChatId))
                {
                    open.Add(currentChatId!);
                    if (ownsStore)
                    {
                        headless.Add(currentChatId!);
                    }
                }
            }
            open.ExceptWith(headless);
            return open.ToList();
        }

        internal static bool IsHeadlessOwned(string? chatId, IEnumerable<(string? canonicalChatId, bool ownsStore)> sessions)
        {
            // A null or empty id never counts as owned.
            if (string.IsNullOrEmpty(chatId))
            {
                return false;
            }
            foreach (var (canonicalChatId, ownsStore) in sessions)
            {
                if (ownsStore && string.Equals(canonicalChatId, chatId, System.StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one project tab over its own CLI service plus the host's shared dispatcher and
        /// services, registers it, makes it active, and hooks team and busy tracking. Shared
        /// services are copied into the tab here, so ones assigned to this host later do not reach
        /// existing tabs.
        /// </summary>
        public MainViewModel CreateTab()
        {
            var cli = new ClaudeCliService();
            cli.ClaudeExePath = this.ClaudeExePath;
            cli.EffortLevel = _settings.EffortLevel;
            // A null pattern list in settings is normalized to empty in memory; it is not saved.
            if (_settings.DisabledMcpToolPatterns == null)
            {
                _settings.DisabledMcpToolPatterns = new List<string>();
            }
            if (_settings.DisabledMcpToolPatterns.Count > 0)
            {
                // A copy, so the tab's list and the settings list change independently.
                cli.DisabledToolPatterns = new List<string>(_settings.DisabledMcpToolPatterns);
            }
            // The shared dispatcher's collaborators are wired once, by the first tab.
            if (!_sharedDispatcherWired)
            {
                // Runs on the first CreateTab only, and the values are read once. A collaborator
                // still null at that moment stays null on the dispatcher, and PipeApiServer
                // registration is skipped for good if it was unset then.
                _hostDispatcher.LlmRouter = this.LlmRouter;
                _hostDispatcher.ClaudeOneShot = this.ChangelogClaudeOneShot;
                // The liveness tracker rides in with the singleton.
                _hostDispatcher.CommitMessageTracker = this.CommitMessageTracker;
                _hostDispatcher.TokenStats = this.TokenStats;
                // The dispatcher's governor-owned park sites, wired from the same shared
                // singleton as the per-session MainViewModel lines below.
                _hostDispatcher.LimitGovernor = this.LimitGovernor;
                // Mirror reads project the SHARED recording plane.
                _hostDispatcher.LimitStateGovernor = this.LimitGovernorService;
                // The dispatcher resolves its change-of-plan main-chat
                // target through the live-chat read port.
                _hostDispatcher.UsageReadModel = this._usageService;
                // Event-driven rolling-window wake shared with every tab's session over the dispatcher.
                _hostDispatcher.LimitResetTrigger = this.LimitResetTrigger;
                this.PipeApiServer?.RegisterOrchestrator(_hostDispatcher);
                _hostDispatcher.Initialize();
                _sharedDispatcherWired = true;
            }
            // Every tab gets the same _hostDispatcher. The tab does not own it; DisposeAll
            // disposes it once.
            var tab = new MainViewModel(cli, _notificationService, _settingsService, _settings, _gitService, _fileIndexService, _chatHistoryService, _subChatHistoryService, _draftStorageService, _projectRegistry, _contextSnapshotService, _usageService, _backlogService, _teamNotesService, _hostDispatcher, _devKbService, SubChats)
            {
                RelayClient = RelayClient,
                KnowledgeBase = KnowledgeBase,
                WorkspaceGitScan = WorkspaceGitScan,
                ResourceLeakWatchdog = ResourceLeakWatchdog,
                BuildWarningStorage = BuildWarningStorage,
                PipeApiServer = PipeApiServer,
                DecisionLog = DecisionLog,
                OllamaService = OllamaService,
                LlmRouter = LlmRouter,
                OpenAiCompatibleService = OpenAiCompatibleService,
                ToolRegistry = ToolRegistry,
                TokenStats = TokenStats,
                BackgroundActivity = BackgroundActivity,
                Hub = Hub,
                // Shared LimitGovernor - NEVER per-tab new-ed: the limit CONTRACT every tab's
                // parking/lift code reads.
                LimitGovernor = LimitGovernor,
                LimitGovernorService = LimitGovernorService,
                MeshClient = MeshClient,
                // The headless daemon connection as last published (later ones reach every tab).
                SharedHeadlessConnection = Core.Mesh.InProcessCliBackendFactory.HeadlessConnectionProvider?.Invoke(),
                // The window-owned instance shared by every tab.
                CognitActivity = CognitActivity,
                Planner = Planner,
            };
            // Pass shared usage stats and server manager to all new tabs via SharedChatServices (Item 20 restructure)
            var sharedServices = tab.SharedChatServices;
            // When SharedChatServices is null, none of the shared services below reach the tab.
            if (sharedServices != null)
            {
                sharedServices.Ollama = OllamaService;
                sharedServices.LlmRouter = LlmRouter;
                sharedServices.OpenAiService = OpenAiCompatibleService;
                sharedServices.ToolRegistry = ToolRegistry;
                sharedServices.ExecutorAgent = ExecutorAgentService;
                sharedServices.ProviderRegistry = ProviderRegistry;
                sharedServices.TokenStats = TokenStats;
                sharedServices.BackgroundActivity = BackgroundActivity;
                sharedServices.OrchestrationHub = OrchestrationHub;
                // Per-PROCESS storage-layer services: MUST be set alongside the per-device ones above.
                sharedServices.TodoStorage = TodoStorageService;
                sharedServices.ProjectTodoReader = ProjectTodoReader;
                sharedServices.ChatBriefStorage = ChatBriefStorage;
                sharedServices.ChatBrief = ChatBrief;
                sharedServices.StandingInstructionStore = StandingInstructionStore;
                sharedServices.StandingInstructionScheduler = StandingInstructionScheduler;
                sharedServices.LimitInterruptLatch = LimitInterruptLatch;
                sharedServices.CloudSync = CloudSync;
                sharedServices.TaskSpec = TaskSpec;
                sharedServices.VectorMemory = VectorMemory;
                // The same window-owned tracker instance as the dispatcher's - all must see each
                // other's claims/releases (liveness invariant).
                sharedServices.CommitMessageTracker = CommitMessageTracker;
                sharedServices.SecretaryColdCatchUp = SecretaryColdCatchUp;
                // The claim-based Conversation service: constructed ONCE by
                // MainWindow with the desktop's agent-spawn closure, shared by every tab.
                sharedServices.SecretaryConversation = SecretaryConversation;
                // Panel-save path: one storage service per process, shared by every tab's save/restore pair.
                sharedServices.SubChatPanelStateStorage = SubChatPanelStateStorage;
                // One sub-chat completion notifier per process, shared by every tab.
                sharedServices.SubChatNotifier = SubChatNotifier;
                sharedServices.SalvageSystemTrigger = SystemTriggerSalvage;
                // One cost calculator + one usage-ratio service per
                // process, shared by every tab's cost display / footer.
                sharedServices.CostCalculator = CostCalculator;
                sharedServices.UsageRatio = UsageRatio;
                // The S3 media client shared by every tab.
                sharedServices.S3Media = S3MediaClient;
                // One on-demand sidecar client per process.
                sharedServices.PdfSidecar = PdfSidecar;
                // One digest service per process, shared by every tab.
                sharedServices.Digests = Digests;
                sharedServices.Secretary = Secretary;
                sharedServices.ChatClaim = ChatClaim;
                sharedServices.DocumentsProject = DocumentsProject;
                // The one per-tab instance in this block; everything else here is shared across
                // tabs.
                sharedServices.Instructions = new Core.Services.InstructionsService();
                // Session activity pulses the sync coordinator.
                sharedServices.OnActiveChatActivity = chatId =>
                {
                    this.SyncCoordinator?.NotifyActiveChatActivity(chatId);
                };
                // The desktop's own identity for the network capacity accounting.
                sharedServices.OwnMachineIdProvider = () => this.MeshClient?.SelfMachineId;

                // The cross-FLEET /stats fan-out provider.
                sharedServices.FleetStats = MeshClient is null
                    ? null
                    : new Services.FleetStatsFanout(MeshClient);
            }

            // Dispatcher-side failover service: the FIRST per-tab instance is wired to the
            // shared dispatcher once.
            if (_hostDispatcher.ModelFailover == null)
            {
                // Taken from the first tab whose shared services expose one; later tabs' failover
                // services are not swapped in.
                ModelFailoverService? new_failover = tab.SharedChatServices?.ModelFailover;
                if (new_failover != null)
                {
                    _hostDispatcher.ModelFailover = new_failover;
                }
            }

            // The sub-chat panel is global.
            tab.SubChatPanel = SubChatPanel;

            // Explorer OnPreviewEntity hook: fires for entity single-clicks and the toolbar Preview button.
            tab.Explorer.OnPreviewEntity += node => FilePreview.OpenEntity(node.FullPath);
            // Idea-item "open in preview": hand the idea to the shared preview panel.
            tab.ShowIdeaInPreview = (notepad, noteName) =>
            {
                FilePreview.ShowIdea(notepad, noteName);
            };
            // Notepad "Show in Chat History": opens the archived chat in the shared FilePreview
            // panel (OpenArchivedChatPreview above).
            tab.OpenArchivedChatInPreview = (chatId, title, projectPath) =>
                OpenArchivedChatPreview(chatId, title, projectPath);

            // Wire global sub-chat panel callbacks
            tab.OnSubChatItemAdded = item =>
            {
                AddGlobalSubChatItem(item);
            };

            tab.OnSubChatItemRemoved = item =>
            {
                RemoveGlobalSubChatItem(item);
            };

            // Bulk removals route to the batched header recompute.
            tab.OnSubChatItemsRemovedBatch = items => RemoveGlobalSubChatItems(items);

            // Wire auth-expiry callbacks: fire once per expiry / recovery event.
            tab.OnAuthenticationExpired = NotifyAuthenticationExpired;
            tab.OnAuthenticationCleared = ClearAuthenticationExpired;
            tab.TeamNotifier = this.TeamNotifier;
            // The watchdog authority is host-owned
            // and injected into every tab.
            tab.ChatClosureWatchdog = this.ChatClosureWatchdog;
            tab.GeneralChat = this.GeneralChat;
            tab.ScheduleService = this.ScheduleService;
            tab.ConsultSecretaryWork = this.ConsultSecretaryWork;
            // A tab's request to show the Notepad lifts the shared panel onto its Notepad tab.
            tab.OnRequestShowNotepadPanel = ShowNotepadPanel;
            // The composition root's change publication reaches every VM holding binding-reading
            // conversations, current or future.
            tab.OnActiveChatSessionChanged = this.OnActiveChatSessionChangedCallback;

            // Adding raises Tabs.CollectionChanged. Strip resync, open-tab tracking and, while
            // subscribed, the panel rebuild therefore run before the tab becomes active.
            Tabs.Add(tab);
            // A tab created while auth is already expired starts with its banner set.
            if (IsAuthenticationExpired)
            {
                // Set after Add because the expiry broadcast walks Tabs; a tab created after that
                // pass ran would otherwise miss the banner.
                tab.SetAuthExpiredBanner(true);
            }

            // Goes through the ActiveTab setter, which deactivates the previous tab and runs every
            // active-tab refresh.
            ActiveTab = tab;

            // Subscribe to team orchestrator changes
            SubscribeToTeamChanges(tab);

            // Busy wiring for the tab's real collaborators, right here
            // at construction. Per-session hooking is conditional only because a no-aggregator
            // headless composition legitimately has nothing to hook.
            var aggregator = this.ActivityAggregator;
            // Without an aggregator at creation time, this tab gets no busy tracking here.
            if (aggregator != null)
            {
                // The ONE boundary setter.
                tab.ActivityAggregator = aggregator;
                var orchestratorForAggregator = tab.Orchestrator;
                if (orchestratorForAggregator != null)
                {
                    aggregator.RegisterOrchestrator(orchestratorForAggregator);
                }
                var plannerForAggregator = tab.Planner;
                if (plannerForAggregator != null)
                {
                    aggregator.RegisterPlanner(plannerForAggregator);
                }
                HookChatSessionBusyTracking(tab);
            }

            return tab;
        }

        /// <summary>
        /// Tears the host down exactly once. It drops every subscription this host holds on shared
        /// services and tabs, disposes the tabs, then the shared dispatcher, then releases the
        /// pipeline lock. The steps are ordered: moving one changes who can still call back into
        /// this object.
        /// </summary>
        public void DisposeAll()
        {
            void ClearStripCaches()
            {
                _stripSubs.Clear();
                _stripHealth.Clear();
            }

            // Safety-net on top of the host's own CleanupAndExit guard: the atomic exchange lets
            // exactly one call run the teardown.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                DiagnosticLogger.Log("EXIT_DISPOSE", "DisposeAll safety-net triggered (already disposed)");
                return;
            }

            // The timer stops first, so a queued tick cannot walk GlobalSubChatItems while the
            // items below lose their handlers.
            _globalSubChatTimer?.Stop();
            _globalSubChatTimer = null;
            // Panel-recompute handlers come off before any tab or dispatcher dies, so a backlog
            // event raised during teardown has nothing here to reach. Callbacks already queued
            // bail on _disposed, which is set above.
            UnsubscribeTeamPanelRecompute();
            DisposeOrphanTeamVMs();
            // The badge handlers come off for the same reason. Each backlog event had two
            // listeners on this host, this one and the panel recompute.
            _backlogService.OnChanged -= OnBacklogChangedRefreshBadge;
            _backlogService.OnExternalChange -= OnBacklogChangedRefreshBadge;
            // The InboxPanel_PropertyChanged handler would linger onto the discarded VM without this.
            if (_inboxPanel != null)
            {
                _inboxPanel.PropertyChanged -= InboxPanel_PropertyChanged;
            }

            // Strip-state subscriptions must drop BEFORE the dispatcher Dispose below:
            // a future RecomputeStripState echo from a disposing pipeline would
            // otherwise reach into a torn-down ViewModel.
            foreach (var (dispatcher, sub) in _stripSubs.ToArray())
            {
                dispatcher.OnStateChanged -= sub.State;
                dispatcher.OnSoftPauseRequested -= sub.SoftPause;
                dispatcher.OnHealthSnapshot -= sub.Health;
            }
            // The strip dictionaries are written by dispatcher-thread callbacks
            // (OnStripHealthSnapshot's Apply), so they are cleared on that thread. Invoke, not
            // BeginInvoke, so they are already empty when the dispatcher is disposed below.
            var app = System.Windows.Application.Current?.Dispatcher;
            if (app != null && !app.CheckAccess())
            {
                app.Invoke(ClearStripCaches);
            }
            else
            {
                ClearStripCaches();
            }

            // The app-process-lived helpers hold delegates onto this host - clear them on
            // teardown so a late query sees "nothing collected yet" not a dead window.
            Update.Dispose();
            // These statics are process-wide and hold closures over this instance from the
            // constructor. Nulling them means a later update check finds no delegate instead of
            // reaching a disposed host.
            Services.UpdateService.GetProcessingSessions = null;
            Services.UpdateService.ForceStopAllSessions = null;
            Services.CliUpdateService.IsWorkActive = null;
            Services.CliUpdateService.WorkActiveNames = null;
            // The collection handler comes off first, so a late add cannot resubscribe an item
            // after the tracked set is cleared.
            GlobalSubChatItems.CollectionChanged -= GlobalSubChatItems_BusyCollectionChanged;
            foreach (var item in _busySubscribedSubChatItems.ToArray())
            {
                item.PropertyChanged -= SubChatItem_BusyPropertyChanged;
            }
            _busySubscribedSubChatItems.Clear();
            // Snapshot, so the walk does not depend on Tabs staying unchanged while each tab
            // disposes. The team, busy and auth hooks are cut before Dispose, so nothing a tab
            // raises while disposing comes back here.
            foreach (var tab in Tabs.ToArray())
            {
                UnsubscribeTeamChanges(tab);
                tab.ChatSessions.CollectionChanged -= ChatSessions_BusyCollectionChanged;
                foreach (var session in tab.ChatSessions.ToArray())
                {
                    UnsubscribeSessionBusy(session);
                }
                tab.OnAuthenticationExpired = null;
                tab.OnAuthenticationCleared = null;
                tab.OnRequestShowNotepadPanel = null;
                tab.Dispose();
            }
            // Per-tab session VMs died above.
            SecretaryConversation?.DisposeAll();
            // Shared team orchestrator owned by the host VM - disposed once here so no window teardown path
            // (Close, CleanupAndExit, etc.) can accidentally call `.Dispose()` twice.
            OrchestrationHub.Dispose();
            _secretaryDashboard?.Dispose();
            _hostDispatcher.Dispose();
            // Release the process-wide pipeline lock LAST, so another host's orchestrator only
            // takes the shared pipeline once this host's own dispatcher above has fully stopped.
            _teamPipelineOwnership?.Dispose();
            // Clearing the tabs can throw while bindings are tearing down; the host reference
            // is released either way.
            try
            {
                // Tabs is a WPF-bound collection, so it is cleared on the dispatcher. _activeTab
                // is nulled on every path, including when Clear throws.
                var dispApp = System.Windows.Application.Current?.Dispatcher;
                if (dispApp != null && !dispApp.CheckAccess())
                {
                    dispApp.Invoke(() => { try { Tabs.Clear(); _activeTab = null; } catch (System.InvalidOperationException) { _activeTab = null; } });
                }
                else
                {
                    Tabs.Clear();
                    _activeTab = null;
                }
            }
            catch (System.InvalidOperationException)
            {
                _activeTab = null;
            }
        }

        // Re-raise per-tab property changes on TabHostViewModel.ActiveTab.<Prop> so the footer
        // VM's per-prop picker routes them without per-tab subscription plumbing in the footer VM.
        // Whitelist lists the MainViewModel props the footer formatters consume.
        private void ActiveTab_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Drops events from a tab that is no longer active but still raised one.
            if (sender != _activeTab) return;
            if (e.PropertyName == nameof(MainViewModel.ProjectPath)) FocusTeamDispatcher();
            switch (e.PropertyName)
            {
                // Rebind the shared panel when the focused tab's bound session is replaced in place.
                case nameof(MainViewModel.ActiveChatSession):
                    RebindSubChatPanel();
                    ApplyPanelTabContentLifecycle();
                    break;
                case nameof(MainViewModel.ProjectParentPath):
                case nameof(MainViewModel.ProjectFolderName):
                case nameof(MainViewModel.StatusText):
                case nameof(MainViewModel.HasGitRepo):
                case nameof(MainViewModel.ModelName):
                case nameof(MainViewModel.ProjectPath):
                case nameof(MainViewModel.EffectiveProjectName):
                case nameof(MainViewModel.SummarizationPctText):
                case nameof(MainViewModel.GitDirtyText):
                case nameof(MainViewModel.ContextPctText):
                case nameof(MainViewModel.ShowRateLimitBanner):
                case nameof(MainViewModel.RateLimitCountdown):
                case nameof(MainViewModel.ShowReviewRunningBanner):
                case nameof(MainViewModel.ReviewRunningBannerText):
                case nameof(MainViewModel.TabTitle):
                case nameof(MainViewModel.HasNotification):
                    // Raised as "ActiveTab.<Prop>", the dotted name the footer picker routes on.
                    // Properties not listed here are not relayed.
                    OnPropertyChanged($"{nameof(ActiveTab)}.{e.PropertyName}");
                    break;
            }
        }

        // The status-bar set raise rides the shared ActiveTab setter.
        private void RaiseAllStatusBarProperties()
        {
            OnPropertyChanged(nameof(ActiveTab));
            OnActiveTabChanged?.Invoke(); // file-mover rule: fires on every active-tab change, wherever it originates.
            // Also recomputes strip state and executing phases on every active-tab change.
            SyncStripSubscriptions();
        }

        /// <summary>
        /// The mode flips before the rebuild because BoardShows and the orphan pass read
        /// IsAllProjectsMode.
        /// </summary>
        private void EnterAllProjectsMode()
        {
            IsAllProjectsMode = true;
            // Does nothing when the recompute handlers are already subscribed.
            SubscribeTeamPanelRecompute();
            RebuildTeamPanelProjects();
            // The IsAllProjectsMode setter already raises this when the value changes; this call
            // covers the unchanged case.
            OnPropertyChanged(nameof(IsAllProjectsMode));
            OnPropertyChanged(nameof(HasAnyTeamFeatures));
            ApplyOrchestratorTabAvailability();
        }

        private void UpdatePanelExpansion()
        {
            // The focused tab's team expands and every other panel entry collapses.
            var panelTeam = _activeTab?.Team;
            foreach (var team in TeamPanelProjects)
            {
                team.IsExpandedInPanel = team == panelTeam;
            }
            // An active tab whose team is not in the panel list must expand its OWN header too.
            if (panelTeam != null)
            {
                panelTeam.IsExpandedInPanel = true;
            }
        }

        private void OnBacklogChangedRefreshBadge()
        {
            // OnChanged fires from agent / planner / sweep threads; RefreshTeamBadge mutates
            // dispatcher-bound VM properties. Marshal explicitly.
            void Apply()
            {
                if (System.Threading.Volatile.Read(ref _disposed) == 1) return;
                RefreshTeamBadge();
            }

            var app = System.Windows.Application.Current?.Dispatcher;
            if (app != null && !app.CheckAccess())
            {
                app.BeginInvoke(new Action(Apply));
                return;
            }
            Apply();
        }

        public void ExitAllProjectsMode()
        {
            // Nothing to do when the mode is already off and no orphan view models are cached.
            if (!IsAllProjectsMode && _orphanTeamVMs.Count == 0) return;
            IsAllProjectsMode = false;
            DisposeOrphanTeamVMs();
            RebuildTeamPanelProjects();
        }

        public void RebuildTeamPanelProjects()
        {
            // Tab teams come first, then orphan projects.
            var desired = new List<TeamViewModel>();
            var knownPaths = new List<string>();
            foreach (var tab in Tabs)
            {
                var team = tab.Team;
                if (team != null && BoardShows(tab)) desired.Add(team);
                // Every open tab's project counts as known, whether or not its board shows.
                if (!string.IsNullOrEmpty(tab.ProjectPath)) knownPaths.Add(tab.ProjectPath!);
            }

            if (IsAllProjectsMode)
            {
                // Orphans are backlog projects with no open tab.
                var orphanPaths = TeamPanelAggregator.ComputeOrphanProjectPaths(
                    _backlogService.GetFeatures(), knownPaths);
                // Case-insensitive, matching the _orphanTeamVMs keys.
                var orphanSet = new HashSet<string>(orphanPaths, StringComparer.OrdinalIgnoreCase);
                // Cached orphans whose project is no longer an orphan are disposed and dropped.
                foreach (var cachedPath in _orphanTeamVMs.Keys.ToList())
                {
                    if (!orphanSet.Contains(cachedPath))
                    {
                        _orphanTeamVMs[cachedPath].Dispose();
                        _orphanTeamVMs.Remove(cachedPath);
                    }
                }
                var sharedDispatcher = SharedTeamDispatcher;
                foreach (var orphanPath in orphanPaths)
                {
                    // A cached orphan bound to a different dispatcher is rebuilt.
                    if (_orphanTeamVMs.TryGetValue(orphanPath, out var existing) &&
                        !ReferenceEquals(existing.ObserverDispatcher, sharedDispatcher))
                    {
                        existing.Dispose();
                        _orphanTeamVMs.Remove(orphanPath);
                    }
                    if (!_orphanTeamVMs.TryGetValue(orphanPath, out var orphanVM))
                    {
                        // One Refresh() at construction time replaces per-rebuild refreshes.
                        orphanVM = sharedDispatcher != null
                            ? TeamViewModel.CreateSharedLiveObserver(
                                _backlogService, _gitService, orphanPath, _projectRegistry, _notificationService,
                                _settingsService, _settings, sharedDispatcher, ClaudeExePath,
                                cognitActivity: CognitActivity)
                            : TeamViewModel.CreateSharedReadOnly(
                                _backlogService, _gitService, orphanPath, _projectRegistry, _notificationService,
                                _settingsService, _settings, ClaudeExePath, cognitActivity: CognitActivity);
                        orphanVM.ProjectName = _projectRegistry.GetProject(orphanPath)?.Name ?? PathLeaf(orphanPath);
                        orphanVM.IsExpandedInPanel = false;
                        // Refreshed once here; cached orphans are not refreshed again on later
                        // rebuilds.
                        orphanVM.Refresh();
                        _orphanTeamVMs[orphanPath] = orphanVM;
                    }
                    desired.Add(orphanVM);
                }
            }
            else
            {
                DisposeOrphanTeamVMs();
            }

            // Same members in the same order: the collection is left alone, so the panel does not
            // flicker through Clear and Add.
            if (!TeamPanelProjects.SequenceEqual(desired))
            {
                TeamPanelProjects.Clear();
                foreach (var vm in desired) TeamPanelProjects.Add(vm);
            }

            OnPropertyChanged(nameof(HasAnyTeamFeatures));
            OnPropertyChanged(nameof(ShowGlobalEmptyState));
            OnPropertyChanged(nameof(TeamPanelEmptyStateText));
            ApplyOrchestratorTabAvailability();
        }

        /// <summary>
        /// Whether the shared panel board shows a tab's team: the focused tab's board, and in
        /// all-projects mode any project with unfinished features or an active session
        /// (decided by <see cref="TeamPanelAggregator.ShouldShowBoard"/>).
        /// </summary>
        private bool BoardShows(MainViewModel tab)
        {
            // The unfinished-feature count is read only in all-projects mode; otherwise 0 is
            // passed.
            return TeamPanelAggregator.ShouldShowBoard(
                isAllProjectsMode: IsAllProjectsMode,
                isActiveTab: ReferenceEquals(tab, _activeTab),
                ownFeatureCount: IsAllProjectsMode && !string.IsNullOrEmpty(tab.ProjectPath) ? _backlogService.GetFeatures(tab.ProjectPath).Count : 0,
                hasOwnActiveSession: tab.Team?.HasActiveSession ?? false);
        }

        private static string PathLeaf(string path)
        {
            // Example: "D:\work\proj\" gives "proj". A root such as "/" has no leaf and is
            // returned unchanged.
            var leaf = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
            return string.IsNullOrEmpty(leaf) ? path : leaf;
        }

        private void DisposeOrphanTeamVMs()
        {
            if (_orphanTeamVMs.Count == 0) return;
            foreach (var orphanVM in _orphanTeamVMs.Values)
            {
                orphanVM.Dispose();
            }
            _orphanTeamVMs.Clear();
        }

        // Snapshot-bound probe target. The published dispatcher probe reads this snapshot, never
        // Tabs directly, so the dispatcher thread cannot enumerate a UI collection that
        // CreateTab/CloseTab is mutating.
        private volatile string?[] _openTabProjectPaths = Array.Empty<string?>();
        // Snapshot cannot be built off-thread; fail open while it is unusable.
        private volatile bool _openTabSnapshotUsable;
        private readonly System.Collections.Generic.HashSet<MainViewModel> _openTabTrackedTabs = new();
        private readonly System.Collections.Generic.HashSet<ChatSessionViewModel> _openTabTrackedSessions = new();
        /// <summary>
        /// A 0/1 flag so Interlocked can gate the retry.
        /// </summary>
        private int _openTabRetryQueued;

        // Predicate that answers whether a tab is open for a project. Ownership stays in
        // TeamOrchestratorService so the host does not need to know about backlog persistence lifecycle.
        private bool HasOpenTabForProject(string? projectPath)
        {
            // The dispatcher calls this off the UI thread. It reads only the volatile snapshot
            // fields, never Tabs.
            return AnswerProbe(_openTabSnapshotUsable, _openTabProjectPaths, projectPath);
        }

        internal static bool AnswerProbe(bool snapshotUsable, string?[]? openTabProjectPaths, string? projectPath)
        {
            // Fails open: while the snapshot is unusable, any path answers "open".
            return !snapshotUsable || MatchesOpenTab(openTabProjectPaths, projectPath);
        }

        // Publish the probe into the dispatcher. Call after the dispatcher exists.
        internal void PublishOpenTabProbe()
        {
            // Snapshot first, then publish, so the dispatcher's first probe already reads real
            // paths.
            RefreshOpenTabProjectPaths();
            _hostDispatcher.HasOpenTabForProject = HasOpenTabForProject;
        }

        // Pure predicate used by the host probe and by tests. A blank project path matches
        // (fails open); otherwise any snapshot path equal to it matches.
        internal static bool MatchesOpenTab(string?[]? openTabProjectPaths, string? projectPath)
        {
            // A blank path counts as open. Example: snapshot ["C:\a", "C:\b"] gives true for
            // "C:\b", false for "C:\c", and true for "".
            if (string.IsNullOrEmpty(projectPath))
            {
                return true;
            }
            foreach (var open in openTabProjectPaths!)
            {
                if (QuaraLia.Core.Infrastructure.PathHelper.PathEqualsSafe(open, projectPath))
                {
                    return true;
                }
            }
            return false;
        }

        private void SubscribeOpenTabProjectTracking()
        {
            // Any Tabs change re-syncs the per-tab and per-session subscriptions and rebuilds the
            // snapshot.
            Tabs.CollectionChanged += (_, _) => SyncOpenTabProjectTracking();
            SyncOpenTabProjectTracking();
        }

        // Keep subscriptions opaque: only dispatcher-thread code mutates Tabs -> ChatSessions.
        private void SyncOpenTabProjectTracking()
        {
            // Subscribes new tabs and sessions and detaches those no longer present. The tracked
            // sets keep each handler attached at most once.
            try
            {
                var liveTabs = new System.Collections.Generic.HashSet<MainViewModel>(Tabs);
                var liveSessions = new System.Collections.Generic.HashSet<ChatSessionViewModel>(
                    Tabs.SelectMany(t => t.ChatSessions));

                foreach (var t in liveTabs)
                {
                    if (_openTabTrackedTabs.Add(t))
                    {
                        t.PropertyChanged += Tab_ProjectPathChangedRefreshOpenTabs;
                        t.ChatSessions.CollectionChanged += ChatSessions_ChangedRefreshOpenTabs;
                    }
                }
                foreach (var t in _openTabTrackedTabs.Where(t => !liveTabs.Contains(t)).ToList())
                {
                    t.PropertyChanged -= Tab_ProjectPathChangedRefreshOpenTabs;
                    t.ChatSessions.CollectionChanged -= ChatSessions_ChangedRefreshOpenTabs;
                    _openTabTrackedTabs.Remove(t);
                }

                // Session working-directory changes re-resolve paths.
                foreach (var s in liveSessions)
                {
                    if (_openTabTrackedSessions.Add(s))
                    {
                        s.PropertyChanged += Session_WorkingDirectoryChangedRefreshOpenTabs;
                    }
                }
                foreach (var s in _openTabTrackedSessions.Where(s => !liveSessions.Contains(s)).ToList())
                {
                    s.PropertyChanged -= Session_WorkingDirectoryChangedRefreshOpenTabs;
                    _openTabTrackedSessions.Remove(s);
                }
            }
            catch (InvalidOperationException)
            {
                // Collection changed during enumeration; skip subscription sync this cycle.
            }

            // Runs even when the sync above was cut short.
            RefreshOpenTabProjectPaths();
        }

        private void Tab_ProjectPathChangedRefreshOpenTabs(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.ProjectPath))
            {
                RefreshOpenTabProjectPaths();
            }
        }

        /// <summary>
        /// A session added or removed changes both the subscriptions and the path set.
        /// </summary>
        private void ChatSessions_ChangedRefreshOpenTabs(object? sender, NotifyCollectionChangedEventArgs e)
        {
            SyncOpenTabProjectTracking();
        }

        private void Session_WorkingDirectoryChangedRefreshOpenTabs(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ChatSessionViewModel.WorkingDirectory))
            {
                RefreshOpenTabProjectPaths();
            }
        }

        // Rebuilds the open-tab path snapshot; a collection mutated mid-walk marks the snapshot
        // unusable (the probe fails open) and schedules a retry.
        private void RefreshOpenTabProjectPaths()
        {
            // Collects each tab's project path plus every session's working directory; duplicates
            // are kept. A fresh array is published each time and not mutated afterwards, so a
            // reader always holds one consistent snapshot.
            try
            {
                var list = new List<string?>();
                foreach (var tab in Tabs)
                {
                    if (!string.IsNullOrEmpty(tab.ProjectPath))
                    {
                        list.Add(tab.ProjectPath);
                    }
                    // ANY session's project counts, not only the active session's.
                    foreach (var s in tab.ChatSessions)
                    {
                        if (!string.IsNullOrEmpty(s.WorkingDirectory))
                        {
                            list.Add(s.WorkingDirectory);
                        }
                    }
                }
                // Array first, then the usable flag. A reader that sees the flag set by this write
                // also sees this array.
                _openTabProjectPaths = list.ToArray();
                _openTabSnapshotUsable = true;
            }
            catch (InvalidOperationException)
            {
                // The probe fails open until a later refresh succeeds.
                _openTabSnapshotUsable = false;
                ScheduleOpenTabSnapshotRetry();
            }
        }

        private void ScheduleOpenTabSnapshotRetry()
        {
            // Without a dispatcher no retry is queued; the snapshot stays unusable until the next
            // change triggers a refresh.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }
            // Collapses bursts: at most one retry is queued at a time.
            if (Interlocked.CompareExchange(ref _openTabRetryQueued, 1, 0) != 0)
            {
                return;
            }
            dispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    RefreshOpenTabProjectPaths();
                }
                finally
                {
                    // Reset in finally, so a throwing retry does not block future ones.
                    Interlocked.Exchange(ref _openTabRetryQueued, 0);
                }
            }));
        }

        private bool _panelRecomputeSubscribed;

        /// <summary>
        /// Guarded by a flag, so repeat calls do nothing. Tabs present at subscribe time are hooked
        /// directly; later ones come through OnTabsChangedRecompute.
        /// </summary>
        private void SubscribeTeamPanelRecompute()
        {
            // Subscribes to backlog and collection changes for Team Panel recompute.
            if (_panelRecomputeSubscribed) return;
            _panelRecomputeSubscribed = true;
            _backlogService.OnChanged += OnBacklogChangedRecompute;
            _backlogService.OnExternalChange += OnBacklogChangedRecompute;
            Tabs.CollectionChanged += OnTabsChangedRecompute;
            foreach (var t in Tabs) t.PropertyChanged += Tab_ProjectPathChangedRecompute;
        }

        private void UnsubscribeTeamPanelRecompute()
        {
            if (!_panelRecomputeSubscribed) return;
            _panelRecomputeSubscribed = false;
            _backlogService.OnChanged -= OnBacklogChangedRecompute;
            _backlogService.OnExternalChange -= OnBacklogChangedRecompute;
            Tabs.CollectionChanged -= OnTabsChangedRecompute;
            foreach (var t in Tabs) t.PropertyChanged -= Tab_ProjectPathChangedRecompute;
        }

        private void OnBacklogChangedRecompute() => DispatchRebuild();

        /// <summary>
        /// Handlers follow tabs in and out, so each tab carries at most one.
        /// </summary>
        private void OnTabsChangedRecompute(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (MainViewModel t in e.OldItems) t.PropertyChanged -= Tab_ProjectPathChangedRecompute;
            if (e.NewItems != null)
                foreach (MainViewModel t in e.NewItems) t.PropertyChanged += Tab_ProjectPathChangedRecompute;
            RebuildAndRegateTeamPanel();
        }

        private void Tab_ProjectPathChangedRecompute(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.ProjectPath))
                RebuildAndRegateTeamPanel();
        }

        /// <summary>
        /// The rebuild may be queued when called off-thread, but the content flag and visibility
        /// are raised at once.
        /// </summary>
        private void RebuildAndRegateTeamPanel()
        {
            DispatchRebuild();
            OnPropertyChanged(nameof(HasTeamPanelContent));
            RecomputeTeamPanelVisibility();
        }

        private void DispatchRebuild()
        {
            // Bail on disposal + marshal explicitly, so a stale callback never mutates a dead
            // TeamPanelProjects collection.
            void Apply()
            {
                if (System.Threading.Volatile.Read(ref _disposed) == 1) return;
                RebuildTeamPanelProjects();
            }

            var app = System.Windows.Application.Current?.Dispatcher;
            if (app != null && !app.CheckAccess())
            {
                app.BeginInvoke(new Action(Apply));
                return;
            }
            Apply();
        }

        // One-way expiry flag shared by every tab; TryExpire succeeds only for the first caller.
        internal sealed class AuthExpiryLatch
        {
            /// <summary>
            /// 0 means valid and 1 means expired. It is an int so Interlocked can flip it.
            /// </summary>
            private int _expired;

            public bool IsExpired => Volatile.Read(ref _expired) != 0;

            /// <summary>
            /// Example: two callers race. The first sees 0 and swaps in 1 (true); the second sees 1
            /// (false).
            /// </summary>
            public bool TryExpire() => Interlocked.CompareExchange(ref _expired, 1, 0) == 0;

            /// <summary>
            /// Clearing re-arms TryExpire for the next expiry.
            /// </summary>
            public void Clear() => Interlocked.Exchange(ref _expired, 0);
        }

        private sealed record StripSub(
            Action<OrchestratorState> State,
            Action<bool> SoftPause,
            Action<IReadOnlyList<SessionHealthInfo>> Health);
    }
}

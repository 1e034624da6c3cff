using System.IO;
using System.Threading;
using System.Windows;
using QuaraLia.ContextSnapshot;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;
using QuaraLia.ViewModels;

namespace QuaraLia;

/// <summary>
/// The start and the exit path: single instance and launch history, splash, settings, the UI-hang
/// watchdog, the services the tab host takes, the tab host and its shared services
/// (App.Services.cs), the main window, the update success marker, tabs restored from settings,
/// dependencies and sign-in, usage and its discovery pings, the headless daemon controller and
/// its logon task, the machine activity poller and the health-minutes timer; on exit, the launch
/// and startup marks and the disposals.
/// </summary>
public partial class App : IAppLifetime
{
    /// <summary>The headless daemon connection last published by the controller; null while it is down.</summary>
    private volatile ISharedHeadlessConnection? _headlessConnection;

    /// <summary>The main window, whose close choice (ShutdownPlan) decides on exit what happens to the daemon.</summary>
    private MainWindow? _mainWindow;

    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        _startupTimer.Mark("startup-entered");
        WriteStartupLog("Application_Startup entered");
        // Dialogs shown before the main window (login, dependency prompts) must not end the app.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Single instance: a second copy tells the user and leaves.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
        if (!createdNew)
        {
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            System.Windows.MessageBox.Show("QuaraLia is already running.", "QuaraLia", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown(0);
            return;
        }
        _confirmedPrimary = true;
        WriteNonTerminalMark(m => m.MarkStarting());
        // Core's diagnostics go to the desktop's log.
        Core.CoreDiagnostics.Sink = DiagnosticLogger.Log;

        _splash = new SplashController();
        _splash.Show();
        _startupTimer.Mark("splash");

        MigrateFromClaudeCodeWin();
        CleanupOldScreenshots();

        // Settings.
        var settingsService = new SettingsService();
        _settings = settingsService.Load();
        CognitMigrator.MigrateIfNeeded(_settings, settingsService);
        var failedVersion = CheckUpdateRollback();
        _startupTimer.Mark("settings");

        // The UI-hang watchdog watches the UI thread from here on; it is stopped on exit.
        _uiHangWatchdog = new UiHangWatchdog(_productVersion, _settings, () => _activeContext, Dispatcher,
            appModalProbe: () => AppModalScope.IsActive);
        _uiHangWatchdog.Start();

        // The services TabHostViewModel takes.
        var ui = new WpfUiDispatcher();
        var timers = new DispatcherPeriodicTimerFactory();
        var notificationService = new NotificationService();
        var gitService = new GitService();
        var updateService = new UpdateService(ui, this) { UpdateChannel = _settings.UpdateChannel ?? "stable" };
        if (!string.IsNullOrEmpty(failedVersion))
            updateService.BlacklistedVersions[failedVersion] = 0;
        var fileIndexService = new FileIndexService();
        var chatHistoryService = new ChatHistoryService();
        var subChatHistoryService = new SubChatHistoryService();
        var draftStorageService = new DraftStorageService();
        var projectRegistry = new ProjectRegistryService();
        var contextSnapshotService = new ContextSnapshotService();
        var usageService = new UsageService(ui, timers);
        // The saved accounts and the active one name the usage snapshots (ActiveEmail).
        usageService.SetAccounts(_settings.ClaudeAccounts ?? [], _settings.ActiveAccountEmail);
        var backlogService = new BacklogService();
        backlogService.Load();
        _ownedServices.Add(backlogService);
        var teamNotesService = new TeamNotesService();
        var devKbService = new DevKbService();

        // The CLI is located before any tab exists, since each tab's CLI service takes the path
        // the host holds when the tab is created.
        var depService = new ClaudeCodeDependencyService();
        var depStatus = depService.GetStatus();
        var tabHost = new TabHostViewModel(notificationService, settingsService, _settings, gitService, updateService,
            fileIndexService, chatHistoryService, subChatHistoryService, draftStorageService, projectRegistry,
            contextSnapshotService, usageService, backlogService, teamNotesService, timers, devKbService)
        {
            ClaudeExePath = depStatus.IsInstalled ? depStatus.ExePath : _settings.ClaudeExePath ?? "claude",
        };
        _ownedServices.Add(tabHost.Hub);
        // The hang log names the project of the tab in front.
        tabHost.PropertyChanged += (_, a) =>
        {
            if (a.PropertyName is nameof(TabHostViewModel.ActiveTab) or "ActiveTab.ProjectPath") _activeContext = tabHost.ActiveTab?.ProjectPath;
        };
        _startupTimer.Mark("tab-host");

        // The cloud sign-in, the secret vault and the services the tab host shares with its tabs.
        var cloudAuth = new CloudAuthService();
        var vault = new SecretVaultService(settingsService, _settings);
        vault.Load();
        WireServices(tabHost, settingsService, _settings, ui, timers, usageService, chatHistoryService, backlogService,
            projectRegistry, cloudAuth, vault, gitService, notificationService);
        _startupTimer.Mark("services");

        // The main window builds and starts the pipe API and the relay client.
        var window = new MainWindow(tabHost, settingsService, _settings, gitService, projectRegistry, chatHistoryService,
            devKbService, updateService, cloudAuth, vault, backlogService);
        MainWindow = _mainWindow = window;
        window.Usage = usageService;

        RestoreTabs(tabHost, settingsService, _settings);
        _startupTimer.Mark("tabs-restored");

        _splash.Close();
        _splash = null;
        window.Show();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        // Started by the update script: the success marker tells its health check this version came up.
        if (Environment.GetCommandLineArgs().Contains("--after-update"))
        {
            try { File.WriteAllText(UpdateService.SuccessMarkerPath, _productVersion); }
            catch (Exception ex) { WriteStartupLog($"Update success marker failed: {ex.Message}"); }
        }

        // Dependencies (Git, the Claude Code CLI) and the Anthropic sign-in.
        var firstTab = tabHost.ActiveTab ?? tabHost.CreateTab();
        if (!await EnsureDependencies(firstTab, window, depService, depStatus.IsInstalled)) return;
        if (!depStatus.IsInstalled) depStatus = depService.GetStatus();
        if (depStatus.IsInstalled) tabHost.ClaudeExePath = depStatus.ExePath;
        if (!EnsureAuthentication(depService, depStatus)) return;

        ConfigureUsageService(tabHost, usageService, settingsService, _settings);
        usageService.Configure(_settings, settingsService);
        usageService.Start();
        // Usage discovery pings while the usage data shows dashes; the reset trigger asks it for a
        // token refresh.
        _usagePing = UsagePingService.Create(_settings, usageService, new ClaudeCliUsagePingExecutor(() => tabHost.ClaudeExePath));
        _usagePing.Start();
        if (tabHost.LimitResetTrigger is { } resetTrigger)
            resetTrigger.TokenRefreshPingAsync = () => { _usagePing.RequestImmediatePing(); return Task.CompletedTask; };
        tabHost.LimitResetTrigger?.Start();
        updateService.StartPeriodicCheck();
        CheckInstructionDeduplication(_settings.WorkingDirectory);

        // The headless daemon and its lifecycle. Each published connection (null when it goes down)
        // is kept for the CLI backend factory, whose new backends take it, re-points the live CLI
        // backends (RebindAll) and reaches every tab.
        var lifecycle = new HeadlessLifecycleManager();
        Core.Mesh.InProcessCliBackendFactory.HeadlessConnectionProvider = () => _headlessConnection;
        _headlessController = new HeadlessRuntimeController(lifecycle, _settings,
            detail => ui.Post(() =>
            {
                if (HeadlessGiveUpNotice.ShouldSurface(detail) && tabHost.ActiveTab is { } tab)
                    tab.StatusText = HeadlessGiveUpNotice.ComposeBannerMessage(detail);
            }),
            connection =>
            {
                _headlessConnection = connection;
                Core.Mesh.InProcessCliBackendFactory.RebindAll(connection);
                ui.Post(() =>
                {
                    foreach (var tab in tabHost.Tabs) tab.SharedHeadlessConnection = connection;
                });
            });
        window.HeadlessController = _headlessController;
        // The machine enrollment over the daemon controller.
        _machineEnrollment = new MachineEnrollmentService(_headlessController, cloudAuth);
        window.MachineEnrollment = _machineEnrollment;
        // A sign-in change re-enrolls this machine: a connected daemon restarts onto the new enrollment, a failure is shown;
        // a sign-in after start then builds the mesh client and joins its users (JoinMesh).
        cloudAuth.AuthStateChanged += () => _ = _machineEnrollment.HandleAuthChangedAsync(
            () => _headlessController.State == HeadlessRuntimeState.Connected, _ => _headlessController.RestartAsync(),
            detail => ui.Post(() => MessageBox.Show(detail, "QuaraLia", MessageBoxButton.OK, MessageBoxImage.Warning)), CancellationToken.None)
            .ContinueWith(_ => ui.Post(() => { if (window.ConnectMesh()) JoinMesh(); }));
        if (_settings.UseHeadlessControlPlane)
            _ = _headlessController.EnsureStartedAsync();
        // The logon task that starts the daemon: registered on the beta channel with the control
        // plane on, removed otherwise.
        _headlessTaskRegistrar = new HeadlessDaemonTaskRegistrar();
        _ = HeadlessDaemonTaskGate.ShouldRegister(updateService.UpdateChannel, _settings.UseHeadlessControlPlane)
            ? _headlessTaskRegistrar.EnsureRegisteredAsync(CancellationToken.None)
            : _headlessTaskRegistrar.UnregisterAsync(CancellationToken.None);
        // The Firefox native-messaging bridge (launcher, manifest, registry value) is healed on each launch; a failure is only logged.
        new NativeMessagingHostRegistrar().EnsureRegistered();

        // The mesh client's users once it exists (at start, or after a later sign-in): the pipe's machine.pairingCode
        // mints a code for another machine through the enrollment, and other machines' activity, for the activity
        // chip, is polled only while the window is shown and not minimised.
        JoinMesh();
        void JoinMesh()
        {
            if (QuaraLia.MainWindow.MeshClient is not { } mesh) return;
            tabHost.PipeApiServer?.SetPairingCodeMinter(_machineEnrollment!.MintForAnotherMachineAsync);
            _machineActivityPoller = new MachineActivityPoller(mesh, ui);
            tabHost.ActivityPoller = _machineActivityPoller;
            _machineActivityPoller.Start();
            window.StateChanged += (_, _) => _machineActivityPoller?.SetVisibility(window.IsVisible, window.WindowState == WindowState.Minimized);
            window.IsVisibleChanged += (_, _) => _machineActivityPoller?.SetVisibility(window.IsVisible, window.WindowState == WindowState.Minimized);
        }

        // Running: the marker, the ledger's health minutes and the launch survival mark.
        _runningMarkAttempted = true;
        _runningMarkPersisted = WriteNonTerminalMark(m => m.MarkRunning());
        _startupMarker?.NotifyStartupCompleted();
        _healthMinutesTimer = new System.Threading.Timer(_ => OnHealthMinute(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        _startupTimer.Mark("running");
        WriteStartupLog("Startup completed");
    }

    /// <summary>
    /// Opens the project tabs and chats saved in settings (one tab per project path). A tab whose
    /// chats fail to open has its saved chat ids cleared. When the previous start died while
    /// restoring (the startup-guard file is still there), nothing is restored this time.
    /// </summary>
    private static void RestoreTabs(TabHostViewModel tabHost, SettingsService settingsService, AppSettings settings)
    {
        var entries = settings.OpenChatTabs?.ToList() ?? new List<ChatTabEntry>();
        bool previousRestoreCrashed = File.Exists(StartupGuardPath);
        if (previousRestoreCrashed)
        {
            WriteStartupLog("Startup guard found: the previous start died while restoring tabs; tabs are not restored.");
            entries.Clear();
        }

        foreach (var group in entries.GroupBy(en => en.Path ?? "", StringComparer.OrdinalIgnoreCase))
        {
            var tab = tabHost.CreateTab();
            RunRestoreStep($"project path {group.Key}", () => tab.ProjectPath = string.IsNullOrEmpty(group.Key) ? null : group.Key);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StartupGuardPath)!);
                File.WriteAllText(StartupGuardPath, GuardEntryForTab(settings, tab).Path ?? "");
            }
            catch { /* The guard is a hint only. */ }
            foreach (var entry in group)
            {
                RunRestoreStep($"chat {entry.ChatId} in {group.Key}",
                    () => tab.RestoreChatTab(tab.ProjectPath, entry.ChatId),
                    _ => HandleTabInitCleanup(settings, settingsService, tab));
            }
        }
        try { File.Delete(StartupGuardPath); }
        catch { }

        if (tabHost.Tabs.Count == 0)
        {
            var tab = tabHost.CreateTab();
            RunRestoreStep("first tab", () =>
            {
                tab.ProjectPath = settings.WorkingDirectory;
                tab.RestoreChatTab(settings.WorkingDirectory);
            });
        }
        else if (settings.ActiveChatTabIndex is int index && index >= 0 && index < entries.Count)
        {
            var active = entries[index];
            var tab = tabHost.Tabs.FirstOrDefault(t => EntryBelongsToTab(active, t));
            if (tab != null)
            {
                tabHost.ActiveTab = tab;
                var subTab = tab.SubTabs.FirstOrDefault(s => s.LinkedChatSession?.CurrentChatId == active.ChatId);
                if (subTab != null) tab.ActiveSubTab = subTab;
            }
        }
    }

    /// <summary>
    /// Runs each minute: adds a healthy minute for this version, retries a running mark that was
    /// not persisted, and marks the launch survived once it outlived the short-launch threshold.
    /// </summary>
    private void OnHealthMinute()
    {
        try { _versionHealthLedger?.AddMinutes(_productVersion); }
        catch { }
        if (_runningMarkAttempted && !_runningMarkPersisted)
            _runningMarkPersisted = WriteNonTerminalMark(m => m.MarkRunning());
        if (!_launchSurvivalMarked && _launchHistoryStore != null)
        {
            var shortLaunch = TimeSpan.FromMinutes(Math.Max(1, _settings?.VersionPickerShortLaunchMinutes ?? 2));
            TimeSpan uptime;
            using (var self = System.Diagnostics.Process.GetCurrentProcess())
                uptime = DateTime.Now - self.StartTime;
            if (uptime >= shortLaunch)
                _launchSurvivalMarked = _launchHistoryStore.MarkSurvived(_currentLaunchId);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _healthMinutesTimer?.Dispose();
        _healthMinutesTimer = null;
        _uiHangWatchdog?.Stop();
        _usagePing?.Stop();
        _chatClosureTickTimer?.Dispose();
        _machineActivityPoller?.Dispose();
        DisposeOwnedServices();

        // A hand-off to the version picker leaves the marks to the picker.
        if (!_versionPickerHandoff && _confirmedPrimary)
        {
            // A launch that ended before the short-launch threshold is a bounce; the mark gets a
            // bounded time because the process is going away.
            if (!_launchSurvivalMarked && _launchHistoryStore is { } store)
            {
                try { Task.Run(() => store.MarkBounced(_currentLaunchId)).Wait(BounceMarkBudgetMs); }
                catch { }
            }
            TryWriteTerminalMark(m => m.MarkExited());
        }

        // The daemon keeps running for the other hosts as the close choice (or, without one, the control-plane
        // setting outside an update restart) says; "Close everything" also withdraws its logon task and stops it.
        if (_headlessController is { } controller)
        {
            var plan = _mainWindow?.ShutdownPlan;
            bool keepAlive = ShutdownDecision.ResolveKeepAlive(plan, _settings?.UseHeadlessControlPlane == true, UpdateService.IsRestartingForUpdate);
            try { controller.DisposeAsync(keepAlive).AsTask().Wait(TimeSpan.FromSeconds(3)); }
            catch (Exception ex) { WriteStartupLog($"Headless controller dispose failed: {ex.Message}"); }
            if (plan?.ForceStopManager == true && _headlessTaskRegistrar is { } registrar)
                ShutdownDecision.StopEverythingAndUnregister(registrar.UnregisterAsync, () => HeadlessLifecycleManager.ForceStopRunningHost(), TimeSpan.FromSeconds(3));
        }

        if (_singleInstanceMutex != null)
        {
            try { _singleInstanceMutex.ReleaseMutex(); }
            catch { }
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }
        base.OnExit(e);
    }
}

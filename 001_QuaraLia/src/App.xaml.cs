/*
 * Runs the startup bookkeeping of the WPF application class. It installs crash handlers, resolves
 * the build's product version, and records the launch in a version-health ledger and a launch
 * history. When that history shows a short-launch loop, it can hand the process off to an external
 * version picker. Startup outcome marks go through one lock and a one-shot latch, so at most one
 * terminal outcome is written and no progress mark can follow it. The remaining helpers check Git
 * and CLI dependencies, drive login and usage-status text, surface update rollbacks, clean temp
 * images, migrate old data folders and offer to remove duplicated instructions.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services;
using QuaraLia.ViewModels;

namespace QuaraLia;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Read once from a fresh AppSettings, so the ledger's healthy-minutes callback has a value
    /// before _settings is assigned.
    /// </summary>
    private static readonly int DefaultStartupGuardHealthyMinutes = new AppSettings().StartupGuardHealthyMinutes;

    /// <summary>
    /// Evaluated once when the type is initialised. Any argument equal to this flag, ignoring case,
    /// makes TryHandOffToVersionPicker return false.
    /// </summary>
    private static readonly bool NoVersionPickerArg = Environment.GetCommandLineArgs()
        .Any(static a => string.Equals(a, "--no-version-picker", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The picker gate probes this name with Mutex.TryOpenExisting, so a launch never hands off
    /// while another process holds the mutex.
    /// </summary>
    private const string SingleInstanceMutexName = "QuaraLia_SingleInstance_FA29B7E0";
    private const int BounceMarkBudgetMs = 2500;

    /// <summary>
    /// CleanupOldScreenshots deletes only files matching these patterns in the QuaraLia temp
    /// folder, and only once they are older than 24 hours.
    /// </summary>
    internal static readonly string[] OwnedTempImageGlobs = { "screenshot_*.png", "compressed_*.jpg", "compressed_*.png" };

    /// <summary>
    /// Published as StartupTimer.Current in the constructor, so other startup code can record phase
    /// marks on the same timer.
    /// </summary>
    private readonly QuaraLia.Infrastructure.StartupTimer _startupTimer = new();
    private string _productVersion = "unknown";
    /// <summary>
    /// Held around every startup-marker write, terminal or not, so a progress mark can never
    /// interleave with or land after a terminal one.
    /// </summary>
    private readonly object _markerGate = new();
    private StartupOutcomeMarker? _startupMarker;
    private VersionHealthLedger? _versionHealthLedger;
    private AppSettings? _settings;
    private LaunchHistoryStore? _launchHistoryStore;
    /// <summary>
    /// The id BeginLaunch returns for this launch. It is passed to the loop detector and marked
    /// survived when the process hands off to the picker.
    /// </summary>
    private Guid _currentLaunchId;
    private bool _launchSurvivalMarked;
    private volatile bool _versionPickerHandoff;
    /// <summary>
    /// Read by RecordCrashOutcome on whatever thread crashes. Only when it is true does a crash
    /// write the failed mark, and it is also passed to RegisterFailedLaunch.
    /// </summary>
    private volatile bool _confirmedPrimary;
    private volatile bool _runningMarkAttempted;
    private volatile bool _runningMarkPersisted;
    private System.Threading.Timer? _healthMinutesTimer;
    /// <summary>
    /// Starts at 0 and is switched to 1 by the first terminal mark attempt. After that, further
    /// terminal marks are skipped and non-terminal marks become no-ops.
    /// </summary>
    private int _terminalMarkLatch;
    private HeadlessRuntimeController? _headlessController;
    private Services.Components.HeadlessSwapCoordinator? _headlessSwapCoordinator;
    private MachineActivityPoller? _machineActivityPoller;
    private UiHangWatchdog? _uiHangWatchdog;
    private UsagePingService? _usagePing;
    private volatile string? _activeContext;
    private MachineEnrollmentService? _machineEnrollment;
    private HeadlessDaemonTaskRegistrar? _headlessTaskRegistrar;
    private CognitActivityTracker? _cognitActivityTracker;
    private CognitMilestoneMonitor? _cognitMilestoneMonitor;
    private CognitCallLedgerSeam? _cognitMilestoneSeam;
    private System.Threading.Timer? _chatClosureTickTimer;
    private Mutex? _singleInstanceMutex;
    private QuaraLia.Infrastructure.SplashController? _splash;

    public App()
    {
        // Set before anything else runs, so every later phase mark in this process lands on this
        // instance.
        QuaraLia.Infrastructure.StartupTimer.Current = _startupTimer;
        WriteStartupLog($"App constructor entered, args: {string.Join(" ", Environment.GetCommandLineArgs())}");
        // Covers exceptions on any thread. These are logged and may count as a failed launch, but
        // only while startup has not completed.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception, so it is wrapped to give the log and the
            // failed mark a readable message.
            var ex = args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString() ?? "Unknown exception");
            SafeWriteCrashLog("UnhandledException", ex);
            RecordCrashOutcome(ex, countFailedLaunch: true);
        };
        // UI-thread exceptions write the failed mark but never bump the failed-launch count.
        // Leaving Handled false lets the dispatcher terminate the process afterwards.
        DispatcherUnhandledException += (_, args) =>
        {
            SafeWriteCrashLog("DispatcherUnhandledException", args.Exception);
            RecordCrashOutcome(args.Exception, countFailedLaunch: false);
            // Don't swallow exceptions silently — let the app crash so it's visible
            args.Handled = false;
        };
        // Unobserved task exceptions are only logged. They touch neither the startup marker nor
        // the version-health ledger.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            SafeWriteCrashLog("UnobservedTaskException", args.Exception);
        };

        // The version is resolved first because the marker, the ledger and the launch history are
        // all keyed by it. BeginLaunch runs before the picker gate, so the current launch already
        // has an id the gate can use.
        try
        {
            _productVersion = ResolveProductVersion();
            _startupMarker = new StartupOutcomeMarker(null, _productVersion, Environment.ProcessId, null);
            // The callback reads the threshold lazily, returning the default until _settings is
            // assigned.
            _versionHealthLedger = new VersionHealthLedger(null,
                () => _settings?.StartupGuardHealthyMinutes ?? DefaultStartupGuardHealthyMinutes);
            _versionHealthLedger.RegisterLaunchAttempt(_productVersion);
            _launchHistoryStore = new LaunchHistoryStore(null);
            _currentLaunchId = _launchHistoryStore.BeginLaunch(_productVersion, Environment.ProcessId);

            // On a hand-off, Shutdown(0) has already been requested, so the constructor returns
            // before the title-bar handler and SessionEnding wiring are installed. Any exception
            // in this block, including one from the gate, is swallowed and startup continues.
            if (TryHandOffToVersionPicker()) return;
        }
        catch
        {
            // Never block startup on version-health bookkeeping.
        }
        _startupTimer.Mark("version-health-init");

        // Enable dark title bar on every window when it is loaded.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is Window w) QuaraLia.Infrastructure.Win32Interop.EnableDarkTitleBar(w); }));

        // A one-way latch: it is set when Windows raises SessionEnding and nothing here resets it.
        SessionEnding += (_, _) => IsSessionEnding = true;

        _startupTimer.Mark("app-ctor");
        WriteStartupLog("App constructor completed");
    }

    /// <summary>True when Windows is shutting down (logoff/reboot) — suppress alerts.</summary>
    public static bool IsSessionEnding { get; private set; }

    /// <summary>
    /// Primary crash log in local app data. SafeWriteCrashLog names early-crash.log in the same
    /// folder as a second target.
    /// </summary>
    private static readonly string CrashLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaraLia", "crash.log");

    /// <summary>
    /// Each line carries a millisecond timestamp, which makes the order of startup phases readable.
    /// </summary>
    private static readonly string StartupLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaraLia", "startup.log");

    // Lives in LOCAL (non-roaming) AppData so it never syncs across machines.
    private static readonly string StartupGuardPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaraLia", "startup-guard");

    /// <summary>
    /// Claims the latch before writing, so a throwing write or a null marker still uses up the
    /// single terminal slot. For example, if MarkFailed throws, a later terminal attempt is still
    /// skipped.
    /// </summary>
    private void TryWriteTerminalMark(Action<StartupOutcomeMarker> write)
    {
        lock (_markerGate)
        {
            // CompareExchange returns the previous value. Non-zero means an earlier call already
            // claimed the terminal slot.
            if (Interlocked.CompareExchange(ref _terminalMarkLatch, 1, 0) != 0)
                return;
            try
            {
                var marker = _startupMarker;
                if (marker != null)
                    write(marker);
            }
            catch
            {
                // Marker writes must never throw.
            }
        }
    }

    /// <summary>
    /// Returns true when there is nothing to do (a terminal mark already exists, or there is no
    /// marker), the write's own result otherwise, and false only when the write throws.
    /// </summary>
    private bool WriteNonTerminalMark(Func<StartupOutcomeMarker, bool> write)
    {
        lock (_markerGate)
        {
            // A terminal outcome supersedes progress marks, so skipping one here is reported as
            // success.
            if (Volatile.Read(ref _terminalMarkLatch) != 0)
                return true;
            try
            {
                var marker = _startupMarker;
                return marker != null ? write(marker) : true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Once the marker has reached Running, a modal prompt does not move it back to a waiting
    /// state.
    /// </summary>
    private void MarkStartupWaitingForUser()
    {
        var marker = _startupMarker;
        if (marker != null && marker.ReachedRunning)
            return;
        WriteNonTerminalMark(m => m.MarkWaitingForUser());
    }

    /// <summary>
    /// Restores the state that preceded the wait: Running if it was already reached, otherwise
    /// Starting.
    /// </summary>
    private void ResumeStartupAfterUserWait()
    {
        var marker = _startupMarker;
        if (marker != null && marker.ReachedRunning)
        {
            WriteNonTerminalMark(m => m.MarkRunning());
            return;
        }
        WriteNonTerminalMark(m => m.MarkStarting());
    }

    private void RecordCrashOutcome(Exception ex, bool countFailedLaunch)
    {
        // Read before the failed mark is written, so the completion check reflects the state at
        // the moment of the crash.
        bool startupCompleted = _startupMarker?.StartupCompleted ?? false;
        if (_confirmedPrimary)
            TryWriteTerminalMark(m => m.MarkFailed(ex.ToString()));

        // Only crashes from the AppDomain handler that occur before startup completed count
        // against the version.
        if (!countFailedLaunch || startupCompleted)
            return;

        // Up to three attempts, with 100 ms pauses, capped by a 1500 ms budget. The budget cuts
        // the loop short only if ledger calls are themselves slow.
        long deadline = Environment.TickCount64 + 1500L;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            bool recorded = false;
            // A missing ledger counts as recorded through the ?? true, which ends the loop. A
            // throwing ledger leaves recorded false and triggers another attempt.
            try { recorded = _versionHealthLedger?.RegisterFailedLaunch(_productVersion, _confirmedPrimary) ?? true; }
            catch { }
            if (recorded || Environment.TickCount64 >= deadline)
                break;
            try { Thread.Sleep(100); }
            catch { }
        }
    }

    /// <summary>
    /// Recreates the log folder on every call and swallows every failure, so it can run before
    /// anything else is initialised.
    /// </summary>
    private static void WriteStartupLog(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StartupLogPath)!);
            File.AppendAllText(StartupLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}\n");
        }
        catch { /* Logging must never fail */ }
    }

    private static void WriteCrashLog(string context, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
            // Each entry is a seconds-resolution timestamp with the context, then the full
            // exception text including its stack, then a blank separator line.
            var content = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}\n{ex}\n\n";
            File.AppendAllText(CrashLogPath, content);
        }
        catch { /* Crash logging must never crash */ }
    }

    private static void SafeWriteCrashLog(string context, Exception ex)
    {
        // Write to multiple locations in case one fails
        try { WriteCrashLog(context, ex); return; }
        catch { }

        try
        {
            // Same folder and same entry format as crash.log, only a different file name.
            var fallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaraLia", "early-crash.log");
            Directory.CreateDirectory(Path.GetDirectoryName(fallbackPath)!);
            File.AppendAllText(fallbackPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}\n{ex}\n\n");
        }
        catch { }
    }

    /// <summary>
    /// The running build's own product version, read from the entry executable.
    /// Returns "unknown" when the version cannot be resolved.
    /// </summary>
    private static string ResolveProductVersion()
    {
        try
        {
            // The main module path is preferred. Assembly.Location is the fallback, and in a
            // single-file publish it is empty, which leads to "unknown".
            string? processExe = null;
            try
            {
                using Process process = Process.GetCurrentProcess();
                processExe = process.MainModule?.FileName;
            }
            catch
            {
                // Ignore failures while resolving auxiliary metadata.
            }

            if (string.IsNullOrWhiteSpace(processExe))
                processExe = typeof(App).Assembly.Location;
            // ProductVersion can carry a build-metadata suffix ("+git-sha"); normalize to X.Y.Z(.W).
            if (!string.IsNullOrWhiteSpace(processExe) && File.Exists(processExe) &&
                QuaraLia.Core.Infrastructure.VersionString.TryNormalize(FileVersionInfo.GetVersionInfo(processExe).ProductVersion, out string normalized))
            {
                // Returns the normalised form, for example a ProductVersion carrying a build
                // suffix becomes plain dotted numbers.
                return normalized;
            }
        }
        catch
        {
            // Ignore auxiliary metadata failures.
        }

        try
        {
            // Logged on every launch whose version cannot be resolved, so the loss of per-version
            // history stays visible in diagnostics.
            DiagnosticLogger.Log("VERSION_HEALTH",
                "ProductVersion could not be resolved from the entry executable — version-health telemetry will accumulate under the 'unknown' key and per-version history for this build is lost");
        }
        catch
        {
            // Ignore secondary diagnostics failures.
        }
        // Every ledger and history entry for this launch is recorded under this literal key.
        return "unknown";
    }

    /// <summary>
    /// When short-launch-loop evidence exists, start the external version picker and shut this
    /// process down. Returns false (continue normally) when the picker is disabled, suppressed,
    /// missing, blocked by another instance, or exits immediately after launch.
    /// </summary>
    private bool TryHandOffToVersionPicker()
    {
        // _settings is still null while the constructor runs, so in practice settings come
        // straight from settings.json.
        var settings = _settings ?? ReadSettingsForPicker();
        if (!settings.VersionPickerEnabled)
            return false;

        if (NoVersionPickerArg)
            return false;

        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaraLia");
        // Holds a round-trip UTC deadline written by a previous hand-off. An unreadable file is
        // treated the same as a missing one.
        var markerPath = Path.Combine(dir, "version-picker-suppress.txt");
        string? markerContent = null;
        try
        {
            if (File.Exists(markerPath))
                markerContent = File.ReadAllText(markerPath);
        }
        catch
        {
            markerContent = null;
        }

        if (VersionPickerSuppression.IsSuppressActive(markerContent, DateTime.UtcNow))
            return false;

        var pickerExe = Path.Combine(dir, "version-picker", "quaralia-version-picker.exe");
        // Without the picker executable the launch continues normally, whatever the launch history
        // says.
        if (!File.Exists(pickerExe)) return false;

        // The short-launch length is raised to at least one minute, so a setting of 0 becomes one
        // minute. The window and the minimum count are used as configured.
        var window = TimeSpan.FromMinutes(settings.VersionPickerWindowMinutes);
        var shortLaunch = TimeSpan.FromMinutes(Math.Max(1, settings.VersionPickerShortLaunchMinutes));
        var minShort = settings.VersionPickerMinShortLaunches;
        var now = DateTime.UtcNow;
        // With no history store the detector receives an empty list.
        var history = _launchHistoryStore?.GetRecent(window, now) ?? new List<LaunchHistoryRecord>();
        var loopResult = ShortLaunchLoopDetector.Evaluate(history, now, window, shortLaunch, minShort, _currentLaunchId, _productVersion);
        if (!loopResult.ShouldShowPicker) return false;
        var currentVersion = _productVersion;

        // Another instance already holds the single-instance mutex: continue normally instead of handing off.
        try
        {
            // If TryOpenExisting succeeds, another process owns the mutex, and the handle is
            // closed at once because only its existence matters. Any exception from the probe also
            // keeps the launch from handing off.
            if (Mutex.TryOpenExisting(SingleInstanceMutexName, out var held))
            {
                held.Dispose();
                return false;
            }
        }
        catch
        {
            return false;
        }

        // The version goes to the picker as the --installed argument, so "unknown" or any other
        // invalid string stops the hand-off.
        if (!QuaraLia.Core.Infrastructure.VersionString.IsValid(currentVersion)) return false;

        // An empty string is passed as --app-dir when ProcessPath has no directory.
        var appDir = Path.GetDirectoryName(Environment.ProcessPath) ?? "";

        // Launch the picker first and confirm it is still running before writing the suppression marker.
        using var pickerProcess = Process.Start(new ProcessStartInfo
        {
            FileName = pickerExe,
            UseShellExecute = false,
            ArgumentList =
            {
                "--reason", "short-launch-loop",
                "--installed", currentVersion,
                "--app-dir", appDir,
            },
        });
        try
        {
            // A null process, or a picker that exits within 1.5 s, means normal startup: no
            // suppression marker is written and no shutdown is requested.
            if (pickerProcess is null || pickerProcess.WaitForExit(1500))
            {
                DiagnosticLogger.Log("VERSION_PICKER",
                    "Version picker exited immediately after launch; starting normally instead of handing off.");
                return false;
            }
        }
        catch
        {
            // If the process cannot be observed, continue with the hand-off.
        }

        // Suppress the picker for the next ten minutes so a following launch does not trip straight back into it.
        try
        {
            // The round-trip "O" format in invariant culture writes the deadline in a form that
            // IsSuppressActive can compare with UTC now on the next launch.
            var untilUtc = DateTime.UtcNow.AddMinutes(10);
            var untilText = untilUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            QuaraLia.Core.Infrastructure.FileHelper.AtomicWrite(markerPath, untilText);
        }
        catch
        {
            // A failed marker write does not stop the hand-off.
        }

        DiagnosticLogger.Log("VERSION_PICKER",
            $"Handing off to version picker ({loopResult.Reason}); launched, marker set +10min, then Shutdown(0).");
        // A launch that hands off deliberately must not count as a short launch.
        try
        {
            _launchHistoryStore?.MarkSurvived(_currentLaunchId);
        }
        catch
        {
            // Ignore launch-history bookkeeping failures.
        }
        _versionPickerHandoff = true;
        // Requested from inside the constructor. Returning true makes the constructor skip the
        // rest of its setup.
        Shutdown(0);
        return true;
    }

    /// <summary>
    /// Reads settings.json directly, because the picker gate runs before the settings service
    /// is created. Falls back to default AppSettings on a missing, empty or unreadable file.
    /// </summary>
    private static AppSettings ReadSettingsForPicker()
    {
        // Reads from roaming app data, while the logs and the suppression marker live in local app
        // data. A JSON body of null also falls back to defaults.
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QuaraLia", "settings.json");
            if (!File.Exists(path))
                return new AppSettings();
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
                return new AppSettings();
            return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json, QuaraLia.Core.Infrastructure.JsonDefaults.Options)
                   ?? new AppSettings();
        }
        catch
        {
            // If settings cannot be read in a degraded state, continue with defaults.
            return new AppSettings();
        }
    }

    /// <summary>Returns the persisted chat entry that belongs to the tab, or a fresh throwaway entry.</summary>
    private static ChatTabEntry GuardEntryForTab(AppSettings settings, QuaraLia.ViewModels.MainViewModel tab)
        => settings.OpenChatTabs?.FirstOrDefault(e => EntryBelongsToTab(e, tab)) ?? new ChatTabEntry();

    /// <summary>
    /// An entry with no path matches only a tab with no project path. Otherwise the paths are
    /// compared with PathEqualsSafe. For example, an entry with an empty Path matches a tab whose
    /// ProjectPath is null.
    /// </summary>
    private static bool EntryBelongsToTab(ChatTabEntry entry, QuaraLia.ViewModels.MainViewModel tab)
        => string.IsNullOrEmpty(entry.Path)
            ? string.IsNullOrEmpty(tab.ProjectPath)
            : QuaraLia.Core.Infrastructure.PathHelper.PathEqualsSafe(entry.Path, tab.ProjectPath);

    /// <summary>
    /// Clears the persisted ChatId of every saved chat entry belonging to a tab whose startup
    /// wiring failed, then saves settings.
    /// </summary>
    private static void HandleTabInitCleanup(AppSettings settings, SettingsService settingsService, QuaraLia.ViewModels.MainViewModel tab)
    {
        try
        {
            // Counts only entries that actually held a ChatId, but clears the field on every
            // matching entry.
            int cleaned = 0;
            var entries = settings.OpenChatTabs;
            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    if (!EntryBelongsToTab(entry, tab)) continue;
                    if (entry.ChatId != null) cleaned++;
                    entry.ChatId = null;
                }
            }
            // Saves even when no entry matched or OpenChatTabs is null. A save failure is logged
            // rather than thrown.
            settingsService.Save(settings);
            DiagnosticLogger.Log("STARTUP_TAB_INIT",
                cleaned > 0
                    ? $"Cleared ChatId on {cleaned} persisted chat entry/entries of the failing tab."
                    : $"No persisted chat entry carried a ChatId for the failing tab (project '{tab.ProjectPath}') — nothing cleared here; the live-session drop is what recovers a poisoned id.");
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("STARTUP_TAB_INIT", $"Failed to persist tab-init cleanup: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns false when the process is shutting down or setup failed, and true when nothing was
    /// missing or every required install succeeded.
    /// </summary>
    private async Task<bool> EnsureDependencies(QuaraLia.ViewModels.MainViewModel vm, MainWindow window, ClaudeCodeDependencyService depService, bool cliInstalled)
    {
        // Git presence is probed here, while the CLI state comes from the caller.
        bool needGit = !await depService.IsGitInstalledAsync();
        bool needCli = !cliInstalled;

        // Git installation requires administrator rights.
        if (needGit && !ClaudeCodeDependencyService.IsAdministrator())
        {
            // Marked before the modal box, so time spent waiting on the user is not read as a slow
            // start.
            MarkStartupWaitingForUser();
            var answer = System.Windows.MessageBox.Show(
                "Git for Windows needs to be installed, which requires administrator privileges.\n\nThe application will restart with elevated permissions.\nClick OK to continue.",
                "Administrator Required",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information);
            // OK followed by a successful elevation request shuts this process down. Cancel, or a
            // failed request, shows the manual-install notice and also shuts down, so both paths
            // return false.
            if (answer == MessageBoxResult.OK && ClaudeCodeDependencyService.RequestElevation())
            {
                Shutdown();
                return false;
            }

            System.Windows.MessageBox.Show(
                "Git for Windows is required. Please install it manually from:\nhttps://git-scm.com/downloads/win\n\nThen restart the application.",
                "Git Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown();
            return false;
        }

        if (needGit || needCli)
        {
            MarkStartupWaitingForUser();
            // The finally restores the marker state even when setup fails or throws.
            try
            {
                // On failure the overlay stays visible with DependencyFailed set, and startup
                // stops here.
                if (!await RunDependencySetup(vm, window, depService, needGit, needCli, false))
                    return false;
            }
            finally
            {
                ResumeStartupAfterUserWait();
            }
        }
        return true;
    }

    private bool EnsureAuthentication(ClaudeCodeDependencyService depService, DependencyStatus depStatus)
    {
        // The default config is ensured before authentication is checked.
        ClaudeCodeDependencyService.EnsureDefaultConfig();
        if (depService.IsAuthenticated())
            return true;

        // When the status has no executable path, the bare command name is handed to the login
        // window.
        var exePath = depStatus.ExePath ?? "claude";
        var loginWindow = new LoginPromptWindow(depService, exePath, false);
        MarkStartupWaitingForUser();
        loginWindow.ShowDialog();
        // Only a successful login restores the marker. A cancelled or failed login shows the
        // notice and shuts down.
        if (loginWindow.Success)
        {
            ResumeStartupAfterUserWait();
            return true;
        }

        System.Windows.MessageBox.Show(
            "Anthropic account login is required to use Claude Code.\nThe application will now exit.",
            "Login Required",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        Shutdown();
        return false;
    }

    private static void ConfigureUsageService(TabHostViewModel tabHost, UsageService usageService, SettingsService settingsService, AppSettings settings)
    {
        // The refresh button forces an immediate fetch through the usage service.
        tabHost.RefreshUsageCommand = new QuaraLia.Infrastructure.AsyncRelayCommand(async () => await usageService.ForceRefreshAsync(), null);

        // Recomputes every usage label from the service's current state. The same delegate is
        // subscribed to three events, so each of them produces a full refresh.
        void UpdateUsageStatus()
        {
            var activeTab = tabHost.ActiveTab;
            var activeEmail = usageService.ActiveEmail;
            var snapshot = usageService.ActiveSnapshot;
            var (status, isError) = ComputeUsageStatus(
                tabHost.IsAuthenticationExpired,
                snapshot,
                usageService.IsOnline,
                usageService.NextPollUtc,
                usageService.FirstFetchScheduledUtc,
                usageService.IsFetching,
                usageService.IsLoaded,
                DateTime.UtcNow);

            // Offline state replaces an idle tab's status. When the service is back online, only
            // the exact offline text is reset, so other status messages are left alone.
            if (!usageService.IsOnline)
            {
                if (activeTab != null && !activeTab.IsProcessing)
                    activeTab.StatusText = "Usage API offline";
            }
            else if (activeTab != null && activeTab.StatusText == "Usage API offline")
            {
                activeTab.StatusText = activeTab.IsProcessing ? "Processing..." : "Ready";
            }

            if (usageService.ClickCooldownNoticeUntilUtc is { } cooldownUntil && DateTime.UtcNow < cooldownUntil)
            {
                // Rounded up, so 4.2 s left reads "wait 5s between refreshes". The notice is
                // joined to any existing status with " · ".
                var waitSeconds = (int)Math.Ceiling((cooldownUntil - DateTime.UtcNow).TotalSeconds);
                var notice = $"wait {waitSeconds}s between refreshes";
                status = string.IsNullOrEmpty(status) ? notice : status + " · " + notice;
            }

            // Every label is cleared first, so percentages from an earlier healthy fetch never
            // linger next to an error.
            tabHost.UsageStatusText = status;
            tabHost.SessionPctText = "";
            tabHost.SessionExtraText = "";
            tabHost.WeekPctText = "";
            tabHost.WeekExtraText = "";
            tabHost.UsageText = "";
            tabHost.UsageLastUpdatedText = "";

            var countdown = UsageRefreshCountdownFormatter.Format(usageService.NextPollUtc, usageService.IsFetching, DateTime.UtcNow);
            // Percentages appear only for a fully healthy snapshot: no error status, the service
            // loaded and no fetch error recorded.
            if (!isError && usageService.IsLoaded && snapshot != null && snapshot.LastError == UsageFetchError.None)
            {
                tabHost.SessionPctText = $"{Math.Round(snapshot.SessionUtilization)}%";
                // The trailing " | " separates the session figures from the weekly figures shown
                // after them.
                tabHost.SessionExtraText = FormatResetCountdown(snapshot.SessionResetsAt) + " | ";
                tabHost.WeekPctText = $"{Math.Round(snapshot.WeeklyUtilization)}%";
                tabHost.WeekExtraText = FormatResetCountdown(snapshot.WeeklyResetsAt);
                tabHost.UsageLastUpdatedText = countdown;
            }

            // This test uses the snapshot's own IsLoaded and does not check LastError, so the
            // tooltip and the labels above can differ. In every other case the tooltip mirrors the
            // status text.
            if (snapshot != null && snapshot.IsLoaded && !isError)
            {
                var tooltip = activeEmail != null ? "▸ " + activeEmail + "\n" : "";
                tooltip += $"  Session: {snapshot.SessionUtilization:F0}%{FormatResetCountdown(snapshot.SessionResetsAt)}\n" +
                           $"  Week: {snapshot.WeeklyUtilization:F0}%{FormatResetCountdown(snapshot.WeeklyResetsAt)}";
                // The orchestration ceiling is 100 minus the reserve. For example, reserves of 20
                // and 10 give ceilings of 80 and 90.
                tooltip += "\n  " + LimitBudgetFormatter.OrchestrationCeiling(100 - settings.ReservedSessionPct, 100 - settings.ReservedWeeklyPct)
                           + "\n  " + LimitBudgetFormatter.ReservedForInteractive(settings.ReservedSessionPct, settings.ReservedWeeklyPct);
                tooltip += $"\n  Next refresh: {countdown} (interval {usageService.PollIntervalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}s)";
                tabHost.UsageTooltipText = tooltip;
                return;
            }

            tabHost.UsageTooltipText = tabHost.UsageStatusText;
        }

        usageService.OnUsageUpdated += UpdateUsageStatus;
        tabHost.OnAuthenticationExpired += UpdateUsageStatus;
        tabHost.OnAuthenticationCleared += UpdateUsageStatus;

        // The auth-expired latch is cleared only after two consecutive successful usage fetches.
        int usageSuccessesWhileAuthExpired = 0;
        // Both latch transitions reset the counter, so successes seen before an expiry never count
        // toward clearing it.
        tabHost.OnAuthenticationExpired += () => Interlocked.Exchange(ref usageSuccessesWhileAuthExpired, 0);
        tabHost.OnAuthenticationCleared += () => Interlocked.Exchange(ref usageSuccessesWhileAuthExpired, 0);
        // With the latch armed, the first success only raises the count to 1 and waits. A second
        // consecutive success clears the latch and resets the count, and a success with the latch
        // not armed also resets it. The counter is shared by these lambdas and updated with
        // Interlocked.
        usageService.OnFetchSuccess += () =>
        {
            if (!tabHost.IsAuthenticationExpired)
            {
                Interlocked.Exchange(ref usageSuccessesWhileAuthExpired, 0);
                return;
            }
            if (Interlocked.Increment(ref usageSuccessesWhileAuthExpired) < 2)
            {
                DiagnosticLogger.Log("AUTH_LATCH_CLEAR_PENDING",
                    "Successful usage fetch while auth-expired latch was armed — holding for a second consecutive success (this one may have been in flight when the logout landed)");
                return;
            }
            Interlocked.Exchange(ref usageSuccessesWhileAuthExpired, 0);
            DiagnosticLogger.Log("AUTH_LATCH_CLEARED_BY_USAGE", "Two successful usage fetches while auth-expired latch was armed — clearing");
            tabHost.ClearAuthenticationExpired();
        };
    }

    /// <summary>
    /// Pure apart from one diagnostic log. The branches are checked in priority order and the first
    /// match wins. A loaded, error-free snapshot falls through every branch and yields an empty
    /// status with isError false.
    /// </summary>
    public static (string Status, bool IsError) ComputeUsageStatus(
        bool isAuthenticationExpired,
        UsageAccountSnapshot? activeSnapshot,
        bool isOnline,
        DateTime? nextPollUtc,
        DateTime? firstFetchScheduledUtc,
        bool isFetching,
        bool isLoaded,
        DateTime utcNow)
    {
        string status = "";
        bool isError = false;
        // lastError can equal a UsageFetchError value only when activeSnapshot is non-null, so the
        // null-forgiving dereference in the rate-limit branch holds.
        var lastError = activeSnapshot?.LastError;

        if (isAuthenticationExpired)
        {
            // The auth-expired latch outranks any snapshot error.
            status = "Error. Please sign in";
            isError = true;
        }
        else if (lastError == UsageFetchError.AuthAwaitingFirstRequest)
        {
            status = "Cannot fetch usage. Send Claude any message to refresh.";
            isError = true;
        }
        else if (lastError == UsageFetchError.Auth)
        {
            status = "Error. Please sign in";
            isError = true;
        }
        else if (lastError == UsageFetchError.RateLimitedWithDeadline
                 && activeSnapshot!.RateLimitedUntilUtc is { } rateLimitedUntil
                 && utcNow < rateLimitedUntil)
        {
            // Shown only while the deadline lies ahead, converted to local HH:mm. Once it has
            // passed, the next branch reports waiting for the next poll.
            status = $"Error. Too many requests, unblocks at {rateLimitedUntil.ToLocalTime():HH:mm}";
            isError = true;
        }
        else if (lastError == UsageFetchError.RateLimitedWithDeadline)
        {
            status = "Error. Too many requests, waiting for next poll";
            isError = true;
        }
        else if (lastError == UsageFetchError.RateLimitedNoDeadline)
        {
            status = "Error. Too many requests, no unblock time given";
            isError = true;
        }
        else if (!isOnline || lastError == UsageFetchError.Network)
        {
            // A null next-poll time yields a zero span, and the result is floored at 1. For
            // example, 2.1 s reads "3s" and an overdue poll reads "1s".
            var untilNextPoll = nextPollUtc.GetValueOrDefault(utcNow) - utcNow;
            int seconds = Math.Max(1, (int)Math.Ceiling(untilNextPoll.TotalSeconds));
            status = $"Error. Connection issue, next attempt in {seconds}s";
            isError = true;
        }
        else if (lastError == UsageFetchError.HttpServer5xx)
        {
            status = "Error. Request issue on Anthropic side";
            isError = true;
        }
        else if (lastError == UsageFetchError.HttpClient4xx)
        {
            // Client-side 4xx responses and parse failures share this text.
            status = "Error. Request issue on QuaraLia side";
            isError = true;
        }
        else if (lastError == UsageFetchError.Parse)
        {
            status = "Error. Request issue on QuaraLia side";
            isError = true;
        }
        else if (lastError == UsageFetchError.Internal)
        {
            status = "Error. QuaraLia internal failure";
            isError = true;
        }
        else if (firstFetchScheduledUtc.HasValue)
        {
            // Checked before the fetching state. A remaining 7.3 s shows "(8s)", and a scheduled
            // time already past shows "Polling usage...".
            var untilFirstFetch = firstFetchScheduledUtc.GetValueOrDefault() - utcNow;
            status = untilFirstFetch.TotalSeconds > 0
                ? $"Waiting for first usage poll ({(int)Math.Ceiling(untilFirstFetch.TotalSeconds)}s)"
                : "Polling usage...";
        }
        else if (isFetching && !isLoaded)
        {
            status = "Polling usage...";
        }
        else if (!isLoaded || activeSnapshot == null || activeSnapshot.LastError != UsageFetchError.None)
        {
            // A catch-all for unexpected states, logged with every input so the combination can be
            // diagnosed.
            DiagnosticLogger.Log("USAGE_STATUS_UNCLASSIFIED",
                $"IsLoaded={isLoaded} IsOnline={isOnline} IsFetching={isFetching} LastError={activeSnapshot?.LastError}");
            status = "Error. QuaraLia internal failure";
            isError = true;
        }

        return (status, isError);
    }

    /// <summary>
    /// The tiers are truncated, not rounded. For example, 45 s gives "updated 1 min ago", 125
    /// minutes gives "updated 2h ago" and 30 hours gives "updated 1d ago".
    /// </summary>
    private static string FormatAge(TimeSpan ago)
    {
        if (ago.TotalSeconds < 30) return "updated just now";
        if (ago.TotalSeconds < 90) return "updated 1 min ago";
        if (ago.TotalMinutes < 60) return $"updated {(int)ago.TotalMinutes} min ago";
        if (ago.TotalHours < 24) return $"updated {(int)ago.TotalHours}h ago";
        return $"updated {(int)ago.TotalDays}d ago";
    }

    /// <summary>
    /// The reset time is subtracted from local DateTime.Now. The result starts with a space so
    /// callers can append it directly. For example, 26 h 30 m gives " (1d 2h)", 2 h 5 m gives " (2h
    /// 05m)" and 4 m 7 s gives " (4m 07s)".
    /// </summary>
    private static string FormatResetCountdown(DateTime? resetsAt)
    {
        if (!resetsAt.HasValue) return "";
        var remaining = resetsAt.Value - DateTime.Now;
        if (remaining.TotalSeconds <= 0) return " (resetting...)";
        if (remaining.TotalDays >= 1) return $" ({(int)remaining.TotalDays}d {remaining.Hours}h)";
        if (remaining.TotalHours >= 1) return $" ({(int)remaining.TotalHours}h {remaining.Minutes:D2}m)";
        return $" ({remaining.Minutes}m {remaining.Seconds:D2}s)";
    }

    private static async Task<bool> RunDependencySetup(QuaraLia.ViewModels.MainViewModel vm, MainWindow window, ClaudeCodeDependencyService depService, bool needGit, bool needCli, bool needGh)
    {
        // Posts to the UI thread with InvokeAsync without waiting, so installers can report from
        // any thread. Log lines are joined with newlines and the log view is scrolled after each
        // one.
        void Report(string message) => window.Dispatcher.InvokeAsync(() =>
        {
            vm.DependencySetup.DependencyStatus = message;
            if (vm.DependencySetup.DependencyLog.Length > 0)
                vm.DependencySetup.DependencyLog += "\n";
            vm.DependencySetup.DependencyLog += message;
            window.ScrollDependencyLog();
        });

        vm.DependencySetup.ShowDependencyOverlay = true;
        // Used for the "Step n of m" label. Git plus CLI gives "Step 1 of 2", then "Step 2 of 2".
        int totalSteps = (needGit ? 1 : 0) + (needCli ? 1 : 0) + (needGh ? 1 : 0);
        int currentStep = 0;

        if (needGit)
        {
            currentStep++;
            vm.DependencySetup.DependencyStep = $"Step {currentStep} of {totalSteps} — First-time setup";
            vm.DependencySetup.DependencyTitle = "Installing Git for Windows";
            vm.DependencySetup.DependencySubtitle = "Git is required for version control and is used by Claude Code internally. The installer will run silently in the background.";
            vm.DependencySetup.DependencyStatus = "Connecting to GitHub...";
            vm.DependencySetup.DependencyLog = "";
            // A failed Git install returns before the CLI step runs and leaves the overlay showing
            // the failure.
            if (!await depService.InstallGitAsync(Report))
            {
                vm.DependencySetup.DependencyStatus = "Git installation failed. Check your internet connection and try again.";
                vm.DependencySetup.DependencyFailed = true;
                return false;
            }
        }

        if (needCli)
        {
            currentStep++;
            vm.DependencySetup.DependencyStep = $"Step {currentStep} of {totalSteps} — First-time setup";
            vm.DependencySetup.DependencyTitle = "Installing Claude Code CLI";
            vm.DependencySetup.DependencySubtitle = "Claude Code CLI is the core engine that powers this application.\nDownloading ~222MB — this will take a few minutes. Please wait.";
            vm.DependencySetup.DependencyStatus = "Fetching latest version...";
            vm.DependencySetup.DependencyLog = "";
            if (!await depService.InstallAsync(Report))
            {
                vm.DependencySetup.DependencyStatus = "Claude Code CLI installation failed. Check your internet connection and try again.";
                vm.DependencySetup.DependencyFailed = true;
                return false;
            }
        }

        if (needGh)
        {
            currentStep++;
            vm.DependencySetup.DependencyStep = $"Step {currentStep} of {totalSteps} — First-time setup";
            vm.DependencySetup.DependencyTitle = "Installing GitHub CLI";
            vm.DependencySetup.DependencySubtitle = "GitHub CLI enables pull requests, issue management, and repository operations directly from the app.";
            vm.DependencySetup.DependencyStatus = "Connecting to GitHub...";
            vm.DependencySetup.DependencyLog = "";
            // A GitHub CLI failure is only reported and does not stop setup. EnsureDependencies
            // always passes needGh as false.
            if (!await depService.InstallGhAsync(Report))
                Report("GitHub CLI installation failed (non-critical). You can install it later.");
        }

        // The overlay is hidden only on the success path.
        vm.DependencySetup.ShowDependencyOverlay = false;
        return true;
    }

    /// <summary>
    /// Returns the version named by the update rollback marker (and tells the user), or null
    /// when there is no marker or it names the running build.
    /// </summary>
    private string? CheckUpdateRollback()
    {
        // The marker is deleted right after it is read, before any comparison, so each marker is
        // acted on once. That includes a marker naming the running build, which is discarded
        // silently.
        try
        {
            var markerPath = UpdateService.RollbackMarkerPath;
            if (!File.Exists(markerPath))
                return null;

            var failedVersion = File.ReadAllText(markerPath).Trim();
            File.Delete(markerPath);

            // Text that fails to normalise is treated as a different version: the notice is shown
            // and the trimmed raw text is returned.
            if (QuaraLia.Core.Infrastructure.VersionString.TryNormalize(failedVersion, out string normalized) &&
                string.Equals(normalized, _productVersion, StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLogger.Log("UPDATE_ROLLBACK",
                    $"Rollback marker named the running build ({normalized}) — discarded without blacklisting (repair/failed-swap stamp, not a rollback away from it)");
                return null;
            }

            MarkStartupWaitingForUser();
            try
            {
                System.Windows.MessageBox.Show(
                    $"Update to v{failedVersion} failed — the previous version has been restored.\n\nThis version has been blacklisted and will not be offered again.",
                    "Update Rolled Back",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                ResumeStartupAfterUserWait();
            }
            return failedVersion;
        }
        catch
        {
            // Any failure, including reading or deleting the marker, reports no rollback.
            return null;
        }
    }

    private static void CleanupOldScreenshots()
    {
        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "QuaraLia");
            if (!Directory.Exists(tempDir))
                return;

            // Age is judged by local creation time, so only files created more than 24 hours ago
            // are deleted.
            var cutoff = DateTime.Now.AddHours(-24);
            foreach (var glob in OwnedTempImageGlobs)
            {
                string[] files;
                // Failures are caught per pattern and per file, so one locked or unreadable file
                // does not stop the rest of the sweep.
                try { files = Directory.GetFiles(tempDir, glob); }
                catch { continue; }

                foreach (var file in files)
                {
                    try
                    {
                        if (File.GetCreationTime(file) < cutoff)
                            File.Delete(file);
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    private static void MigrateFromClaudeCodeWin()
    {
        try
        {
            // The marker file makes this a one-time step. It is written only after the copies, so
            // a failure before that point retries on the next launch.
            var newRoaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia");
            var migratedMarker = Path.Combine(newRoaming, ".migrated-from-ccw");
            if (File.Exists(migratedMarker))
                return;

            var oldRoaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClaudeCodeWin");
            var oldLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeCodeWin");
            var newLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaraLia");

            // Copies never overwrite files that already exist, so data already in the new folders
            // is kept.
            if (Directory.Exists(oldRoaming))
                CopyDirectoryContents(oldRoaming, newRoaming);
            if (Directory.Exists(oldLocal))
                CopyDirectoryContents(oldLocal, newLocal);

            var oldTemp = Path.Combine(Path.GetTempPath(), "ClaudeCodeWin");
            if (Directory.Exists(oldTemp))
            {
                // The old temp folder is deleted rather than migrated, and a failed delete is
                // ignored.
                try { Directory.Delete(oldTemp, true); }
                catch (Exception) { }
            }

            Directory.CreateDirectory(newRoaming);
            File.WriteAllText(migratedMarker, $"Migrated from ClaudeCodeWin on {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        }
        catch (Exception ex)
        {
            // A failure anywhere in migration is logged to crash.log and startup continues.
            WriteCrashLog("MigrateFromClaudeCodeWin", ex);
        }
    }

    /// <summary>
    /// Recursive copy that skips files already present at the destination. Per-file errors are
    /// ignored, but a listing failure propagates to the caller's catch.
    /// </summary>
    private static void CopyDirectoryContents(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            try
            {
                var destFile = Path.Combine(destDir, Path.GetFileName(file));
                if (!File.Exists(destFile))
                    File.Copy(file, destFile);
            }
            catch { }
        }

        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destDir, new DirectoryInfo(subDir).Name);
            CopyDirectoryContents(subDir, destSubDir);
        }
    }

    private static void CheckInstructionDeduplication(string? workingDir)
    {
        // Without a working directory there is no project file to compare against.
        if (string.IsNullOrEmpty(workingDir))
            return;

        try
        {
            var instructions = new InstructionsService();
            var globalContent = instructions.ReadFile(instructions.GetGlobalClaudeMdPath());
            var projectContent = instructions.ReadFile(instructions.GetProjectClaudeMdPath(workingDir));
            // Both files must be readable, otherwise nothing is offered.
            if (globalContent == null || projectContent == null)
                return;

            var duplicates = instructions.FindDuplicateBlocks(globalContent, projectContent);
            if (duplicates.Count == 0)
                return;

            // Headings are shown without their leading hashes, so "## Build" is listed as "Build".
            var list = string.Join("\n", duplicates.Select(h => "  - " + h.TrimStart('#').Trim()));
            var answer = System.Windows.MessageBox.Show(
                $"Your project CLAUDE.md contains {duplicates.Count} section(s) that duplicate your global instructions:\n\n{list}\n\nRemove these duplicates from the project file?",
                "Duplicate Instructions",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
                return;

            var cleaned = instructions.RemoveDuplicateBlocks(projectContent, duplicates);
            var projectPath = instructions.GetProjectClaudeMdPath(workingDir);
            // A null result from RemoveDuplicateBlocks deletes the project file instead of writing
            // it.
            if (cleaned == null)
                File.Delete(projectPath);
            else
                instructions.WriteFile(projectPath, cleaned);
        }
        catch { }
    }

    /// <summary>Strips the "@sha" suffix from a failed-CLI-version entry.</summary>
    internal static string StripCliShaSuffix(string entry)
    {
        // A missing '@' (-1) or a leading '@' (0) returns the entry unchanged. For example,
        // "2.1.3@abc" becomes "2.1.3", while "@abc" stays as it is.
        int at = entry.IndexOf('@');
        if (at <= 0)
            return entry;
        return entry.Substring(0, at);
    }

    /// <summary>Runs one tab-restore step; a failure is logged and reported instead of thrown.</summary>
    internal static void RunRestoreStep(string what, Action step, Action<Exception>? onFailure = null)
    {
        // The failure goes to both the startup log and diagnostics before onFailure runs. An
        // exception from onFailure itself is only written to the startup log and is never
        // rethrown.
        try
        {
            step();
        }
        catch (Exception ex)
        {
            WriteStartupLog($"  FAILED {what}: {ex}");
            DiagnosticLogger.Log("TAB_RESTORE", $"{what} failed: {ex}");
            if (onFailure == null)
                return;
            try
            {
                onFailure(ex);
            }
            catch (Exception reportEx)
            {
                WriteStartupLog($"  FAILED reporting {what}: {reportEx}");
            }
        }
    }
}

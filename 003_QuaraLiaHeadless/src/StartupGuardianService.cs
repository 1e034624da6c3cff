using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// The startup-failure watchdog. Every sweep it asks the <b>pure</b>
/// <see cref="StartupFailureDetector"/> whether the installed version is in the failure
/// state. If so, it opens or joins the per-failing-release <see cref="RollbackIncident"/>.
/// It then either hands the decision to the version picker or prompts the user to confirm
/// the rollback ("QuaraLia {broken} failed to start. Roll back to version {older}, which ran
/// fine for {H} minutes?"). On a yes it runs the ordinary <see cref="RollbackExecutor"/>.
///
/// <para><b>The target ladder (<see cref="RollbackTargetSelector"/>)</b> is re-run on every
/// sweep against the incident, so a target already attempted in this incident is routed
/// around. When the ladder bottoms out, the guardian shows the user ONE clear "reinstall"
/// message, only once per incident, and arms the no-answer cooldown.</para>
///
/// <para>The guardian REFUSES to fire while any live app image is running, and re-checks the
/// failure signature after the user answers and before the swap.</para>
///
/// <para><b>Retention</b> rides the same sweep. The pure <see cref="ExtractCacheRetentionPolicy"/>
/// decides which <c>extract-*</c> cache dirs to delete, never touching the dir of a swap in
/// flight. Interrupted rollback and picker download scratch is also removed.</para>
///
/// Concurrency: one sweep at a time, in-process. The tick runs on a dedicated thread, because
/// the prompt can block for minutes. A <see cref="FileSystemWatcher"/> on the startup-state
/// marker wakes the sweep early.
/// </summary>
public sealed class StartupGuardianService : IDisposable
{
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(30);
    // Bounded wall for the dialog the user can walk away from.
    private static readonly TimeSpan PromptTimeout = TimeSpan.FromMinutes(30);
    // Re-offer delay after an unanswered or failed prompt, a launched picker, or a reinstall notice.
    private static readonly TimeSpan NoAnswerCooldown = TimeSpan.FromMinutes(30);
    // A committed rollback swap owns the next window.
    private static readonly TimeSpan RollbackCooldown = RollbackSwapWindow.Window;
    // Cap on the retry backoff applied when a rollback attempt did not go through and the SAME
    // installed version keeps failing. A deterministic-crash loop must not launch a swap every sweep.
    private static readonly TimeSpan MaxRetryCooldown = TimeSpan.FromMinutes(30);
    // Re-prompt suppression after the version picker is launched, so the still-broken installed
    // image can't re-fire the offer while the user is still on the picker.
    private static readonly TimeSpan VersionPickerSuppressWindow = TimeSpan.FromMinutes(10);
    // Picker scratch older than this counts as abandoned even while its owner process lives.
    private static readonly TimeSpan PickerScratchMaxAge = TimeSpan.FromHours(6);

    private readonly IRollbackPrompt _prompt;
    private readonly Func<int> _healthyMinutes;
    private readonly Func<IReadOnlyCollection<string>> _bannedVersions;
    private readonly IProcessSnapshotProvider _snapshotProvider;
    private readonly VersionHealthLedger _ledger;
    private readonly RollbackIncidentStore _incidentStore;
    private readonly IStableManifestSource _stableSource;
    private readonly RollbackExecutor _executor;
    private readonly StartupStateReader _reader;
    private readonly Func<string, string?> _readProductVersion;
    private readonly Func<DateTime> _clock;
    private readonly TimeSpan _tolerance;
    private readonly string _installDir;
    private readonly string? _explicitGuiExePath;
    private readonly string _updatesDir;
    private readonly string _startupStatePath;
    private readonly string _startupGuardPath;
    private readonly IVersionPickerLauncher _pickerLauncher;
    private readonly string _versionPickerExePath;
    private readonly string _versionPickerSuppressPath;
    private readonly Func<bool> _isInteractiveSession;
    // Wakes the sweep thread early on a startup-state write so the guardian reacts without
    // waiting out the 30 s poll. The poll stays: a lost event must never lose the sweep.
    private readonly AutoResetEvent _wake = new(initialState: false);
    private Thread? _sweepThread;
    /// <summary>
    /// Volatile so the sweep thread sees a stop raised by Dispose on another thread.
    /// </summary>
    private volatile bool _stopping;
    private FileSystemWatcher? _watcher;
    private bool _started;
    /// <summary>
    /// 0 when idle, 1 while a sweep runs. Only touched through Interlocked.
    /// </summary>
    private int _ticking;
    private string? _firstSeenVersion;
    private DateTime _firstSeenUtc;
    /// <summary>
    /// The cooldown, backoff and in-flight fields are in memory only and start empty after a daemon
    /// restart.
    /// </summary>
    private DateTime _rollbackCooldownUntil;
    private TimeSpan _retryBackoff;
    private string? _swapInFlightVersion;

    public StartupGuardianService(
        IRollbackPrompt prompt,
        Func<int> healthyMinutesAccessor,
        string? installDir = null,
        string? guiExePath = null,
        string? updatesDir = null,
        string? startupStatePath = null,
        string? startupGuardPath = null,
        IProcessSnapshotProvider? snapshotProvider = null,
        VersionHealthLedger? ledger = null,
        RollbackIncidentStore? incidentStore = null,
        IStableManifestSource? stableSource = null,
        RollbackExecutor? executor = null,
        Func<string, string?>? readProductVersion = null,
        Func<DateTime>? clock = null,
        TimeSpan? processStartTimeTolerance = null,
        Func<IReadOnlyCollection<string>>? bannedVersionsAccessor = null,
        IVersionPickerLauncher? pickerLauncher = null,
        string? versionPickerExePath = null,
        string? versionPickerSuppressPath = null,
        Func<bool>? isInteractiveSession = null)
    {
        _prompt = prompt ?? throw new ArgumentNullException(nameof(prompt));
        _healthyMinutes = healthyMinutesAccessor ?? throw new ArgumentNullException(nameof(healthyMinutesAccessor));
        // With no accessor, no version is banned.
        _bannedVersions = bannedVersionsAccessor ?? (static () => Array.Empty<string>());
        _installDir = string.IsNullOrWhiteSpace(installDir) ? ResolveInstallDir() : installDir!;
        _explicitGuiExePath = string.IsNullOrWhiteSpace(guiExePath) ? null : guiExePath;
        _updatesDir = string.IsNullOrWhiteSpace(updatesDir) ? DefaultUpdatesDir : updatesDir!;
        _startupStatePath = string.IsNullOrWhiteSpace(startupStatePath)
            ? StartupOutcomeMarker.DefaultFilePath
            : startupStatePath!;
        _startupGuardPath = string.IsNullOrWhiteSpace(startupGuardPath)
            ? DefaultStartupGuardPath
            : startupGuardPath!;
        _snapshotProvider = snapshotProvider ?? new ProcessSnapshotProvider();
        // The default ledger shares the same healthy-minutes accessor the sweep uses.
        _ledger = ledger ?? new VersionHealthLedger(null, _healthyMinutes);
        _incidentStore = incidentStore ?? new RollbackIncidentStore();
        _stableSource = stableSource ?? new StableManifestClient();
        // The default executor always reads versions with RollbackExecutor.ReadProductVersion,
        // even when a different reader is passed in.
        _executor = executor ?? new RollbackExecutor(_updatesDir, RollbackExecutor.ReadProductVersion);
        _reader = new StartupStateReader(_startupStatePath);
        _readProductVersion = readProductVersion ?? RollbackExecutor.ReadProductVersion;
        _clock = clock ?? (() => DateTime.UtcNow);
        // The default 5 s tolerance is handed straight to the failure detector.
        _tolerance = processStartTimeTolerance ?? TimeSpan.FromSeconds(5);
        _pickerLauncher = pickerLauncher ?? new ProcessVersionPickerLauncher();
        _versionPickerExePath = string.IsNullOrWhiteSpace(versionPickerExePath)
            ? DefaultVersionPickerExePath
            : versionPickerExePath!;
        _versionPickerSuppressPath = string.IsNullOrWhiteSpace(versionPickerSuppressPath)
            ? DefaultVersionPickerSuppressPath
            : versionPickerSuppressPath!;
        _isInteractiveSession = isInteractiveSession ?? (() => Environment.UserInteractive);
    }

    // Both spellings: the renamed build launches as QuaraLia.exe, and older installs kept
    // ClaudeCodeWin.exe. When neither is present, the current name is reported.
    private string GuiExePath
    {
        get
        {
            // An explicit path is used as given, without checking that it exists.
            if (_explicitGuiExePath != null) return _explicitGuiExePath;
            var current = Path.Combine(_installDir, "QuaraLia.exe");
            try
            {
                if (File.Exists(current)) return current;
                var legacy = Path.Combine(_installDir, "ClaudeCodeWin.exe");
                if (File.Exists(legacy)) return legacy;
            }
            catch
            {
                // fall through to the current name
            }
            return current;
        }
    }

    /// <summary>
    /// Starts the periodic sweep thread and the startup-state watcher. Idempotent.
    /// The 30 s poll stays even with the watcher: a lost event must never lose the sweep.
    /// </summary>
    public void Start()
    {
        // A second Start returns without creating another thread or watcher.
        if (_started) return;
        _started = true;

        var guiExePath = GuiExePath;
        // Only a log line. The thread still starts, and each sweep returns early until a version
        // can be read.
        if (!File.Exists(guiExePath))
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                $"GUI exe not found at {guiExePath}; guardian stays inert until it appears (check install layout)");
        }

        // Dedicated thread, never the shared ThreadPool: a sweep can block for minutes on
        // the prompt, and a parked pool worker would starve other timers in this host.
        _sweepThread = new Thread(SweepLoop)
        {
            IsBackground = true,
            Name = "StartupGuardian-Sweep",
        };
        _sweepThread.Start();

        try
        {
            var stateDir = Path.GetDirectoryName(_startupStatePath);
            var stateFile = Path.GetFileName(_startupStatePath);
            // A path with no directory or no file name part gets no watcher, and the 30 s poll
            // carries on alone.
            if (!string.IsNullOrEmpty(stateDir) && !string.IsNullOrEmpty(stateFile))
            {
                // Created up front because the watcher constructor rejects a directory that does
                // not exist.
                Directory.CreateDirectory(stateDir);
                _watcher = new FileSystemWatcher(stateDir, stateFile)
                {
                    NotifyFilter = NotifyFilters.FileName
                                 | NotifyFilters.LastWrite
                                 | NotifyFilters.CreationTime,
                };
                _watcher.Changed += OnStartupStateChanged;
                _watcher.Created += OnStartupStateChanged;
                // Renamed catches a marker that is replaced by writing a temp file and renaming it
                // over the old one.
                _watcher.Renamed += OnStartupStateChanged;
                _watcher.EnableRaisingEvents = true;
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                $"startup-state watcher unavailable ({ex.GetType().Name}); relying on the periodic sweep");
        }
    }

    // Dedicated-thread body: tick, then sleep out the poll interval, or until the
    // startup-state watcher wakes us early. The loop ends ONLY on _stopping. Retention
    // runs on poll ticks, not on early wakes.
    private void SweepLoop()
    {
        bool runRetention = true;
        while (!_stopping)
        {
            Tick(runRetention);
            // Shutdown must not wait out a full poll interval.
            if (_stopping) return;
            try
            {
                // WaitOne returns true on a watcher wake and false on timeout. A wake 5 s into the
                // 30 s wait therefore makes the next tick skip retention, and the timed-out wait
                // after it runs retention again.
                runRetention = !_wake.WaitOne(SweepInterval);
            }
            catch
            {
                // A failed wait is treated like a poll timeout, so the next tick runs retention.
                runRetention = true;    // never let a wake-wait hiccup kill the loop
            }
        }
    }

    // Setting an already-set event is a no-op, so no storm is possible regardless of event rate.
    private void OnStartupStateChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            _wake.Set();
        }
        catch
        {
            // A disposed wake handle at shutdown — the periodic poll stands in.
        }
    }

    /// <summary>Test hook: run one sweep synchronously without the watcher/timer.</summary>
    internal void RunOnceForTest(bool runRetention = true) => Tick(runRetention);

    // One sweep at a time: an early wake or the test hook never overlaps a running sweep.
    private void Tick(bool runRetention)
    {
        // Single-flight gate. A second caller, whether an early wake or the test hook, returns at
        // once and its sweep is dropped, not queued. Nothing else reads or writes _ticking outside
        // Interlocked.
        if (Interlocked.CompareExchange(ref _ticking, 1, 0) != 0) return;
        try
        {
            RunTick(runRetention);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN", $"tick failed ({ex.GetType().Name}): {ex.Message}");
        }
        finally
        {
            // Reset in finally so a throwing sweep can never wedge the gate shut.
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    private void RunTick(bool runRetention)
    {
        var now = _clock();
        // An unreadable or invalid installed version skips the whole sweep, retention included.
        // That is how the guardian stays inert until the GUI exe appears.
        if (!VersionString.TryNormalize(SafeReadProductVersion(GuiExePath), out var installed)) return;

        // _firstSeenUtc restarts whenever the installed version changes, and the detector gets it
        // as this version's first sighting. It lives only in memory, so a daemon restart starts it
        // over.
        if (!string.Equals(_firstSeenVersion, installed, StringComparison.Ordinal))
        {
            _firstSeenVersion = installed;
            _firstSeenUtc = now;
        }

        // Closing the incident clears the cooldown, the retry backoff and the in-flight swap
        // marker. A later failure then starts from a clean slate.
        bool closed = _incidentStore.CloseIfHealthRestored(installed, _ledger, _healthyMinutes());
        if (closed)
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN", $"incident closed — {installed} reached the healthy threshold");
            _rollbackCooldownUntil = default;
            _retryBackoff = default;
            _swapInFlightVersion = null;
        }

        // Retention runs before the closed and cooldown exits, so pruning is never held back by a
        // pending cooldown or a just-closed incident.
        if (runRetention) RunRetention(installed);
        if (closed) return;
        if (now < _rollbackCooldownUntil) return;

        // No cooldown is armed here, so an unreadable marker is retried on the very next sweep.
        if (!_reader.TryRead(out var state))
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                "startup-state marker was unreadable this pass; deferring to the next sweep");
            return;
        }

        var snapshot = _snapshotProvider.Capture();
        var guardMarker = SafeReadGuardMarker();
        if (!StartupFailureDetector.Evaluate(installed, state, snapshot, guardMarker, _ledger, now, _firstSeenUtc, _tolerance).ShouldRollback)
        {
            return;
        }

        int liveCount = CountLiveAppProcesses(snapshot);
        if (liveCount > 0)
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                $"rollback proposed but {liveCount} app process(es) are running; not interrupting a live app");
            return;
        }

        if (!_incidentStore.TryOpenOrGet(installed, now, out var incident))
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                "rollback proposed but the incident file was unreadable this pass; deferring to the next sweep");
            return;
        }
        // A declined incident stays silent on every later sweep. Nothing on this path clears the
        // flag except the incident being closed.
        if (incident.UserDeclined) return;

        // Re-run every sweep against the incident, so targets already recorded as attempted are
        // skipped.
        var target = RollbackTargetSelector.Select(installed, incident, _ledger, _stableSource, SafeReadBannedVersions());
        // No cooldown is armed for None, so the ladder is re-evaluated on the next 30 s sweep.
        if (target.Kind == RollbackTargetKind.None)
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN", $"rollback proposed but no target this pass: {target.Reason}");
            return;
        }
        if (target.Kind == RollbackTargetKind.FullReinstall)
        {
            // The notice goes out only when the store call returns true. The cooldown below is
            // armed either way, so a bottomed-out ladder is re-checked at most every 30 minutes.
            if (_incidentStore.MarkReinstallNoticeShown(incident))
            {
                CoreDiagnostics.Log("STARTUP_GUARDIAN",
                    $"rollback ladder bottomed out for {installed}; manual reinstall required " +
                    $"(no automated installer path this phase): {target.Reason}");
                NotifyReinstallRequired(installed, target);
            }
            // Read the clock again, not now: Notify can block for up to PromptTimeout, and the
            // cooldown should count from when the notice closes.
            _rollbackCooldownUntil = _clock() + NoAnswerCooldown;
            return;
        }

        PromptAndAct(installed, incident, target);
    }

    private void NotifyReinstallRequired(string installedVersion, RollbackTarget target)
    {
        var message = $"QuaraLia {installedVersion} failed to start, and there is no working version left to roll " +
                      "back to on this machine.\n\n" +
                      $"A full reinstall is needed. Download the installer from:\n{target.InstallerUrl}\n\n" +
                      "(This message is shown once.)";
        try
        {
            _prompt.Notify(message, PromptTimeout);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                $"reinstall notice could not be shown ({ex.GetType().Name}); the log line above stands");
        }
    }

    // Doubles from the rollback cooldown, capped at MaxRetryCooldown.
    private TimeSpan NextRetryBackoff()
    {
        // The first retry waits RollbackCooldown, and each later one doubles, up to 30 minutes.
        // With a 4-minute window the waits go 4, 8, 16, 30, 30. A window of 30 minutes or more
        // starts at the cap.
        var next = _retryBackoff == default ? RollbackCooldown : _retryBackoff + _retryBackoff;
        if (next > MaxRetryCooldown) next = MaxRetryCooldown;
        _retryBackoff = next;
        return next;
    }

    private void PromptAndAct(string installedVersion, RollbackIncident incident, RollbackTarget target)
    {
        // The suppress marker lives on disk, so a picker launched before a daemon restart still
        // blocks re-offers. No picker and no dialog are shown while it is active.
        if (VersionPickerSuppressActive())
        {
            _rollbackCooldownUntil = _clock() + NoAnswerCooldown;
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                $"version picker suppressed until {SafeReadSuppressMarker()}; offer withheld");
            return;
        }

        // The picker is preferred. Only a false return, from a missing exe, a non-interactive
        // session, an immediate exit or a throw, falls through to the yes/no dialog.
        if (TryLaunchVersionPicker(installedVersion))
        {
            _rollbackCooldownUntil = _clock() + NoAnswerCooldown;
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                "version picker launched (daemon-detected); deferring version decision to the user");
            return;
        }

        var message = ComposeMessage(installedVersion, target);
        RollbackPromptAnswer answer;
        try
        {
            // Confirm can block this thread for up to PromptTimeout. This is why the sweep has its
            // own thread.
            answer = _prompt.Confirm(message, PromptTimeout);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                $"rollback prompt failed ({ex.GetType().Name}); treating as no answer");
            answer = RollbackPromptAnswer.NoAnswer;
        }

        // No cooldown is set on decline. The UserDeclined check earlier in the sweep keeps later
        // sweeps quiet.
        if (answer == RollbackPromptAnswer.No)
        {
            _incidentStore.MarkUserDeclined(incident);
            CoreDiagnostics.Log("STARTUP_GUARDIAN", $"user declined rollback for {installedVersion}");
            return;
        }
        if (answer == RollbackPromptAnswer.NoAnswer)
        {
            _rollbackCooldownUntil = _clock() + NoAnswerCooldown;
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                $"rollback offer for {installedVersion} went unanswered; re-offering after the cooldown");
            return;
        }

        // The dialog can sit open for minutes: re-verify the failure before acting on the yes.
        if (!StillFailing(installedVersion, out var abortReason))
        {
            // An aborted yes waits the rollback cooldown, not the no-answer one, before the offer
            // can come back.
            _rollbackCooldownUntil = _clock() + RollbackCooldown;
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                $"rollback for {installedVersion} accepted but ABORTED on re-check: {abortReason}");
            return;
        }

        // Only a Version target carrying a valid version string is executed. Anything else falls
        // to the deferral below.
        if (target.Kind == RollbackTargetKind.LocalOrNetworkVersion && VersionString.IsValid(target.Version))
        {
            bool succeeded = false;
            var cooldown = RollbackCooldown;
            try
            {
                // Set before the swap and left set on success, so retention in later sweeps keeps
                // this target's extract dir. Only an incident close clears it after a success.
                _swapInFlightVersion = target.Version;
                var result = _executor.Execute(
                    installedVersion,
                    target.Version,
                    _installDir,
                    GuiExePath,
                    attempted => _incidentStore.RecordAttempt(incident, attempted),
                    true,
                    CancellationToken.None,
                    null);
                CoreDiagnostics.Log("STARTUP_GUARDIAN",
                    $"rollback {installedVersion} -> {target.Version}: {result.Outcome} ({result.Reason})");
                succeeded = result.Outcome == RollbackOutcome.Swapped;
                switch (result.Outcome)
                {
                    case RollbackOutcome.Swapped:
                        _retryBackoff = default;
                        break;
                    case RollbackOutcome.VersionMismatch:
                    case RollbackOutcome.ChecksumMismatch:
                        // A mismatch also records the target, so the next sweep's ladder routes
                        // around it. The backoff restarts because the next target is a different
                        // one.
                        _incidentStore.RecordAttempt(incident, target.Version);
                        _retryBackoff = default;
                        break;
                    case RollbackOutcome.RestoredPrevious:
                        // The previous image was restored, so the target is forgotten and stays
                        // eligible. The retry waits behind the growing backoff.
                        _incidentStore.ForgetAttempt(incident, target.Version);
                        cooldown = NextRetryBackoff();
                        break;
                    case RollbackOutcome.Failed:
                    case RollbackOutcome.SwapLaunchFailed:
                        cooldown = NextRetryBackoff();
                        break;
                    case RollbackOutcome.PlatformUnsupported:
                        // Latching the decline makes this incident terminal, and no further offer
                        // is made until it closes.
                        _incidentStore.MarkUserDeclined(incident);
                        cooldown = NextRetryBackoff();
                        CoreDiagnostics.Log("STARTUP_GUARDIAN",
                            $"rollback for {installedVersion} unsupported on this OS (swap is Windows-only); latched terminal for this incident — no attempt recorded, no swap launched");
                        break;
                }
            }
            finally
            {
                // Runs even if Execute throws. The cooldown then stays at RollbackCooldown, and
                // the exception is logged by Tick.
                if (!succeeded) _swapInFlightVersion = null;
                _rollbackCooldownUntil = _clock() + cooldown;
            }
            return;
        }

        _rollbackCooldownUntil = _clock() + RollbackCooldown;
        CoreDiagnostics.Log("STARTUP_GUARDIAN",
            $"unexpected rollback target for {installedVersion} ({target.Kind}, version='{target.Version}') — not actionable; deferring");
    }

    private bool StillFailing(string installedVersion, out string reason)
    {
        if (!_reader.TryRead(out var state))
        {
            reason = "the startup-state marker could not be read this pass; not acting on an unverified failure.";
            return false;
        }

        var snapshot = _snapshotProvider.Capture();
        int liveCount = CountLiveAppProcesses(snapshot);
        if (liveCount > 0)
        {
            reason = $"{liveCount} app process(es) are alive again — the app is running.";
            return false;
        }

        // The same inputs as the first evaluation, with a fresh clock, marker, guard file and
        // process snapshot taken after the dialog closed.
        var decision = StartupFailureDetector.Evaluate(
            installedVersion, state, snapshot, SafeReadGuardMarker(), _ledger, _clock(), _firstSeenUtc, _tolerance);
        if (decision.ShouldRollback)
        {
            reason = decision.Reason;
            return true;
        }

        reason = $"failure signature no longer present ({decision.Reason})";
        return false;
    }

    private static int CountLiveAppProcesses(ProcessSnapshot? snapshot)
    {
        // A null snapshot or entry list counts as zero live processes.
        if (snapshot?.Entries == null) return 0;
        int count = 0;
        foreach (var entry in snapshot.Entries)
        {
            if (ProcessLivenessChecker.IsAppImage(entry.ProcessName)) count++;
        }
        return count;
    }

    private string ComposeMessage(string installedVersion, RollbackTarget target)
    {
        int minutes = HealthyMinutesFor(target.Version);
        // The "ran fine" clause is dropped when the ledger has no minutes for the target, for
        // example a version it never recorded.
        var ranFine = minutes > 0 ? $", which ran fine for {minutes} minutes" : "";
        return $"QuaraLia {installedVersion} failed to start. " +
               $"Roll back to version {target.Version}{ranFine}?";
    }

    private int HealthyMinutesFor(string? version)
    {
        if (!VersionString.IsValid(version)) return 0;
        foreach (var record in _ledger.GetAll())
        {
            // Ledger versions are normalized before the ordinal compare. The first matching record
            // wins.
            if (VersionString.TryNormalize(record.Version, out var normalized)
                && string.Equals(normalized, version, StringComparison.Ordinal))
            {
                return record.TotalMinutes;
            }
        }
        return 0;
    }

    private void RunRetention(string installedVersion)
    {
        try
        {
            // Without an updates dir there is nothing to sweep, so scratch cleanup is skipped too.
            if (!Directory.Exists(_updatesDir)) return;

            SweepInterruptedDownloadDirs();
            // Interrupted scratch is swept first, but the extract cache is left alone while the
            // swap window is open.
            if (RollbackScriptIsFresh()) return;

            var dirs = Directory.GetDirectories(_updatesDir, "extract-*");
            if (dirs.Length == 0) return;

            // Never delete the dir a swap is still running from.
            var inFlight = _swapInFlightVersion;
            if (inFlight != null)
            {
                // Matched ignoring case against the last path segment. For example, an in-flight
                // 2.1.0 protects ".../extract-2.1.0".
                var inFlightDir = "extract-" + inFlight;
                dirs = dirs
                    .Where(d => !string.Equals(
                        Path.GetFileName(d.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                        inFlightDir,
                        StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            }

            var toDelete = ExtractCacheRetentionPolicy.ComputeDeleteSet(installedVersion, _ledger, _healthyMinutes(), dirs);
            int removed = 0;
            foreach (var dir in toDelete)
            {
                try
                {
                    // One failed delete is logged and the rest still go ahead.
                    Directory.Delete(dir, recursive: true);
                    removed++;
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("STARTUP_GUARDIAN",
                        $"extract-cache delete failed for {Path.GetFileName(dir)} ({ex.GetType().Name})");
                }
            }
            if (removed > 0)
            {
                CoreDiagnostics.Log("STARTUP_GUARDIAN", $"extract-cache retention removed {removed} dir(s)");
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN", $"extract-cache retention sweep failed ({ex.GetType().Name})");
        }
    }

    private bool RollbackScriptIsFresh() => RollbackSwapWindow.SwapIsInFlight(_updatesDir, _clock());

    private void SweepInterruptedDownloadDirs()
    {
        // Rollback scratch counts as abandoned whenever it is found. Picker scratch goes through
        // the pid and age check.
        SweepScratch("rollback-stage-*", "rollback-old-*", "rollback-*.zip", static _ => true, "rollback");
        SweepScratch("install-stage-*", "install-old-*", "install-*.zip", PickerScratchIsAbandoned, "picker");
    }

    private void SweepScratch(string stagePattern, string asidePattern, string zipPattern, Func<string, bool> isAbandoned, string label)
    {
        foreach (var pattern in new[] { stagePattern, asidePattern })
        {
            string[] dirs;
            try
            {
                dirs = Directory.GetDirectories(_updatesDir, pattern);
            }
            catch
            {
                // An unlistable pattern skips only that pattern. The other pattern and the zips
                // are still swept.
                continue;
            }
            foreach (var dir in dirs)
            {
                if (!isAbandoned(dir)) continue;
                try
                {
                    Directory.Delete(dir, recursive: true);
                    CoreDiagnostics.Log("STARTUP_GUARDIAN",
                        $"removed interrupted {label} download dir {Path.GetFileName(dir)}");
                }
                catch
                {
                    // retried on the next sweep
                }
            }
        }

        string[] zips;
        try
        {
            zips = Directory.GetFiles(_updatesDir, zipPattern);
        }
        catch
        {
            return;
        }
        foreach (var zip in zips)
        {
            if (!isAbandoned(zip)) continue;
            try
            {
                File.Delete(zip);
                CoreDiagnostics.Log("STARTUP_GUARDIAN",
                    $"removed interrupted {label} download {Path.GetFileName(zip)}");
            }
            catch
            {
                // retried on the next sweep
            }
        }
    }

    // Picker scratch names end in ".{pid}" (before any ".zip"). Scratch is abandoned when the pid
    // is missing or dead, or when it has outlived PickerScratchMaxAge.
    private bool PickerScratchIsAbandoned(string path)
    {
        try
        {
            // Trailing separators are trimmed so GetFileName yields the last segment, not an empty
            // string.
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "install-2.1.0.4412.zip" becomes "install-2.1.0.4412", and the text
                // after the last dot is parsed as pid 4412.
                name = name.Substring(0, name.Length - 4);
            }
            int dot = name.LastIndexOf('.');
            // No dot, a non-numeric tail, or a pid of zero or less makes the scratch abandoned
            // right away.
            if (dot < 0 || !int.TryParse(name.AsSpan(dot + 1), out var pid) || pid <= 0) return true;
            if (!ProcessIsAlive(pid)) return true;
            // A live pid older than six hours is still abandoned, which covers a pid that has been
            // reused by an unrelated process.
            return _clock() - GetScratchWriteTimeUtc(path) > PickerScratchMaxAge;
        }
        catch
        {
            // Any error keeps the scratch. It is looked at again on the next sweep.
            return false;
        }
    }

    private static DateTime GetScratchWriteTimeUtc(string path) =>
        Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path);

    private static bool ProcessIsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            // ArgumentException means no process has that id, so it counts as dead. Any other
            // failure counts as alive, which keeps the scratch.
            return false;
        }
        catch
        {
            return true;
        }
    }

    private bool TryLaunchVersionPicker(string installedVersion)
    {
        try
        {
            if (!File.Exists(_versionPickerExePath)) return false;
            if (!_isInteractiveSession()) return false;
            if (!_pickerLauncher.Launch(new VersionPickerLaunchRequest(_versionPickerExePath, installedVersion, _installDir, "daemon-detected")))
            {
                CoreDiagnostics.Log("STARTUP_GUARDIAN",
                    "version picker exited immediately after launch; falling back to the rollback dialog");
                return false;
            }
            // Latched only after a launch that did not exit immediately, so a failed launch never
            // suppresses the dialog fallback.
            LatchVersionPickerSuppress();
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                $"version picker launch failed ({ex.GetType().Name}); falling back to the rollback dialog");
            return false;
        }
    }

    private bool VersionPickerSuppressActive() =>
        VersionPickerSuppression.IsSuppressActive(SafeReadSuppressMarker(), _clock());

    private void LatchVersionPickerSuppress()
    {
        try
        {
            // Written in round-trip "O" form with the invariant culture, so the stored instant
            // does not depend on the machine's locale.
            var until = (_clock() + VersionPickerSuppressWindow).ToString("O", CultureInfo.InvariantCulture);
            FileHelper.AtomicWrite(_versionPickerSuppressPath, until);
        }
        catch (Exception ex)
        {
            // If the write fails, only the in-memory NoAnswerCooldown holds off re-offers, and it
            // is lost on restart.
            CoreDiagnostics.Log("STARTUP_GUARDIAN",
                $"could not write the version-picker suppress marker ({ex.GetType().Name}); relying on the in-memory cooldown alone");
        }
    }

    private string? SafeReadSuppressMarker()
    {
        try
        {
            return File.Exists(_versionPickerSuppressPath) ? File.ReadAllText(_versionPickerSuppressPath).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    private IReadOnlyCollection<string> SafeReadBannedVersions()
    {
        try
        {
            // A null from the accessor is treated as an empty ban list.
            return _bannedVersions() ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private string? SafeReadProductVersion(string exePath)
    {
        try
        {
            return _readProductVersion(exePath);
        }
        catch
        {
            return null;
        }
    }

    private string? SafeReadGuardMarker()
    {
        try
        {
            return File.Exists(_startupGuardPath) ? File.ReadAllText(_startupGuardPath) : null;
        }
        catch
        {
            return null;
        }
    }

    // The guardian runs IN the headless daemon process, so the install dir is the
    // headless host's own parent.
    private static string ResolveInstallDir()
    {
        // Trimming the trailing separator makes GetParent step up one directory. For example,
        // "C:\App\headless\" yields "C:\App".
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // At a filesystem root there is no parent, so the base dir itself is used.
        return Directory.GetParent(baseDir)?.FullName ?? baseDir;
    }

    private static string DefaultUpdatesDir =>
        Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "updates");

    private static string DefaultStartupGuardPath =>
        Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "startup-guard");

    private static string DefaultVersionPickerExePath =>
        Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "version-picker", "quaralia-version-picker.exe");

    private static string DefaultVersionPickerSuppressPath =>
        Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "version-picker-suppress.txt");

    /// <summary>
    /// Stops the watcher, then signals the sweep thread to end. The wake handle is left
    /// undisposed, because a late watcher event or the sweep may still call <c>_wake.Set()</c>.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_watcher is not null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Changed -= OnStartupStateChanged;
                _watcher.Created -= OnStartupStateChanged;
                _watcher.Renamed -= OnStartupStateChanged;
                _watcher.Dispose();
            }
        }
        catch
        {
            // defensive
        }
        // Set after the watcher is torn down, then signalled so the loop exits without waiting out
        // a poll. Dispose does not join the thread, so a sweep blocked in a prompt runs on until
        // the prompt returns.
        _stopping = true;
        try
        {
            _wake.Set();
        }
        catch
        {
            // disposed wake
        }
    }
}

using System.IO;
using System.Threading;
using System.Windows.Threading;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using Microsoft.Win32;

namespace QuaraLia.Services;

/// <summary>
/// Owns the dedicated watchdog threads and the PowerModeChanged / SessionSwitch hooks,
/// and writes the per-day hang log + optional minidump. Pure detection lives in
/// <see cref="UiHangMonitor"/>; record formatting in <see cref="UiHangRecordFormatter"/>.
/// Log I/O runs on the watchdog threads or a queued thread-pool append — never the UI
/// thread — so it still works when the UI thread is the thing that's blocked.
/// </summary>
public sealed class UiHangWatchdog
{
    /// <summary>
    /// One directory for the daily hang logs under the user's local application data.
    /// </summary>
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaraLia", "logs");

    private readonly string _appVersion;
    private readonly Func<string> _activeContextProvider;
    private readonly Dispatcher _dispatcher;
    private readonly UiHangMonitor _monitor;
    private readonly TimeSpan _heartbeatInterval;
    private readonly TimeSpan _selfFreezeGap;
    private readonly Thread _thread;
    private readonly CancellationTokenSource _cts = new();
    private int _started;

    // Shorter-horizon, quiet-logging stall tier: catches short main-thread gaps the hang
    // horizon misses, appending a terse line per recovered stall. Only built when
    // settings.UiStallLoggingEnabled is on.
    private readonly UiStallMonitor? _stallMonitor;
    private readonly TimeSpan _stallHeartbeatInterval;
    private readonly TimeSpan _stallSelfFreezeGap;
    private readonly Thread? _stallThread;

    // Modal + non-pumping signals, polled on a separate background probe thread:
    //
    //   1. ModalBlockMonitor — logs modal-block events when the main window stays
    //      disabled ≥ settings.UiModalBlockThresholdSeconds.
    //
    //   2. NonPumpingStallMonitor — logs non-pumping events when the responsiveness
    //      probe fails (probe timeout from settings.UiNonPumpingProbeTimeoutSeconds).
    private readonly ModalBlockMonitor _modalMonitor;
    private readonly NonPumpingStallMonitor _nonPumpingMonitor;
    private readonly Func<bool> _windowDisabledProbe;
    private readonly Func<bool> _windowResponsiveProbe;
    private readonly Func<bool> _appModalProbe;
    private readonly TimeSpan _probeCadence;
    private readonly int _probeTimeoutMs;
    private readonly TimeSpan _probeSelfFreezeGap;
    private readonly Thread? _probeThread;

    // Episode-start minidump, gated by UiHangDumpPolicy.
    private readonly int _maxRetainedDumps;
    private readonly bool _minidumpEnabled;
    private readonly int _minidumpMaxPrivateMb;
    private readonly TimeSpan _minidumpCooldown;
    private readonly Func<long> _privateBytesProbe;
    private readonly Func<string, int, MiniDumpOutcome> _dumpWriter;
    private readonly object _dumpDecisionLock = new();
    private DateTime? _lastDumpAttemptUtc;
    private readonly object _writeLock = new();

    public UiHangWatchdog(
        string appVersion,
        AppSettings settings,
        Func<string> activeContextProvider,
        Dispatcher dispatcher,
        Func<bool>? windowDisabledProbe = null,
        Func<bool>? windowResponsiveProbe = null,
        Func<bool>? appModalProbe = null,
        Func<long>? privateBytesProbe = null,
        Func<string, int, MiniDumpOutcome>? dumpWriter = null)
    {
        _appVersion = appVersion ?? "unknown";
        _activeContextProvider = activeContextProvider ?? (() => null);
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

        // Heartbeat is at least 1 s and the threshold at least one second above it, e.g. heartbeat
        // 5 with threshold 3 becomes threshold 6.
        var heartbeatSeconds = Math.Max(1, settings.UiHangHeartbeatSeconds);
        var thresholdSeconds = Math.Max(heartbeatSeconds + 1, settings.UiHangThresholdSeconds);
        _heartbeatInterval = TimeSpan.FromSeconds(heartbeatSeconds);
        _maxRetainedDumps = Math.Max(1, settings.UiHangMaxRetainedDumps);
        _minidumpEnabled = settings.UiHangMinidumpEnabled;
        // Zero or negative settings fall back to 4096 MB and a 600 s cooldown.
        _minidumpMaxPrivateMb = settings.UiHangMinidumpMaxPrivateMb > 0
            ? settings.UiHangMinidumpMaxPrivateMb : 4096;
        _minidumpCooldown = TimeSpan.FromSeconds(settings.UiHangMinidumpCooldownSeconds > 0
            ? settings.UiHangMinidumpCooldownSeconds : 600);
        _privateBytesProbe = privateBytesProbe ?? DefaultPrivateBytesProbe;
        _dumpWriter = dumpWriter ?? MiniDumpWriter.Write;
        // E.g. heartbeat 5 s and threshold 15 s give a self-freeze gap of 5 + (15 − 5) / 2 = 10 s.
        var thresholdSpan = TimeSpan.FromSeconds(thresholdSeconds);
        _monitor = new UiHangMonitor(() => DateTime.UtcNow, _heartbeatInterval, thresholdSpan, 5);
        // Self-freeze gap sits between heartbeat period and the hang threshold: an
        // inter-wake gap at or above this means THIS watchdog thread was off-CPU (host process
        // freeze / standby), never a genuine UI hang — so the monitor is re-based instead of
        // declaring one this tick.
        _selfFreezeGap = _heartbeatInterval
            + TimeSpan.FromTicks((thresholdSpan - _heartbeatInterval).Ticks / 2);

        _thread = new Thread(RunLoop)
        {
            IsBackground = true,
            Name = "UiHangWatchdog",
        };

        // The ! only silences the compiler; either probe may be null, and the check below then
        // skips the probe thread.
        _windowDisabledProbe = windowDisabledProbe!;
        _windowResponsiveProbe = windowResponsiveProbe!;
        // Without an app-modal probe the app is never treated as app-modal.
        _appModalProbe = appModalProbe ?? (() => false);

        var modalSeconds = Math.Max(1, settings.UiModalBlockThresholdSeconds);
        // Seconds to milliseconds, at least 1000 ms.
        _probeTimeoutMs = Math.Max(1, settings.UiNonPumpingProbeTimeoutSeconds) * 1000;
        // Probe cadence is clamped to [1, 60] seconds.
        var probeCadenceSeconds = Math.Min(60, Math.Max(1, settings.UiHangProbeCadenceSeconds));
        // E.g. cadence 5 s and probe timeout 3 s give a probe self-freeze gap of 5 + 3 + 5 = 13 s.
        _probeCadence = TimeSpan.FromSeconds(probeCadenceSeconds);

        _modalMonitor = new ModalBlockMonitor(
            threshold: TimeSpan.FromSeconds(modalSeconds),
            stillBlockingUpdateEveryNPolls: 5);
        _nonPumpingMonitor = new NonPumpingStallMonitor(
            conversionThreshold: 5);

        // Probe-loop self-freeze gap: a cycle is bounded by cadence + probe timeout; one more
        // cadence of slack, beyond which both modal and non-pumping baselines are re-based.
        _probeSelfFreezeGap = _probeCadence + TimeSpan.FromMilliseconds(_probeTimeoutMs)
                              + _probeCadence;

        // The probe thread is only created when both window-scoped probes are provided.
        if (_windowDisabledProbe != null && _windowResponsiveProbe != null)
        {
            _probeThread = new Thread(RunProbeLoop)
            {
                IsBackground = true,
                Name = "UiHangWatchdog.Probe",
            };
        }

        // Stall tier (short horizon, quiet): only constructed when the toggle is on. Kept
        // fully separate from _monitor.
        if (settings.UiStallLoggingEnabled)
        {
            // Stall heartbeat is at least 50 ms and the threshold at least 50 ms above it.
            var stallHb = Math.Max(50, settings.UiStallHeartbeatMs);
            var stallTh = Math.Max(stallHb + 50, settings.UiStallThresholdMs);
            _stallHeartbeatInterval = TimeSpan.FromMilliseconds(stallHb);
            var stallThresholdSpan = TimeSpan.FromMilliseconds(stallTh);
            // E.g. heartbeat 100 ms and threshold 500 ms give a stall self-freeze gap of 100 + 200
            // = 300 ms.
            _stallMonitor = new UiStallMonitor(() => DateTime.UtcNow, _stallHeartbeatInterval,
                stallThresholdSpan, stallRunThreshold: 8);
            _stallSelfFreezeGap = _stallHeartbeatInterval
                + TimeSpan.FromTicks((stallThresholdSpan - _stallHeartbeatInterval).Ticks / 2);

            _stallThread = new Thread(RunStallLoop)
            {
                IsBackground = true,
                Name = "UiHangWatchdog.Stall",
            };
        }
    }

    public void Start()
    {
        // Start runs once; since Stop leaves _started set, a stopped watchdog cannot be started
        // again.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;

        try
        {
            _thread.Start();
        }
        catch (Exception ex)
        {
            // On failed watchdog start, unhook the OS event handlers just subscribed so
            // they don't leak.
            try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
            try { SystemEvents.SessionSwitch -= OnSessionSwitch; } catch { }
            DiagnosticLogger.Log("UIHANG", $"Watchdog thread failed to start: {ex.Message}");
            // When the main thread fails to start, the probe and stall threads are not started
            // either.
            return;
        }

        DiagnosticLogger.Log(
            "UIHANG",
            $"Watchdog started (heartbeat={_heartbeatInterval.TotalSeconds:0}s, " +
            $"threshold={_monitor.HangThreshold.TotalSeconds:0}s, version={_appVersion}).");

        // Probe and stall start failures are only logged; the heartbeat watchdog keeps running.
        if (_probeThread != null)
        {
            try
            {
                _probeThread.Start();
                DiagnosticLogger.Log(
                    "UIHANG",
                    $"Probe thread started (cadence={_probeCadence.TotalSeconds:0}s, " +
                    $"modalThreshold={_modalMonitor.Threshold.TotalSeconds:0}s, " +
                    $"probeTimeout={_probeTimeoutMs}ms).");
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("UIHANG", $"Probe thread failed to start: {ex.Message}");
            }
        }

        if (_stallThread != null)
        {
            try
            {
                _stallThread.Start();
                DiagnosticLogger.Log(
                    "UIHANG",
                    $"Stall tier started (heartbeat={_stallHeartbeatInterval.TotalMilliseconds:0}ms, " +
                    $"threshold={_stallMonitor!.StallThreshold.TotalMilliseconds:0}ms).");
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("UIHANG", $"Stall thread failed to start: {ex.Message}");
            }
        }

        // Runs after the threads start, so the forced stall is observed by the watchdog.
        MaybeForceHangForVerification();
    }

    // Env-var-guarded verification aid. Set QUARALIA_FORCE_UIHANG_MS to a duration
    // (e.g. 17000) before launch and the UI thread is deliberately stalled for that long once
    // shortly after startup, so the hang → minidump path can be exercised. Unset/invalid ⇒
    // no stall.
    private void MaybeForceHangForVerification()
    {
        try
        {
            var raw = Environment.GetEnvironmentVariable("QUARALIA_FORCE_UIHANG_MS");
            if (!int.TryParse(raw, out var ms) || ms <= 0) return;
            DiagnosticLogger.Log("UIHANG",
                $"FORCED-HANG verification: stalling UI thread for {ms}ms " +
                "(QUARALIA_FORCE_UIHANG_MS set) to exercise the hang→minidump path.");
            // Queued, not invoked: the sleep runs on the UI thread while this caller returns at
            // once.
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Thread.Sleep(ms)));
        }
        catch (Exception ex)
        {
            try { DiagnosticLogger.Log("UIHANG", $"Forced-hang hook error: {ex.Message}"); } catch { }
        }
    }

    /// <summary>
    /// Threads are not joined; each loop leaves at its next wait, which returns as soon as the
    /// token is cancelled.
    /// </summary>
    public void Stop()
    {
        try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
        try { SystemEvents.SessionSwitch -= OnSessionSwitch; } catch { }
        try { _cts.Cancel(); } catch { }
    }

    private void RunLoop()
    {
        var token = _cts.Token;
        var lastTickUtc = DateTime.UtcNow;

        while (!token.IsCancellationRequested)
        {
            try
            {
                // Fire-and-forget heartbeat at Normal priority. BeginInvoke never blocks this
                // thread (a blocked watchdog is the one failure mode we cannot afford).
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var recovered = _monitor.RecordHeartbeatAck();
                    if (recovered.HasValue)
                    {
                        var formatted = UiHangRecordFormatter.FormatRecovered(
                            recovered.Value, SecondsSinceResume(recovered.Value.RecoveredUtc),
                            _appVersion, _activeContextProvider());
                        // Stamp is taken now so the queued append logs recovery time, not
                        // disk-write time.
                        var stamp = recovered.Value.RecoveredUtc.ToLocalTime();
                        // Off the dispatcher: a blocking disk append here would stall the very
                        // thread being observed.
                        ThreadPool.QueueUserWorkItem(_ => AppendHangLog(formatted, stamp));
                    }
                }));

                // WaitOne returns true on cancellation, ending the loop without polling.
                if (token.WaitHandle.WaitOne(_heartbeatInterval))
                {
                    break;
                }

                var now = DateTime.UtcNow;
                // Checked before Poll so a frozen watchdog thread re-bases instead of declaring;
                // continue skips this tick's poll.
                if (now - lastTickUtc > _selfFreezeGap)
                {
                    _monitor.ResetBaseline();
                    lastTickUtc = now;
                    continue;
                }
                lastTickUtc = now;

                var declared = _monitor.Poll();
                if (declared.HasValue)
                {
                    // Episode-start diagnostic: a minidump is attempted on the first declare of
                    // an episode while the wedge is live; interior escalations record
                    // "dump=same-episode" instead.
                    var formatted = UiHangRecordFormatter.FormatDeclared(
                        declared.Value,
                        SecondsSinceResume(now),
                        _appVersion,
                        _activeContextProvider());
                    var dumpNote = declared.Value.IsInitial
                        ? CaptureEpisodeDumpNote("heartbeat")
                        : "dump=same-episode";
                    // Written synchronously on this watchdog thread, never the UI thread.
                    AppendHangLog(formatted + " " + dumpNote, now.ToLocalTime());
                }
            }
            catch (Exception ex)
            {
                try { DiagnosticLogger.Log("UIHANG", $"Watchdog loop error: {ex.Message}"); } catch { }
                try
                {
                    // Wait after an error so a persistent failure cannot spin; if waiting itself
                    // throws, the loop ends.
                    if (token.WaitHandle.WaitOne(_heartbeatInterval))
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }
                // Re-based from here so the error wait is not read as a self-freeze next tick.
                lastTickUtc = DateTime.UtcNow;
            }
        }
    }

    private void RunProbeLoop()
    {
        var token = _cts.Token;
        var lastTickUtc = DateTime.UtcNow;

        while (!token.IsCancellationRequested)
        {
            try
            {
                // A failing app-modal probe counts as "not modal".
                var disabledProbe = _windowDisabledProbe;
                var appModal = _appModalProbe;
                var responsiveProbe = _windowResponsiveProbe;
                // A throwing disabled or responsive probe lands in the outer catch and skips this
                // cycle's polls.
                var mainWindowDisabled = disabledProbe();
                var appModalActive = false;
                try { appModalActive = appModal(); } catch { }
                var mainWindowResponsive = responsiveProbe();
                // Re-checked after the probes so a Stop issued while they ran logs nothing.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                var now = DateTime.UtcNow;
                // Unlike the heartbeat loops there is no continue: the cadence wait below still
                // runs after a re-base.
                if (now - lastTickUtc > _probeSelfFreezeGap)
                {
                    _modalMonitor.ResetBaseline();
                    _nonPumpingMonitor.ResetBaseline();
                    lastTickUtc = now;
                }
                else
                {
                    lastTickUtc = now;

                    var modalEvent = _modalMonitor.Poll(mainWindowDisabled, appModalActive, now);
                    if (modalEvent.HasValue)
                    {
                        var line = UiHangRecordFormatter.FormatModalBlock(
                            modalEvent.Value,
                            _appVersion,
                            _activeContextProvider());
                        AppendHangLog(line);
                    }

                    var nonPumpingEvent = _nonPumpingMonitor.Poll(mainWindowResponsive, now);
                    if (nonPumpingEvent.HasValue)
                    {
                        var line = UiHangRecordFormatter.FormatNonPumping(
                            nonPumpingEvent.Value,
                            _probeTimeoutMs,
                            _appVersion,
                            _activeContextProvider());
                        // The dump is taken before the append so the line records its outcome
                        // while the stall is live.
                        var dumpNote = MaybeCaptureEpisodeDump(nonPumpingEvent.Value.Phase, "nonpump");
                        // No separator is added here because MaybeCaptureEpisodeDump already
                        // returns a leading space, or an empty string.
                        AppendHangLog(line + dumpNote, now.ToLocalTime());
                    }
                }

                if (token.WaitHandle.WaitOne(_probeCadence))
                {
                    break;
                }
            }
            catch (Exception ex)
            {
                try { DiagnosticLogger.Log("UIHANG", $"Probe loop error: {ex.Message}"); } catch { }
                try
                {
                    if (token.WaitHandle.WaitOne(_probeCadence))
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }
                lastTickUtc = DateTime.UtcNow;
            }
        }
    }

    // Short-stall detector thread.
    private void RunStallLoop()
    {
        var token = _cts.Token;
        var lastTickUtc = DateTime.UtcNow;

        while (!token.IsCancellationRequested)
        {
            try
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // Non-null: this thread exists only when _stallMonitor was built.
                    var recovered = _stallMonitor!.RecordHeartbeatAck();
                    if (recovered.HasValue)
                    {
                        // One terse line per recovered stall, appended on the thread pool: a
                        // blocking write here would re-create the dispatcher stall the
                        // watchdog detects.
                        var formatted = UiHangRecordFormatter.FormatStallRecovered(
                            recovered.Value, _appVersion, _activeContextProvider());
                        ThreadPool.QueueUserWorkItem(_ => AppendHangLog(formatted, null));
                    }
                }));

                if (token.WaitHandle.WaitOne(_stallHeartbeatInterval))
                {
                    break;
                }

                var now = DateTime.UtcNow;
                if (now - lastTickUtc > _stallSelfFreezeGap)
                {
                    _stallMonitor!.ResetBaseline();
                    lastTickUtc = now;
                    continue;
                }
                lastTickUtc = now;

                var declared = _stallMonitor!.Poll();
                if (declared.HasValue)
                {
                    AppendHangLog(UiHangRecordFormatter.FormatStallDeclared(
                        declared.Value, _appVersion, _activeContextProvider()));
                }
            }
            catch (Exception ex)
            {
                try { DiagnosticLogger.Log("UIHANG", $"Stall loop error: {ex.Message}"); } catch { }
                try
                {
                    if (token.WaitHandle.WaitOne(_stallHeartbeatInterval))
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }
                lastTickUtc = DateTime.UtcNow;
            }
        }
    }

    // Dump note for a non-pumping event: a dump attempt on the declare, a same-episode
    // marker on interior events, nothing on recovery.
    internal string MaybeCaptureEpisodeDump(NonPumpingPhase phase, string kind)
    {
        switch (phase)
        {
            case NonPumpingPhase.Declared:
                // Leading spaces let callers append the note directly; recovery adds nothing.
                return " " + CaptureEpisodeDumpNote(kind);
            case NonPumpingPhase.Interior:
                return " dump=same-episode";
            case NonPumpingPhase.Recovered:
                return "";
            default:
                // Any other phase is logged rather than silently mapped.
                return LogUnknownNonPumpingPhase(phase);
        }
    }

    private static string LogUnknownNonPumpingPhase(NonPumpingPhase phase)
    {
        // Best-effort; never crashes the diagnostic path that called us.
        try
        {
            DiagnosticLogger.Log(
                "UIHANG",
                $"Unhandled NonPumpingPhase '{phase}' in dump-note mapping.");
        }
        catch
        {
        }
        return "";
    }

    // Default private-memory probe: a transient snapshot of this process, disposed
    // immediately.
    private static long DefaultPrivateBytesProbe()
    {
        // using disposes the Process snapshot as soon as the value is read.
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return process.PrivateMemorySize64;
    }

    // Policy + writer: governor gates first, then at most one dump attempt per qualifying
    // pass. The timestamp is claimed under the decision lock BEFORE the writer runs, so an
    // overlapping pass observes the claim instead of racing a second dump. The claim stays
    // on ordinary write failures so the cooldown holds, except after a preflight failure
    // (no native dump call ran), which releases it so the next episode can try again.
    internal string CaptureEpisodeDumpNote(string kind)
    {
        try
        {
            // Checked before the probe, so a disabled dump never takes a process snapshot.
            if (!_minidumpEnabled)
            {
                return UiHangDumpPolicy.DescribeSkip(UiHangDumpDecision.Skipped, 0);
            }
            long privateMb;
            try
            {
                privateMb = _privateBytesProbe() / (1024 * 1024);
            }
            catch (Exception probeEx)
            {
                try { DiagnosticLogger.Log("UIHANG", $"Private-memory probe failed, skipping dump: {probeEx.Message}"); } catch { }
                // A probe failure returns before any claim, so the cooldown is not consumed.
                return UiHangDumpPolicy.DescribeSkip(UiHangDumpDecision.SkippedFailure, 0);
            }

            var nowUtc = DateTime.UtcNow;
            DateTime? claimedPrev;
            UiHangDumpDecision decision;
            lock (_dumpDecisionLock)
            {
                // The previous stamp is kept so a preflight failure can restore it.
                claimedPrev = _lastDumpAttemptUtc;
                decision = UiHangDumpPolicy.Decide(
                    _minidumpEnabled, privateMb, _minidumpMaxPrivateMb,
                    _lastDumpAttemptUtc, nowUtc, _minidumpCooldown);
                if (decision == UiHangDumpDecision.Write)
                {
                    _lastDumpAttemptUtc = nowUtc; // claim BEFORE the writer runs
                }
            }
            if (decision != UiHangDumpDecision.Write)
            {
                return UiHangDumpPolicy.DescribeSkip(decision, privateMb);
            }

            // The name carries the kind and a millisecond local-time stamp.
            var dumpName = $"uihang-{kind}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.dmp";
            var dumpPath = Path.Combine(MiniDumpWriter.DiagDir, dumpName);
            // _maxRetainedDumps is at least 1.
            var written = _dumpWriter(dumpPath, _maxRetainedDumps);
            if (written == MiniDumpOutcome.PreflightFailure)
            {
                // Release the claim, stamp-checked: a newer pass's claim holds a later stamp
                // and is left untouched.
                lock (_dumpDecisionLock)
                {
                    if (_lastDumpAttemptUtc == nowUtc)
                    {
                        _lastDumpAttemptUtc = claimedPrev;
                    }
                }
            }
            return written switch
            {
                MiniDumpOutcome.Written => "dump=" + dumpName,
                // Preflight failure: no native dump write was attempted.
                MiniDumpOutcome.PreflightFailure => "dump=FAILED(preflight)",
                _ => "dump=FAILED",
            };
        }
        catch (Exception ex)
        {
            try { DiagnosticLogger.Log("UIHANG", $"Episode dump error: {ex.Message}"); } catch { }
            // If the writer throws after the claim, the claim stays, so the cooldown still
            // applies.
            return "dump=FAILED";
        }
    }

    private double? SecondsSinceResume(DateTime nowUtc)
    {
        // Null until a resume has been recorded; then no resume figure is reported.
        var last = _monitor.LastResumeUtc;
        if (last == null)
        {
            return null;
        }
        var seconds = (nowUtc - last.Value).TotalSeconds;
        // A resume stamped after nowUtc yields 0 rather than a negative figure.
        return seconds < 0 ? 0 : seconds;
    }

    /// <summary>
    /// Appends one line to the day's hang log. <paramref name="stampLocal"/> stamps the line
    /// with the event's time rather than the (possibly later) disk-write time, since some
    /// appends are queued onto the thread pool. Default null = stamp now.
    /// </summary>
    private void AppendHangLog(string record, DateTime? stampLocal = null)
    {
        // Serializes appends from the watchdog threads and queued pool items so lines don't
        // interleave.
        lock (_writeLock)
        {
            try
            {
                var stamp = stampLocal ?? DateTime.Now;
                // Called every time so a deleted log directory is recreated.
                Directory.CreateDirectory(LogDir);
                // The file follows the stamp's date, so a queued append after midnight still lands
                // in the event's day.
                var fileName = $"uihang-{stamp:yyyy-MM-dd}.log";
                var line = $"[{stamp:HH:mm:ss.fff}] {record}\n";
                File.AppendAllText(Path.Combine(LogDir, fileName), line);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; an append never throws into a watchdog loop.
                try { DiagnosticLogger.Log("UIHANG", $"Hang-log append failed: {ex.Message}"); } catch { }
            }
        }
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        try
        {
            // Exceptions are caught so none propagates out of the SystemEvents callback.
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    // Only Resume reaches the monitors; Suspend and StatusChange are logged only.
                    _monitor.NotifyResumed();
                    _stallMonitor?.NotifyResumed();
                    DiagnosticLogger.Log("POWER", "Resume");
                    break;
                case PowerModes.Suspend:
                    DiagnosticLogger.Log("POWER", "Suspend");
                    break;
                case PowerModes.StatusChange:
                    DiagnosticLogger.Log("POWER", "StatusChange");
                    break;
            }
        }
        catch (Exception ex)
        {
            try { DiagnosticLogger.Log("POWER", $"Handler error: {ex.Message}"); } catch { }
        }
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        try
        {
            DiagnosticLogger.Log("SESSION", e.Reason.ToString());
        }
        catch (Exception ex)
        {
            try { DiagnosticLogger.Log("SESSION", $"Handler error: {ex.Message}"); } catch { }
        }
    }
}

using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using QuaraLia.Core;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// Wires <see cref="DaemonLivenessMonitor"/> into the daemon process. The decision
/// logic lives in QuaraLia.Core; this class supplies the real probes, the periodic
/// tick, and the guarded exit.
///
/// Two constructor delegates are required:
///   - <c>relayConnected</c>: relay channel liveness.
///   - <c>shutdownToken</c>: the service-owned CancellationToken; while it is
///     cancelled the monitor treats the process as shutting down.
/// </summary>
public sealed class DaemonLivenessGuard : IDisposable
{
    private const string LogPrefix = "liveness:";

    /// <summary>
    /// Exit code the daemon self-terminates with. Non-zero, so the supervisor
    /// treats the self-exit like a crash and restarts the daemon.
    /// </summary>
    private const int SelfExitCode = 70;

    /// <summary>
    /// Durable cross-restart self-termination stamp, under workDir. The monitor
    /// reads the previous self-exit time from it and records each new one.
    /// </summary>
    private const string StampFileName = "liveness-self-exit.stamp";

    /// <summary>
    /// Hard-exit fallback: if the graceful exit has not completed within this
    /// window, the process is killed outright.
    /// </summary>
    private static readonly TimeSpan HardExitFallback = TimeSpan.FromSeconds(15);

    /// <summary>Shared across probes — an HttpClient per call leaks sockets.</summary>
    private static readonly HttpClient HealthHttp = new();

    /// <summary>
    /// Bounded /health self-probe budget. A hung endpoint reads as unhealthy.
    /// </summary>
    private static readonly TimeSpan HealthProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Upper bound the worker thread blocks on the async probe.
    /// </summary>
    private static readonly TimeSpan HealthProbeBlockBudget = TimeSpan.FromSeconds(10);

    private readonly CancellationTokenSource _loopCts = new();
    private readonly int _port;
    private readonly Func<bool> _relayConnected;
    private readonly Func<CancellationToken> _shutdownToken;
    private readonly string _updatesDir;
    private readonly string _stampPath;
    private readonly DaemonLivenessMonitor _monitor;
    private readonly ManualPeriodicTimer _timer;
    // Worker-thread samples of the probes, read by the monitor's probe delegate
    // when the timer fires.
    private bool _relaySample;
    private bool _healthSample;
    // Confirmed state from BOTH probes: 0 unknown, 1 confirmed, 2 refuted.
    private int _confirmedState;
    private bool _disposed;
    private Thread? _loopThread;

    /// <summary>
    /// The confirmed state (relay OR /health). Null while unknown — the guard
    /// has not yet completed a probe.
    /// </summary>
    public bool? ServiceConfirmed
    {
        get
        {
            var c = Volatile.Read(ref _confirmedState);
            // Maps the stored value to the public one: 0 gives null, 1 gives true, 2 gives false.
            return c == 0 ? null : c == 1;
        }
    }

    public DaemonLivenessGuard(
        int port,
        Func<bool> relayConnected,
        Func<CancellationToken> shutdownToken,
        string workDir,
        string updatesDir,
        DaemonLivenessOptions? options = null)
    {
        _port = port;
        _relayConnected = relayConnected ?? throw new ArgumentNullException(nameof(relayConnected));
        _shutdownToken = shutdownToken ?? throw new ArgumentNullException(nameof(shutdownToken));
        _updatesDir = updatesDir;
        _stampPath = Path.Combine(workDir, StampFileName);
        var timerFactory = new ManualPeriodicTimerFactory();
        // The probes delegate only reads the samples the worker thread last stored. A monitor tick
        // therefore never does network or relay I/O itself.
        _monitor = new DaemonLivenessMonitor(
            clock: () => DateTime.UtcNow,
            probe: () => new HealthProbe(_relaySample, _healthSample),
            shutdownRequested: SafeShutdownRequested,
            readLastSelfExit: ReadLastSelfExit,
            recordSelfExit: RecordSelfExit,
            options: options,
            onSelfTerminate: OnSelfTerminate,
            timerFactory: timerFactory);
        // The monitor is expected to create its timer through the factory while it is being
        // constructed. The guard keeps that first timer so it can fire it by hand from its own
        // thread. If the monitor created no timer, this index throws.
        _timer = timerFactory.Created[0];
    }

    /// <summary>Arms the guard: starts the monitor and the ticking probe thread.</summary>
    public void Start()
    {
        _monitor.Start();
        // The thread is a background thread so it never keeps the process alive at exit.
        _loopThread = new Thread(() => RunLoop(_loopCts.Token))
        {
            IsBackground = true,
            Name = "liveness-probe-loop",
        };
        _loopThread.Start();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling first wakes the loop out of its WaitOne at once, so the join below usually
        // finishes well inside its 2 s limit.
        try { _loopCts.Cancel(); } catch { }
        _monitor.Dispose();
        var thread = _loopThread;
        var threadExited = true;
        // A guard that was never started has no thread, and that counts as already exited.
        try { threadExited = thread == null || thread.Join(TimeSpan.FromSeconds(2)); } catch { }
        // Dispose the CTS only AFTER the loop has exited (it waits on the token's
        // WaitHandle); if it has not exited within the join, leak the CTS rather
        // than dispose a token the loop is still blocked on.
        if (threadExited) _loopCts.Dispose();
    }

    private void RunLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // WaitOne returns true only when the token is cancelled. Each tick waits one full
                // interval first, so ServiceConfirmed stays null until that first interval has
                // passed.
                if (ct.WaitHandle.WaitOne(DaemonLivenessMonitor.DefaultTickInterval))
                {
                    return; // cancelled
                }

                try
                {
                    // Sample the probes on this worker thread (bounded timeouts).
                    _relaySample = SafeRelayConnected();
                    // This can block for up to HealthProbeBlockBudget (10 s), though the HTTP call
                    // itself gives up after 3 s. The tick period therefore stretches by however
                    // long the probes take.
                    _healthSample = ProbeHealth(ct);
                    // Publish the confirmed state (both signals).
                    Volatile.Write(ref _confirmedState, _relaySample || _healthSample ? 1 : 2);
                    // Cancellation can arrive while the probe finishes — never tick
                    // a disposed monitor.
                    if (ct.IsCancellationRequested) return;
                    // Fired only after both samples are stored, so the monitor's probe delegate
                    // sees this tick's values.
                    _timer.Fire();
                }
                catch (Exception ex)
                {
                    // Log-and-continue per tick — the guard must never die.
                    HeadlessFileLog.Echo($"{LogPrefix}  tick failed (ignored) — {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // Outer swallow: the guard must never surface an exception that kills the host.
            HeadlessFileLog.Echo($"{LogPrefix}  loop error (swallowed) — {ex.Message}");
        }
    }

    /// <summary>
    /// Blocking adapter over <see cref="ProbeHealthAsync"/> for the worker thread.
    /// The wait is bounded by <see cref="HealthProbeBlockBudget"/>. Never throws.
    /// </summary>
    private bool ProbeHealth(CancellationToken ct)
    {
        try
        {
            var task = ProbeHealthAsync(ct);
            _ = task.ContinueWith(
                static _ => { },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // If the wait runs past the budget, this returns false without reading Result, and the
            // task is left to finish on its own. A cancellation that propagates makes Wait throw,
            // and the catch turns that into false.
            return task.Wait(HealthProbeBlockBudget) && task.Result;
        }
        catch { return false; }
    }

    private bool SafeShutdownRequested()
    {
        try { return _shutdownToken().IsCancellationRequested; }
        catch { return true; } // can't tell => assume shutting down
    }

    private bool SafeRelayConnected()
    {
        try { return _relayConnected(); }
        catch { return false; }
    }

    /// <summary>
    /// GET /health on loopback with a timeout. Returns true only for a success
    /// status code; any failure reads as unhealthy. A real cancellation of
    /// <paramref name="ct"/> propagates.
    /// </summary>
    private async Task<bool> ProbeHealthAsync(CancellationToken ct)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on shutdown or after 3 s, whichever comes first. The
            // filter below tells the two apart.
            timeoutCts.CancelAfter(HealthProbeTimeout);
            using var response = await HealthHttp
                .GetAsync($"http://127.0.0.1:{_port}/health", timeoutCts.Token)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a shutdown cancellation is rethrown. A cancellation caused by the 3 s timeout
            // alone falls to the catch-all and reads as unhealthy.
            throw;
        }
        catch
        {
            return false; // connection refused / timeout => unhealthy
        }
    }

    /// <summary>
    /// The previous self-exit's UTC time from the durable stamp, or null
    /// (missing/garbled).
    /// </summary>
    internal DateTime? ReadLastSelfExit()
    {
        try
        {
            if (!File.Exists(_stampPath)) return null;
            // RoundtripKind keeps the UTC marker of the "O" text that RecordSelfExit writes, so
            // ToUniversalTime does not shift it. Text that cannot be parsed yields null, the same
            // as a missing file.
            return DateTime.TryParse(
                File.ReadAllText(_stampPath).Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var stamp) ? stamp.ToUniversalTime() : null;
        }
        catch { return null; }
    }

    /// <summary>Records the self-exit stamp before the process exits.</summary>
    internal void RecordSelfExit(DateTime nowUtc)
    {
        try
        {
            var dir = Path.GetDirectoryName(_stampPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The round-trip "O" format with the invariant culture is what ReadLastSelfExit
            // parses.
            File.WriteAllText(_stampPath, nowUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            // A failed write is only logged, so the self-exit still goes ahead. The next start
            // then finds no stamp or an older one.
            HeadlessFileLog.Echo($"{LogPrefix}  could not write self-exit stamp — {ex.Message}");
        }
    }

    // ------------------------------------------------------------------
    // Guarded self-exit.
    // ------------------------------------------------------------------

    private void OnSelfTerminate(DaemonLivenessDecision decision)
    {
        // A rollback swap in flight owns the restart.
        var updatesDir = _updatesDir;
        // Returning here leaves the process running. Whether a later tick tries again is up to the
        // monitor.
        if (RollbackSwapWindow.SwapIsInFlight(updatesDir, DateTime.UtcNow))
        {
            HeadlessFileLog.Echo($"{LogPrefix}  self-exit deferred — a rollback swap is in flight");
            return;
        }
        HeadlessFileLog.Echo($"{LogPrefix}  self-terminating (exit {SelfExitCode}): {decision.Reason}");
        HeadlessFileLog.Echo($"{LogPrefix}  hard-exit fallback armed ({HardExitFallback.TotalSeconds:0}s) — the process is killed if the graceful exit stalls");
        // Environment.Exit runs shutdown handlers and can block. This background thread kills the
        // process after 15 s if that happens. Being a background thread, it does not itself hold
        // the process open.
        new Thread(() =>
        {
            Thread.Sleep(HardExitFallback);
            try { Process.GetCurrentProcess().Kill(); } catch { }
        })
        {
            IsBackground = true,
            Name = "liveness-hard-exit",
        }.Start();
        // The non-zero code makes the supervisor restart the daemon.
        Environment.Exit(SelfExitCode);
    }
}

namespace QuaraLia.Core.Services;

/// <summary>
/// <para>The headless-mode auto-update <b>idle gate</b>.</para>
/// <para>There is no tray in headless mode, so the gate is a bounded background retry over
/// a host-level "is this host idle?" predicate.</para>
/// <para>Behavior, in order:</para>
/// <list type="number">
/// <item><description>On the first attempt, if the check has not produced a newer version
/// (up to date, check failed, or the check threw), do nothing - no retry is armed, no
/// installer is launched.</description></item>
/// <item><description>If a newer version is known and the host is <b>busy</b>, <b>defer</b>:
/// arm a bounded retry timer (<see cref="DefaultRetryInterval"/>) and log the pending state.
/// No installer is launched while busy. Once the host has stayed busy past
/// <see cref="DefaultStaleWarnThreshold"/>, every further busy observation logs a warning;
/// no force path exists.</description></item>
/// <item><description>If a newer version is known and the host is <b>idle</b>, launch the
/// installer, stop the retry timer, and return <see cref="UpdateApplyOutcome.Applied"/>.</description></item>
/// </list>
///
/// <para><b>Single-launch budget:</b> without a shared gate, a second launch within
/// <see cref="DefaultLaunchDedupeWindow"/> of the first is suppressed; with a shared
/// <see cref="InstallerLaunchCoordinator"/>, the coordinator decides instead. A failed
/// launch gives the budget back.</para>
/// <para>The host-idle predicate, the update check, the installer launch and the retry
/// timer are injected so the gate is testable without a platform driver.</para>
/// </summary>
public sealed class MacNodeIdleGatedUpdater : IDisposable
{
    /// <summary>Logger category for every decision this updater makes.</summary>
    private const string LogCategory = "HEADLESS_UPDATE";

    /// <summary>Default cadence of the bounded busy retry.</summary>
    public static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromSeconds(30);

    /// <summary>Default continuous-busy span after which a busy observation logs a
    /// warning. It is a warning only; no force path exists and the retry timer is never
    /// stopped by it.</summary>
    public static readonly TimeSpan DefaultStaleWarnThreshold = TimeSpan.FromMinutes(10);

    /// <summary>Span after a launch during which another launch request is treated as
    /// already served (used when no shared gate is wired).</summary>
    public static readonly TimeSpan DefaultLaunchDedupeWindow = TimeSpan.FromMinutes(5);

    private readonly System.Func<bool> _isIdle;
    private readonly System.Func<System.Threading.Tasks.Task<UpdateDecision>> _checkNewer;
    private readonly IInstallerLauncher _launcher;
    private readonly System.TimeSpan _retryInterval;
    private readonly System.TimeSpan _staleWarnThreshold;
    private readonly System.Func<System.DateTime> _now;
    private readonly System.Func<System.TimeSpan, System.Func<System.Threading.Tasks.Task>, IUpdateRetryTimer> _timerFactory;
    private readonly InstallerLaunchCoordinator? _sharedGate;
    /// <summary>Non-null while a busy-host retry is armed.</summary>
    private IUpdateRetryTimer? _retryTimer;
    /// <summary>When the current pending-busy state began; set when the retry timer is
    /// armed.</summary>
    private System.DateTime _pendingSince;
    /// <summary>True after <see cref="Dispose"/> so a late tick cannot resurrect a
    /// timer or launch an installer against a stopping host. Does <b>not</b> cancel an
    /// owned launch that already happened.</summary>
    private bool _disposed;
    /// <summary>When this updater last started the installer (no shared gate only).</summary>
    private System.DateTime? _lastLaunchAt;

    public MacNodeIdleGatedUpdater(
        System.Func<bool> isIdle,
        System.Func<System.Threading.Tasks.Task<UpdateDecision>> checkNewer,
        IInstallerLauncher launcher,
        InstallerLaunchCoordinator? sharedGate = null)
        : this(isIdle, checkNewer, launcher, DefaultRetryInterval, DefaultStaleWarnThreshold,
               static () => System.DateTime.UtcNow, static (interval, onTick)
                   => new ThreadingRetryTimer(interval, onTick),
               sharedGate)
    {
    }

    /// <summary>Test/soak constructor that accepts a custom retry timer factory, so unit
    /// tests can drive the retry path with a deterministic fake instead of
    /// <see cref="System.Threading.Timer"/>. Also accepts a replacement <c>now</c> for
    /// deterministic stale-warning/dedupe timing.</summary>
    internal MacNodeIdleGatedUpdater(System.Func<bool> isIdle,
                                 System.Func<System.Threading.Tasks.Task<UpdateDecision>> checkNewer,
                                 IInstallerLauncher launcher,
                                 System.TimeSpan retryInterval,
                                 System.TimeSpan staleWarnThreshold,
                                 System.Func<System.DateTime> now,
                                 System.Func<System.TimeSpan, System.Func<System.Threading.Tasks.Task>, IUpdateRetryTimer> timerFactory,
                                 InstallerLaunchCoordinator? sharedGate = null)
    {
        _isIdle = isIdle ?? throw new System.ArgumentNullException(nameof(isIdle));
        _checkNewer = checkNewer ?? throw new System.ArgumentNullException(nameof(checkNewer));
        _launcher = launcher ?? throw new System.ArgumentNullException(nameof(launcher));
        _retryInterval = retryInterval;
        _staleWarnThreshold = staleWarnThreshold;
        _now = now;
        _timerFactory = timerFactory;
        _sharedGate = sharedGate;
    }

    // Serializes TryApplyAsync against the retry timer's tick callback so the
    // first-launch-vs-retry-vs-dispose transitions stay race-free.
    private readonly object _retryLock = new();

    /// <summary>
    /// Check for a newer version and launch the installer if the host is idle; otherwise
    /// defer behind the retry timer.
    /// </summary>
    public async Task<UpdateApplyOutcome> TryApplyAsync()
    {
        // The public entry always counts as a first attempt and so runs the update check; retry
        // ticks come in through OnRetryTickAsync and skip it.
        return await AttemptAsync(firstAttempt: true).ConfigureAwait(false);
    }

    private async Task<UpdateApplyOutcome> AttemptAsync(bool firstAttempt)
    {
        // Only the first attempt fetches. A retry tick relies on the NewerAvailable verdict that
        // armed the timer and goes straight to the idle gate.
        if (firstAttempt)
        {
            UpdateDecision decision;
            try
            {
                decision = await _checkNewer().ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                // A check exception is not a newer-version signal: do not retry
                // and do not launch.
                CoreDiagnostics.Log(LogCategory,
                    $"update check threw ({ex.GetType().Name}: {ex.Message}) — no launch");
                return UpdateApplyOutcome.NotNeeded;
            }

            switch (decision)
            {
                case UpdateDecision.NewerAvailable:
                    // continue to the idle gate below
                    break;
                case UpdateDecision.UpToDate:
                    CoreDiagnostics.Log(LogCategory, "already current — no installer launch needed");
                    return UpdateApplyOutcome.NotNeeded;
                case UpdateDecision.CheckFailed:
                    // Fail-open toward "keep this build": we cannot tell whether a
                    // newer version exists, so we neither retry nor launch.
                    CoreDiagnostics.Log(LogCategory,
                        "update check failed — no installer launch this cycle");
                    return UpdateApplyOutcome.NotNeeded;
                // Any other enum value is handled like "no update": no retry, no launch.
                default:
                    CoreDiagnostics.Log(LogCategory,
                        $"unrecognized update decision '{decision}' — no installer launch");
                    return UpdateApplyOutcome.NotNeeded;
            }
        }

        return TryLaunchGated(firstAttempt);
    }

    private UpdateApplyOutcome TryLaunchGated(bool firstAttempt)
    {
        bool idle;
        try
        {
            // The probe runs outside _retryLock, so a slow predicate never holds up Dispose or the
            // launch decision.
            idle = _isIdle();
        }
        catch (System.Exception ex)
        {
            // A broken idle probe must not be read as "idle" (that would launch a busy
            // host): treat it as busy and defer.
            CoreDiagnostics.Log(LogCategory,
                $"idle probe threw ({ex.GetType().Name}: {ex.Message}) — treating host as busy");
            HandleDeferred(firstAttempt);
            return UpdateApplyOutcome.Deferred;
        }

        if (!idle)
        {
            HandleDeferred(firstAttempt);
            return UpdateApplyOutcome.Deferred;
        }

        // Host is idle — take the single-launch decision under the lock, then launch
        // outside it (the launch is an external process spawn that must not be
        // serialized against a concurrent tick callback waiting on the lock).
        bool alreadyLaunched;
        lock (_retryLock)
        {
            // With a shared gate, a false from TryBeginLaunch means the budget is taken. Without
            // one, a launch at time t suppresses further launches until t +
            // DefaultLaunchDedupeWindow, e.g. t + 5 minutes.
            alreadyLaunched = _sharedGate != null
                ? !_sharedGate.TryBeginLaunch()
                : (_lastLaunchAt is { } last && (_now() - last) < DefaultLaunchDedupeWindow);
            if (alreadyLaunched)
            {
                // An installer was already started within the dedupe window (or the shared
                // gate refused): a concurrent or stale tick must not ask for a second one.
                DisarmRetryLocked();
            }
            else
            {
                // Stamped before spawning, so a tick that arrives during the spawn already finds
                // the budget taken; the catch below clears it again if Launch throws.
                if (_sharedGate == null) _lastLaunchAt = _now();
            }
        }

        if (alreadyLaunched)
        {
            CoreDiagnostics.Log(LogCategory,
                "installer already launched moments ago by a concurrent cycle — not launching again");
            // A suppressed request reports Applied, the same outcome as the launch that took the
            // budget.
            return UpdateApplyOutcome.Applied;
        }

        try
        {
            _launcher.Launch();
        }
        catch (System.Exception ex)
        {
            // A failed spawn gives the single-launch budget back: the shared gate's launch
            // is aborted, or the local dedupe timestamp is cleared. Log so an operator can
            // see why this idle window passed without an update.
            lock (_retryLock)
            {
                if (_sharedGate != null)
                    _sharedGate.AbortLaunch();
                else
                    _lastLaunchAt = null;
                // A failed launch also drops the retry timer, so the next try comes from a new
                // TryApplyAsync call, not from a tick.
                DisarmRetryLocked();
            }
            CoreDiagnostics.Log(LogCategory,
                $"installer launch failed ({ex.GetType().Name}: {ex.Message}) — daemon left running");
            return UpdateApplyOutcome.Failed;
        }
        lock (_retryLock)
        {
            DisarmRetryLocked(); // launch succeeded; nothing left to retry
        }
        CoreDiagnostics.Log(LogCategory,
            firstAttempt
                ? "newer node available and host idle — launched installer (it will bootout and replace this daemon)"
                : "host reached idle — launched deferred installer (it will bootout and replace this daemon)");
        return UpdateApplyOutcome.Applied;
    }

    private void HandleDeferred(bool firstAttempt)
    {
        lock (_retryLock)
        {
            // After Dispose, a busy result never arms a new timer.
            if (_disposed)
            {
                DisarmRetryLocked();
                return;
            }

            if (_retryTimer == null)
            {
                // A retry tick that finds no armed timer has nothing left to re-arm.
                if (!firstAttempt) return;

                // Set only when the timer is armed, so the busy span runs from the first deferral.
                // With 30s ticks and a 10-minute threshold, warnings start around the 20th tick
                // and repeat on every later busy tick.
                _pendingSince = _now();
                _retryTimer = _timerFactory(_retryInterval, OnRetryTickAsync);
                _retryTimer.Start();

                CoreDiagnostics.Log(LogCategory,
                    $"newer node available but host busy — deferring; retrying every {_retryInterval.TotalSeconds:0}s until idle. " +
                    "The installer is launched only once the host is idle; nothing is swapped on a busy host.");
                return;
            }

            var pending = _now() - _pendingSince;
            if (pending >= _staleWarnThreshold)
            {
                CoreDiagnostics.Log(LogCategory,
                    $"newer node available but host has been busy for {pending.TotalMinutes:0}m; installer not yet launched");
            }
        }
    }

    private async Task OnRetryTickAsync()
    {
        lock (_retryLock)
        {
            // Only this snapshot is taken under the lock; the attempt itself runs unlocked and
            // takes the lock again for the launch decision.
            if (_disposed || _retryTimer == null) return; // host stopping, or already launched
        }
        await AttemptAsync(firstAttempt: false).ConfigureAwait(false);
    }

    private void DisarmRetryLocked()
    {
        // Callers must hold _retryLock. Clearing the field before Stop means any tick that reads
        // _retryTimer under the lock sees null, and a second call returns at the null check.
        IUpdateRetryTimer? timer = _retryTimer;
        _retryTimer = null;
        if (timer == null) return;
        timer.Stop();
    }

    public void Dispose()
    {
        lock (_retryLock)
        {
            // The flag is set before disarming, so a tick waiting on the lock sees it and returns
            // without relaunching or re-arming.
            _disposed = true;
            DisarmRetryLocked();
        }
    }

    /// <summary>
    /// Production timer backed by <see cref="System.Threading.Timer"/>. Stopped on dispose
    /// or on launch; a test fake stands in for deterministic unit coverage.
    /// </summary>
    private sealed class ThreadingRetryTimer : IUpdateRetryTimer, IDisposable
    {
        private readonly TimeSpan _interval;
        private readonly Func<Task> _onTick;
        private System.Threading.Timer? _timer;
        private int _ticking;
        private readonly object _gate = new();

        public ThreadingRetryTimer(TimeSpan interval, Func<Task> onTick)
        {
            _interval = interval;
            _onTick = onTick;
        }

        public void Start()
        {
            lock (_gate)
            {
                // A second Start keeps the existing timer instead of adding a parallel one.
                if (_timer != null) return;
                // The first tick fires one interval after Start, not immediately: 30s with the
                // default interval.
                _timer = new System.Threading.Timer(Tick, null, _interval, _interval);
            }
        }

        private void Tick(object? _)
        {
            // Reentrancy guard: skip a tick that lands while the previous one is
            // still running, so a slow idle predicate cannot pile up concurrent
            // AttemptAsync calls.
            if (System.Threading.Interlocked.CompareExchange(ref _ticking, 1, 0) != 0)
                return;
            // Fire-and-forget is fine here because RunAsync catches every exception itself.
            _ = RunAsync();
        }

        private async Task RunAsync()
        {
            // _ticking is reset in finally, so a tick that throws does not block every later tick.
            try { await _onTick().ConfigureAwait(false); }
            catch { /* best-effort retry: a tick failure must not crash the host */ }
            finally { System.Threading.Interlocked.Exchange(ref _ticking, 0); }
        }

        public void Stop()
        {
            lock (_gate)
            {
                // Disposing the Threading.Timer stops new callbacks; a callback already running
                // still completes.
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose() => Stop();
    }
}

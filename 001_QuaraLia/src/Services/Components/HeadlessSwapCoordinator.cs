namespace QuaraLia.Services.Components;

/// <summary>
/// Drives the background swap-and-restart for the headless server process when the host server is
/// busy. A deferred swap is retried on a timer until it applies, fails or gets cancelled.
///
/// Testability: the 'swapRestart' action is injected so tests can drive each outcome path without
/// spawning real watchdog processes.
///
/// Retry semantics:
///   - First deferral: schedule a retry every <see cref="DefaultRetryInterval"/>.
///   - Stale-warn: once the swap has been pending for <see cref="DefaultStaleWarnThreshold"/>, every
///     further deferral logs a "binary not yet swapped" message.
///   - On Applied: stop retrying, log success.
///   - On Failed: stop retrying, log the failure.
///   - On Dispose: stop retrying.
/// </summary>
public sealed class HeadlessSwapCoordinator : IDisposable
{
    /// <summary>Retry cadence after a deferral.</summary>
    public static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromSeconds(30);

    /// <summary>Log a "still pending" warning once the swap has been pending this long.</summary>
    public static readonly TimeSpan DefaultStaleWarnThreshold = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Called with the move-staged callback. The returned outcome alone decides whether the retry
    /// loop starts, continues or stops.
    /// </summary>
    private readonly Func<Func<Task<bool>>, Task<SwapOutcome>> _swapRestart;
    private readonly Func<Task<bool>>? _moveStagedIntoPlace;
    private readonly TimeSpan _retryInterval;
    private readonly TimeSpan _staleWarnThreshold;
    private readonly Func<DateTime> _now;
    private readonly Func<TimeSpan, Func<Task>, ISwapRetryTimer> _timerFactory;
    private readonly object _retryLock = new();
    private ISwapRetryTimer? _retryTimer;
    private DateTime _pendingSince;
    private bool _disposed;

    public HeadlessSwapCoordinator(Func<Func<Task<bool>>, Task<SwapOutcome>> swapRestart,
        Func<Task<bool>>? moveStagedIntoPlace)
        : this(swapRestart, moveStagedIntoPlace, DefaultRetryInterval, DefaultStaleWarnThreshold,
            () => DateTime.UtcNow,
            (interval, onTick) => new ThreadingRetryTimer(interval, onTick))
    {
    }

    /// <summary>Test-seam constructor: injects retry cadence, clock and a <see cref="ISwapRetryTimer"/>
    /// factory.</summary>
    internal HeadlessSwapCoordinator(Func<Func<Task<bool>>, Task<SwapOutcome>> swapRestart,
        Func<Task<bool>>? moveStagedIntoPlace,
        TimeSpan retryInterval, TimeSpan staleWarnThreshold,
        Func<DateTime> now, Func<TimeSpan, Func<Task>, ISwapRetryTimer> timerFactory)
    {
        _swapRestart = swapRestart;
        _moveStagedIntoPlace = moveStagedIntoPlace;
        _retryInterval = retryInterval;
        _staleWarnThreshold = staleWarnThreshold;
        _now = now;
        _timerFactory = timerFactory;
    }

    /// <summary>Fire the swap-and-restart with idempotent retry semantics. Returns the FIRST attempt's
    /// outcome; subsequent retries (if the first attempt deferred) report through
    /// <see cref="DiagnosticLogger"/>.</summary>
    public async Task<SwapOutcome> TryApplyAsync()
    {
        // Calling this again while a retry is pending never starts a second timer. A repeat
        // deferral only reaches the stale-warning branch.
        var outcome = await RunSwapAsync().ConfigureAwait(false);
        HandleOutcome(outcome, firstAttempt: true);
        return outcome;
    }

    private async Task<SwapOutcome> RunSwapAsync()
    {
        try
        {
            return await _swapRestart(_moveStagedIntoPlace!).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception counts as Failed, so a throwing swap stops the retry loop instead of
            // surfacing on a timer thread.
            DiagnosticLogger.Log("HEADLESS", $"Swap coordinator failed: {ex.Message}");
            return SwapOutcome.Failed;
        }
    }

    private void HandleOutcome(SwapOutcome outcome, bool firstAttempt)
    {
        lock (_retryLock)
        {
            // An attempt still in flight when Dispose runs arrives here afterwards, and it must
            // not re-arm the timer.
            if (_disposed)
            {
                DisarmRetryLocked();
                return;
            }

            switch (outcome)
            {
                case SwapOutcome.Applied:
                    if (!firstAttempt)
                        DiagnosticLogger.Log("HEADLESS", "Deferred headless swap applied at the idle window.");
                    DisarmRetryLocked();
                    break;
                // Unrecognised outcome values share this branch and also stop retrying.
                case SwapOutcome.Failed:
                default:
                    // A failed swap would just fail again on retry, so the retry loop stops here.
                    if (!firstAttempt)
                        DiagnosticLogger.Log("HEADLESS", "Deferred headless swap failed on retry — rolled back; retry loop stopped.");
                    DisarmRetryLocked();
                    break;
                case SwapOutcome.Deferred:
                    if (_retryTimer == null)
                    {
                        // A retry tick can still report Deferred after its timer was disarmed, by
                        // CancelPendingRetry or an earlier outcome. Only the first attempt may
                        // start a loop.
                        if (!firstAttempt) { return; } // nothing scheduled — idempotent exit
                        // This is recorded once per loop, so the stale warning measures from the
                        // first deferral. With the defaults the warning first fires at about the
                        // twentieth 30s retry (10 min), then on every later deferral.
                        _pendingSince = _now();
                        _retryTimer = _timerFactory(_retryInterval, OnRetryTickAsync);
                        _retryTimer.Start();
                        DiagnosticLogger.Log("HEADLESS",
                            $"Headless swap deferred — host busy; retrying every {_retryInterval.TotalSeconds:0}s until idle. " +
                            $"If the app closes before then, the staged .new dir is left on disk for the next launch's update flow (never force-swapped on a busy host).");
                    }
                    else
                    {
                        var elapsed = _now() - _pendingSince;
                        if (elapsed >= _staleWarnThreshold)
                        {
                            DiagnosticLogger.Log("HEADLESS",
                                $"headless update staged but host has been busy for {elapsed.TotalMinutes:0}m; binary not yet swapped");
                        }
                    }
                    break;
            }
        }
    }

    private async Task OnRetryTickAsync()
    {
        // This is only a cheap early exit. Dispose can still run during the await, and
        // HandleOutcome checks for that again.
        lock (_retryLock) { if (_disposed) return; }
        var outcome = await RunSwapAsync().ConfigureAwait(false);
        HandleOutcome(outcome, firstAttempt: false);
    }

    /// <summary>Cancel any pending retry timer, so a new update attempt supersedes the retry a prior
    /// attempt left pending.</summary>
    public void CancelPendingRetry()
    {
        lock (_retryLock)
        {
            if (_retryTimer == null) { return; }
            DiagnosticLogger.Log("HEADLESS", "Pending-swap retry superseded by a new update attempt — stopping the prior retry loop.");
            DisarmRetryLocked();
        }
    }

    /// <summary>
    /// The caller must hold _retryLock. Stopping does not wait for a tick that is already running,
    /// which is why HandleOutcome rechecks state after every swap.
    /// </summary>
    private void DisarmRetryLocked()
    {
        var t = _retryTimer;
        _retryTimer = null;
        t?.Stop();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_retryLock)
        {
            _disposed = true;
            DisarmRetryLocked();
        }
    }

    /// <summary>Production <see cref="ISwapRetryTimer"/>: wraps <see cref="System.Threading.Timer"/>. The
    /// <c>_ticking</c> Interlocked guard keeps ticks from overlapping.</summary>
    private sealed class ThreadingRetryTimer : ISwapRetryTimer
    {
        private readonly TimeSpan _interval;
        private readonly Func<Task> _onTick;
        private readonly object _gate = new();
        private System.Threading.Timer? _timer;
        private int _ticking;

        public ThreadingRetryTimer(TimeSpan interval, Func<Task> onTick)
        {
            _interval = interval;
            _onTick = onTick;
        }

        public void Start()
        {
            lock (_gate)
            {
                // ??= makes Start idempotent. The _ticking flag drops a tick while the previous
                // swap is still running instead of overlapping it, because a swap can outlast the
                // interval.
                _timer ??= new System.Threading.Timer(
                    state => { if (Interlocked.Exchange(ref _ticking, 1) == 0) _ = RunAsync(); },
                    null, _interval, _interval);
            }
        }

        private async Task RunAsync()
        {
            // The flag is reset in finally so that a throwing tick does not block every later
            // tick.
            try { await _onTick().ConfigureAwait(false); }
            catch { /* OnRetryTickAsync already swallows errors via RunSwapAsync's try/catch */ }
            finally { Interlocked.Exchange(ref _ticking, 0); }
        }

        public void Stop()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose() => Stop();
    }
}

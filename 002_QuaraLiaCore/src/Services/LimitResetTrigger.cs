using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>The PROACTIVE reset detector. While autonomous work is parked on a five-hour or weekly
/// limit window, each tick (45s) reads the active account's persisted reset instant
/// (<see cref="IAccountResetStore.GetResetUtc"/>) for that window. Once the reset instant has elapsed it
/// issues one authenticated usage re-fetch (<see cref="IUsageReadModel.RefreshAsync"/>). A success
/// (<see cref="IUsageReadModel.LastSuccessfulFetchUtc"/> advances) raises a resume-worthy
/// <see cref="ResetElapsedSignal"/> on both subscriber lanes. A failure raises a not-resumed signal and
/// backs off.
///
/// <para><b>Two gates, both logged.</b> (a) <i>Time</i>: no ping before the reset instant, and a
/// whole-second monotone backoff (60s→1800s) between attempts after a failure. The success arm clears it.
/// (b) <i>Fire-once</i>: <b>episode = account × resetUtc × window</b>. The first successful ping for an
/// episode raises exactly one signal and the key is spent. A new reset instant is a new episode.</para>
///
/// <para>When no reset instant is readable, the detector instead probes the account's actual usage on a
/// bounded backoff (600s→3600s). It fires only off a clean probe fetch and signals nothing on a failed
/// probe.</para>
/// </summary>
public sealed class LimitResetTrigger
{
    /// <summary>How often (seconds) the reset detector re-evaluates the parked window.</summary>
    private const int TickSeconds = 45;
    /// <summary>First time-gate backoff after a FAILED ping (whole seconds, monotone), bounding how often
    /// the detector re-attempts a reset window that isn't up/readable.</summary>
    private const int InitialBackoffSeconds = 60;
    /// <summary>Cap on the time-gate backoff — a held session never stops trying, just no more than once
    /// per this window while the window stays down.</summary>
    private const int MaxBackoffSeconds = 1800;
    /// <summary>First bounded-probe backoff (whole seconds, monotone) for the unreadable-reset arm.
    /// A failed probe backs off up to <see cref="MaxProbeBackoffSeconds"/>.</summary>
    private const int InitialProbeBackoffSeconds = 600;
    /// <summary>Cap on the probe backoff — 60min — so even a wrongly-classified arm never storms.</summary>
    private const int MaxProbeBackoffSeconds = 3600;

    private readonly IAccountResetStore _resetStore;
    private readonly Func<string> _activeEmailProvider;
    private readonly IUsageReadModel _usage;
    private readonly Func<LimitState> _parkedWindowProvider;
    private readonly Func<bool> _anyAutonomousWorkParked;
    private readonly Func<DateTime> _utcNow;
    private readonly Func<bool> _providerSwitchInProgress;
    private readonly IPeriodicTimer _timer;

    private readonly object _stateGate = new();
    private string? _firedEpisodeKey;          // episode whose resume-worthy signal is already spent
    private string? _observedEpisodeKey;       // episode whose key-change we have logged "scheduled reset observed" for
    private string? _backoffEpisodeKey;        // episode whose backoff state is live
    private DateTime? _nextAttemptAllowedUtc;  // time gate: no new attempt before this (when set)
    private int _backoffSeconds;               // current backoff wait, doubling up to the cap
    private string? _resumeAnywayEpisodeKey;   // episode that already got its one resume-anyway signal
    private string? _tokenRefreshEpisodeKey;   // episode whose token-refresh request already rode a backoff
    // The unreadable-reset PROBE lane's own storm guard:
    private string? _probeBackoffAccount;      // account key of the live probe backoff (episode-less arm)
    private DateTime? _probeNextAllowedUtc;    // probe gate: no new probe before this (when set)
    private int _probeBackoffSeconds;          // current probe backoff, doubling up to the probe cap
    private int _ticking;
    // The host's token-refresh request. Volatile: set by the host, read on the tick thread.
    private Func<Task>? _tokenRefreshSeam;
    private Task? _lastTickTask;              // the in-flight tick, for the test join
    public event Action<ResetElapsedSignal>? OnResetElapsedOrchestrated; // orchestrated re-arm lane
    public event Action<ResetElapsedSignal>? OnResetElapsed;             // existing resume / terminal lane

    public LimitResetTrigger(
        IAccountResetStore resetStore,
        Func<string> activeEmailProvider,
        IUsageReadModel usage,
        IPeriodicTimerFactory timerFactory,
        Func<LimitState> parkedWindowProvider,
        Func<bool> anyAutonomousWorkParked,
        Func<DateTime>? utcNow = null,
        Func<bool>? providerSwitchInProgress = null)
    {
        _resetStore = resetStore;
        _activeEmailProvider = activeEmailProvider;
        _usage = usage;
        _parkedWindowProvider = parkedWindowProvider;
        _anyAutonomousWorkParked = anyAutonomousWorkParked;
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _providerSwitchInProgress = providerSwitchInProgress ?? (static () => false);
        _timer = timerFactory.Create(TimeSpan.FromSeconds(TickSeconds));
        _timer.Tick += OnTick;
    }

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    /// <summary>The host's "request a token refresh" seam. When set, it is requested once per episode on
    /// an auth-classified failed ping, and before every unreadable-reset probe. Null means no
    /// token refresh is requested.</summary>
    public Func<Task>? TokenRefreshPingAsync
    {
        // Volatile access because the host may set the seam from another thread while a tick reads
        // it.
        get => System.Threading.Volatile.Read(ref _tokenRefreshSeam);
        set => System.Threading.Volatile.Write(ref _tokenRefreshSeam, value);
    }

    /// <summary>The host's account-change hook: clear ALL per-episode gate state so a freshly active
    /// account gets an immediate evaluation rather than inheriting the previous account's fired/backoff
    /// state.</summary>
    public void RecomputeForActiveAccount()
    {
        // All gate state is cleared under one lock, so a tick never observes a half-reset gate.
        lock (_stateGate)
        {
            _firedEpisodeKey = null;
            _observedEpisodeKey = null;
            _backoffEpisodeKey = null;
            _nextAttemptAllowedUtc = null;
            _backoffSeconds = 0;
            _resumeAnywayEpisodeKey = null;
            _tokenRefreshEpisodeKey = null;
            // New episode space — the probe lane's clock restarts with it.
            _probeBackoffAccount = null;
            _probeNextAllowedUtc = null;
            _probeBackoffSeconds = 0;
        }
    }

    /// <summary>TEST SEAM: install the token-refresh ping.</summary>
    internal void SetTokenRefreshSeamForTest(Func<Task>? seam) => TokenRefreshPingAsync = seam;

    private void OnTick()
    {
        // A tick that arrives while the previous evaluation is still awaiting a fetch is dropped,
        // not queued, so at most one EvaluateAsync runs at a time. The flag is cleared only in the
        // finally block, so a throwing evaluation cannot wedge the detector.
        if (Interlocked.CompareExchange(ref _ticking, 1, 0) != 0)
        {
            return;
        }

        // The timer callback returns at once; exceptions are logged inside the task, so it never
        // faults. The task is kept only for TestWaitForLastTick.
        _lastTickTask = Task.Run(async () =>
        {
            try
            {
                await EvaluateAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("LIMIT_RESET", "tick error: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _ticking, 0);
            }
        });
    }

    /// <summary>TEST SEAM: join the in-flight tick deterministically so a step assertion can never
    /// race its own gate evaluation.</summary>
    internal void TestWaitForLastTick() => _lastTickTask?.GetAwaiter().GetResult();

    private async Task EvaluateAsync()
    {
        if (!_anyAutonomousWorkParked())
        {
            return;
        }

        var window = _parkedWindowProvider();
        // Any other limit state, including none, is not watched; the tick ends with no signal.
        if (window is not (LimitState.LimitedSession or LimitState.LimitedWeekly))
        {
            // No limit window under watch right now. No signal.
            return;
        }

        // A null email is coalesced to empty, so the episode key and the later account-change
        // checks compare the same value.
        var email = _activeEmailProvider() ?? "";
        var reset = _resetStore.GetResetUtc(email, window);
        if (reset is null)
        {
            // No readable reset instant: probe the account's actual usage on a bounded backoff
            // and fire only off that measurement.
            var probeNow = _utcNow();
            await ProbeForUnreadableWindowAsync(email, window, probeNow).ConfigureAwait(false);
            return;
        }

        var episodeKey = EpisodeKey(email, reset.Value, window);
        var now = _utcNow();

        // The reset-instant observation is logged ONCE when an episode key first resolves, never per tick
        // while gated.
        bool newEpisode;
        lock (_stateGate)
        {
            // The key carries the reset instant, so a moved reset time counts as a new episode and
            // restarts the gate. _firedEpisodeKey is not cleared here; it simply stops matching
            // the new key.
            newEpisode = _observedEpisodeKey != episodeKey;
            if (newEpisode)
            {
                _observedEpisodeKey = episodeKey;
                // New episode: a fresh reset instant starts on a clean gate.
                _backoffEpisodeKey = null;
                _nextAttemptAllowedUtc = null;
                _backoffSeconds = 0;
                _resumeAnywayEpisodeKey = null;
                _tokenRefreshEpisodeKey = null;
            }
        }
        if (newEpisode)
        {
            CoreDiagnostics.Log(
                "LIMIT_RESET",
                $"scheduled reset observed — account={Describe(email)} window={window} resetUtc={reset.Value:o}");
        }

        lock (_stateGate)
        {
            // The order matters. A spent episode is checked first, then the reset instant, and
            // only then the failure backoff, which is consulted only for the same episode.
            if (_firedEpisodeKey == episodeKey)
            {
                return; // fire-once: the episode's resume-worthy signal is already spent
            }
            if (now < reset.Value)
            {
                return; // the reset instant has not passed yet — nothing to verify
            }
            if (_backoffEpisodeKey == episodeKey && _nextAttemptAllowedUtc is { } allowed && now < allowed)
            {
                return; // inside the time-gate backoff after a failed attempt
            }
        }

        // A plain usage-endpoint 429 remains an ordinary backoff even when the reset timestamp has
        // elapsed: wait out the endpoint's own suppression deadline, raising one resume-anyway signal
        // per episode.
        var suppressedUntil = SafeReadDeadline();
        // Only the gate deadline is set here; _backoffSeconds is left alone. The not-resumed
        // signal is raised once per episode however many ticks stay suppressed.
        if (suppressedUntil is { } suppressedDeadline && now < suppressedDeadline)
        {
            var resumeAnywayNow = false;
            lock (_stateGate)
            {
                _backoffEpisodeKey = episodeKey;
                _nextAttemptAllowedUtc = suppressedDeadline;
                if (_resumeAnywayEpisodeKey != episodeKey)
                {
                    _resumeAnywayEpisodeKey = episodeKey;
                    resumeAnywayNow = true;
                }
            }
            CoreDiagnostics.Log(
                "LIMIT_RESET",
                $"attempt suppressed — cause=usage-endpoint-429 account={Describe(email)} window={window} resetUtc={reset.Value:o} endpointRateLimitedUntil={suppressedDeadline:o} nextAttempt={suppressedDeadline:o} resumeAnyway={resumeAnywayNow}");
            if (resumeAnywayNow)
            {
                RaiseResetElapsed(new ResetElapsedSignal(false, email, reset.Value, window));
            }
            return;
        }

        CoreDiagnostics.Log(
            "LIMIT_RESET",
            $"attempt fired — account={Describe(email)} window={window} resetUtc={reset.Value:o}");

        // Both stamps are captured before the fetch. Success then means the success stamp moved
        // past the captured one; when no earlier success existed, any stamp counts.
        var before = _usage.LastSuccessfulFetchUtc;
        var evaluatedBefore = SafeReadEvaluated();
        var pingThrew = false;
        bool probeSucceeded;
        try
        {
            await _usage.RefreshAsync().ConfigureAwait(false);
            // A single fetch whose success stamp advances is the evidence.
            probeSucceeded = _usage.LastSuccessfulFetchUtc is { } after
                && (before is null || after > before.Value);
        }
        catch (Exception ex)
        {
            probeSucceeded = false;
            pingThrew = true;
            CoreDiagnostics.Log("LIMIT_RESET", "ping threw: " + ex.Message);
        }
        // A late pass can otherwise carry a moved-on account's outcome under THIS episode key.
        if ((_activeEmailProvider() ?? "") != email)
        {
            CoreDiagnostics.Log(
                "LIMIT_RESET",
                "active account changed during the ping (was " + Describe(email) + ") — dropping this episode's outcome");
            return;
        }
        var holdOffSeconds = 0;
        DateTime? nextAttempt = null;
        // One token-refresh request per episode on an auth-classified failure.
        var requestTokenRefresh = false;
        var attemptedAt = _utcNow();
        // Classify the failed pass: endpoint-429, auth, or other. NOT-ATTEMPTED is a first-class cause:
        // the fetch's evaluation stamp did not advance, so no request was sent.
        var cause = PingFailureCause.Other;
        DateTime? endpointDeadline = null;
        if (!probeSucceeded)
        {
            // Only a pass proven not to have sent a request counts as not-attempted. Both
            // evaluation stamps must be readable, and the after stamp must not be later than the
            // before stamp. If either read yields null, the pass goes to ClassifyFailure instead.
            // NotAttempted falls to the default arm below, so it doubles the backoff.
            var notAttempted = !pingThrew
                && evaluatedBefore is { } evBefore && (SafeReadEvaluated() is { } evAfter && evAfter <= evBefore);
            if (notAttempted)
            {
                cause = PingFailureCause.NotAttempted;
            }
            else
            {
                (cause, endpointDeadline) = ClassifyFailure(attemptedAt);
            }
        }
        // The seam is read once so that the value tested inside the lock is the same one invoked
        // after it, even if the host swaps it meanwhile.
        var tokenRefreshPing = TokenRefreshPingAsync;
        lock (_stateGate)
        {
            if (probeSucceeded)
            {
                _firedEpisodeKey = episodeKey;
                _backoffEpisodeKey = null;
                _nextAttemptAllowedUtc = null;
                _backoffSeconds = 0;
            }
            else
            {
                _backoffEpisodeKey = episodeKey;
                switch (cause)
                {
                    case PingFailureCause.EndpointRateLimited:
                        // A plain 429: the endpoint's own deadline (or the current/base backoff),
                        // never the doubling.
                        _nextAttemptAllowedUtc = endpointDeadline is { } endpointUntil && endpointUntil > attemptedAt
                            ? endpointUntil
                            : attemptedAt.AddSeconds(_backoffSeconds <= 0 ? InitialBackoffSeconds : _backoffSeconds);
                        break;
                    // The guard needs a wired seam and an episode that has not yet had its
                    // refresh. A second auth failure in the same episode, or an auth failure with
                    // no seam, falls to the doubling default.
                    case PingFailureCause.Auth when tokenRefreshPing is not null && _tokenRefreshEpisodeKey != episodeKey:
                        // The credential face: one token-refresh request per episode, retried after
                        // the current backoff without doubling it.
                        _tokenRefreshEpisodeKey = episodeKey;
                        requestTokenRefresh = true;
                        var tokenOnlyWait = _backoffSeconds <= 0 ? InitialBackoffSeconds : _backoffSeconds;
                        _nextAttemptAllowedUtc = attemptedAt.AddSeconds(tokenOnlyWait);
                        break;
                    default:
                        // Doubling from 60 runs 60, 120, 240, 480, 960, then 1920 is capped to
                        // 1800, and 1800 stays. The 429 and token-refresh arms read this value but
                        // never change it.
                        _backoffSeconds = _backoffSeconds <= 0
                            ? InitialBackoffSeconds
                            : Math.Min(_backoffSeconds * 2, MaxBackoffSeconds); // monotone whole seconds, capped
                        _nextAttemptAllowedUtc = attemptedAt.AddSeconds(_backoffSeconds);
                        break;
                }
                nextAttempt = _nextAttemptAllowedUtc;
                // The log shows the wait in whole seconds, never negative, measured from the
                // attempt time rather than the tick time.
                holdOffSeconds = nextAttempt is { } nextAttemptUtc
                    ? Math.Max(0, (int)Math.Round((nextAttemptUtc - attemptedAt).TotalSeconds))
                    : 0;
            }
        }
        if (probeSucceeded)
        {
            CoreDiagnostics.Log(
                "LIMIT_RESET",
                "ping success — cause=success account=" + Describe(email) + " resume signalled");
            // Raised outside the lock so a listener that re-enters the detector cannot deadlock on
            // _stateGate.
            RaiseResetElapsed(new ResetElapsedSignal(true, email, reset.Value, window));
        }
        else
        {
            // The failure side runs OUTSIDE the gate lock — a token-refresh handler is never run under a lock.
            if (requestTokenRefresh)
            {
                await InvokeTokenRefreshSeam(tokenRefreshPing).ConfigureAwait(false);
            }
            CoreDiagnostics.Log(
                "LIMIT_RESET",
                $"ping failure — cause={CauseTag(cause)} holdOff={holdOffSeconds}s nextAttempt={nextAttempt:o} tokenRefreshRequested={requestTokenRefresh} (resume-anyway)");
            // A failed ping still raises a signal, with resume false, so subscribers learn the
            // reset passed without a confirmed fetch.
            RaiseResetElapsed(new ResetElapsedSignal(false, email, reset.Value, window));
        }
    }

    /// <summary>The bounded unreadable-reset PROBE lane: with no readable reset instant the detector
    /// MEASURES the account's actual usage. Gates, all logged: the endpoint's own suppression deadline,
    /// no probe while a provider/account switch is in progress, and a <b>probe backoff</b> (whole
    /// seconds, doubling 600→3600, account-keyed). A probe failure backs off further and signals NOTHING;
    /// a clean fetch raises the resume-worthy signal.</summary>
    private async Task ProbeForUnreadableWindowAsync(string email, LimitState window, DateTime now)
    {
        // Observe the endpoint's suppression deadline BEFORE consulting probe timing, so the probe
        // timer never outlives the endpoint fact.
        var endpointDeadline = SafeReadDeadline();
        // An endpoint deadline overrides the probe timer for this account, but the probe backoff
        // length is not advanced.
        if (endpointDeadline is { } endpointUntil && now < endpointUntil)
        {
            lock (_stateGate)
            {
                _probeBackoffAccount = email;
                _probeNextAllowedUtc = endpointUntil;
            }
            CoreDiagnostics.Log(
                "LIMIT_RESET",
                $"probe suppressed — cause=usage-endpoint-429 account={Describe(email)} window={window} endpointRateLimitedUntil={endpointUntil:o} nextProbe={endpointUntil:o}");
            return;
        }
        // Nothing is written to the gate here, so the next tick after the switch ends can probe at
        // once.
        if (_providerSwitchInProgress())
        {
            CoreDiagnostics.Log(
                "LIMIT_RESET",
                $"probe skipped — provider/account switch in progress account={Describe(email)} window={window}");
            return;
        }
        lock (_stateGate)
        {
            // The backoff binds only to the account that set it; a different active account probes
            // immediately.
            if (_probeBackoffAccount == email
                && _probeNextAllowedUtc is { } nextAllowedUtc && now < nextAllowedUtc)
            {
                return; // inside the probe backoff
            }
        }

        CoreDiagnostics.Log(
            "LIMIT_RESET",
            $"probe fired — account={Describe(email)} window={window}");
        // Request the host's token refresh first, when one is wired.
        if (TokenRefreshPingAsync is { } seam)
        {
            await InvokeTokenRefreshSeam(seam).ConfigureAwait(false);
        }
        // The probe rides the real fetch path.
        var probeThrew = false;
        try
        {
            await _usage.RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            probeThrew = true;
            CoreDiagnostics.Log("LIMIT_RESET", "probe threw: " + ex.Message);
        }
        if ((_activeEmailProvider() ?? "") != email)
        {
            CoreDiagnostics.Log(
                "LIMIT_RESET",
                "active account changed during the probe (was " + Describe(email) + ") — dropping this probe's outcome");
            return;
        }
        var finishedAt = _utcNow();
        var clean = !probeThrew && SafeProbeSucceeded();
        int backoffWhole;
        DateTime nextProbe;
        lock (_stateGate)
        {
            _probeBackoffAccount = email;
            // The probe backoff advances on a clean fetch as well as a failed one, and this lane
            // has no fire-once key. This gate is the only thing keeping a clean, still-unreadable
            // reset from signalling every 45s tick. Sequence: 600, 1200, 2400, 3600, then 3600
            // stays.
            _probeBackoffSeconds = _probeBackoffSeconds <= 0
                ? InitialProbeBackoffSeconds
                : Math.Min(_probeBackoffSeconds * 2, MaxProbeBackoffSeconds);
            _probeNextAllowedUtc = finishedAt.AddSeconds(_probeBackoffSeconds);
            backoffWhole = _probeBackoffSeconds;
            nextProbe = _probeNextAllowedUtc.Value;
        }
        if (clean)
        {
            // Report the store's reset instant if one has become readable, else the current time.
            var measuredAt = _resetStore.GetResetUtc(email, window) ?? _utcNow();
            CoreDiagnostics.Log(
                "LIMIT_RESET",
                $"probe clean fetch — account={Describe(email)} window={window} resetUtc={measuredAt:o} holdOff={backoffWhole}s nextProbe={nextProbe:o} resume signalled");
            RaiseResetElapsed(new ResetElapsedSignal(true, email, measuredAt, window));
        }
        else
        {
            CoreDiagnostics.Log(
                "LIMIT_RESET",
                $"probe failure — account={Describe(email)} window={window} holdOff={backoffWhole}s nextProbe={nextProbe:o} (no signal)");
        }
    }

    /// <summary>The probe's success test: the last fetch carries no error.</summary>
    private bool SafeProbeSucceeded()
    {
        try
        {
            // Unlike the main lane, no stamp comparison is made. Any fetch that ends with no
            // recorded error counts as clean.
            return _usage.LastFetchError == UsageFetchError.None;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("LIMIT_RESET", "probe fetch-error read threw: " + ex.Message);
            return false;
        }
    }

    private DateTime? SafeReadDeadline()
    {
        try
        {
            return _usage.RateLimitedUntilUtc;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("LIMIT_RESET", "deadline read threw: " + ex.Message);
            return null;
        }
    }

    private DateTime? SafeReadEvaluated()
    {
        try { return _usage.LastFetchEvaluatedUtc; }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("LIMIT_RESET", "attempt-stamp read threw: " + ex.Message);
            return null;
        }
    }

    /// <summary>Conservative failed-pass classifier. A rate-limit deadline still ahead of the attempt is
    /// EndpointRateLimited; an auth error is Auth; unknown shapes stay Other (the doubling backoff).</summary>
    private (PingFailureCause Cause, DateTime? Deadline) ClassifyFailure(DateTime attemptedAt)
    {
        try
        {
            var deadline = _usage.RateLimitedUntilUtc;
            // A deadline at or before the attempt time is stale and does not make the failure a
            // rate limit.
            if (deadline is { } until && attemptedAt < until)
            {
                return (PingFailureCause.EndpointRateLimited, until);
            }
            return _usage.LastFetchError is UsageFetchError.Auth or UsageFetchError.AuthAwaitingFirstRequest
                ? (PingFailureCause.Auth, null)
                : (PingFailureCause.Other, null);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("LIMIT_RESET", "classify threw: " + ex.Message);
            return (PingFailureCause.Other, null);
        }
    }

    private static async Task InvokeTokenRefreshSeam(Func<Task>? seam)
    {
        if (seam is null)
        {
            return;
        }
        try
        {
            await seam().ConfigureAwait(false);
            CoreDiagnostics.Log("LIMIT_RESET", "token refresh requested");
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("LIMIT_RESET", "token refresh seam threw: " + ex.Message);
        }
    }

    private static string CauseTag(PingFailureCause cause) => cause switch
    {
        PingFailureCause.EndpointRateLimited => "usage-endpoint-429",
        PingFailureCause.Auth => "auth",
        PingFailureCause.NotAttempted => "not-attempted",
        _ => "other",
    };

    /// <summary>Raise BOTH subscriber lanes, orchestrated first, with per-subscriber isolation — a
    /// throwing listener is logged and doesn't starve the rest or kill the timer.</summary>
    private void RaiseResetElapsed(ResetElapsedSignal signal)
    {
        // The orchestrated lane is always raised before the existing lane.
        FanOutLane(OnResetElapsedOrchestrated, signal);
        FanOutLane(OnResetElapsed, signal);
    }

    private static void FanOutLane(Action<ResetElapsedSignal>? lane, ResetElapsedSignal signal)
    {
        if (lane is not { } sub)
        {
            return;
        }
        // Each listener is invoked separately so one throwing listener does not skip the rest of
        // its lane.
        foreach (Action<ResetElapsedSignal> listener in sub.GetInvocationList())
        {
            try
            {
                listener(signal);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("LIMIT_RESET", "subscriber threw: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The round-trip "o" format keeps sub-second and kind information, so distinct reset instants
    /// never collapse into one key.
    /// </summary>
    private static string EpisodeKey(string email, DateTime resetUtc, LimitState window) =>
        $"{email}|{resetUtc:o}|{window}";

    /// <summary>
    /// An empty email, which includes one coalesced from null, is logged as "(legacy)".
    /// </summary>
    private static string Describe(string email) =>
        email.Length == 0 ? "(legacy)" : email;

    private enum PingFailureCause
    {
        EndpointRateLimited,
        Auth,
        Other,
        NotAttempted,
    }
}

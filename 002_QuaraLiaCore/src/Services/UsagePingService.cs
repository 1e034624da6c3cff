using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Drives background usage discovery. It keeps a small, bounded ping loop alive
/// while the usage data shows dashes: a pre-check shortly after startup, then a
/// re-evaluation every ~15 min. On a failure it backs off exponentially (1, 2, 4, ...
/// minutes, capped at <see cref="MaxBackoffMinutes"/>) and goes silent after
/// <see cref="MaxFailedAttempts"/> consecutive failures, resuming only after
/// <see cref="Reset"/>.
///
/// The <i>decision</i> of whether a ping should happen is the pure
/// <see cref="UsagePingClassifier"/>; this class is only the timer / backoff / overlap
/// plumbing around it.
/// </summary>
public sealed class UsagePingService
{
    /// <summary>Delay before the first (cheap-if-skipped) pre-check after startup.</summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Re-evaluation interval while data is dashes, and the interval restored
    /// after a ping that no longer leaves the data at dashes.
    /// </summary>
    private static readonly TimeSpan ReEvalInterval = TimeSpan.FromMinutes(15);

    /// <summary>Upper bound on the failure backoff delay.</summary>
    private const double MaxBackoffMinutes = 30;

    /// <summary>Consecutive failures allowed before the loop goes silent.</summary>
    private const int MaxFailedAttempts = 5;

    /// <summary>Anti-hammer floor: no ping within 60 s of the previous attempt's start.</summary>
    private static readonly TimeSpan MinPingInterval = TimeSpan.FromMinutes(1);

    private readonly IUiDispatcher _ui;
    private readonly IPeriodicTimerFactory _timerFactory;
    private readonly AppSettings _settings;
    private readonly Func<UsagePingInputs> _readInputs;
    private readonly Func<CancellationToken, Task<bool>> _executePing;
    private readonly Func<Task> _refreshUsage;
    private readonly Func<DateTime> _nowUtc;
    private readonly Func<bool> _firstFetchPending;
    private IPeriodicTimer? _initialTimer;
    private IPeriodicTimer? _reEvalTimer;
    private int _pingInFlight;          // 0/1 single-flight (Interlocked)
    private DateTime? _lastAttemptUtc;  // UI thread only
    private int _failureCount;          // UI thread only

    /// <summary>
    /// True while a provider switch is in flight; no new ping starts while this
    /// returns true. Null means no switch is ever reported.
    /// </summary>
    public Func<bool>? IsSwitchingProvider { get; set; }

    /// <summary>True once the loop has parked after too many consecutive failures; cleared by <see cref="Reset"/>.</summary>
    private bool _parked;

    /// <summary>
    /// Incremented on every Stop/Reset that supersedes an <i>in-flight</i> ping.
    /// An in-flight ping carries its generation across its awaits and applies its
    /// backoff or backoff reset ONLY if the captured generation still matches —
    /// otherwise its outcome is dropped silently.
    /// </summary>
    private int _pingGeneration;

    private CancellationTokenSource _pingCts = new CancellationTokenSource();

    /// <summary>UI/test plumbing — not a supported public API. Use <see cref="Create"/>.</summary>
    internal UsagePingService(
        IUiDispatcher ui,
        IPeriodicTimerFactory timerFactory,
        AppSettings settings,
        Func<UsagePingInputs> readInputs,
        Func<CancellationToken, Task<bool>> executePing,
        Func<Task> refreshUsage,
        Func<DateTime>? nowUtc = null,
        Func<bool>? firstFetchPending = null)
    {
        _ui = ui;
        _timerFactory = timerFactory;
        _settings = settings;
        _readInputs = readInputs;
        _executePing = executePing;
        _refreshUsage = refreshUsage;
        _nowUtc = nowUtc ?? (() => DateTime.UtcNow);
        // With no callback, the first fetch never counts as pending, so the inconclusive branch is
        // never taken.
        _firstFetchPending = firstFetchPending ?? (() => false);
    }

    /// <summary>Production factory: wires the real <see cref="UsageService"/> state/refresh and ping.</summary>
    public static UsagePingService Create(AppSettings settings, UsageService usage, IUsagePingExecutor pingExecutor)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(usage);
        ArgumentNullException.ThrowIfNull(pingExecutor);
        return new UsagePingService(
            usage.Ui,
            usage.TimerFactory,
            settings,
            readInputs: () => BuildInputs(usage),
            executePing: pingExecutor.ExecuteAsync,
            refreshUsage: usage.RefreshUsageIfStaleOrMissingAsync);
    }

    /// <summary>
    /// Builds the classifier inputs from the current usage + token state. The
    /// tokens file is re-read per pre-check — a token refreshed in the background
    /// is picked up on the next tick — and the usage snapshot is already in memory.
    /// </summary>
    private static UsagePingInputs BuildInputs(UsageService usage)
    {
        var snapshot = usage.ActiveSnapshot;
        var tokenState = UsageTokenState.Read(UsageTokenState.CredentialsPath, DateTime.UtcNow);
        // Counts as fresh only when usage is loaded and the last fetch had no error.
        var isFresh = usage.IsLoaded && snapshot.LastError == UsageFetchError.None;
        // Server errors are treated the same as rate-limited answers.
        var isRateLimited = usage.IsRateLimited
                            || snapshot.LastError is UsageFetchError.RateLimitedWithDeadline or UsageFetchError.RateLimitedNoDeadline or UsageFetchError.HttpServer5xx;
        var isAuth = snapshot.LastError is UsageFetchError.Auth or UsageFetchError.AuthAwaitingFirstRequest;
        return new UsagePingInputs
        {
            HasFreshData = isFresh,
            IsRateLimitedAnswer = isRateLimited,
            AuthErrorObserved = isAuth,
            HasRefreshToken = tokenState.HasRefreshToken,
            AccessTokenExpired = tokenState.AccessTokenExpired
        };
    }

    /// <summary>Begins scheduling: a cheap pre-check shortly after startup, and a re-evaluation every ~15 min while data stays dashes.</summary>
    public void Start()
    {
        if (_settings.DisableBackgroundUsagePing)
        {
            CoreDiagnostics.Log("USAGE_PING", "disabled via DisableBackgroundUsagePing — not scheduling");
            return;
        }
        MarshalToUi(() => ScheduleTimers(includeInitial: true));
    }

    /// <summary>Stops all scheduling and cancels any active ping loop; later ticks skip.</summary>
    public void Stop()
    {
        MarshalToUi(() => { StopTimers(); SupersedeInFlightPing(); });
    }

    /// <summary>Clears the failure state and restarts scheduling (fires now if <paramref name="fireImmediately"/>).</summary>
    public void Reset(bool fireImmediately = false)
    {
        MarshalToUi(() =>
        {
            _failureCount = 0;
            _lastAttemptUtc = null;
            _parked = false;           // allow pinging again
            // Also supersede any still-in-flight ping: its outcome is stale and
            // must not arm backoff after the reset.
            SupersedeInFlightPing();
            // Reset honours the disable setting: it stops the timers instead of scheduling them.
            if (_settings.DisableBackgroundUsagePing)
            {
                StopTimers();
                return;
            }
            ScheduleTimers(includeInitial: false);
            // Runs only after the failure state was cleared above. All OnTrigger checks still
            // apply.
            if (fireImmediately) OnTrigger();
        });
    }

    /// <summary>
    /// Requests a ping now. The usual pre-checks (parked, provider switch,
    /// classifier, anti-hammer floor, single-flight) still apply.
    /// </summary>
    public void RequestImmediatePing()
    {
        MarshalToUi(() =>
        {
            if (_settings.DisableBackgroundUsagePing)
            {
                CoreDiagnostics.Log("USAGE_PING", "on-demand ping ignored — disabled via DisableBackgroundUsagePing");
                return;
            }
            CoreDiagnostics.Log("USAGE_PING", "on-demand ping requested by the reset trigger");
            OnTrigger();
        });
    }

    private void ScheduleTimers(bool includeInitial)
    {
        // The null checks keep repeated Start or Reset calls from creating a second timer or
        // subscribing OnTrigger twice.
        if (includeInitial && _initialTimer == null)
        {
            _initialTimer = _timerFactory.Create(InitialDelay);
            // One-shot: the initial timer stops itself on its first tick.
            _initialTimer.Tick += () => { _initialTimer?.Stop(); OnTrigger(); };
        }
        if (_reEvalTimer == null)
        {
            _reEvalTimer = _timerFactory.Create(ReEvalInterval);
            _reEvalTimer.Tick += OnTrigger;
        }
        // Restores the base interval, since a backoff may have changed it and Reset reuses the
        // existing timer.
        _reEvalTimer.Interval = ReEvalInterval;
        _reEvalTimer.Start();
        if (includeInitial) _initialTimer?.Start();
    }

    private void StopTimers()
    {
        _initialTimer?.Stop();
        _reEvalTimer?.Stop();
    }

    /// <summary>
    /// Bumps <see cref="_pingGeneration"/> so that any in-flight ping's outcome lands
    /// as "superseded" and does not reschedule, and cancels <see cref="_pingCts"/> so
    /// the awaited task can stop at its next checkpoint.
    /// </summary>
    private void SupersedeInFlightPing()
    {
        // Cancel and dispose the current token source and create a fresh one
        // for the next ping.
        Interlocked.Increment(ref _pingGeneration);
        try
        {
            // Cancel can throw if a callback registered on the token throws.
            _pingCts.Cancel();
        }
        catch
        {
            // Rare, fine to skip: the generation bump above is the guarantee that matters.
        }
        _pingCts.Dispose();
        // A fresh source gives the next ping a token that is not already cancelled.
        _pingCts = new CancellationTokenSource();
    }

    /// <summary>
    /// Timer tick / immediate request handler (UI thread). Bails quietly when
    /// parked, while a provider switch is in flight, when the classifier does not
    /// ask for a ping, inside the anti-hammer floor of the previous attempt's
    /// start, or while another ping is still in flight (single-flight via
    /// <c>Interlocked.CompareExchange</c> on a 0/1 flag). Otherwise starts one ping.
    /// </summary>
    private void OnTrigger()
    {
        // Keeps an exception from the input reader, the classifier or the switch check from
        // escaping the timer tick handler.
        try
        {
        if (_parked) return;
        // Defer (no ping, no backoff) while a provider switch is in flight.
        // Skipping here also keeps the anti-hammer floor clock untouched.
        if (IsSwitchingProvider?.Invoke() == true) return;

        var decision = UsagePingClassifier.Classify(_readInputs());
        if (decision != UsagePingDecision.NeedsPing)
            return;

        // Reset clears the last attempt, so a Reset with fireImmediately is never held back by the
        // floor.
        if (_lastAttemptUtc is { } last && _nowUtc() - last < MinPingInterval)
            return;

        // The flag only goes from 0 to 1. If a ping is already in flight, this trigger is dropped
        // and does not queue.
        if (Interlocked.CompareExchange(ref _pingInFlight, 1, 0) != 0)
            return;

        // Stamped before the ping runs, so the one-minute floor counts from the attempt's start,
        // and a failed attempt also counts.
        _lastAttemptUtc = _nowUtc();
        // Captured on the UI thread together with the current token, so both belong to the same
        // generation.
        var generation = _pingGeneration;   // UI thread; compared after the awaits
                // Not awaited, so the tick handler returns at once. The single-flight flag, not
                // the caller, keeps a second ping from starting until this one finishes.
                RunPingAsync(generation, _pingCts.Token);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_PING_TRIGGER_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Runs one ping, refreshes usage and, if the data still shows dashes, arms the
    /// next backoff step; otherwise resets the backoff. Every UI mutation is
    /// re-posted through <see cref="MarshalToUi"/> and dropped silently if
    /// <c>_pingGeneration</c> moved on in the meantime (a Stop/Reset).
    /// </summary>
    private async Task RunPingAsync(int generation, CancellationToken ct)
    {
        bool executed;
        try
        {
            // ConfigureAwait(false) lets the rest of this method run off the UI thread. That is
            // why every state change is posted through MarshalToUi and the generation is read with
            // Volatile.Read.
            executed = await _executePing(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_PING_EXEC_ERROR", ex.Message);
            executed = false;
            // Fall through: treat as a soft failure → backoff.
        }
        finally
        {
            // Released in finally, before the generation check, so a ping that was superseded or
            // threw still frees the slot. Otherwise no later ping could ever start.
            Interlocked.Exchange(ref _pingInFlight, 0);
        }

        // Checked early so a superseded ping skips the usage refresh. The UI-thread handlers check
        // the generation again, because a Stop or Reset can land between this check and the posted
        // action.
        if (generation != Volatile.Read(ref _pingGeneration))
            return;

        try
        {
            if (!executed)
            {
                MarshalToUi(() => ApplyBackoffIfCurrent(generation));
                return;
            }

            // A done ping is not collected data: while the first fetch is still
            // pending the outcome is inconclusive — no backoff either way.
            if (_firstFetchPending())
            {
                MarshalToUi(() => ResetBackoffStateIfCurrent(generation));
                return;
            }

            // A failed refresh is only logged. The reclassification below decides the outcome.
            try { await _refreshUsage().ConfigureAwait(false); }
            catch (Exception ex) { CoreDiagnostics.Log("USAGE_PING_REFRESH_ERROR", ex.Message); }

            if (generation != Volatile.Read(ref _pingGeneration))
                return;
            UsagePingDecision recheck;
            // A classifier that throws counts as still needing a ping, which arms backoff.
            try { recheck = UsagePingClassifier.Classify(_readInputs()); }
            catch { recheck = UsagePingDecision.NeedsPing; }

            // AwaitingFirstFetch after a completed ping counts as a failure here, unlike the
            // pending-first-fetch branch above.
            if (recheck is UsagePingDecision.NeedsPing or UsagePingDecision.AwaitingFirstFetch)
            {
                MarshalToUi(() => ApplyBackoffIfCurrent(generation));
            }
            else
            {
                MarshalToUi(() => ResetBackoffStateIfCurrent(generation));
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_PING_POST_ERROR", ex.Message);
        }
    }

    private void ApplyBackoffIfCurrent(int generation)
    {
        if (generation != _pingGeneration) return;
        ApplyBackoff();
    }

    private void ResetBackoffStateIfCurrent(int generation)
    {
        if (generation != _pingGeneration) return;
        ResetBackoffState();
    }

    /// <summary>
    /// Still dashes after a ping: grow the backoff timer —
    /// 1 → 2 → 4 → 8 min
    /// capped at <see cref="MaxBackoffMinutes"/> — and go silent (stop the
    /// timers) after <see cref="MaxFailedAttempts"/> consecutive failures.
    /// </summary>
    private void ApplyBackoff()
    {
        _failureCount++;
        // Parking stops the timers, and OnTrigger also returns early while parked, so an on-demand
        // request cannot ping either. Only Reset clears it.
        if (_failureCount >= MaxFailedAttempts)
        {
            _parked = true;           // cleared again by Reset
            StopTimers();
            CoreDiagnostics.Log("USAGE_PING_PARKED", $"stopped after {_failureCount} consecutive failures");
            return;
        }

        // The delay is 2^(failures-1) minutes: failure 1 gives 1 min, 2 gives 2, 3 gives 4 and 4
        // gives 8. The fifth failure parks the loop above and never gets here.
        var delayMinutes = Math.Min(Math.Pow(2, _failureCount - 1), MaxBackoffMinutes);
        if (_reEvalTimer is { } timer)
        {
            timer.Interval = TimeSpan.FromMinutes(delayMinutes);
            // The timer may have been stopped, so it is started again to make the new interval
            // take effect.
            if (!timer.IsEnabled) timer.Start();
        }
        CoreDiagnostics.Log("USAGE_PING_BACKOFF", $"attempt={_failureCount} nextInMin={delayMinutes}");
    }

    /// <summary>No longer dashes (or inconclusive) after a ping: back to the base re-evaluation interval.</summary>
    private void ResetBackoffState()
    {
        _failureCount = 0;
        if (_reEvalTimer is { } timer)
        {
            timer.Interval = ReEvalInterval;
            if (!timer.IsEnabled) timer.Start();
        }
    }

    private void MarshalToUi(Action action)
    {
        // Runs inline when already on the UI thread, so calls made there take effect
        // synchronously. Otherwise the action is posted.
        if (_ui.CheckAccess()) action();
        else _ui.Post(action);
    }
}

using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Polls api.anthropic.com/api/oauth/usage to show session/weekly limits.
/// Caches status locally so it keeps showing when offline or rate limited.
/// </summary>
public class UsageService : IUsageReadModel, IAccountResetStore
{
    /// <summary>
    /// Read on every fetch through the token provider, and once at start for the expiry diagnostic.
    /// </summary>
    private static readonly string CredentialsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", ".credentials.json");
    private static readonly string CachePath = Path.Combine(AppPaths.StateRoot, "QuaraLia", "usage-cache.json");
    /// <summary>
    /// One shared client for every fetch; PooledConnectionLifetime recycles connections so a
    /// long-lived client picks up DNS changes. A 10s timeout surfaces as TaskCanceledException,
    /// which the fetch counts as a network failure.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) })
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>Default poll interval — also the floor for the 429 fallback backoff.</summary>
    private const int DefaultPollSeconds = 900;
    /// <summary>Ceiling for any polling interval (30 minutes).</summary>
    private const int MaxPollSeconds = 1800;
    /// <summary>Floor for the Fixed mode interval (5 minutes).</summary>
    private const int MinPollSeconds = 300;
    /// <summary>
    /// Account sections in the cache older than this are ignored on load; the durable section is
    /// read regardless of age.
    /// </summary>
    private const int CacheMaxMinutes = 20;
    private const int FirstFetchDelaySeconds = 70;
    /// <summary>
    /// Grace period added to a 429's retry-after: the poller waits this long past the endpoint's
    /// own deadline before its next attempt.
    /// </summary>
    private const int RateLimitRetryGraceSeconds = 10;
    /// <summary>
    /// Minimum gap between fetch attempts caused by a user click — just above the endpoint's
    /// ~60s per-route rate-limit window.
    /// </summary>
    private const int ForceRefreshCooldownSeconds = 61;
    /// <summary>
    /// Automatic triggers (first Claude request of a panel session) still share the endpoint's
    /// rate-limit window. Without this guard, repeated runtime restarts in one session can produce
    /// a stream of probes against an already-limited endpoint.
    /// </summary>
    private const int AutoTriggerCooldownSeconds = 63;

    // 5-hour session and 7-day weekly windows; a snapshot older than its window no longer
    // describes that window's reset.
    private static readonly TimeSpan SessionWindowLength = TimeSpan.FromHours(5);
    private static readonly TimeSpan WeeklyWindowLength = TimeSpan.FromDays(7);

    private readonly IUiDispatcher _ui;
    private readonly IPeriodicTimerFactory _timerFactory;
    private readonly IPeriodicTimer _pollTimer;
    private readonly IPeriodicTimer _countdownTimer;
    private IPeriodicTimer? _firstFetchTimer;
    /// <summary>
    /// Assigned and checked only in Start.
    /// </summary>
    private string? _accessToken;
    private int _credentialPollCount;
    /// <summary>
    /// 0/1 flag so the raw response body is logged at most once per process.
    /// </summary>
    private int _rawLogged;
    /// <summary>
    /// 0/1 single-flight flag. Whoever sets it with CompareExchange owns the fetch and is the only
    /// one to clear it.
    /// </summary>
    private int _fetching;
    private int _baseIntervalSeconds = DefaultPollSeconds;
    /// <summary>
    /// Kept as ticks so Interlocked can read and write it atomically; 0 means no deadline.
    /// </summary>
    private long _rateLimitedUntilTicks;
    private long _lastSuccessfulFetchTicks;
    private DateTime? _lastFetchAttemptUtc;
    private long _lastFetchEvaluatedTicks;
    /// <summary>
    /// Stamped on missing-token probes and on every non-429 outcome; it drives only the
    /// automatic-trigger cooldown.
    /// </summary>
    private long _lastUsageAttemptTicks;
    private DateTime? _clickCooldownNoticeUntilUtc;
    private DateTime? _firstFetchScheduledUtc;

    // Populated via Configure() so internal poll-interval stretch/reset can persist.
    private AppSettings? _appSettings;
    private SettingsService? _settingsService;

    /// <summary>
    /// Volatile because timer callbacks and UI code both read it.
    /// </summary>
    private volatile string? _activeEmail;
    private string? _lastAnnouncedEmail;
    private string? _previousActiveEmail;
    /// <summary>
    /// Disk key for the anonymous snapshot, whose in-memory key is the empty string; load maps it
    /// back to the empty string.
    /// </summary>
    private const string LegacyCacheKey = "__legacy__";

    // Per-account snapshot store (keyed by Claude email, "" = anonymous/unattributed).
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, UsageAccountSnapshot> _snapshots
        = new(StringComparer.OrdinalIgnoreCase);

    // Test seams. Null in production — the constructor wires the concrete implementations.
    private readonly Func<string?> _tokenProvider;
    private readonly Func<string?, UsageAccountSnapshot, Task<FetchOutcome>> _fetch;
    private readonly Action<string> _cacheWriter;
    private readonly Func<string?> _cacheReader;

    /// <summary>
    /// True while Claude traffic has been observed this session — lets a missing credential read
    /// as "Claude is running but not logged in" instead of the startup-only "not logged in" state.
    /// </summary>
    private volatile bool _hasSentClaudeRequest;

    /// <summary>
    /// Panel-owned identity provider. Null means the global cache key is the identity. A panel
    /// registers this only after its AttachedEmail is safe for account-scoped limits, making this
    /// service a read consumer of attribution instead of a parallel resolver.
    /// </summary>
    public Func<string?>? ActiveEmailProvider { get; set; }

    /// <summary>
    /// Runtime-switch fence. Reads keep their LKG while this is true; the panel sets it around the
    /// replace pipeline and clears it after synchronizing the service's identity.
    /// </summary>
    public Func<bool>? IsSwitchingProvider { get; set; }

    /// <summary>Convenience accessor for the currently active account's utilization.</summary>
    public double SessionUtilization => GetActiveSnapshot().SessionUtilization;

    public DateTime? SessionResetsAt => GetActiveSnapshot().SessionResetsAt;

    public double WeeklyUtilization => GetActiveSnapshot().WeeklyUtilization;

    public DateTime? WeeklyResetsAt => GetActiveSnapshot().WeeklyResetsAt;

    /// <summary>"Daily routines" aggregate of the active account.</summary>
    public double DailyUtilization => GetActiveSnapshot().DailyUtilization;

    public DateTime? DailyResetsAt => GetActiveSnapshot().DailyResetsAt;

    public double SonnetUtilization => GetActiveSnapshot().SonnetUtilization;

    public DateTime? SonnetResetsAt => GetActiveSnapshot().SonnetResetsAt;

    public bool IsLoaded => GetActiveSnapshot().IsLoaded;

    public bool IsOnline => GetActiveSnapshot().IsOnline;

    public bool IsRateLimited => GetActiveSnapshot().IsRateLimited;

    public UsageFetchError LastFetchError => GetActiveSnapshot().LastError ?? UsageFetchError.None;

    // Adapter surface — maps Core's internal FetchUsageAsync to the platform-neutral
    // IUsageReadModel.RefreshAsync name.
    public Task RefreshAsync() => FetchUsageAsync();

    /// <summary>
    /// One deadline for the whole endpoint, not per account.
    /// </summary>
    private DateTime? RateLimitedUntil
    {
        get
        {
            var ticks = Interlocked.Read(ref _rateLimitedUntilTicks);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
        set => Interlocked.Exchange(ref _rateLimitedUntilTicks, value?.Ticks ?? 0);
    }

    /// <summary>UTC time until which the endpoint is rate limited; null when not limited.</summary>
    public DateTime? RateLimitedUntilUtc => RateLimitedUntil;

    /// <summary>UTC time of the last successful usage response.</summary>
    public DateTime? LastSuccessfulFetchUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastSuccessfulFetchTicks);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    public DateTime? LastFetchAttemptUtc => _lastFetchAttemptUtc;

    /// <summary>UTC time the last fetch pass was evaluated.</summary>
    public DateTime? LastFetchEvaluatedUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastFetchEvaluatedTicks);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>UTC cooldown notice deadline; Null when no click-cooldown notice is current.</summary>
    public DateTime? ClickCooldownNoticeUntilUtc => _clickCooldownNoticeUntilUtc;

    public DateTime? FirstFetchScheduledUtc => _firstFetchScheduledUtc;

    /// <summary>UTC time the next scheduled poll is due; Null until the first poll interval is known.</summary>
    public DateTime? NextPollUtc { get; private set; }

    public bool IsFetching => Volatile.Read(ref _fetching) != 0;

    public int PollIntervalSeconds => (int)_pollTimer.Interval.TotalSeconds;

    /// <summary>
    /// Current Claude account email — the snapshot-store key for the active account. Empty when
    /// identity moved without a reliable email, and null when no identity has been proven.
    /// </summary>
    public string? ActiveEmail => _activeEmail;

    /// <summary>Snapshot for the currently active account (new key or anonymous).</summary>
    public UsageAccountSnapshot ActiveSnapshot => GetActiveSnapshot();

    /// <summary>The UI dispatcher and timer factory this service runs on, for the services it drives.</summary>
    internal IUiDispatcher Ui => _ui;
    internal IPeriodicTimerFactory TimerFactory => _timerFactory;

    /// <summary>Per-account snapshot store — read-only view for tests + future per-account UI.</summary>
    public IReadOnlyDictionary<string, UsageAccountSnapshot> AllSnapshots => _snapshots;

    public event Action? OnUsageUpdated;
    public event Action<bool>? OnRateLimitChanged;     // true = rate limited
    public event Action? OnFetchSuccess;

    /// <summary>Production constructor — real token + provider wiring.</summary>
    public UsageService(IUiDispatcher ui, IPeriodicTimerFactory timerFactory)
        : this(ui, timerFactory, null, null, null, null) { }

    /// <summary>Test constructor — every collaborator can be injected.</summary>
    internal UsageService(
        IUiDispatcher ui,
        IPeriodicTimerFactory timerFactory,
        Func<string?>? tokenProvider,
        Func<string?, UsageAccountSnapshot, Task<FetchOutcome>>? fetch,
        Action<string>? cacheWriter,
        Func<string?>? cacheReader)
    {
        _ui = ui;
        _timerFactory = timerFactory;
        _tokenProvider = tokenProvider ?? ReadAccessToken;
        _fetch = fetch ?? FetchUsageWithTokenAsync;
        _cacheWriter = cacheWriter ?? (json => FileHelper.AtomicWrite(CachePath, json));
        _cacheReader = cacheReader ?? (() => File.Exists(CachePath) ? File.ReadAllText(CachePath) : null);
        _pollTimer = timerFactory.Create(TimeSpan.FromSeconds(DefaultPollSeconds));
        // The handler is async, so this catch is the only place its exceptions are handled. The
        // repaint happens even when no snapshot can be marked.
        _pollTimer.Tick += async () =>
        {
            try
            {
                await FetchUsageAsync();
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("USAGE_POLL_ERROR", ex.Message);
                // Only the attributable instance is marked.
                var pollSnapshot = GetAttributableSnapshot();
                if (pollSnapshot is not null)
                    pollSnapshot.LastError = UsageFetchError.Internal;
                OnUsageUpdated?.Invoke();
            }
        };

        // Ticks each second only to repaint countdowns; it never fetches.
        _countdownTimer = timerFactory.Create(TimeSpan.FromSeconds(1));
        _countdownTimer.Tick += () => OnUsageUpdated?.Invoke();
    }

    /// <summary>
    /// Wires settings + settings service in after construction so the service can persist
    /// internal poll-interval changes. Also applies the saved <see cref="AppSettings.UsagePollIntervalSeconds"/>
    /// override for backward compatibility, and recomputes the base interval from the mode.
    /// </summary>
    public void Configure(AppSettings settings, SettingsService settingsService)
    {
        _appSettings = settings;
        _settingsService = settingsService;
        _baseIntervalSeconds = ComputeBaseInterval(settings.UsageRefreshMode, settings.UsageFixedIntervalSeconds);
        // A non-zero saved override sets the running interval, clamped to 300..1800; the base
        // interval is still the one restored after a success. Example: a saved 60 becomes 300.
        if (settings.UsagePollIntervalSeconds > 0)
            _pollTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(settings.UsagePollIntervalSeconds, MinPollSeconds, MaxPollSeconds));
    }

    /// <summary>
    /// Resolves the base poll interval: Fixed mode uses the clamped user value, automatic mode
    /// the default. The 429 backoff (<see cref="ApplyRateLimitBackoff"/>) stacks on top.
    /// </summary>
    private static int ComputeBaseInterval(UsageRefreshMode mode, int fixedSeconds)
        => mode is UsageRefreshMode.Fixed
            ? Math.Clamp(fixedSeconds, MinPollSeconds, MaxPollSeconds)
            : DefaultPollSeconds;

    /// <summary>
    /// Live reconfigure path (called by the Settings save flow). Updates the internal base
    /// interval without rewriting the on-disk poll interval. While the endpoint is inside a
    /// rate-limit window the timer keeps its backoff interval.
    /// </summary>
    public void ApplyRefreshSettings(UsageRefreshMode mode, int fixedSeconds)
    {
        _baseIntervalSeconds = ComputeBaseInterval(mode, fixedSeconds);
        var now = DateTime.UtcNow;
        // During a rate-limit window the stretched interval stays; the new base takes effect on
        // the next success or on ResetEndpointBackoff.
        bool inBackoff = RateLimitedUntil is { } until && until > now;
        if (inBackoff)
            return;
        SetPollInterval(_baseIntervalSeconds, persist: false);
    }

    /// <summary>
    /// Receives the current account list + active email from AppState. Drops snapshots for
    /// accounts no longer in the registry (so the store can't grow unbounded) but always
    /// guarantees an entry exists for the active account so downstream binders never null out.
    /// </summary>
    public void SetAccounts(IReadOnlyList<ClaudeAccount> accounts, string? activeEmail)
    {
        // The anonymous slot is never created here; an empty active email relies on
        // GetActiveSnapshot for that.
        if (!string.IsNullOrEmpty(activeEmail))
        {
            // Pre-create the entry with LastError at None; the first FetchUsageAsync sets
            // whatever signal actually applies.
            _snapshots.GetOrAdd(activeEmail, e => new UsageAccountSnapshot { Email = e });
        }
        // Remember who was active before, so ReannounceActiveVerdict can compare verdicts
        // across the transition. Same-identity refreshes must preserve this.
        if (!string.Equals(_activeEmail, activeEmail, StringComparison.OrdinalIgnoreCase))
            _previousActiveEmail = _activeEmail;
        _activeEmail = activeEmail;
        var livingEmails = new HashSet<string>(
            accounts.Where(a => !string.IsNullOrEmpty(a.Email)).Select(a => a.Email),
            StringComparer.OrdinalIgnoreCase);
        // The active email is kept even when the account list lacks it, so its snapshot is never
        // pruned.
        if (!string.IsNullOrEmpty(activeEmail)) livingEmails.Add(activeEmail);
        // Prune non-anonymous snapshots whose email is no longer an account at all.
        foreach (var key in _snapshots.Keys)
        {
            // The empty key is the anonymous slot and is always kept. Keys returns a copied list,
            // so removing inside this loop is allowed.
            if (key.Length > 0 && !livingEmails.Contains(key))
                _snapshots.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Re-fires the rate-limit-change event using the active account's current verdict.
    /// Used by AppState during a credential-file account switch — the Service's fetch
    /// loop doesn't otherwise know who owns the new identity.
    /// </summary>
    public void ReannounceActiveVerdict()
    {
        // Idempotency: repeated calls for the same identity (e.g. a token change within one
        // email) are skipped if the active email hasn't actually moved.
        if (string.Equals(_activeEmail, _lastAnnouncedEmail, StringComparison.OrdinalIgnoreCase)) return;

        // Account identity changed: previous account's rate-limit state is the wrong input
        // for this fetch — the new account may have headroom, and would be penalised by the
        // old account's 429 if we let it run at the current (multiplied) cadence. Reset the
        // shared endpoint backoff and re-fire the verdict; the next FetchUsageAsync runs at
        // the base interval. Harmless for anonymous accounts whose backoff was already 0.
        ResetEndpointBackoff();

        // When no snapshot is attributable, nothing is announced and the announced email stays
        // unchanged, so a later call tries again; the endpoint backoff has already been reset by
        // then.
        var snapshot = GetAttributableSnapshot();
        if (snapshot is null) return;
        bool active = snapshot.IsRateLimited;
        // Compare against the PRE-transition account's verdict (fixed in SetAccounts).
        bool previous = _previousActiveEmail is not null
            && _snapshots.TryGetValue(_previousActiveEmail, out var prev)
            && prev.IsRateLimited;
        if (active != previous)
            OnRateLimitChanged?.Invoke(active);
        // Force a separate popup push even when the verdict did not change.
        OnUsageUpdated?.Invoke();
        // Stamped last, so the early returns above leave the identity unannounced.
        _lastAnnouncedEmail = _activeEmail;
    }

    /// <summary>
    /// Clears the shared rate-limit deadline and poll-interval stretch caused by a 429. The
    /// endpoint's backoff belongs to the previous identity, so a swap makes it stale. Restores
    /// the base poll interval (and persisted override) when the current interval differs.
    /// </summary>
    public void ResetEndpointBackoff()
    {
        RateLimitedUntil = null;
        // Compared as whole seconds; restoring with persist also writes the override back, storing
        // 0 for the default.
        if ((int)_pollTimer.Interval.TotalSeconds != _baseIntervalSeconds)
            SetPollInterval(_baseIntervalSeconds, persist: true);
    }

    /// <summary>
    /// Subscribes to CLI request events to trigger a usage refresh when Claude is actually active.
    /// Disposable: detaching on panel template swap prevents stale handler references.
    /// </summary>
    public ICliUsageSubscription? SubscribeToCliEvents(IChatBackend cli)
    {
        var subscription = new CliEventSubscription(cli);
        Action<string> textHandler = _ => OnCliFirstSignal(subscription);
        Action<string> thinkingHandler = _ => OnCliFirstSignal(subscription);
        Action<ResultData> completedHandler = _ => Interlocked.Exchange(ref subscription.TriggeredThisTurn, 0);
        Action<string> errorHandler = _ => Interlocked.Exchange(ref subscription.TriggeredThisTurn, 0);
        subscription.Attach(textHandler, thinkingHandler, completedHandler, errorHandler);
        return subscription;
    }

    /// <summary>Marks a new Claude session so the first request re-triggers terminal usage detection.</summary>
    public void ResetSentRequestFlag()
    {
        _hasSentClaudeRequest = false;
    }

    private void OnCliFirstSignal(CliEventSubscription subscription)
    {
        // Only the first text or thinking delta of a turn gets through; the completed and error
        // handlers set the guard back to 0.
        if (Interlocked.CompareExchange(ref subscription.TriggeredThisTurn, 1, 0) != 0)
            return;

        _hasSentClaudeRequest = true;
        // The flag re-arms immediately, but the ACTUAL network refresh is throttled like every
        // other automatic caller (see AutoTriggerCooldownSeconds).
        var lastAttemptTicks = Interlocked.Read(ref _lastUsageAttemptTicks);
        // Zero ticks means no attempt yet, which is never inside the cooldown. At 63s this sits
        // just above the 61s click cooldown, so an allowed auto trigger is not answered with
        // TooRecent.
        bool withinCooldown = lastAttemptTicks != 0
            && (DateTime.UtcNow - new DateTime(lastAttemptTicks, DateTimeKind.Utc)).TotalSeconds
                < AutoTriggerCooldownSeconds;
        if (withinCooldown) return;
        // Posted to the UI thread; the refresh result is ignored and exceptions are only logged
        // because nothing awaits this work.
        _ui.Post(async () =>
        {
            try { await ForceRefreshAsync(); }
            catch (Exception ex) { CoreDiagnostics.Log("USAGE_AUTO_TRIGGER_ERROR", ex.Message); }
        });
    }

    /// <summary>
    /// Returns the snapshot for <paramref name="email"/> (or anonymous when null/empty), or null
    /// if no snapshot exists yet.
    /// </summary>
    public UsageAccountSnapshot? GetSnapshot(string? email)
    {
        return _snapshots.TryGetValue(email ?? "", out var snapshot) ? snapshot : null;
    }

    /// <summary>UTC timestamp the account's <paramref name="window"/> next resets. Null when freshness has expired.</summary>
    public DateTime? GetResetUtc(string? email, LimitState window)
    {
        if (!_snapshots.TryGetValue(email ?? "", out var snapshot))
            return null;

        // Only the session and weekly windows have a known length; any other state returns null.
        var (resetAt, length) = window switch
        {
            LimitState.LimitedSession => (snapshot.SessionResetsAt, SessionWindowLength),
            LimitState.LimitedWeekly => (snapshot.WeeklyResetsAt, WeeklyWindowLength),
            _ => ((DateTime?)null, TimeSpan.Zero)
        };
        if (resetAt is null)
            return null;

        // A snapshot older than the window itself no longer describes that window.
        if (snapshot.LastFetchedAt is { } fetchedAt && DateTime.UtcNow - fetchedAt.ToUniversalTime() > length)
            return null;
        return resetAt.Value.ToUniversalTime();
    }

    private UsageAccountSnapshot GetActiveSnapshot()
    {
        // The active email's own slot wins. An active email with no slot yet falls back either to
        // the single existing slot, whoever owns it, or to the anonymous slot, which GetOrAdd
        // creates as a side effect.
        if (!string.IsNullOrEmpty(_activeEmail) && _snapshots.TryGetValue(_activeEmail, out var active))
            return active;

        // No identity: the anonymous slot is the active one.
        if (string.IsNullOrEmpty(_activeEmail)) return _snapshots.GetOrAdd("", _ => new UsageAccountSnapshot());

        // The active identity has no entry yet: a single populated slot is returned as-is,
        // otherwise the anonymous slot.
        var all = _snapshots.ToArray();
        return all.Length == 1 ? all[0].Value : _snapshots.GetOrAdd("", _ => new UsageAccountSnapshot());
    }

    /// <summary>
    /// A provider that returns null falls back to the service's own active email.
    /// </summary>
    private string? ResolveActiveEmail()
        => ActiveEmailProvider?.Invoke() ?? _activeEmail;

    /// <summary>
    /// Case-insensitive; null matches only null, so an empty string and null count as different
    /// identities.
    /// </summary>
    private bool IdentityIsSettled(string? identity)
        => string.Equals(identity, _activeEmail, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null identity matches the anonymous snapshot, whose Email is the empty string.
    /// </summary>
    private static bool SnapshotBelongsTo(UsageAccountSnapshot snapshot, string? identity)
        => string.Equals(snapshot.Email, identity ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when the provider's identity differs from the service's identity or the active
    /// snapshot is a fallback owned by another key; callers then skip every write.
    /// </summary>
    private UsageAccountSnapshot? GetAttributableSnapshot()
    {
        var identity = ResolveActiveEmail();
        var snapshot = GetActiveSnapshot();
        return IdentityIsSettled(identity) && SnapshotBelongsTo(snapshot, identity) ? snapshot : null;
    }

    /// <summary>
    /// Force-refreshes the active usage, but only if a rate-limit isn't already active and the last
    /// fetch wasn't attempted within the foreground cooldown. Returns whether a refresh actually ran
    /// and, for a too-recent click, the remaining cooldown.
    /// </summary>
    public async Task<(ForceRefreshResult Result, int? CooldownRemainingSeconds)> ForceRefreshAsync()
    {
        if (RateLimitedUntil is { } until && DateTime.UtcNow < until)
        {
            return (ForceRefreshResult.RateLimited, null);
        }
        // A fetch already owns Fetching; skip rather than report TooRecent.
        if (Volatile.Read(ref _fetching) != 0)
        {
            return (ForceRefreshResult.Refreshed, null);
        }
        if (_lastFetchAttemptUtc is { } lastFetch)
        {
            var secondsSince = (DateTime.UtcNow - lastFetch).TotalSeconds;
            if (secondsSince < ForceRefreshCooldownSeconds)
            {
                // Example: a last attempt 40s ago gives noticeUntil at 61s after it and 21s
                // remaining. Ceiling keeps 20.3s from showing as 20, and Max stops a negative
                // value when the deadline passes between the two clock reads.
                var noticeUntil = lastFetch.AddSeconds(ForceRefreshCooldownSeconds);
                var cooldownRemaining = Math.Max(0, (int)Math.Ceiling((noticeUntil - DateTime.UtcNow).TotalSeconds));
                _clickCooldownNoticeUntilUtc = noticeUntil;
                OnUsageUpdated?.Invoke();
                return (ForceRefreshResult.TooRecent, cooldownRemaining);
            }
        }

        // Owner slot: single-flight check-and-set. A caller that lost the race must not
        // touch Fetching — clearing the flag it doesn't own could clear the owner's spinner.
        if (Interlocked.CompareExchange(ref _fetching, 1, 0) != 0)
        {
            CoreDiagnostics.Log("USAGE_FORCE_REFRESH", "Fetch already in progress, skipping");
            return (ForceRefreshResult.Refreshed, null);
        }
        // The delayed startup fetch is dropped so it does not follow straight after this manual
        // one.
        CancelFirstFetchTimer();
        OnUsageUpdated?.Invoke();
        try
        {
            // Calls the core directly because this path already holds the fetching flag;
            // FetchUsageAsync would see the flag and return at once.
            await FetchUsageCoreAsync();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_FORCE_REFRESH_ERROR", ex.Message);
            var errSnapshot = GetAttributableSnapshot();
            if (errSnapshot is not null)
                errSnapshot.LastError = UsageFetchError.Internal;
        }
        finally
        {
            Interlocked.Exchange(ref _fetching, 0);
            var now = DateTime.UtcNow;
            // An estimate from the interval now in effect, which the fetch itself may have changed
            // through backoff or restore.
            NextPollUtc = now.AddSeconds((int)_pollTimer.Interval.TotalSeconds);
            // Always publish the final state once the owned fetch completes.
            OnUsageUpdated?.Invoke();
        }

        return (ForceRefreshResult.Refreshed, null);
    }

    public void Start()
    {
        // This token is read only to choose between normal polling and credential probing; each
        // fetch reads the token again through the provider.
        _accessToken = _tokenProvider();
        LogCredentialExpiryDiagnostic(DateTime.UtcNow);
        // Loaded before the timers start so the first ticks already show cached resets; this can
        // raise OnRateLimitChanged.
        LoadCache();

        // The countdown runs even without a token, so cached reset times keep counting down.
        _countdownTimer.Start();

        if (_accessToken is not null)
        {
            _pollTimer.Start();
            // The first fetch is deliberately delayed so startup does not spend the endpoint's
            // rate-limit window; manual refreshes still go through the foreground cooldown.
            ScheduleFirstFetch();
        }
        else
        {
            // No credential to poll with: attempt again periodically instead (30s, doubling up
            // to the default interval), so a credential that lands later clears the loading state.
            if ((int)_pollTimer.Interval.TotalSeconds >= DefaultPollSeconds)
                _pollTimer.Interval = TimeSpan.FromSeconds(30);
            _pollTimer.Start();
        }
    }

    public void Stop()
    {
        _pollTimer.Stop();
        _countdownTimer.Stop();
        CancelFirstFetchTimer();
    }

    /// <summary>
    /// Arms the one-shot delayed first fetch and publishes its schedule.
    /// </summary>
    private void ScheduleFirstFetch()
    {
        // Re-arming replaces any pending timer, so at most one delayed fetch exists.
        CancelFirstFetchTimer();
        _firstFetchScheduledUtc = DateTime.UtcNow.AddSeconds(FirstFetchDelaySeconds);
        var timer = _timerFactory.Create(TimeSpan.FromSeconds(FirstFetchDelaySeconds));
        timer.Tick += async () =>
        {
            // One-shot: stopped on its first tick, and the schedule is cleared before the await so
            // it no longer shows while the fetch runs.
            timer.Stop();
            _firstFetchTimer = null;
            _firstFetchScheduledUtc = null;
            try
            {
                // FetchUsageAsync, NOT Force: the startup fetch must not arm the click cooldown.
                await FetchUsageAsync();
                CoreDiagnostics.Log("USAGE_FIRST_FETCH_RESULT", GetActiveSnapshot().LastError.ToString());
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("USAGE_FIRST_FETCH_ERROR", ex.Message);
                // Only the attributable instance is marked.
                var firstSnapshot = GetAttributableSnapshot();
                if (firstSnapshot is not null)
                    firstSnapshot.LastError = UsageFetchError.Internal;
                OnUsageUpdated?.Invoke();
            }
        };
        _firstFetchTimer = timer;
        timer.Start();
        // Points at the delayed first fetch rather than the poll timer's next tick.
        NextPollUtc = DateTime.UtcNow.AddSeconds(FirstFetchDelaySeconds);
        CoreDiagnostics.Log("USAGE_STARTUP", $"First usage fetch scheduled in {FirstFetchDelaySeconds}s");
        OnUsageUpdated?.Invoke();
    }

    /// <summary>Cancels the post-delay fetch when a manual refresh got there first.</summary>
    private void CancelFirstFetchTimer()
    {
        _firstFetchTimer?.Stop();
        _firstFetchTimer = null;
        _firstFetchScheduledUtc = null;
    }

    /// <summary>
    /// Fetches the latest usage once, through the same single-flight guarded path as the
    /// poll timer. Used for on-demand refreshes that the 15-minute poll must not delay
    /// (e.g. the first Claude request after panel startup).
    /// </summary>
    public async Task FetchUsageAsync()
    {
        // The poll timer, the first fetch and the external signal all enter here. A concurrent
        // caller returns without waiting, so its await can finish before the running fetch does.
        if (Interlocked.CompareExchange(ref _fetching, 1, 0) != 0)
            return;

        // Raised after the flag is set so IsFetching shows as true.
        OnUsageUpdated?.Invoke();
        try
        {
            await FetchUsageCoreAsync();
        }
        finally
        {
            Interlocked.Exchange(ref _fetching, 0);
            var now = DateTime.UtcNow;
            NextPollUtc = now.AddSeconds((int)_pollTimer.Interval.TotalSeconds);
            OnUsageUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Fetches only when the active account has no usage yet or its last fetch is older than
    /// the poll interval; fresh data is left as it is.
    /// </summary>
    public Task RefreshUsageIfStaleOrMissingAsync()
    {
        var snapshot = GetActiveSnapshot();
        var stale = !snapshot.IsLoaded || snapshot.LastFetchedAt is not { } fetchedAt
            || DateTime.UtcNow - fetchedAt.ToUniversalTime() >= _pollTimer.Interval;
        return stale ? FetchUsageAsync() : Task.CompletedTask;
    }

    private async Task FetchUsageCoreAsync()
    {
        // Panel switch in flight — the cached snapshot is the only account-correct state
        // until the replace pipeline and identity sync finish.
        if (IsSwitchingProvider?.Invoke() == true) return;

        // Stamped only once the switch fence has been passed.
        Interlocked.Exchange(ref _lastFetchEvaluatedTicks, DateTime.UtcNow.Ticks);
        // Capture the active identity at fetch start. If it changes mid-flight, the response now
        // belongs to an account we are no longer viewing, so applying it would overwrite the wrong
        // account's snapshot/cache — drop it and let the account-source announce drive a re-fetch.
        var identityAtStart = ResolveActiveEmail();
        var token = _tokenProvider();
        FetchOutcome result;

        if (token is null)
        {
            Interlocked.Exchange(ref _lastUsageAttemptTicks, DateTime.UtcNow.Ticks);
            // Bounded so the shift below can never grow with repeated failures.
            _credentialPollCount = Math.Min(_credentialPollCount + 1, RateLimitRetryGraceSeconds);
            // Probe cadence doubles from 30s, with the shift capped at 4: 30, 60, 120, 240, then
            // 480s for every later probe.
            var credentialInterval = Math.Min(30 * (1 << Math.Min(_credentialPollCount - 1, 4)), DefaultPollSeconds);
            // Not persisted: the probing cadence must never replace the saved interval.
            SetPollInterval(credentialInterval, persist: false);
            // Only the ATTRIBUTABLE active instance may receive the absent-credential signal.
            var credSnapshot = GetAttributableSnapshot();
            if (credSnapshot is not null)
                credSnapshot.LastError = _hasSentClaudeRequest ? UsageFetchError.Auth : UsageFetchError.AuthAwaitingFirstRequest;
            return;
        }

        // A token is present again, so probing stops and the interval returns to the base value
        // without saving it.
        _credentialPollCount = 0;
        if ((int)_pollTimer.Interval.TotalSeconds != _baseIntervalSeconds)
            SetPollInterval(_baseIntervalSeconds, persist: false);

        // Stamped before the request so the click cooldown counts from the request start. The
        // missing-token path above never sets this, so credential probes cannot block a click.
        _lastFetchAttemptUtc = DateTime.UtcNow;
        // Fetch into a SCRATCH snapshot, NOT the active account's published instance. We copy
        // back via CopyFrom only after the identity re-check below passes — otherwise an
        // in-flight fetch that crosses an account switch would mutate the wrong account's snapshot.
        var seed = GetActiveSnapshot();
        var scratch = new UsageAccountSnapshot();
        scratch.CopyFrom(seed);
        result = await _fetch(token, scratch);
        // Every non-429 outcome stamps the auto-trigger throttle; a 429 is governed by the
        // backoff below instead.
        if (result.Result != FetchResult.RateLimited)
            Interlocked.Exchange(ref _lastUsageAttemptTicks, DateTime.UtcNow.Ticks);

        // The 429 backoff runs before the identity check below, so the shared endpoint deadline
        // and stretched interval stay in force even when this response is then discarded for an
        // identity change.
        if (result.Result == FetchResult.RateLimited)
            ApplyRateLimitBackoff(result);

        // Re-validate identity before mutating shared snapshot/cache state. Drop the response when:
        //   1. identity moved during the request (lifecycle gate / account switch)
        //   2. the resolved identity is not the service's settled identity
        //   3. the scratch we fetched into no longer matches the cache key (defense in depth)
        var identityNow = ResolveActiveEmail();
        var snapshot = GetActiveSnapshot();
        // ReferenceEquals catches the published snapshot being replaced during the await, for
        // example by pruning and re-creation or by the fallback in GetActiveSnapshot moving to
        // another slot, even when the email strings still match.
        if (!ReferenceEquals(seed, snapshot)
            || !string.Equals(identityAtStart, identityNow, StringComparison.OrdinalIgnoreCase)
            || !IdentityIsSettled(identityNow)
            || !SnapshotBelongsTo(snapshot, identityNow))
        {
            string reason = "USAGE_IDENTITY_CHANGED";
            CoreDiagnostics.Log(reason, $"Discarded usage fetch — identity at start={identityAtStart ?? "(none)"} " +
                                        $"now={identityNow ?? "(none)"} cacheKey={_activeEmail ?? "(none)"} " +
                                        $"seed={(seed.Email.Length == 0 ? "(legacy)" : seed.Email)} " +
                                        $"snapshot={(snapshot.Email.Length == 0 ? "(legacy)" : snapshot.Email)}");
            return;
        }
        // Identity stable: copy the scratch result into the published snapshot. Event
        // subscribers (popup, terminal overlay, chrome) only see the final value, never
        // the in-progress fetch state.
        snapshot.CopyFrom(scratch);

        if (result.Result == FetchResult.Success)
        {
            snapshot.IsLoaded = true;
            snapshot.LastFetchedAt = DateTime.UtcNow;
            Interlocked.Exchange(ref _lastSuccessfulFetchTicks, DateTime.UtcNow.Ticks);
            // A success ends the shared endpoint lockout; the persisted restore also puts the
            // saved override back to the default sentinel.
            RateLimitedUntil = null;
            if ((int)_pollTimer.Interval.TotalSeconds != _baseIntervalSeconds)
            {
                SetPollInterval(_baseIntervalSeconds, persist: true);
            }
            bool wasLimited = snapshot.IsRateLimited;
            // Rate limited while the session window is exhausted.
            snapshot.IsRateLimited = snapshot.SessionUtilization >= 100;
            // The cache file is written only here, after a successful response.
            SaveCache(snapshot);
            if (snapshot.IsRateLimited != wasLimited)
                OnRateLimitChanged?.Invoke(snapshot.IsRateLimited);
            OnUsageUpdated?.Invoke();
            OnFetchSuccess?.Invoke();
        }
        else if (result.Result == FetchResult.RateLimited)
        {
            // Push now so the rate-limited state shows without waiting for the next poll.
            OnUsageUpdated?.Invoke();
        }
        else if (result.Result == FetchResult.AuthError)
        {
            // Token was not accepted by the server. Surface a status change but don't touch
            // utilization fields.
            if (snapshot.IsLoaded) OnUsageUpdated?.Invoke();
        }
        else if (result.Result == FetchResult.NetworkError)
        {
            // Update async status surfaces; don't blank the card on transient failure.
            OnUsageUpdated?.Invoke();
        }
        else if (snapshot.IsLoaded)
        {
            // Any other failure: push so the cards repaint
            // immediately instead of waiting for the countdown timer's next tick.
            OnUsageUpdated?.Invoke();
        }
    }

    /// <summary>
    /// On HTTP 429, use the server's Retry-After (clamped) and wait a bit longer than
    /// necessary before retrying. Platform rate limits are shared across all Claude
    /// tools (terminal included), so calling a fixed time is not constructive.
    /// </summary>
    private void ApplyRateLimitBackoff(FetchOutcome result)
    {
        int pollIntervalSeconds;
        if (result.RetryAfter is { TotalSeconds: > 0 } retryAfter)
        {
            // The deadline uses the server delay and the interval adds the grace on top. Example:
            // Retry-After 120s gives a lockout of now+120s and a 130s interval; Retry-After 7200s
            // is cut to 1800s, giving an 1810s interval.
            var retryDelaySeconds = (int)Math.Min(retryAfter.TotalSeconds, MaxPollSeconds);
            pollIntervalSeconds = retryDelaySeconds + RateLimitRetryGraceSeconds;
            RateLimitedUntil = DateTime.UtcNow.AddSeconds(retryDelaySeconds);
        }
        else
        {
            // No Retry-After: double the current interval (at least the default), capped at the
            // maximum; the lockout ends one grace period before the next poll.
            pollIntervalSeconds = Math.Min(Math.Max((int)_pollTimer.Interval.TotalSeconds, DefaultPollSeconds) * 2, MaxPollSeconds);
            RateLimitedUntil = DateTime.UtcNow.AddSeconds(Math.Max(pollIntervalSeconds - RateLimitRetryGraceSeconds, 0));
        }

        // Persisted, so a restart resumes at the stretched cadence; Configure clamps the saved
        // value back into 300..1800, turning a saved 1810 into 1800.
        SetPollInterval(pollIntervalSeconds, persist: true);
        CoreDiagnostics.Log("USAGE_RATE_LIMITED", $"429 — backoff to {pollIntervalSeconds}s (Retry-After: {result.RetryAfter?.TotalSeconds ?? 0:F0}s)");
    }

    internal record struct FetchOutcome(FetchResult Result, TimeSpan? RetryAfter);

    /// <summary>Production fetch — issues the actual HTTP GET. Tests inject a synchronous fetch instead.</summary>
    private async Task<FetchOutcome> FetchUsageWithTokenAsync(string token, UsageAccountSnapshot snapshot)
    {
        HttpResponseMessage? response = null;
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.anthropic.com/api/oauth/usage");

        try
        {
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
            request.Headers.TryAddWithoutValidation("anthropic-beta", "oauth-2025-04-20");
            request.Headers.TryAddWithoutValidation("User-Agent", "QuaraLia/1.0");

            // No cancellation token is passed; the client timeout is the only bound on the
            // request.
            response = await Http.SendAsync(request);

            // Any response proves connectivity: reset the consecutive failure count.
            snapshot.ConsecutiveFailures = 0;
            if (!snapshot.IsOnline) snapshot.IsOnline = true;

            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                {
                    snapshot.LastError = _hasSentClaudeRequest ? UsageFetchError.Auth : UsageFetchError.AuthAwaitingFirstRequest;
                    snapshot.LastErrorStatusCode = (int)response.StatusCode;
                    snapshot.RateLimitedUntilUtc = null;
                    return new FetchOutcome(FetchResult.AuthError, null);
                }

                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    TimeSpan? computedRetryAfter = null;
                    // Retry-After carries either seconds or an HTTP date. A date already in the
                    // past yields no deadline and takes the no-deadline branch.
                    if (response.Headers.RetryAfter is { } retryCondition)
                    {
                        if (retryCondition.Delta is { } delta)
                            computedRetryAfter = delta;
                        else if (retryCondition.Date is { } retryDate)
                        {
                            var diff = retryDate - DateTimeOffset.UtcNow;
                            if (diff > TimeSpan.Zero) computedRetryAfter = diff;
                        }
                    }
                    if (computedRetryAfter is { } deadline)
                    {
                        snapshot.LastError = UsageFetchError.RateLimitedWithDeadline;
                        snapshot.LastErrorStatusCode = 429;
                        snapshot.RateLimitedUntilUtc = DateTime.UtcNow + deadline;
                    }
                    else
                    {
                        snapshot.LastError = UsageFetchError.RateLimitedNoDeadline;
                        snapshot.LastErrorStatusCode = 429;
                        snapshot.RateLimitedUntilUtc = null;
                    }
                    return new FetchOutcome(FetchResult.RateLimited, computedRetryAfter);
                }

                // 5xx maps to HttpServer5xx; any other non-success code, such as 404, maps to HttpClient4xx.
                snapshot.LastError = (int)response.StatusCode >= 500 ? UsageFetchError.HttpServer5xx : UsageFetchError.HttpClient4xx;
                snapshot.LastErrorStatusCode = (int)response.StatusCode;
                snapshot.RateLimitedUntilUtc = null;
                return new FetchOutcome(FetchResult.HttpError, null);
            }

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("five_hour", out var five))
            {
                // A missing utilization reads as 0 and a missing or non-string resets_at as null;
                // a non-numeric utilization throws into the parse-error catch. Resets are stored
                // as local time to match the DateTime.Now countdowns. A missing bucket keeps the
                // value copied from the seed.
                snapshot.SessionUtilization = five.TryGetProperty("utilization", out var u) ? u.GetDouble() : 0;
                snapshot.SessionResetsAt = five.TryGetProperty("resets_at", out var r) && r.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(r.GetString(), out var dto)
                    ? dto.LocalDateTime : null;
            }
            if (root.TryGetProperty("seven_day", out var seven))
            {
                snapshot.WeeklyUtilization = seven.TryGetProperty("utilization", out var u) ? u.GetDouble() : 0;
                snapshot.WeeklyResetsAt = seven.TryGetProperty("resets_at", out var r) && r.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(r.GetString(), out var dto)
                    ? dto.LocalDateTime : null;
            }
            // "Daily routines" and Sonnet buckets: an absent key keeps the last-known value.
            if (root.TryGetProperty("daily", out var daily))
            {
                snapshot.DailyUtilization = daily.TryGetProperty("utilization", out var u) ? u.GetDouble() : 0;
                snapshot.DailyResetsAt = daily.TryGetProperty("resets_at", out var r) && r.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(r.GetString(), out var dto)
                    ? dto.LocalDateTime : null;
            }
            if (root.TryGetProperty("sonnet", out var sonnet))
            {
                snapshot.SonnetUtilization = sonnet.TryGetProperty("utilization", out var u) ? u.GetDouble() : 0;
                snapshot.SonnetResetsAt = sonnet.TryGetProperty("resets_at", out var r) && r.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(r.GetString(), out var dto)
                    ? dto.LocalDateTime : null;
            }

            // Logged on the first successful parse only.
            if (Interlocked.CompareExchange(ref _rawLogged, 1, 0) == 0)
                CoreDiagnostics.Log("USAGE_RAW", json);

            snapshot.LastError = UsageFetchError.None;
            snapshot.LastErrorStatusCode = null;
            snapshot.RateLimitedUntilUtc = null;
            return new FetchOutcome(FetchResult.Success, null);
        }
        catch (HttpRequestException)
        {
            // Three consecutive failures mark the account offline; any HTTP response resets the
            // count above.
            snapshot.ConsecutiveFailures++;
            if (snapshot.ConsecutiveFailures >= 3) snapshot.IsOnline = false;
            snapshot.LastError = UsageFetchError.Network;
            snapshot.LastErrorStatusCode = null;
            snapshot.RateLimitedUntilUtc = null;
            return new FetchOutcome(FetchResult.NetworkError, null);
        }
        catch (TaskCanceledException)
        {
            snapshot.ConsecutiveFailures++;
            if (snapshot.ConsecutiveFailures >= 3) snapshot.IsOnline = false;
            snapshot.LastError = UsageFetchError.Network;
            snapshot.LastErrorStatusCode = null;
            snapshot.RateLimitedUntilUtc = null;
            return new FetchOutcome(FetchResult.NetworkError, null);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_PARSE_ERROR", ex.Message);
            snapshot.LastError = UsageFetchError.Parse;
            snapshot.LastErrorStatusCode = null;
            snapshot.RateLimitedUntilUtc = null;
            return new FetchOutcome(FetchResult.HttpError, null);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// HttpError also covers response bodies that failed to parse.
    /// </summary>
    internal enum FetchResult
    {
        Success,
        HttpError,
        RateLimited,
        AuthError,
        NetworkError
    }

    /// <summary>
    /// Refreshed is also returned when another fetch was already running.
    /// </summary>
    public enum ForceRefreshResult
    {
        Refreshed,
        TooRecent,
        RateLimited
    }

    /// <summary>Formats remaining session time for display.</summary>
    public string GetSessionCountdown()
    {
        var resetAt = GetActiveSnapshot().SessionResetsAt;
        if (resetAt is null) return "";
        var ts = resetAt.Value - DateTime.Now;
        if (ts.TotalSeconds <= 0) return "resetting...";
        // Example: 1h 30m left shows "1h 30m"; 45m 9s left shows "45m 09s".
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes:D2}m" : $"{ts.Minutes}m {ts.Seconds:D2}s";
    }

    /// <summary>Formats remaining weekly time for display.</summary>
    public string GetWeeklyCountdown()
    {
        var resetAt = GetActiveSnapshot().WeeklyResetsAt;
        if (resetAt is null) return "";
        var ts = resetAt.Value - DateTime.Now;

        if (ts.TotalSeconds <= 0) return "resetting...";
        // Example: 2 days 5 hours left shows "2d 5h"; under a day uses the hour and minute
        // formats.
        if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}d {ts.Hours}h";
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes:D2}m" : $"{ts.Minutes}m {ts.Seconds:D2}s";
    }

    /// <summary>
    /// Marks rate-limited state from external signal (Claude terminal actually got 429'd).
    /// Updates the snapshot for the IS-ACTIVE account (the one Claude is currently using), re-fires the
    /// rate-limit-change event, and pulls a fresh fetch so the server's authoritative value replaces
    /// whatever the signal inferred.
    /// </summary>
    public void SetRateLimitedExternally()
    {
        // Re-posted to the UI thread so the snapshot flag and event change there.
        if (!_ui.CheckAccess())
        {
            _ui.Post(() => SetRateLimitedExternally());
            return;
        }
        // A 429 observed through the CLI terminal is still account-scoped. Without an attributable
        // snapshot, mutating the fallback slot would punish the wrong panel; the endpoint poll remains
        // responsible for discovering the rate limit once identity is proven.
        var snapshot = GetAttributableSnapshot();
        if (snapshot is null)
        {
            CoreDiagnostics.Log(
                "USAGE_RATE_LIMIT_UNATTRIBUTED",
                "Dropped external rate-limit signal — the active account could not be proven");
            return;
        }
        // Already limited: no event and no extra fetch.
        if (snapshot.IsRateLimited) return;
        snapshot.IsRateLimited = true;
        OnRateLimitChanged?.Invoke(true);
        // Re-fetch to land the authoritative value (covers Retry-After, etc.)
        FetchUsageAsync();
    }

    public string GetDailyCountdown()
    {
        var resetAt = GetActiveSnapshot().DailyResetsAt;
        if (resetAt is null) return "";
        var ts = resetAt.Value - DateTime.Now;
        if (ts.TotalSeconds <= 0) return "resetting...";
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes:D2}m" : $"{ts.Minutes}m {ts.Seconds:D2}s";
    }

    public string GetSonnetCountdown()
    {
        var resetAt = GetActiveSnapshot().SonnetResetsAt;
        if (resetAt is null) return "";
        var ts = resetAt.Value - DateTime.Now;

        if (ts.TotalSeconds <= 0) return "resetting...";
        if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}d {ts.Hours}h";
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes:D2}m" : $"{ts.Minutes}m {ts.Seconds:D2}s";
    }

    private void SetPollInterval(int seconds, bool persist)
    {
        // Timer and settings changes are made on the UI thread; calls from elsewhere are deferred
        // through Post.
        if (!_ui.CheckAccess())
        {
            _ui.Post(() => SetPollInterval(seconds, persist));
            return;
        }

        _pollTimer.Interval = TimeSpan.FromSeconds(seconds);

        // Only persist when explicitly requested. The default interval is stored as the
        // sentinel 0 (no override).
        if (persist && _appSettings is not null && _settingsService is not null)
        {
            // Example: 900 is stored as 0, 1800 as 1800.
            _appSettings.UsagePollIntervalSeconds = seconds == DefaultPollSeconds ? 0 : seconds;
            _settingsService.Save(_appSettings);
        }
    }

    // ── Cache persistence ──

    private void SaveCache(UsageAccountSnapshot snapshot)
    {
        try
        {
            // The anonymous snapshot is written under the legacy key.
            var key = string.IsNullOrEmpty(snapshot.Email) ? LegacyCacheKey : snapshot.Email;

            // Only auth failures and deadline-bound rate limits are persisted; every other error
            // is per-attempt and gets scrubbed from the cache.
            bool shouldPersistNonsuccessError =
                snapshot.LastError is UsageFetchError.Auth or UsageFetchError.RateLimitedWithDeadline;

            // Cache schema: per-account sections, durable resets and a save timestamp.
            var section = new
            {
                lastError = shouldPersistNonsuccessError ? snapshot.LastError.ToString() : UsageFetchError.None.ToString(),
                lastErrorStatusCode = shouldPersistNonsuccessError ? snapshot.LastErrorStatusCode : null,
                rateLimitedUntilUtc = snapshot.LastError == UsageFetchError.RateLimitedWithDeadline
                    ? snapshot.RateLimitedUntilUtc?.ToUniversalTime().ToString("o") : null,
                isRateLimited = snapshot.IsRateLimited,
                sessionResetsAt = snapshot.SessionResetsAt?.ToUniversalTime().ToString("o")
            };

            var durable = BuildDurableSection(key, snapshot);
            // The accounts map holds only the snapshot being saved, so each write replaces other
            // accounts' sections; only the durable section is merged across accounts.
            var payload = new
            {
                accounts = new Dictionary<string, object>
                {
                    [key] = section
                },
                durable,
                savedAt = DateTime.UtcNow.ToString("o")
            };
            var json = JsonSerializer.Serialize(payload);
            // Written atomically so a crash cannot leave a truncated cache file.
            _cacheWriter(json);
        }
        catch (Exception ex) { CoreDiagnostics.Log("USAGE_CACHE_SAVE_ERROR", ex.Message); }
    }

    /// <summary>Disk-only body-declared reset observations. They survive a restart so a
    /// same-identity restart does not discard the only proof of an active cap; per-account
    /// sections are preserved so one account's write cannot erase another account's entries.
    /// Transport/backoff/lastError state is deliberately NOT written here.</summary>
    private Dictionary<string, object?> BuildDurableSection(string cacheKey, UsageAccountSnapshot snapshot)
    {
        var sections = new Dictionary<string, object?>();
        string? existingSessionIso = null;
        string? existingWeeklyIso = null;
        try
        {
            // Reads the current file so other accounts' durable entries are carried over and this
            // key's previous resets can serve as fallbacks.
            var existingRaw = _cacheReader();
            if (!string.IsNullOrEmpty(existingRaw))
            {
                using var existing = JsonDocument.Parse(existingRaw);
                var er = existing.RootElement;
                if (er.TryGetProperty("durable", out var prevDurable)
                    && prevDurable.ValueKind == JsonValueKind.Object)
                {
                    foreach (var sectionEl in prevDurable.EnumerateObject())
                    {
                        if (string.Equals(sectionEl.Name, cacheKey, StringComparison.OrdinalIgnoreCase))
                        {
                            if (sectionEl.Value.TryGetProperty("sessionResetsAt", out var el) && el.ValueKind == JsonValueKind.String)
                                existingSessionIso = el.GetString();
                            if (sectionEl.Value.TryGetProperty("weeklyResetsAt", out var w) && w.ValueKind == JsonValueKind.String)
                                existingWeeklyIso = w.GetString();
                            // This key's old entry is not copied; it is rebuilt below from the
                            // snapshot plus those fallbacks.
                            continue;
                        }
                        sections[sectionEl.Name] = CloneDurableEntry(sectionEl.Value);
                    }
                }
            }
        }
        catch (Exception ex) { CoreDiagnostics.Log("USAGE_CACHE_DURABLE_MERGE_ERROR", ex.Message); sections.Clear(); existingSessionIso = null; existingWeeklyIso = null; }
        // A reset from the snapshot wins; a null falls back to the value already on disk, so a
        // response lacking a window does not erase its stored reset.
        string? sessionIso = snapshot.SessionResetsAt?.ToUniversalTime().ToString("o") ?? existingSessionIso;
        string? weeklyIso = snapshot.WeeklyResetsAt?.ToUniversalTime().ToString("o") ?? existingWeeklyIso;
        // LastFetchedAt is set just before SaveCache on success; the current time is used only
        // when it is missing.
        var observedAt = (snapshot.LastFetchedAt ?? DateTime.UtcNow).ToUniversalTime();
        var entry = new Dictionary<string, object?>
        {
            ["observedAtUtc"] = observedAt.ToString("o")
        };
        if (sessionIso != null) entry["sessionResetsAt"] = sessionIso;
        if (weeklyIso != null) entry["weeklyResetsAt"] = weeklyIso;
        sections[cacheKey] = entry;
        return sections;
    }

    /// <summary>
    /// Only string-valued properties survive the copy; numbers, booleans and nested objects are
    /// dropped.
    /// </summary>
    private static Dictionary<string, object?> CloneDurableEntry(JsonElement el)
    {
        var copy = new Dictionary<string, object?>();
        foreach (var p in el.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String)
                copy[p.Name] = p.Value.GetString();
        return copy;
    }

    private void LoadCache()
    {
        try
        {
            var content = _cacheReader();
            if (string.IsNullOrEmpty(content)) return;
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;

            // The durable section is readable even when the account section has aged past
            // the cache TTL (20 min).
            if (root.TryGetProperty("durable", out var durableSection)
                && durableSection.ValueKind == JsonValueKind.Object)
            {
                // Each durable entry loads separately, so one bad entry does not stop the rest;
                // every key gets a snapshot slot here, even one no longer in the account list.
                foreach (var durProp in durableSection.EnumerateObject())
                {
                    try
                    {
                        var durableKeyNorm = durProp.Name == LegacyCacheKey ? "" : durProp.Name;
                        LoadDurableFromJson(
                            _snapshots.GetOrAdd(durableKeyNorm, e => new UsageAccountSnapshot { Email = e }),
                            durProp.Value);
                    }
                    catch (Exception ex)
                    {
                        CoreDiagnostics.Log("USAGE_CACHE_DURABLE_LOAD_ERROR", ex.Message);
                    }
                }
            }

            // Cache schema with `accounts` map; caches without a save timestamp are ignored.
            if (!root.TryGetProperty("savedAt", out var savedAtEl) || savedAtEl.ValueKind != JsonValueKind.String)
                return;
            // RoundtripKind keeps the UTC kind written with "o". Example: a file saved 25 minutes
            // ago skips the account sections, but its durable resets are already loaded above.
            var savedAt = DateTime.Parse(savedAtEl.GetString()!, null, System.Globalization.DateTimeStyles.RoundtripKind);
            if (DateTime.UtcNow - savedAt > TimeSpan.FromMinutes(CacheMaxMinutes)) return;

            if (root.TryGetProperty("accounts", out var accountsEl) && accountsEl.ValueKind == JsonValueKind.Object)
            {
                bool anyRateLimited = false;
                foreach (var section in accountsEl.EnumerateObject())
                {
                    var sectionKey = section.Name == LegacyCacheKey ? "" : section.Name;
                    var snap = _snapshots.GetOrAdd(sectionKey, e => new UsageAccountSnapshot { Email = e });
                    LoadSnapshotFromJson(snap, section.Value);
                    anyRateLimited |= snap.IsRateLimited;
                }
                // One event if any account section was limited.
                if (anyRateLimited) OnRateLimitChanged?.Invoke(true);
                CoreDiagnostics.Log("USAGE_CACHE", $"Loaded cached rate-limit metadata for {accountsEl.EnumerateObject().Count()} accounts");
                return;
            }

            // Old cache format: discard — next poll regenerates.
            CoreDiagnostics.Log("USAGE_CACHE", "Old cache format detected, discarding");
        }
        catch (Exception ex) { CoreDiagnostics.Log("USAGE_CACHE_LOAD_ERROR", ex.Message); }
    }

    private void LoadSnapshotFromJson(UsageAccountSnapshot snap, JsonElement el)
    {
        // Only cache metadata that still matters for the current moment. Transient poll
        // errors (timeout, server hiccup) must NOT stick around after a restart — that
        // would force a stale offline state on next launch.
        if (el.TryGetProperty("sessionResetsAt", out var res) && res.ValueKind == JsonValueKind.String)
            snap.SessionResetsAt = DateTime.Parse(res.GetString()!, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();

        // Restore only errors that are still meaningful after a restart; the rest are
        // per-attempt and stale once the process exits.
        if (el.TryGetProperty("lastError", out var err) && err.ValueKind == JsonValueKind.String
            && Enum.TryParse<UsageFetchError>(err.GetString(), out var parsedError))
        {
            // Only a deadline-bound rate limit and an auth failure are restored; every other
            // stored error is ignored.
            if (parsedError == UsageFetchError.RateLimitedWithDeadline || parsedError == UsageFetchError.Auth)
                snap.LastError = parsedError;
        }

        // A status code is restored only together with a restored error.
        if (el.TryGetProperty("lastErrorStatusCode", out var sc) && sc.ValueKind == JsonValueKind.Number && snap.LastError != UsageFetchError.None)
            snap.LastErrorStatusCode = sc.GetInt32();

        if (el.TryGetProperty("rateLimitedUntilUtc", out var rl) && rl.ValueKind == JsonValueKind.String && snap.LastError == UsageFetchError.RateLimitedWithDeadline)
            snap.RateLimitedUntilUtc = DateTime.Parse(rl.GetString()!, null, System.Globalization.DateTimeStyles.RoundtripKind);

        // A deadline that is missing or already past clears the restored rate-limit error.
        if (snap.LastError == UsageFetchError.RateLimitedWithDeadline
            && (snap.RateLimitedUntilUtc is null || snap.RateLimitedUntilUtc < DateTime.UtcNow))
        {
            snap.LastError = UsageFetchError.None;
            snap.LastErrorStatusCode = null;
            snap.RateLimitedUntilUtc = null;
        }

        // The limited flag comes back only while the session reset is still in the future.
        if (el.TryGetProperty("isRateLimited", out var rlStatus) && rlStatus.GetBoolean())
            if (snap.SessionResetsAt is { } r && r > DateTime.Now)
                snap.IsRateLimited = true;
    }

    /// <summary>Reads the durable body-declared resets, stored as absolute UTC ISO timestamps.
    /// Entries lacking a property simply skip it.</summary>
    private static void LoadDurableFromJson(UsageAccountSnapshot snap, JsonElement el)
    {
        if (el.TryGetProperty("sessionResetsAt", out var s) && s.ValueKind == JsonValueKind.String)
            snap.SessionResetsAt = DateTime.Parse(s.GetString()!, null,
                System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
        if (el.TryGetProperty("weeklyResetsAt", out var w) && w.ValueKind == JsonValueKind.String)
            snap.WeeklyResetsAt = DateTime.Parse(w.GetString()!, null,
                System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
        // Kept in UTC; GetResetUtc uses it to judge whether a stored reset is still current.
        if (el.TryGetProperty("observedAtUtc", out var o) && o.ValueKind == JsonValueKind.String)
            snap.LastFetchedAt = DateTime.Parse(o.GetString()!, null,
                System.Globalization.DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// Diagnostic only: expiresAt is read as Unix milliseconds, as a number or a string. Example:
    /// 90,000 ms ahead logs deltaSeconds=90 and expired=no; 30s or less logs yes.
    /// </summary>
    private static void LogCredentialExpiryDiagnostic(DateTime nowUtc)
    {
        try
        {
            if (!File.Exists(CredentialsPath))
            {
                CoreDiagnostics.Log("USAGE_TOKEN_EXPIRY", "no credentials file");
                return;
            }
            using var doc = JsonDocument.Parse(File.ReadAllText(CredentialsPath));
            long expMs = 0;
            if (doc.RootElement.TryGetProperty("claudeAiOauth", out var oauth)
                && oauth.ValueKind == JsonValueKind.Object
                && oauth.TryGetProperty("expiresAt", out var exp)
                && ((exp.ValueKind == JsonValueKind.Number && exp.TryGetInt64(out expMs))
                    || (exp.ValueKind == JsonValueKind.String && long.TryParse(exp.GetString(), out expMs))))
            {
                var nowMs = new DateTimeOffset(nowUtc.ToUniversalTime()).ToUnixTimeMilliseconds();
                var deltaSeconds = (expMs - nowMs) / 1000.0;
                CoreDiagnostics.Log(
                    "USAGE_TOKEN_EXPIRY",
                    $"expiresAt={DateTimeOffset.FromUnixTimeMilliseconds(expMs).UtcDateTime:o} " +
                    $"nowUtc={nowUtc:o} deltaSeconds={deltaSeconds:F0} " +
                    $"expired={(deltaSeconds <= 30 ? "yes" : "no")}");
            }
            else
            {
                CoreDiagnostics.Log("USAGE_TOKEN_EXPIRY", "no/unparseable expiresAt");
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("USAGE_TOKEN_EXPIRY_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Returns null when the file or either property is missing, or when reading or parsing fails.
    /// </summary>
    private static string? ReadAccessToken()
    {
        try
        {
            if (!File.Exists(CredentialsPath)) return null;
            var json = File.ReadAllText(CredentialsPath);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("claudeAiOauth", out var oauth) &&
                oauth.TryGetProperty("accessToken", out var token))
                return token.GetString();
        }
        catch (Exception ex) { CoreDiagnostics.Log("CREDENTIALS_READ_ERROR", ex.Message); }
        return null;
    }

    /// <summary>
    /// Holds the exact delegates it attached so Dispose removes those and no others.
    /// TriggeredThisTurn is a public field so Interlocked can take it by ref.
    /// </summary>
    private sealed class CliEventSubscription : ICliUsageSubscription
    {
        private readonly IChatBackend _cli;
        public int TriggeredThisTurn;
        private Action<string>? _textHandler;
        private Action<string>? _thinkingHandler;
        private Action<ResultData>? _completedHandler;
        private Action<string>? _errorHandler;

        public CliEventSubscription(IChatBackend cli)
        {
            _cli = cli;
        }

        /// <summary>
        /// Re-arms the per-turn trigger without waiting for a completed or error event.
        /// </summary>
        public void ResetTurnGuard()
        {
            Interlocked.Exchange(ref TriggeredThisTurn, 0);
        }

        public void Attach(
            Action<string> text,
            Action<string> thinking,
            Action<ResultData> completed,
            Action<string> error)
        {
            _textHandler = text;
            _thinkingHandler = thinking;
            _completedHandler = completed;
            _errorHandler = error;
            _cli.OnTextDelta += text;
            _cli.OnThinkingDelta += thinking;
            _cli.OnCompleted += completed;
            _cli.OnError += error;
        }

        public void Dispose()
        {
            // Dispose before Attach removes nothing; removing a handler that is no longer attached
            // has no effect, so a repeated Dispose is harmless.
            if (_textHandler is not null) _cli.OnTextDelta -= _textHandler;
            if (_thinkingHandler is not null) _cli.OnThinkingDelta -= _thinkingHandler;
            if (_completedHandler is not null) _cli.OnCompleted -= _completedHandler;
            if (_errorHandler is not null) _cli.OnError -= _errorHandler;
        }
    }

    public interface ICliUsageSubscription : IDisposable
    {
        void ResetTurnGuard();
    }
}

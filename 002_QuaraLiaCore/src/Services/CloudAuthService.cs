using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public class CloudAuthService
{
    public const string BaseUrl = AuthBaseUrl + "/sync";
    internal const string AuthBaseUrl = "https://cloud.quaralia.example/api";
    public const string MediaBaseUrl = AuthBaseUrl;
    public const string MailBaseUrl = AuthBaseUrl;
    public const string ShareBaseUrl = AuthBaseUrl;
    public const string GuestBaseUrl = AuthBaseUrl;

    /// <summary>Mesh pairing-code endpoint.</summary>
    public const string MeshPairingCodeUrl = AuthBaseUrl + "/mesh/pairing-code";

    private const string GoogleRedirectUri = AuthBaseUrl + "/google-callback";
    internal const string LocalRedirectUri = "http://localhost:19847/oauth/callback";
    internal const int LocalOAuthPort = 19847;
    internal const string DefaultGoogleClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
    private string _googleClientId = DefaultGoogleClientId;
    public static readonly HttpClient Http;
    private static readonly JsonSerializerOptions _jsonOptions;

    static CloudAuthService()
    {
        // The app runs for days/weeks. Cap pooled-connection lifetime so DNS
        // changes are picked up and connections are rebuilt periodically.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        };
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    // ── Session renewal ───────────────────────────────────────────────────────
    //
    // Every cloud call checks and, inside the renewal window, renews the token.
    //
    // CONTRACT (server side): POST /auth/session/renew returns
    // 200 { token, expiresInSeconds }. A 401 with an "invalid_token" error body
    // means the token is permanently rejected → re-login required, renewal
    // disabled. Any other outcome (network error, timeout, 5xx, 200 with no
    // token) is treated as TRANSIENT: keep the current token, try again later.

    /// <summary>Fallback token lifetime used to size the renewal window when the JWT carries no issue time.</summary>
    private static readonly TimeSpan DefaultTokenTtl = TimeSpan.FromDays(30);
    private const double MaxExpiresInSeconds = 31_622_400; // 366 days
    private static readonly TimeSpan MinRenewalThreshold = TimeSpan.FromHours(1);

    /// <summary>First/min renew backoff after a transient failure. Doubling, capped.</summary>
    private static readonly TimeSpan InitialRenewBackoff = TimeSpan.FromSeconds(30);

    /// <summary>Renew-storm cap: idle/restart churn must not hammer the server.</summary>
    private static readonly TimeSpan MaxRenewBackoff = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan MinRenewInterval = TimeSpan.FromMinutes(1);

    private readonly object _stateLock = new();
    private readonly object _renewLock = new();

    private QuaraLia.Core.Models.CloudAuthState? _state;
    private readonly string _statePath;
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;
    private readonly Func<DateTime> _utcNow;

    // Renewal coordination state (guarded by _renewLock).
    private Task<RenewOutcome>? _renewInFlight;
    private long _renewGeneration;
    private DateTime _renewBlockedUntil = DateTime.MinValue;
    private TimeSpan _renewBackoff = TimeSpan.Zero;
    private RenewOutcome _lastFailedOutcome = RenewOutcome.TransientError;

    /// <summary>wallUtc of the last SUCCESSFUL renewal — spacing floor.</summary>
    private DateTime _lastRenewAt = DateTime.MinValue;

    /// <summary>
    /// Server said invalid_token (only the narrow discriminator counts). Once
    /// set, renewal and EnsureFreshTokenAsync no-op until a fresh login or logout.
    /// </summary>
    private volatile bool _needsRelogin;

    /// <summary>True once the server rejected the token; cleared by a fresh login or logout.</summary>
    public bool NeedsRelogin
    {
        get => _needsRelogin;
        private set => _needsRelogin = value;
    }

    public CloudAuthService()
        : this(Path.Combine(AppPaths.StateRoot, "QuaraLia", "cloud-auth.json"))
    {
    }

    /// <summary>Injection seam: tests pass a throwaway <paramref name="statePath"/> plus an in-memory
    /// handler and clock.</summary>
    internal CloudAuthService(
        string statePath,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? send = null,
        Func<DateTime>? utcNow = null)
    {
        _statePath = statePath;
        _send = send ?? ((req, ct) => Http.SendAsync(req, ct));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);

        // Reads and unprotects the file synchronously in the constructor. If the key has to be
        // minted, it also writes.
        Load();
    }


    /// <summary>True when a token exists and its expiry has not passed.</summary>
    public bool IsAuthenticated
    {
        get
        {
            var state = _state;
            return !string.IsNullOrEmpty(state?.JwtToken) && state.TokenExpiresAt is { } exp && exp > _utcNow();
        }
    }

    /// <summary>True when a JWT exists (even an expired one). Lets callers decide to reconnect vs. prompt login.</summary>
    public bool HasToken => !string.IsNullOrEmpty(_state?.JwtToken);

    /// <summary>The stored token, read under the state lock, regardless of expiry.</summary>
    internal string? CurrentTokenIgnoringExpiry { get { lock (_stateLock) return _state?.JwtToken; } }

    internal DateTime? TokenExpiresAt { get { lock (_stateLock) return _state?.TokenExpiresAt; } }

    public bool IsGoogleOAuthConfigured => !string.IsNullOrEmpty(_googleClientId);

    public string? CurrentProfileId => EnrollmentJwt.ExtractProfileId(GetBearerToken());

    public event Action? AuthStateChanged;

    public string? UserId => _state?.UserId;
    public string? UserEmail => _state?.UserEmail;
    public string? DisplayName => _state?.DisplayName;
    public DateTime? LastSyncAt => _state?.LastSyncAt;
    public string? RelayKey => _state?.RelayKey;

    public void RegenerateRelayKey()
    {
        lock (_stateLock)
        {
            if (_state == null) return;
            _state.RelayKey = Guid.NewGuid().ToString();
            Save();
        }
        // Raised after the lock is released, so handlers can read the locked properties without
        // re-entering mid-update.
        AuthStateChanged?.Invoke();
    }

    public void UpdateLastSyncAt(DateTime timestamp)
    {
        lock (_stateLock)
        {
            if (_state == null) return;
            _state.LastSyncAt = timestamp;
            // No AuthStateChanged here. Only the session and relay-key changes raise it.
            Save();
        }
    }

    // ── OAuth Code+PKCE + magic link ───────────────────────────────────────────

    /// <summary>
    /// Start a Google OAuth Code+PKCE flow. Returns null when no client id is configured.
    /// </summary>
    public (string authUrl, string verifier, string state)? GenerateGoogleAuthUrl(bool useLocalRedirect = false)
    {
        if (string.IsNullOrEmpty(_googleClientId)) return null;

        // PKCE: verifier + SHA-256 challenge
        var verifierBytes = RandomNumberGenerator.GetBytes(32);
        // base64url without padding. 32 random bytes give a 43-character verifier, the minimum
        // length PKCE allows.
        var verifier = Convert.ToBase64String(verifierBytes).Replace("+","-").Replace("/","_").Replace("=","");
        var challengeBytes = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        // The S256 challenge is the 32-byte SHA-256 of the ASCII verifier, again 43 base64url
        // characters.
        var challenge = Convert.ToBase64String(challengeBytes).Replace("+","-").Replace("/","_").Replace("=","");

        // The caller must compare this value with the state returned to the redirect before
        // exchanging the code.
        var state = Guid.NewGuid().ToString("N");
        var redirectUri = useLocalRedirect ? LocalRedirectUri : GoogleRedirectUri;
        var url = $"https://accounts.google.com/o/oauth2/v2/auth" +
            $"?client_id={Uri.EscapeDataString(_googleClientId)}" +
            $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
            "&response_type=code" +
            "&scope=email%20profile" +
            $"&code_challenge={challenge}" +
            "&code_challenge_method=S256" +
            $"&state={state}";
        // The verifier and the redirect choice must be kept and passed to ExchangeGoogleCodeAsync.
        // The server checks both against this request.
        return (authUrl: url, verifier, state);
    }

    /// <summary>
    /// Exchange a Google authorization code for a cloud JWT.
    /// The optional redirectUri must match the one used to create the auth URL (default server redirect).
    /// </summary>
    public async Task<(bool success, string? error)> ExchangeGoogleCodeAsync(
        string code, string codeVerifier, string? redirectUri = null, CancellationToken ct = default)
    {
        try
        {
            var req = new
            {
                code,
                codeVerifier,
                redirectUri = redirectUri ?? GoogleRedirectUri
            };
            var content = new StringContent(JsonSerializer.Serialize(req, _jsonOptions), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync($"{AuthBaseUrl}/auth/google-exchange", content, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var err = TryExtractError(body) ?? $"Server error: {(int)response.StatusCode}";
                return (false, err);
            }
            var result = JsonSerializer.Deserialize<SyncAuthResponse>(body, _jsonOptions);
            // Both the Success flag and a non-empty token are required. A 2xx lacking either is
            // reported as a failure.
            if (result?.Success != true || string.IsNullOrEmpty(result.Token))
                return (false, result?.Message ?? "Authentication failed");
            SaveAuthResult(result);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, "Connection error: " + ex.Message);
        }
    }

    /// <summary>
    /// Start a Google OAuth flow: returns the auth URL the user must open in a browser, plus the
    /// polling token to fetch the resolved JWT once Google is done.
    /// </summary>
    public async Task<(string? authUrl, string? pollToken, string? error)> RequestGoogleAuthAsync(CancellationToken ct = default)
    {
        try
        {
            var content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync($"{AuthBaseUrl}/auth/google/start", content, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var err = TryExtractError(body) ?? $"Server error: {(int)response.StatusCode}";
                return (null, null, err);
            }
            var result = JsonSerializer.Deserialize<GoogleStartResponse>(body, _jsonOptions);
            if (result == null || string.IsNullOrEmpty(result.AuthUrl) || string.IsNullOrEmpty(result.PollToken))
                return (null, null, "Invalid response from server");
            return (result.AuthUrl, result.PollToken, null);
        }
        catch (Exception ex)
        {
            return (null, null, "Connection error: " + ex.Message);
        }
    }

    /// <summary>Poll a Google OAuth session for completion. Returns (completed, error).</summary>
    public Task<(bool completed, string? error)> PollGoogleAuthAsync(string pollToken, CancellationToken ct = default)
        => PollAuthAsync($"{AuthBaseUrl}/auth/google/poll", pollToken, ct);

    /// <summary>Request a magic-link email for the given address. Returns (pollToken, error).</summary>
    public async Task<(string? pollToken, string? error)> RequestMagicLinkAsync(string email, CancellationToken ct = default)
    {
        try
        {
            var req = new { email };
            var content = new StringContent(JsonSerializer.Serialize(req, _jsonOptions), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync($"{AuthBaseUrl}/auth/magic-link", content, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var err = TryExtractError(body) ?? $"Server error: {(int)response.StatusCode}";
                return (null, err);
            }
            var result = JsonSerializer.Deserialize<MagicLinkRequestResponse>(body, _jsonOptions);
            // A 2xx without a pollToken returns (null, null): no token and no error.
            return (result?.PollToken, null);
        }
        catch (Exception ex)
        {
            return (null, "Connection error: " + ex.Message);
        }
    }

    /// <summary>Poll a magic-link session for completion. Returns (completed, error).</summary>
    public Task<(bool completed, string? error)> PollMagicLinkAsync(string pollToken, CancellationToken ct = default)
        => PollAuthAsync($"{AuthBaseUrl}/auth/magic-link/poll", pollToken, ct);

    private async Task<(bool completed, string? error)> PollAuthAsync(string url, string pollToken, CancellationToken ct)
    {
        try
        {
            using var response = await Http.GetAsync($"{url}?pollToken={Uri.EscapeDataString(pollToken)}", ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, TryExtractError(body) ?? $"Server error: {(int)response.StatusCode}");
            var result = JsonSerializer.Deserialize<MagicLinkPollResponse>(body, _jsonOptions);
            // A null or not-yet-completed poll returns (false, null), meaning "keep polling". An
            // error is reported only for a non-success status or an exception.
            if (result == null) return (false, null);
            if (!result.Completed) return (false, null);
            // Convert to SyncAuthResponse equivalent
            var syncResult = new SyncAuthResponse
            {
                Success = true,
                Token = result.Token,
                UserEmail = result.UserEmail,
                UserId = result.UserId,
                DisplayName = result.DisplayName
            };
            SaveAuthResult(syncResult);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, "Connection error: " + ex.Message);
        }
    }

    /// <summary>Create an HttpRequestMessage with Bearer token.</summary>
    /// <exception cref="CloudAuthUnavailableException">No usable token. A request never leaves here unauthenticated.</exception>
    public HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string url)
    {
        // The exception carries NeedsRelogin, so callers can tell a rejected session apart from a
        // plain missing or expired token.
        var tokenForRequest = GetBearerToken()
            ?? throw new CloudAuthUnavailableException(NeedsRelogin);
        return new HttpRequestMessage(method, url)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", tokenForRequest) }
        };
    }

    /// <summary>Non-throwing counterpart of CreateAuthenticatedRequest, for callers that can skip the call.</summary>
    public bool TryCreateAuthenticatedRequest(HttpMethod method, string url, out HttpRequestMessage? request)
    {
        var tokenForRequest = GetBearerToken();
        if (tokenForRequest is null)
        {
            request = null;
            return false;
        }
        request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenForRequest);
        return true;
    }

    /// <summary>
    /// The bearer token for an outgoing authenticated request, or
    /// <c>null</c> when no token exists or it has expired locally.
    /// </summary>
    public string? GetBearerToken()
    {
        var state = _state;
        if (state is null) return null;
        // A state with no recorded expiry hands its token out as-is.
        if (state.TokenExpiresAt.HasValue && state.TokenExpiresAt.Value <= _utcNow()) return null;
        return state.JwtToken;
    }

    // ── Session renewal ───────────────────────────────────────────────────────
    //
    // Renews while the renewal window is open; single-flight under _renewLock;
    // transient failures cool off with backoff; token rejection is the
    // permanent verdict.

    /// <summary>
    /// True when the stored token's expiry falls inside the renewal window.
    /// </summary>
    internal bool NeedsRenewal(DateTime utcNow)
    {
        DateTime? exp;
        DateTime? issuedAt;
        lock (_stateLock)
        {
            if (string.IsNullOrEmpty(_state?.JwtToken)) return false;
            var jwtLife = ParseJwtLifetime(_state.JwtToken);
            // The exp inside the JWT wins over the stored TokenExpiresAt. The stored value is used
            // only when the payload carries no readable exp.
            exp = jwtLife.exp ?? _state.TokenExpiresAt;
            issuedAt = jwtLife.iat;
        }
        // With no known expiry the token is never treated as due, so nothing ever triggers a
        // renewal for it.
        if (!exp.HasValue) return false;

        // Quarter of the token's actual TTL, floored at 1h so a short-lived
        // token still renews before it dies.
        var interval = issuedAt.HasValue && exp.Value > issuedAt.Value
            ? exp.Value - issuedAt.Value
            : DefaultTokenTtl;
        // Renew once less than a quarter of the token's lifetime remains, and never later than 1h
        // before expiry. A 30-day token (iat to exp) gives 7.5 days. A 2h token gives 30 min,
        // which is raised to 1h. With no usable iat the 30-day default also gives 7.5 days.
        var threshold = interval / 4.0;
        if (threshold < MinRenewalThreshold) threshold = MinRenewalThreshold;
        return exp.Value - utcNow < threshold;
    }

    /// <summary>
    /// Cheap freshness check for per-request cloud paths: renews when due and
    /// hands back the (possibly fresh) bearer, or <c>null</c> when no usable
    /// token could be produced. Never logs the token.
    /// </summary>
    public async Task<string?> EnsureFreshTokenAsync(CancellationToken ct = default)
    {
        // Once latched, nothing is sent until a login or logout clears the latch.
        if (NeedsRelogin) return null;
        if (!NeedsRenewal(_utcNow()))
        {
            // Not due for renewal: the stored token is returned even when no expiry is known for
            // it.
            lock (_stateLock) return _state?.JwtToken;
        }
        var outcome = await RenewAsync(ct).ConfigureAwait(false);
        if (outcome == RenewOutcome.Renewed)
        {
            // A foreign Logout() may land right after the renewal: re-read
            // under the lock and never hand back an expired token.
            lock (_stateLock)
            {
                if (_state is null) return null;
                if (_state.TokenExpiresAt is { } lockedExp && lockedExp <= _utcNow()) return null;
                return _state.JwtToken;
            }
        }
        // Transient failure: the current token is still used while it has not expired locally.
        if (outcome == RenewOutcome.Unauthorized) return null;
        return GetBearerToken();
    }

    /// <summary>
    /// Single-flight renew: every concurrent caller joins the one in-flight
    /// request. Transient failures back off; a rejected token latches
    /// <see cref="NeedsRelogin"/>.
    /// </summary>
    public async Task<RenewOutcome> RenewAsync(CancellationToken ct = default)
    {
        long generation;
        Task<RenewOutcome> attempt;
        lock (_renewLock)
        {
            if (_renewInFlight is { } inFlight)
            {
                attempt = inFlight;
            }
            else
            {
                // These checks run only when starting a new attempt. Joiners take whatever the
                // in-flight attempt returns.
                if (!HasToken) return RenewOutcome.NoToken;
                if (NeedsRelogin) return RenewOutcome.Unauthorized;

                // The clock may have stepped (sleep/resume, manual changes):
                // a remaining backoff longer than the backoff ceiling is from
                // the future and must not block — clamp once and let this
                // attempt proceed.
                if (_renewBlockedUntil > _utcNow() + MaxRenewBackoff) _renewBlockedUntil = DateTime.MinValue;
                // Transient-failure backoff, and the "don't ask again" floor.
                if (_utcNow() < _renewBlockedUntil)
                    return _lastFailedOutcome;

                // Spacing floor keyed on a successful renewal, not the failure
                // back-off (which resets on success — a stream of commands
                // near expiry would otherwise renew in a tight loop). Inside
                // the floor: the token already carries a fresh grant, so NO
                // transport per command.
                var rel = _utcNow() - _lastRenewAt;
                // A negative gap means the clock went backwards since the last success, so the
                // spacing floor is skipped. With _lastRenewAt at MinValue the gap is huge and the
                // floor never applies.
                if (rel >= TimeSpan.Zero && rel < MinRenewInterval)
                    return RenewOutcome.Renewed;

                generation = _renewGeneration;
                // The attempt runs on the thread pool and is published before
                // it runs, so concurrent callers join it.
                attempt = Task.Factory.StartNew(
                    static state => ((CloudAuthService)state!).RenewCoreAsync(),
                    this,
                    CancellationToken.None,
                    TaskCreationOptions.DenyChildAttach,
                    TaskScheduler.Default).Unwrap();
                _renewInFlight = attempt;
                // Clears _renewInFlight only if it still refers to THIS
                // attempt. Runs synchronously on completion so backoff state
                // is updated before any joiner wakes. A faulted transport
                // counts as TransientError.
                attempt.ContinueWith(t => OnRenewCompleted(t, generation),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    System.Threading.Tasks.TaskScheduler.Default);
            }
        }
        // Cancelling ct throws for this caller only. The attempt keeps running and
        // OnRenewCompleted still settles the backoff.
        return await attempt.WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs once per renewal attempt, on completion: settles the backoff state
    /// before any joiner re-checks it.
    /// </summary>
    private void OnRenewCompleted(Task<RenewOutcome> completed, long generation)
    {
        lock (_renewLock)
        {
            // ResetRenewBackoff may already have cleared the slot or a newer attempt may occupy
            // it. Only this attempt's own entry is removed.
            if (ReferenceEquals(_renewInFlight, completed)) _renewInFlight = null;

            // Logout/login moved the generation: don't let an old completion
            // reset a NEW session's backoff or overwrite its _lastFailedOutcome.
            if (generation != Interlocked.Read(ref _renewGeneration))
            {
                CoreDiagnostics.Log("AUTH_RENEW", "Session changed while renewing; discarding a stale completion.");
                return;
            }
            // A faulted or cancelled attempt counts as TransientError, so it backs off like any
            // other transient failure.
            var outcome = completed.IsCompletedSuccessfully
                ? completed.Result
                : RenewOutcome.TransientError;
            // Unauthorized clears the backoff because the NeedsRelogin latch now blocks renewal on
            // its own. The block would otherwise outlive the next login.
            if (outcome is RenewOutcome.Renewed or RenewOutcome.Unauthorized)
            {
                _renewBackoff = TimeSpan.Zero;
                _renewBlockedUntil = DateTime.MinValue;
                if (outcome == RenewOutcome.Renewed) _lastRenewAt = _utcNow();
                return;
            }
            // The backoff doubles from 30s: 30s, 60s, 2m, 4m, 8m, 16m, then 32m is capped to 30m.
            // It stays at 30m until a Renewed or Unauthorized outcome, or a login or logout,
            // resets it.
            _renewBackoff = _renewBackoff == TimeSpan.Zero
                ? InitialRenewBackoff
                : TimeSpan.FromTicks(Math.Min(_renewBackoff.Ticks * 2, MaxRenewBackoff.Ticks));
            _renewBlockedUntil = _utcNow() + _renewBackoff;
            // During the block, RenewAsync hands this outcome back to callers without any network
            // call.
            _lastFailedOutcome = outcome;
        }
    }

    /// <summary>
    /// Resets the transient backoff and bumps the generation so a renewal
    /// already in flight cannot touch the next session's backoff state.
    /// Called on logout and on every fresh login.
    /// </summary>
    private void ResetRenewBackoff()
    {
        lock (_renewLock)
        {
            _renewBackoff = TimeSpan.Zero;
            _renewBlockedUntil = DateTime.MinValue;
            _lastRenewAt = DateTime.MinValue;
            // Any completion captured with the old generation is ignored by OnRenewCompleted from
            // here on.
            Interlocked.Increment(ref _renewGeneration);
            _renewInFlight = null;
        }
    }

    /// <summary>One renewal round-trip. Never throws; classifies the outcome.</summary>
    private async Task<RenewOutcome> RenewCoreAsync()
    {
        string? currentToken;
        lock (_stateLock) currentToken = _state?.JwtToken;
        if (string.IsNullOrEmpty(currentToken)) return RenewOutcome.NoToken;

        string body;
        try
        {
            var req = new { token = currentToken };
            var json = JsonSerializer.Serialize(req, _jsonOptions);
            using var request = new HttpRequestMessage(HttpMethod.Post, AuthBaseUrl + "/auth/session/renew")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // No cancellation here for the same reason. With the default sender the HttpClient's
            // 30s timeout bounds the wait, and a timeout lands in the catch as TransientError.
            using var response = await _send(request, CancellationToken.None).ConfigureAwait(false);

            // A 401 means "token rejected" ONLY with the narrow
            // invalid_token discriminator; a 401 without it is treated as
            // transient and MUST NOT wedge the session toward re-login.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                var unauthorizedBody = await response.Content.ReadAsStringAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                // Only an "error" of invalid_token counts. Any other 401 body, including an empty
                // or non-JSON one, is transient.
                if (!IsTokenRejection(unauthorizedBody))
                {
                    CoreDiagnostics.Log("AUTH_RENEW",
                        "Renew got a 401 WITHOUT the invalid_token discriminator — treating as transient, not a token rejection. "
                        + "If the endpoint is live, its 401 contract is wrong.");
                    return RenewOutcome.TransientError;
                }
                // A concurrent logout or re-login wins over this stale
                // rejection: only latch re-login if the token we sent is
                // still the stored one.
                lock (_stateLock)
                {
                    // The token sent must still be the stored one. If a logout or login replaced
                    // it meanwhile, this 401 concerns an old session and must not latch re-login
                    // for the new one.
                    if (!string.Equals(_state?.JwtToken, currentToken, StringComparison.Ordinal))
                    {
                        CoreDiagnostics.Log("AUTH_RENEW", "Session changed while renewing; discarding a stale 401.");
                        return RenewOutcome.TransientError;
                    }
                    // The latch is set under _stateLock together with the token check, so a
                    // concurrent SaveAuthResult cannot slip between the check and the set.
                    _needsRelogin = true;
                }
                CoreDiagnostics.Log("AUTH_RENEW",
                    $"Server rejected the token (401) — re-login required.");
                // Raised outside _stateLock, after the latch is set, so handlers already see
                // NeedsRelogin as true.
                try { AuthStateChanged?.Invoke(); }
                catch (Exception hookEx)
                {
                    // The latch is already set; a throwing handler must not
                    // turn this outcome into a faulted renewal.
                    CoreDiagnostics.Log("AUTH_RENEW",
                        "An AuthStateChanged handler threw after the re-login latch (the flag is already set): "
                        + hookEx.Message);
                }
                return RenewOutcome.Unauthorized;
            }
            if (!response.IsSuccessStatusCode)
            {
                CoreDiagnostics.Log("AUTH_RENEW", $"Renew failed with HTTP {(int)response.StatusCode} — will retry later.");
                return RenewOutcome.TransientError;
            }
            body = await response.Content.ReadAsStringAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("AUTH_RENEW", "Renew transport error — will retry later: " + ex.Message);
            return RenewOutcome.TransientError;
        }

        SessionRenewResponse? renewed;
        try { renewed = JsonSerializer.Deserialize<SessionRenewResponse>(body, _jsonOptions); }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("AUTH_RENEW", "Renew returned an unparsable body: " + ex.Message);
            return RenewOutcome.TransientError;
        }
        if (renewed == null || string.IsNullOrEmpty(renewed.Token))
        {
            CoreDiagnostics.Log("AUTH_RENEW", "Renew returned 200 but carried no token.");
            return RenewOutcome.TransientError;
        }

        DateTime expiry;
        lock (_stateLock)
        {
            // The same stale-reply guard as for the 401. A reply for a replaced session must not
            // overwrite the newer token.
            if (!string.Equals(_state?.JwtToken, currentToken, StringComparison.Ordinal))
            {
                CoreDiagnostics.Log("AUTH_RENEW", "Session changed while renewing; discarding the stale reply.");
                return RenewOutcome.TransientError;
            }
            var currentProfile = EnrollmentJwt.ExtractProfileId(currentToken);
            var renewedProfile = EnrollmentJwt.ExtractProfileId(renewed.Token);
            // The profile comparison applies only when both tokens yield a profile id. If either
            // lacks one, the reply is accepted.
            if (currentProfile is not null && renewedProfile is not null
                && !string.Equals(currentProfile, renewedProfile, StringComparison.Ordinal))
            {
                CoreDiagnostics.Log("AUTH_RENEW", "Renew returned a token for a DIFFERENT profile than the one sent; discarding.");
                return RenewOutcome.TransientError;
            }
            // Expiry precedence: the exp claim first, then expiresInSeconds when it lies in (0,
            // 366 days], otherwise now + 29 days. For example, 3600 gives now + 1h. Zero, negative
            // values, NaN or 40,000,000 all fall through to 29 days.
            expiry = ParseJwtExpiry(renewed.Token)
                ?? (renewed.ExpiresInSeconds is double s and > 0 and <= MaxExpiresInSeconds
                    ? _utcNow().AddSeconds(s)
                    // Legacy/bare dev tokens only. Current real tokens carry exp in payload (ParseJwtExpiry).
                    : _utcNow().AddDays(29));
            if (expiry <= _utcNow())
            {
                CoreDiagnostics.Log("AUTH_RENEW", "Renew returned an already-expired token; discarding.");
                return RenewOutcome.TransientError;
            }
            // A new object is built rather than the old one mutated. Readers that copy _state
            // without the lock then see either the old or the new state as a whole.
            _state = new QuaraLia.Core.Models.CloudAuthState
            {
                JwtToken = renewed.Token,
                UserEmail = _state!.UserEmail,
                UserId = _state.UserId,
                DisplayName = _state.DisplayName,
                TokenExpiresAt = expiry,
                LastSyncAt = _state.LastSyncAt,
                RelayKey = _state.RelayKey
            };
            Save();
        }
        CoreDiagnostics.Log("AUTH_RENEW", $"Token renewed; expires {expiry:u}.");
        // Raised outside _stateLock, so handlers may read the locked properties. A throwing
        // handler must not turn the persisted renewal into a faulted attempt.
        try { AuthStateChanged?.Invoke(); }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("AUTH_RENEW", "An AuthStateChanged handler threw after a successful renewal (the new token is already persisted): " + ex.Message);
        }
        return RenewOutcome.Renewed;
    }

    /// <summary>Drops the token (session invalidated). The relay key is kept.</summary>
    public void Logout()
    {
        lock (_stateLock)
        {
            var relayKey = _state?.RelayKey;
            // Everything but the relay key is dropped. Persisting the empty state removes the
            // token from disk as well.
            _state = new CloudAuthState { RelayKey = relayKey };
            Save();
        }
        // Latch clears only AFTER the token is gone from state and disk — the
        // reverse order would let a live caller ride an uncleared latch into a
        // burned 401.
        NeedsRelogin = false;
        // This also bumps the generation, so an old session's renewal still in flight cannot set
        // the backoff for whatever comes next.
        ResetRenewBackoff();
        AuthStateChanged?.Invoke();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_statePath)) { _state = new CloudAuthState(); return; }
            var json = File.ReadAllText(_statePath);
            _state = JsonSerializer.Deserialize<CloudAuthState>(json, _jsonOptions) ?? new CloudAuthState();
            // A token that cannot be unprotected is kept as-is only when it has the three-part JWT
            // shape. Anything else is discarded and forces a fresh login.
            if (!string.IsNullOrEmpty(_state.JwtToken)
                && SettingsService.TryUnprotect(_state.JwtToken!, out var unprotected)
                && !string.IsNullOrEmpty(unprotected))
            {
                _state.JwtToken = unprotected;
            }
            else if (!string.IsNullOrEmpty(_state.JwtToken)
                && (!_state.JwtToken.Contains('.')
                    || _state.JwtToken.Split('.').Length != 3))
            {
                CoreDiagnostics.Log("AUTH_LOAD", $"Persisted JWT could not be decrypted on this platform (IsWindows={OperatingSystem.IsWindows()}); forcing re-login.");
                _state.JwtToken = null;
            }
            if (!string.IsNullOrEmpty(_state.RelayKey)
                && SettingsService.TryUnprotect(_state.RelayKey!, out var unprotectedRelayKey)
                && !string.IsNullOrEmpty(unprotectedRelayKey))
            {
                _state.RelayKey = unprotectedRelayKey;
            }
            else if (!string.IsNullOrEmpty(_state.RelayKey) && !Guid.TryParse(_state.RelayKey, out _))
            {
                CoreDiagnostics.Log("AUTH_LOAD", $"Persisted RelayKey could not be decrypted on this platform (IsWindows={OperatingSystem.IsWindows()}); regenerating.");
                _state.RelayKey = null;
            }
            if (string.IsNullOrEmpty(_state.RelayKey))
            {
                _state.RelayKey = Guid.NewGuid().ToString();
                // The newly minted key is persisted at once, so the next start reads the same key.
                Save();
            }
        }
        catch { _state = new CloudAuthState(); }
    }

    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_statePath);
            if (directory != null) Directory.CreateDirectory(directory);

            string? protectedToken = null;
            if (!string.IsNullOrEmpty(_state?.JwtToken))
            {
                // When protecting fails, nothing is written, so the previous file stays on disk
                // rather than being replaced by one with the token missing.
                if (!SettingsService.TryProtect(_state.JwtToken, out var encryptedToken))
                {
                    CoreDiagnostics.Log("AUTH_SAVE", "DPAPI Protect failed for the JWT — skipping save to avoid zeroing the persisted token.");
                    return;
                }
                protectedToken = encryptedToken;
            }
            string? protectedRelayKey = null;
            if (!string.IsNullOrEmpty(_state?.RelayKey))
            {
                if (!SettingsService.TryProtect(_state.RelayKey, out var encryptedRelayKey))
                {
                    CoreDiagnostics.Log("AUTH_SAVE", "DPAPI Protect failed for the RelayKey — skipping save to avoid zeroing the persisted key.");
                    return;
                }
                protectedRelayKey = encryptedRelayKey;
            }
            var json = JsonSerializer.Serialize(new CloudAuthState
            {
                JwtToken = protectedToken,
                UserEmail = _state?.UserEmail,
                UserId = _state?.UserId,
                DisplayName = _state?.DisplayName,
                TokenExpiresAt = _state?.TokenExpiresAt,
                LastSyncAt = _state?.LastSyncAt,
                RelayKey = protectedRelayKey
            }, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            FileHelper.AtomicWrite(_statePath, json);
        }
        catch
        {
            // Persisting is best effort; the in-memory state stays authoritative.
        }
    }

    internal void SimulateLoginForTests(string token, string userEmail = "b@example.com", string userId = "user-b")
        => SaveAuthResult(new SyncAuthResponse { Success = true, Token = token, UserEmail = userEmail, UserId = userId });

    private void SaveAuthResult(SyncAuthResponse result)
    {
        lock (_stateLock)
        {
            // RelayKey must survive every JWT refresh and re-login: keep the
            // existing one if present; mint once for a brand-new install.
            var existingRelayKey = _state?.RelayKey;
            // A fresh login replaces the whole state, so LastSyncAt starts empty again.
            _state = new CloudAuthState
            {
                JwtToken = result.Token,
                UserEmail = result.UserEmail,
                UserId = result.UserId,
                DisplayName = result.DisplayName,
                TokenExpiresAt = ParseJwtExpiry(result.Token) ?? _utcNow().AddDays(29),
                RelayKey = existingRelayKey ?? Guid.NewGuid().ToString()
            };
            Save();
        }
        // The latch clears and the backoff resets only after the new token is stored and saved. A
        // caller then never sees the latch cleared while the old, rejected token is still current.
        NeedsRelogin = false;
        ResetRenewBackoff();
        AuthStateChanged?.Invoke();
    }

    private static DateTime? ParseJwtExpiry(string? token) => ParseJwtLifetime(token).exp;

    /// <summary>Reads exp and the lifetime start (nbf, else iat) from a JWT payload without validating it.</summary>
    private static (DateTime? exp, DateTime? iat) ParseJwtLifetime(string? token)
    {
        if (string.IsNullOrEmpty(token)) return (null, null);
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return (null, null);
            // base64url to base64 plus padding. A 10-character segment gets "==" (12), an
            // 11-character one gets "=" (12). A remainder of 1 is not valid base64: the decode
            // throws and (null, null) is returned.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            var exp = ReadUnixClaim(doc.RootElement, "exp");
            // nbf is preferred over iat as the start of the lifetime.
            var issued = ReadUnixClaim(doc.RootElement, "nbf") ?? ReadUnixClaim(doc.RootElement, "iat");
            return (exp, issued);
        }
        catch
        {
            return (null, null);
        }
    }

    private static DateTime? ReadUnixClaim(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var claim)) return null;
        // A non-integer claim (a string, or 1.5) yields null. An out-of-range value makes
        // FromUnixTimeSeconds throw, which also yields null.
        if (!claim.TryGetInt64(out var seconds)) return null;
        try { return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime; }
        catch { return null; }
    }

    /// <summary>True only for an error body carrying the "invalid_token" discriminator.</summary>
    private static bool IsTokenRejection(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var error)
                && string.Equals(error.GetString()?.Trim(), "invalid_token", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static string? TryExtractError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // "error" wins over "message". A non-JSON body or a non-string value gives null, and
            // callers then fall back to the status code.
            if (doc.RootElement.TryGetProperty("error", out var error)) return error.GetString();
            if (doc.RootElement.TryGetProperty("message", out var message)) return message.GetString();
            return null;
        }
        catch
        {
            return null;
        }
    }

    private class SyncAuthResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Token { get; set; }
        public string? UserEmail { get; set; }
        public string? UserId { get; set; }
        public string? DisplayName { get; set; }
    }

    private class SessionRenewResponse
    {
        public string? Token { get; set; }
        public double? ExpiresInSeconds { get; set; }
    }

    private class GoogleStartResponse
    {
        public string? AuthUrl { get; set; }
        public string? PollToken { get; set; }
    }

    private class MagicLinkRequestResponse
    {
        public string? PollToken { get; set; }
    }

    private class MagicLinkPollResponse
    {
        public bool Completed { get; set; }
        public string? Token { get; set; }
        public string? UserEmail { get; set; }
        public string? UserId { get; set; }
        public string? DisplayName { get; set; }
    }
}

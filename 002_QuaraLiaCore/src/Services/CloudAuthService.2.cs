/*
 * Signs the user in to a cloud account and keeps the session in a per-user JSON file. There are
 * three sign-in routes: a PKCE code flow (GenerateGoogleAuthUrl, then ExchangeGoogleCodeAsync), a
 * server-started Google flow that is polled, and an email magic link that is polled. Both the
 * exchange and the shared poll routine end in SaveAuthResult, which replaces the in-memory state,
 * saves it and raises AuthStateChanged. Save writes a copy with the JWT and relay key passed
 * through SettingsService.Protect, and Load, run by the constructor, reverses that.
 * CreateAuthenticatedRequest and GetBearerToken let other code attach the stored token until its
 * expiry passes.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

public class CloudAuthService
{
    public const string BaseUrl = "https://cloud.example/api/sync";
    internal const string AuthBaseUrl = "https://cloud.example/api";
    public const string MeshPairingCodeUrl = "https://cloud.example/api/mesh/pairing-code";
    private const string GoogleRedirectUri = "https://cloud.example/api/google-callback";
    internal const string LocalRedirectUri = "http://localhost:19847/oauth/callback";
    internal const int LocalOAuthPort = 19847;
    internal const string DefaultGoogleClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";

    /// <summary>
    /// One client is shared by every instance and call, so connections are pooled across the
    /// process.
    /// </summary>
    public static readonly HttpClient Http;

    static CloudAuthService()
    {
        // Pooled connections are recycled every 10 minutes so that DNS/IP changes of the
        // host are picked up while the process keeps running.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        };
        // The 30-second timeout applies to every request below; a timeout, like a cancelled token,
        // throws, and each caller's catch turns that into a "Connection error" result instead of
        // rethrowing.
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Camel case shapes outgoing bodies (code, codeVerifier, redirectUri), and case-insensitive
    /// matching lets response fields such as "authUrl" or "AuthUrl" bind to the DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Sign-in and logout replace this object as a whole; only RelayKey and LastSyncAt are changed
    /// in place.
    /// </summary>
    private CloudAuthState _state;
    private readonly string _statePath;
    /// <summary>
    /// Taken around every change to _state together with the Save it triggers, so two writers
    /// cannot interleave edits or file writes.
    /// </summary>
    private readonly object _stateLock = new();
    private string _googleClientId = DefaultGoogleClientId;

    public CloudAuthService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Resolves to the roaming application-data folder, for example
        // %APPDATA%\QuaraLia\cloud-auth.json on Windows.
        _statePath = Path.Combine(appData, "QuaraLia", "cloud-auth.json");
        // Runs before any property can be read, so _state is set to something once the constructor
        // returns.
        Load();
    }

    // --- Properties ---

    public bool IsAuthenticated =>
        !string.IsNullOrEmpty(_state?.JwtToken)
        && _state?.TokenExpiresAt > DateTime.UtcNow;

    /// <summary>
    /// Only an empty client id disables the PKCE flow; GenerateGoogleAuthUrl performs the same
    /// check.
    /// </summary>
    public bool IsGoogleOAuthConfigured => !string.IsNullOrEmpty(_googleClientId);

    /// <summary>
    /// Profile id claim from the current Cloud JWT, or null if not authenticated.
    /// </summary>
    public string CurrentProfileId =>
        Mesh.EnrollmentJwt.ExtractProfileId(GetBearerToken());

    /// <summary>
    /// These read straight from the current state object and return null when no user has signed
    /// in.
    /// </summary>
    public string UserId => _state?.UserId;
    public string UserEmail => _state?.UserEmail;
    public string DisplayName => _state?.DisplayName;
    public DateTime? LastSyncAt => _state?.LastSyncAt;
    public string RelayKey => _state?.RelayKey;

    /// <summary>
    /// Swaps the relay key for a fresh GUID and persists it; nothing happens when no state is
    /// loaded.
    /// </summary>
    public void RegenerateRelayKey()
    {
        lock (_stateLock)
        {
            if (_state == null) return;
            _state.RelayKey = Guid.NewGuid().ToString();
            Save();
        }
        // Raised after the lock is released, so handlers that read or change auth state do not run
        // while the lock is held.
        AuthStateChanged?.Invoke();
    }

    // --- Event ---

    public event Action AuthStateChanged;

    // --- Sync tracking ---

    public void UpdateLastSyncAt(DateTime timestamp)
    {
        // Unlike the other mutators, this one raises no AuthStateChanged event.
        lock (_stateLock)
        {
            if (_state == null) return;
            _state.LastSyncAt = timestamp;
            Save();
        }
    }

    // --- PKCE helper methods ---

    /// <summary>
    /// Generates the Google OAuth 2.0 authorization URL with PKCE.
    /// Returns null if Google OAuth Client ID is not configured.
    /// </summary>
    public (string AuthUrl, string CodeVerifier, string State)? GenerateGoogleAuthUrl(bool useLocalRedirect = false)
    {
        // A null result means the client id is empty; callers must handle it before using the
        // tuple.
        if (string.IsNullOrEmpty(_googleClientId))
            return null;

        // Generate PKCE code verifier (32 random bytes, base64url-encoded)
        var codeVerifierBytes = RandomNumberGenerator.GetBytes(32);
        // 32 bytes encode to 44 Base64 characters ending in one '=', so the verifier is 43
        // URL-safe characters, within the 43 to 128 characters PKCE allows.
        var codeVerifier = Convert.ToBase64String(codeVerifierBytes)
            .Replace("+", "-").Replace("/", "_").Replace("=", "");

        // Generate code challenge (SHA-256 of verifier, base64url-encoded)
        var challengeBytes = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
        // The challenge hashes the ASCII text of the verifier, not the raw random bytes; the
        // 32-byte digest also encodes to 43 characters.
        var codeChallenge = Convert.ToBase64String(challengeBytes)
            .Replace("+", "-").Replace("/", "_").Replace("=", "");

        // Generate random state parameter for CSRF protection
        var state = Guid.NewGuid().ToString("N");

        // Use local redirect for deployment workflow, production redirect for normal use
        var redirectUri = useLocalRedirect ? LocalRedirectUri : GoogleRedirectUri;

        // Assemble the authorization URL
        var authUrl = $"https://accounts.google.com/o/oauth2/v2/auth" +
            $"?client_id={Uri.EscapeDataString(_googleClientId)}" +
            $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
            $"&response_type=code" +
            $"&scope=email%20profile" +
            $"&code_challenge={codeChallenge}" +
            $"&code_challenge_method=S256" +
            $"&state={state}";

        // Nothing is stored here. The caller must keep CodeVerifier for ExchangeGoogleCodeAsync
        // and compare State with the value returned to the redirect.
        return (authUrl, codeVerifier, state);
    }

    // --- Authentication ---

    public async Task<(bool Success, string Error)> ExchangeGoogleCodeAsync(string code, string codeVerifier, string redirectUri = null, CancellationToken ct = default)
    {
        try
        {
            // The redirect URI must equal the one used in the authorization URL. Because the
            // default is the production redirect, a code obtained with useLocalRedirect needs
            // LocalRedirectUri passed in.
            var body = new
            {
                code,
                codeVerifier,
                redirectUri = redirectUri ?? GoogleRedirectUri
            };

            var content = new StringContent(
                JsonSerializer.Serialize(body, _jsonOptions),
                Encoding.UTF8,
                "application/json");

            var response = await Http.PostAsync(
                $"{AuthBaseUrl}/auth/google-exchange", content, ct).ConfigureAwait(false);

            // The body is read before the status check so that an error response can still yield
            // its message.
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // A server message is preferred; a 400 without a readable error field, for
                // example, becomes "Server error: 400".
                var errorMsg = TryExtractError(responseBody) ?? $"Server error: {(int)response.StatusCode}";
                return (false, errorMsg);
            }

            var result = JsonSerializer.Deserialize<SyncAuthResponse>(responseBody, _jsonOptions);

            // A 200 reply still fails if Success is false or no token came back.
            if (result?.Success != true || string.IsNullOrEmpty(result.Token))
                return (false, result?.Message ?? "Authentication failed");

            // Only this path stores credentials; every failure above leaves the current state
            // untouched.
            SaveAuthResult(result);
            return (true, null);
        }
        catch (Exception ex)
        {
            // Covers network failures, timeouts, cancellation and malformed JSON alike.
            return (false, "Connection error: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks the cloud to start a relay-backed Google OAuth flow and returns the Google URL
    /// to open plus a poll token.
    /// </summary>
    public async Task<(string AuthUrl, string PollToken, string Error)> RequestGoogleAuthAsync(CancellationToken ct = default)
    {
        try
        {
            // The start endpoint takes an empty JSON object; the server supplies the Google URL
            // and the poll token.
            var content = new StringContent("{}", Encoding.UTF8, "application/json");
            var response = await Http.PostAsync($"{AuthBaseUrl}/auth/google/start", content, ct)
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return (null, null, TryExtractError(body) ?? $"Server error: {(int)response.StatusCode}");

            var result = JsonSerializer.Deserialize<GoogleStartResponse>(body, _jsonOptions);
            // Both fields are required, because the caller needs the URL to open and the token to
            // poll with.
            if (result == null || string.IsNullOrEmpty(result.AuthUrl) || string.IsNullOrEmpty(result.PollToken))
                return (null, null, "Invalid response from server");

            return (result.AuthUrl, result.PollToken, null);
        }
        catch (Exception ex)
        { return (null, null, "Connection error: " + ex.Message); }
    }

    /// <summary>
    /// Polls a relay-backed Google auth (see RequestGoogleAuthAsync).
    /// </summary>
    public Task<(bool Success, string Error)> PollGoogleAuthAsync(string pollToken, CancellationToken ct = default)
        => PollAuthAsync("auth/google/poll", pollToken, ct);

    /// <summary>
    /// Requests an email magic link and returns the poll token for it.
    /// </summary>
    public async Task<(string PollToken, string Error)> RequestMagicLinkAsync(string email, CancellationToken ct = default)
    {
        try
        {
            var body = new { email };
            var content = new StringContent(
                JsonSerializer.Serialize(body, _jsonOptions),
                Encoding.UTF8,
                "application/json");

            var response = await Http.PostAsync($"{AuthBaseUrl}/auth/magic-link", content, ct)
                .ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return (null, TryExtractError(responseBody) ?? $"Server error: {(int)response.StatusCode}");

            var result = JsonSerializer.Deserialize<MagicLinkRequestResponse>(responseBody, _jsonOptions);
            // A 200 reply without pollToken returns (null, null), so callers must check PollToken
            // as well as Error.
            return (result?.PollToken, null);
        }
        catch (Exception ex)
        { return (null, "Connection error: " + ex.Message); }
    }

    /// <summary>
    /// Polls a magic-link auth (see RequestMagicLinkAsync). Returns (completed, error): on first
    /// poll after the user clicks the emailed link, stores the JWT and returns (true, null).
    /// </summary>
    public Task<(bool Success, string Error)> PollMagicLinkAsync(string pollToken, CancellationToken ct = default)
        => PollAuthAsync("auth/magic-link/poll", pollToken, ct);

    // Shared GET-poll implementation for both Google sign-in and magic links.
    private async Task<(bool Success, string Error)> PollAuthAsync(string path, string pollToken, CancellationToken ct)
    {
        try
        {
            // A null pollToken makes Uri.EscapeDataString throw, which the catch reports as a
            // connection error.
            var response = await Http.GetAsync(
                $"{AuthBaseUrl}/{path}?pollToken={Uri.EscapeDataString(pollToken)}", ct)
                .ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return (false, TryExtractError(responseBody) ?? $"Server error: {(int)response.StatusCode}");

            // The Google and magic-link poll endpoints share this reply shape.
            var result = JsonSerializer.Deserialize<MagicLinkPollResponse>(responseBody, _jsonOptions);
            if (result == null)
                return (false, null); // shouldn't happen on a 200, but treat as still-pending

            if (!result.Completed)
                return (false, null); // still pending — NOT an error (err stays null so the caller doesn't bail out)

            // The poll result is wrapped as an exchange response so that both flows store
            // credentials and compute expiry through the same path.
            SaveAuthResult(new SyncAuthResponse
            {
                Success = true,
                Token = result.Token,
                UserEmail = result.UserEmail,
                UserId = result.UserId,
                DisplayName = result.DisplayName
            });
            return (true, null);
        }
        catch (Exception ex)
        { return (false, "Connection error: " + ex.Message); }
    }

    // --- Authenticated request helper ---

    public HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string url)
    {
        // The caller owns the message and is responsible for disposing it after sending.
        var request = new HttpRequestMessage(method, url);
        var token = GetBearerToken();
        // With no valid token, the request goes out without an Authorization header rather than
        // failing here.
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    public string GetBearerToken()
    {
        if (_state == null) return null;
        // A missing expiry counts as unexpired here, while IsAuthenticated requires one; an expiry
        // equal to the current time already counts as expired.
        if (_state.TokenExpiresAt.HasValue && _state.TokenExpiresAt.Value <= DateTime.UtcNow)
            return null;
        return _state.JwtToken;
    }

    public void Logout()
    {
        lock (_stateLock)
        {
            // The relay key survives logout; user identity, token, expiry and last-sync time are
            // cleared.
            var relayKey = _state?.RelayKey;
            _state = new CloudAuthState { RelayKey = relayKey };
            Save();
        }
        AuthStateChanged?.Invoke();
    }

    // --- Persistence ---

    private void Load()
    {
        try
        {
            // With no file, the state starts empty and is not written. The relay key then stays
            // null until sign-in or RegenerateRelayKey creates one.
            if (!File.Exists(_statePath))
            {
                _state = new CloudAuthState();
                return;
            }
            var json = File.ReadAllText(_statePath);
            _state = JsonSerializer.Deserialize<CloudAuthState>(json, _jsonOptions) ?? new CloudAuthState();

            // Decrypt JWT token from protected format
            if (!string.IsNullOrEmpty(_state.JwtToken))
            {
                // An empty result from Unprotect is taken to mean the stored value was not
                // protected. The raw value is then kept only if it has three dot-separated parts:
                // "a.b.c" survives, "abc" is cleared.
                var decrypted = SettingsService.Unprotect(_state.JwtToken);
                if (!string.IsNullOrEmpty(decrypted))
                {
                    _state.JwtToken = decrypted;
                }
                else
                {
                    // Not encrypted — validate plaintext is a real JWT (3 dot-separated base64url parts)
                    if (!_state.JwtToken.Contains('.') || _state.JwtToken.Split('.').Length != 3)
                    {
                        _state.JwtToken = null; // Invalid JWT format, wipe
                    }
                }
            }

            // Decrypt RelayKey from protected format (consistent with JWT handling)
            if (!string.IsNullOrEmpty(_state.RelayKey))
            {
                // Same scheme as the token, except that an unprotected value must parse as a GUID
                // to be kept.
                var decrypted = SettingsService.Unprotect(_state.RelayKey);
                if (!string.IsNullOrEmpty(decrypted))
                {
                    _state.RelayKey = decrypted;
                }
                else
                {
                    // Validate plaintext is a valid GUID
                    if (!Guid.TryParse(_state.RelayKey, out _))
                    {
                        _state.RelayKey = null; // Invalid GUID, wipe — key will be regenerated
                    }
                }
            }

            // Generate relay key if missing (existing users upgrading)
            if (string.IsNullOrEmpty(_state.RelayKey))
            {
                // Written back at once so the new key stays the same across restarts.
                _state.RelayKey = Guid.NewGuid().ToString();
                Save();
            }
        }
        catch
        {
            // An unreadable file or invalid JSON gives an empty signed-out state; the file stays
            // as it is until the next Save overwrites it.
            _state = new CloudAuthState();
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_statePath);
            if (dir != null) Directory.CreateDirectory(dir);

            // A separate copy is built so that memory keeps the plain token and relay key while
            // only protected forms reach disk.
            var stateToSave = new CloudAuthState
            {
                JwtToken = !string.IsNullOrEmpty(_state?.JwtToken)
                    ? SettingsService.Protect(_state.JwtToken)
                    : null,
                UserEmail = _state?.UserEmail,
                UserId = _state?.UserId,
                DisplayName = _state?.DisplayName,
                TokenExpiresAt = _state?.TokenExpiresAt,
                LastSyncAt = _state?.LastSyncAt,
                RelayKey = !string.IsNullOrEmpty(_state?.RelayKey)
                    ? SettingsService.Protect(_state.RelayKey)
                    : null
            };

            // Case-insensitive reading is not needed here, because Load reads this camel-case
            // output with _jsonOptions.
            var json = JsonSerializer.Serialize(stateToSave, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            // Errors are swallowed by the empty catch below, so memory can hold newer state than
            // the file after a failed write.
            FileHelper.AtomicWrite(_statePath, json);
        }
        catch { }
    }

    private void SaveAuthResult(SyncAuthResponse result)
    {
        lock (_stateLock)
        {
            // The relay key is carried over from the previous state, and one is created if none
            // existed.
            var relayKey = _state?.RelayKey;

            _state = new CloudAuthState
            {
                JwtToken = result.Token,
                UserEmail = result.UserEmail,
                UserId = result.UserId,
                DisplayName = result.DisplayName,
                TokenExpiresAt = ParseJwtExpiry(result.Token) ?? DateTime.UtcNow.AddDays(29),
                RelayKey = relayKey ?? Guid.NewGuid().ToString()
            };
            Save();
        }
        AuthStateChanged?.Invoke();
    }

    // --- Helpers ---

    private static DateTime? ParseJwtExpiry(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return null;

            var payload = parts[1];
            // Converts Base64url to standard Base64 and restores padding. A 10-character payload
            // (10 % 4 = 2) gets "==" to reach 12, and remainder 0 needs none.
            payload = payload.Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }

            // A remainder of 1 is never valid Base64; FromBase64String throws and the catch
            // returns null.
            var bytes = Convert.FromBase64String(payload);
            var json = Encoding.UTF8.GetString(bytes);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("exp", out var exp))
                return DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()).UtcDateTime;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads "error" in preference to "message". A body that is not JSON, or lacks both fields,
    /// gives null, so callers fall back to the status code.
    /// </summary>
    private static string TryExtractError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var err))
                return err.GetString();
            if (doc.RootElement.TryGetProperty("message", out var msg))
                return msg.GetString();
        }
        catch { }
        return null;
    }

    // --- DTOs ---

    private class SyncAuthResponse
    {
        /// <summary>
        /// Success and Message come only from the code-exchange endpoint; poll results set Success
        /// themselves.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Token { get; set; }
        public string UserEmail { get; set; }
        public string UserId { get; set; }
        public string DisplayName { get; set; }
    }

    // Relay-backed Google sign-in contract.
    private class GoogleStartResponse
    {
        /// <summary>
        /// Both values must be non-empty, or RequestGoogleAuthAsync reports an invalid response.
        /// </summary>
        public string AuthUrl { get; set; }
        public string PollToken { get; set; }
    }

    private class MagicLinkRequestResponse
    {
        public string PollToken { get; set; }
    }

    private class MagicLinkPollResponse
    {
        /// <summary>
        /// False means the user has not finished yet, and the poll returns (false, null) so the
        /// caller keeps polling.
        /// </summary>
        public bool Completed { get; set; }
        public string Token { get; set; }
        public string UserEmail { get; set; }
        public string UserId { get; set; }
        public string DisplayName { get; set; }
    }
}

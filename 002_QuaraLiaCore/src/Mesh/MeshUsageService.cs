/*
 * Answers `usage.get` with three utilization figures fetched over HTTP and cached for 60 seconds.
 * EnsureFreshAsync returns the cached triple while it is fresh. Otherwise it reads an access
 * token, fetches, and stores the result. When the token is missing or the fetch fails, it returns
 * the last triple even if stale, or stores zeros when nothing has been cached yet. Every store
 * stamps the cache time and raises Refreshed. The token reader and the fetch function can be
 * injected in place of the file and HTTP defaults.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Mesh-side <c>usage.get</c> handler: an OAuth usage probe (~/.claude/.credentials.json,
/// api.anthropic.com/api/oauth/usage, or under ANTHROPIC_BASE_URL when set, as the CLI does) with a 60 s
/// cache for remote surfaces.
/// Returns 0/0/0 when credentials/network are unavailable.
/// </summary>
public sealed class MeshUsageService : IDisposable
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);
    private static readonly string CredentialsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".claude", ".credentials.json");

    /// <summary>
    /// One client shared by all instances. Connections are recycled after 10 minutes, and each
    /// request times out after 10 seconds.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new(new System.Net.Http.SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    })
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    private readonly Func<string?> _tokenProvider;
    /// <summary>
    /// The fetch returns null for a failure it handles itself. Exceptions are also tolerated by
    /// EnsureFreshAsync.
    /// </summary>
    private readonly Func<string, Task<(double h5, double d7, double day)?>> _fetch;
    private readonly object _lock = new();

    /// <summary>
    /// Null until the first store. Both this and `_cachedAtUtc` are read and written only under
    /// `_lock`.
    /// </summary>
    private (double h5, double d7, double day)? _cached;
    private DateTime _cachedAtUtc;

    /// <summary>Raised after every stored result (fetched values or zeros).</summary>
    public event Action? Refreshed;

    public (double h5, double d7, double day)? LastUtilization { get { lock (_lock) return _cached; } }

    public MeshUsageService(
        Func<string?>? tokenProvider = null,
        Func<string, Task<(double h5, double d7, double day)?>>? fetch = null)
    {
        _tokenProvider = tokenProvider ?? ReadAccessToken;
        _fetch = fetch ?? DefaultFetchAsync;
    }

    public void Register(MeshRouter router)
    {
        router.Register("usage.get", HandleUsageGet);
    }

    private async Task<object?> HandleUsageGet(MeshCommandFrame command, MeshConnectionContext _)
    {
        var (h5, d7, day) = await EnsureFreshAsync();
        return Project((h5, d7, day));
    }

    /// <summary>Refresh now; errors keep the last cached values.</summary>
    public async Task RefreshAsync()
    {
        await EnsureFreshAsync();
    }

    /// <summary>
    /// The lock is not held across the await, so two callers that find the cache stale may both
    /// fetch, and the later store wins.
    /// </summary>
    private async Task<(double h5, double d7, double day)> EnsureFreshAsync()
    {
        lock (_lock)
        {
            // A triple stored at time t is served until t+59 s. A call at t+60 s goes back to the
            // token and fetch.
            if (_cached is { } cached && DateTime.UtcNow - _cachedAtUtc < CacheTtl)
                return cached;
        }

        var token = _tokenProvider();
        if (string.IsNullOrEmpty(token))
        {
            // Returning stale values does not restamp `_cachedAtUtc`, so each later call tries
            // again. Stored zeros are stamped, so they are served for the next 60 s.
            lock (_lock) { if (_cached is { } stale) return stale; }
            return StoreZeros();
        }

        try
        {
            // A null result falls through to the same stale-or-zeros path as an exception.
            var fetched = await _fetch(token);
            if (fetched is { } v)
                return Store(v);
        }
        catch
        {
            // network / parse error -> keep cached values if any
        }

        lock (_lock) { if (_cached is { } stale) return stale; }
        return StoreZeros();
    }

    private (double h5, double d7, double day) Store((double h5, double d7, double day) triple)
    {
        lock (_lock)
        {
            _cached = triple;
            _cachedAtUtc = DateTime.UtcNow;
        }
        // A throwing Refreshed handler is logged, and the caller still receives the stored triple.
        try { Refreshed?.Invoke(); }
        catch (Exception ex) { CoreDiagnostics.Log("MESH", $"Usage Refreshed handler threw: {ex.Message}"); }
        return triple;
    }

    private (double h5, double d7, double day) StoreZeros()
    {
        return Store((0, 0, 0));
    }

    private static object Project((double h5, double d7, double day) t)
    {
        // Maps h5, d7 and day to session, weekly and daily utilization in the reply.
        return new { sessionUtilization = t.h5, weeklyUtilization = t.d7, dailyUtilization = t.day };
    }

    private static async Task<(double h5, double d7, double day)?> DefaultFetchAsync(string token)
    {
        try
        {
            // A set base URL replaces the default host. Trailing slashes are trimmed so the path
            // is not joined with a double slash.
            var baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
            using var request = new HttpRequestMessage(HttpMethod.Get,
                (string.IsNullOrEmpty(baseUrl) ? "https://api.anthropic.com" : baseUrl.TrimEnd('/')) + "/api/oauth/usage");
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            request.Headers.TryAddWithoutValidation("anthropic-beta", "oauth-2025-04-20");
            request.Headers.TryAddWithoutValidation("User-Agent", "QuaraLia/1.0");

            var response = await Http.SendAsync(request);
            // A non-success status returns null, so the caller keeps its cached values.
            if (!response.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            double h5 = 0, d7 = 0, day = 0;
            // A missing section or utilization counts as 0. A non-numeric value, such as JSON
            // null, makes GetDouble throw, and the catch returns null for the whole fetch.
            if (root.TryGetProperty("five_hour", out var fh))
                h5 = fh.TryGetProperty("utilization", out var u) ? u.GetDouble() : 0;
            if (root.TryGetProperty("seven_day", out var sd))
                d7 = sd.TryGetProperty("utilization", out var u) ? u.GetDouble() : 0;
            if (root.TryGetProperty("daily", out var d))
                day = d.TryGetProperty("utilization", out var u) ? u.GetDouble() : 0;
            return (h5, d7, day);
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadAccessToken()
    {
        try
        {
            // Returns null when the file is missing or either property is absent. A parse error,
            // or a non-string accessToken, is logged and also returns null.
            if (!File.Exists(CredentialsPath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(CredentialsPath));
            if (doc.RootElement.TryGetProperty("claudeAiOauth", out var oauth) &&
                oauth.TryGetProperty("accessToken", out var token))
                return token.GetString();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CREDENTIALS_READ_ERROR", ex.Message);
        }
        return null;
    }

    public void Dispose()
    {
        // Shared static HttpClient — nothing to tear down per instance.
    }
}

using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Streaming HTTP client for OpenAI-compatible /v1 endpoints
/// (OpenAI, LM Studio, Ollama, vLLM, etc). Uses API key resolved from
/// SecretVaultService by name — never stores the raw key on the provider.
/// </summary>
public class OpenAiCompatibleService : IDisposable
{
    /// <summary>
    /// Connection totalna (DNS lookup + TCP handshake), niezależna od timeoutu
    /// wywołania. 15 s przerywa czarną dziurę (filtrowany/zarezerwowany IP).
    /// </summary>
    private static readonly TimeSpan ConnectBudget = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Bramkowane obszarowo: host rozwiązujący się do jakiegokolwiek prywatnego
    /// adresu — bez AllowPrivateNetwork — rzuca HttpRequestException przy
    /// nawiązaniu połączenia.
    /// </summary>
    private static readonly HttpClient StrictHttp = CreateHttpClient(allowPrivateNetwork: false);

    /// <summary>
    /// AllowPrivateNetwork: loopback, RFC1918 oraz wspólna przestrzeń adresów
    /// CGNAT/Tailscale 100.64/10. Nadal blokowane: link-local 169.254/16
    /// (cloud metadata 169.254.169.254), ULA fc00::/7, link-local fe80::/10.
    /// </summary>
    private static readonly HttpClient PrivateNetHttp = CreateHttpClient(allowPrivateNetwork: true);

    /// <summary>
    /// Null properties are left out of every request body. The stream_options fallback and the
    /// empty-tools case both rely on this to drop a field instead of sending null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new OpenAiContentConverter() }
    };

    /// <summary>
    /// Separate handlers keep pooled connections apart. A connection opened under the
    /// private-network policy is never reused for a strict request.
    /// </summary>
    private static HttpClient GetHttpClient(bool allowPrivateNetwork) =>
        allowPrivateNetwork ? PrivateNetHttp : StrictHttp;

    /// <summary>Seam testowy: zwraca bramkowanego klienta HTTP dla danego trybu sieci.</summary>
    internal static HttpClient GetGuardedHttpClient(bool allowPrivateNetwork) => GetHttpClient(allowPrivateNetwork);

    /// <summary>
    /// Reads the node breaker state without changing it. Empty machineId = (false, null).
    /// </summary>
    public (bool isOpen, string reason) PeekNodeBreaker(string machineId) =>
        string.IsNullOrEmpty(machineId) ? (false, null) : _breaker.Peek(machineId);

    /// <summary>
    /// Caller's wait budget expired while a node-mesh call was in flight — the
    /// worker may still be blocked inside list-models / chat, blackhole-dialing
    /// a dead peer. Count it as a transport failure so the adaptive breaker
    /// opens and short-circuits the machine.
    /// </summary>
    public void ReportNodeBudgetOverrun(string machineId)
    {
        if (string.IsNullOrEmpty(machineId))
            return;
        CoreDiagnostics.Log("LLM_ROUTER",
            $"node {machineId} held a call past the caller's budget — counted as a transport failure");
        _breaker.RecordTransportFailure(machineId);
    }

    /// <summary>
    /// Seam for deterministic testing of cache expiry. Defaults to wall-clock.
    /// Configurable only on the test-mode instance.
    /// </summary>
    internal Func<DateTimeOffset> Clock
    {
        get => _clock;
        set
        {
            // _isTestMode is set only by the internal constructor, so production instances reject
            // every seam setter.
            if (!_isTestMode)
                throw new InvalidOperationException("Clock may only be set on instances created via the test-mode constructor.");
            _clock = value;
        }
    }

    /// <summary>Number of cached endpoints. Test-only accessor.</summary>
    internal int ModelsCacheCount
    {
        get
        {
            lock (_modelsCacheLock)
                return _modelsCache.Count;
        }
    }

    /// <summary>
    /// Seam for tests: override the chat-stream implementation.
    /// The override takes (model, messages, tools, provider, ct) and
    /// returns an async enumerable of stream events. When set, the normal
    /// HTTP + vault validation path is bypassed. Configurable only on the
    /// test-mode instance; throws on first set otherwise.
    /// </summary>
    internal Func<string, List<OpenAiChatMessage>, List<OpenAiToolDefinition>, OpenAiProvider, CancellationToken, IAsyncEnumerable<OpenAiStreamEvent>>? ChatStreamOverride
    {
        get => _chatStreamOverride;
        set
        {
            if (!_isTestMode)
                throw new InvalidOperationException("ChatStreamOverride may only be set on instances created via the test-mode constructor.");
            _chatStreamOverride = value;
        }
    }

    /// <summary>
    /// Seam for tests: override the direct /models fetch used by TestConnectionAsync to
    /// evaluate retry behaviour against non-responsive endpoints without contacting the
    /// network. Configurable only on the test-mode instance; throws on first set otherwise.
    /// </summary>
    internal Func<string, string?, bool, CancellationToken, Task<(List<OpenAiModelInfo> models, string? error)>>? ListModelsDirectOverride
    {
        get => _listModelsDirectOverride;
        set
        {
            if (!_isTestMode)
                throw new InvalidOperationException("ListModelsDirectOverride may only be set on instances created via the test-mode constructor.");
            _listModelsDirectOverride = value;
        }
    }

    /// <summary>
    /// Seam for tests: override the direct chat-stream invocation so the
    /// credential-resolution path can be exercised without network. Configurable
    /// only on the test-mode instance; throws on first set otherwise.
    /// </summary>
    internal Func<string, string?, bool, string, List<OpenAiChatMessage>, List<OpenAiToolDefinition>?, float, int, CancellationToken, IAsyncEnumerable<OpenAiStreamEvent>>? ChatStreamDirectOverride
    {
        get => _chatStreamDirectOverride;
        set
        {
            if (!_isTestMode)
                throw new InvalidOperationException("ChatStreamDirectOverride may only be set on instances created via the test-mode constructor.");
            _chatStreamDirectOverride = value;
        }
    }

    /// <summary>
    /// Test-only override of the HTTP client used by this instance for the
    /// retrying HTTP calls (model listing and chat streaming). Configurable
    /// only on the test-mode instance; throws on first set otherwise.
    /// </summary>
    internal HttpClient? HttpClientOverride
    {
        get => _httpClientOverride;
        set
        {
            if (!_isTestMode)
                throw new InvalidOperationException("HttpClientOverride may only be set on instances created via the test-mode constructor.");
            _httpClientOverride = value;
        }
    }

    /// <summary>
    /// Test-mode instances may be built with a null vault; every vault access goes through this
    /// property.
    /// </summary>
    private SecretVaultService Vault =>
        _vault ?? throw new InvalidOperationException("Secret vault is unavailable on a test-mode service — use ChatStreamOverride to script transport behaviour.");

    /// <summary>
    /// Creates an HTTP handler with DNS re-resolution and SSRF protection.
    /// PooledConnectionLifetime = 10 min ensures DNS is re-resolved periodically.
    /// ConnectCallback resolves hostname and checks all IPs against private ranges.
    /// </summary>
    private static HttpClient CreateHttpClient(bool allowPrivateNetwork)
    {
        // ConnectTimeout sits 5 s above ConnectBudget so the callback's own budget normally
        // expires first and its specific DNS or connect message reaches the caller. Connections
        // are recycled every 10 minutes, which runs ConnectCallback again and re-checks the
        // resolved addresses. Cookies are off because these static clients are shared by every
        // provider.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = ConnectBudget + TimeSpan.FromSeconds(5),
            UseCookies = false,
            ConnectCallback = async (context, ct) =>
            {
                // ConnectBudget obejmuje DNS + handshake i działa niezależnie
                // od tokena wywołania: HttpClient.Timeout jest wyłączony
                // (Infinite), więc odpowiedź modelu nie jest ubijana
                // connect-abortem.
                using var connectBudget = StartConnectBudget(ct);

                var addresses = await ResolveWithinBudgetAsync(
                    context.DnsEndPoint.Host, connectBudget.Token, ct);

                if (!allowPrivateNetwork)
                {
                    // Strict mode rejects the whole host if any resolved address is private, even
                    // when public addresses are present too.
                    if (addresses.Any(PrivateNetworkGuard.IsPrivateAddress))
                        throw new HttpRequestException(
                            "OpenAI-compatible endpoint resolved to private IP — blocked (SSRF guard)");
                }
                else
                {
                    bool privateHost = PrivateNetworkGuard.IsPrivateHost(context.DnsEndPoint.Host);
                    foreach (var address in addresses)
                    {
                        // This check runs on every address before filtering. A single link-local
                        // or ULA address rejects the host outright instead of being filtered away.
                        if (!PrivateNetworkGuard.IsLoopbackOrPrivateUse(address) && PrivateNetworkGuard.IsPrivateAddress(address))
                            throw new HttpRequestException(
                                "OpenAI-compatible endpoint resolved to blocked private IP (link-local/ULA) — AllowPrivateNetwork covers loopback, RFC1918 and CGNAT 100.64/10 only");
                    }

                    // A private host may only reach private-use addresses; a public
                    // host only public ones (DNS rebinding guard).
                    addresses = privateHost
                        ? addresses.Where(PrivateNetworkGuard.IsLoopbackOrPrivateUse).ToArray()
                        : addresses.Where(ip => !PrivateNetworkGuard.IsPrivateAddress(ip)).ToArray();

                    if (addresses.Length == 0)
                        throw new HttpRequestException(privateHost
                            ? "Private host resolved to no loopback/RFC1918/CGNAT addresses — possible DNS rebinding"
                            : "Public host resolved exclusively to private addresses — DNS rebinding blocked");
                }

                // The socket belongs to ConnectWithinBudgetAsync until it connects. After that the
                // NetworkStream owns it (ownsSocket: true), so disposing the stream closes the
                // socket.
                return WrapOrDispose(await ConnectWithinBudgetAsync(
                    new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true },
                    addresses, context.DnsEndPoint.Port, context.DnsEndPoint.Host,
                    connectBudget.Token, ct));
            }
        };
        // There is no overall client timeout because a streamed answer may run for minutes. Every
        // limit is applied through cancellation tokens instead: the connect budget, the 90 s
        // listing ceiling and the caller's token.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Linked to the caller token, so caller cancellation also stops DNS and connect. The catch
    /// filters below tell the two causes apart by checking ct.
    /// </summary>
    private static CancellationTokenSource StartConnectBudget(CancellationToken ct)
    {
        var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(ConnectBudget);
        return budget;
    }

    // Only a budget-owned OperationCanceledException, one whose ct did not
    // cancel, is translated here; any other failure propagates as itself.
    private static async Task<IPAddress[]> ResolveWithinBudgetAsync(
        string host, CancellationToken budget, CancellationToken ct)
    {
        // A budget expiry becomes HttpRequestException, which SendWithRetryAsync counts as a
        // network error and retries. A caller cancellation stays an OperationCanceledException and
        // stops the retries.
        try
        {
            return await Dns.GetHostAddressesAsync(host, budget);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new HttpRequestException(
                $"DNS lookup for {host} did not complete within {ConnectBudget.TotalSeconds:0}s");
        }
    }

    // Socket.ConnectAsync watches its own CancellationToken — the connect fails
    // fast with a sharp reason on budget expiry. Any failure disposes the
    // never-transferred socket before propagating.
    private static async Task<Socket> ConnectWithinBudgetAsync(
        Socket socket, IPAddress[] addresses, int port, string host,
        CancellationToken budget, CancellationToken ct)
    {
        try
        {
            // All resolved addresses are tried within one shared 15 s budget, not 15 s per
            // address.
            await socket.ConnectAsync(addresses, port, budget);
            return socket;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            socket.Dispose();
            throw new HttpRequestException(
                $"connect to {host}:{port} timed out after {ConnectBudget.TotalSeconds:0}s (no response to the connection attempt)");
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    // NetworkStream construction can throw too; the socket must not leak then.
    private static NetworkStream WrapOrDispose(Socket connected)
    {
        try
        {
            return new NetworkStream(connected, ownsSocket: true);
        }
        catch
        {
            connected.Dispose();
            throw;
        }
    }

    private readonly NodeCircuitBreaker _breaker = new NodeCircuitBreaker(null);

    private const float DefaultTemperature = 0.3f;
    private const int DefaultMaxTokens = 8192;

    private readonly SecretVaultService _vault;
    private readonly bool _isTestMode;

    // Optional node-mesh link. When provider.MachineId is set, all
    // HTTP calls relay through this link instead of reaching provider.ApiEndpoint
    // directly.
    private readonly ILlmNodeLink? _nodeLink;

    // When this very service runs on the node addressed by
    // provider.MachineId (self-loop), serve the local host's
    // baseUrl instead of the provider ApiEndpoint — it may carry a
    // stale port. Null off-node; on-node with no resolvable runtime
    // falls through to the mesh.
    private readonly ILocalLlmHost? _localHost;

    // Logical TTL for cached model lists. Listed endpoints serve cached entries
    // without hitting the network for this window; the explicit bypassCache flag
    // (driven by the user's Refresh button) skips the cache.
    private static readonly TimeSpan ModelsCacheTtl = TimeSpan.FromSeconds(60);
    private readonly object _modelsCacheLock = new();
    private readonly Dictionary<string, (List<OpenAiModelInfo> models, DateTimeOffset fetchedAtUtc)> _modelsCache =
        new(StringComparer.Ordinal);
    private Func<DateTimeOffset> _clock = () => DateTimeOffset.UtcNow;

    private Func<string, List<OpenAiChatMessage>, List<OpenAiToolDefinition>, OpenAiProvider, CancellationToken, IAsyncEnumerable<OpenAiStreamEvent>>? _chatStreamOverride;
    private Func<string, string?, bool, CancellationToken, Task<(List<OpenAiModelInfo> models, string? error)>>? _listModelsDirectOverride;
    private Func<string, string?, bool, string, List<OpenAiChatMessage>, List<OpenAiToolDefinition>?, float, int, CancellationToken, IAsyncEnumerable<OpenAiStreamEvent>>? _chatStreamDirectOverride;
    private HttpClient? _httpClientOverride;

    private const int MaxAttempts = 3;

    // endpoint+model pairs whose backend was seen rejecting stream_options;
    // the field stays off for them until restart.
    private static readonly ConcurrentDictionary<string, bool> StreamOptionsRejected =
        new(StringComparer.OrdinalIgnoreCase);

    public OpenAiCompatibleService(SecretVaultService vault, ILlmNodeLink? nodeLink = null, ILocalLlmHost? localHost = null)
    {
        _vault = vault ?? throw new ArgumentNullException(nameof(vault));
        _isTestMode = false;
        _nodeLink = nodeLink;
        _localHost = localHost;
    }

    internal OpenAiCompatibleService(SecretVaultService vault, bool testMode, ILlmNodeLink? nodeLink = null, ILocalLlmHost? localHost = null)
    {
        // The flag only selects this overload; passing false throws.
        if (!testMode)
            throw new ArgumentException("Use the primary constructor for production code.", nameof(testMode));
        _vault = vault;
        _isTestMode = true;
        _nodeLink = nodeLink;
        _localHost = localHost;
    }


    /// <summary>
    /// Guards against a custom-provider miscoded Enabled=true (the legacy LM Studio default)
    /// pointing at a host that never answers. Lets the chat loop skip straight to fallback
    /// instead of burning time on connect + retries. Returns false when ApiKeySecretName is
    /// empty and private network access is not allowed, or when the vault has no secret with that name.
    /// </summary>
    public bool IsProviderConfigured(OpenAiProvider provider)
    {
        // With a scripted chat stream there is no vault to ask, so only Enabled and the model id
        // decide.
        if (_isTestMode && _chatStreamOverride != null)
            return provider.Enabled && !string.IsNullOrEmpty(provider.DefaultModelId);
        if (!provider.Enabled || string.IsNullOrEmpty(provider.DefaultModelId))
            return false;
        // Mesh providers need only an endpoint because the key is resolved on the worker.
        if (!string.IsNullOrEmpty(provider.MachineId))
            return !string.IsNullOrWhiteSpace(provider.ApiEndpoint);
        if (string.IsNullOrWhiteSpace(provider.ApiKeySecretName))
            // Direct LM Studio / local provider: bez klucza w vaulcie dopuszczamy
            // tylko przy allowPrivateNetwork.
            return provider.AllowPrivateNetwork;
        // Only checks that a protected value is stored; it does not decrypt it.
        return !string.IsNullOrEmpty(Vault.GetByName(provider.ApiKeySecretName)?.ValueProtected);
    }

    /// <summary>
    /// Human-readable reason for <see cref="IsProviderConfigured"/> returning false.
    /// Exactly one condition fires per provider; precedence: Enabled, DefaultModelId,
    /// MachineId/ApiEndpoint, ApiKeySecretName/AllowPrivateNetwork.
    /// </summary>
    public static string DescribeUnconfigured(OpenAiProvider provider)
    {
        // Does not consult the vault. For a direct provider with a key name it assumes the lookup
        // failed, so the result is meaningful only after IsProviderConfigured returned false.
        if (!provider.Enabled)
            return "enabled is false";
        if (string.IsNullOrEmpty(provider.DefaultModelId))
            return "defaultModelId is empty";
        if (string.IsNullOrEmpty(provider.MachineId))
        {
            if (!string.IsNullOrWhiteSpace(provider.ApiKeySecretName))
                return $"the vault has no key stored under apiKeySecretName '{provider.ApiKeySecretName}'";
            return "it is a direct provider with neither apiKeySecretName nor allowPrivateNetwork";
        }
        return "apiEndpoint is empty";
    }

    /// <summary>
    /// Validates that an endpoint URL is safe for server-side requests.
    /// By default blocks private hosts and non-HTTPS schemes.
    /// SSRF guard: scheme allow-list + blocklist of private ranges.
    /// </summary>
    public static string? ValidateEndpoint(string? endpoint, bool allowPrivateNetwork = false)
    {
        // Returns the normalized endpoint or null; null and blank input give null.
        if (string.IsNullOrWhiteSpace(endpoint))
            return null;

        // Trailing slashes are removed so appending "/models" or "/chat/completions" never doubles
        // the slash. The trimmed string is what gets returned.
        endpoint = endpoint.TrimEnd('/');

        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            return null;

        // Block URLs with embedded credentials (user:pass@host) — standard SSRF trick
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return null;

        // Block URLs with query/fragment — OpenAI-compatible endpoints should not use these
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            return null;

        bool schemeHttp = uri.Scheme == "http";
        bool schemeHttps = uri.Scheme == "https";
        if (!schemeHttp && !schemeHttps)
            return null;

        // Fail fast on private hosts by string matching; the ConnectCallback
        // DNS re-resolve still checks the actual addresses.
        bool isPrivateHost = PrivateNetworkGuard.IsPrivateHost(uri.Host);

        if (allowPrivateNetwork)
        {
            // Direct LM Studio / lokalne providery: dozwolony loopback, RFC1918 i wspólna
            // przestrzeń adresów CGNAT/Tailscale 100.64/10, http:// i https://. Link-local
            // (169.254/16 — cloud metadata 169.254.169.254), ULA fc00::/7 i link-local
            // fe80::/10 pozostają zablokowane.
            if (isPrivateHost)
            {
                // A private host passes only as a loopback or private-use IP literal, or as the
                // exact name localhost. Any other name that IsPrivateHost flags is refused.
                bool ok = IPAddress.TryParse(uri.Host, out var directIp)
                    ? PrivateNetworkGuard.IsLoopbackOrPrivateUse(directIp)
                    : uri.Host == "localhost";
                return ok ? endpoint : null;
            }

            // Publiczny host (IP literal albo nazwa DNS inna niż localhost) wymaga https://.
            if (IPAddress.TryParse(uri.Host, out _))
            {
                if (!schemeHttps)
                    return null;
            }
            else if (!schemeHttps && uri.Host != "localhost")
            {
                return null;
            }

            return endpoint;
        }

        // The default path accepts only https to a host that IsPrivateHost does not flag.
        if (!schemeHttps)
            return null;

        if (isPrivateHost)
            return null; // Block RFC1918 / CGNAT / ULA / link-local on default (HTTPS-only) path

        return endpoint;
    }

    /// <summary>
    /// Reads the API key from the vault but NEVER logs or returns to UI callers.
    /// Returns null when the entry is missing or its value is empty.
    /// </summary>
    private string? GetApiKeyOrNull(string secretName)
    {
        var vault = Vault;
        var entry = vault.GetByName(secretName);
        if (entry == null) return null;
        var decrypted = vault.GetDecryptedValue(entry.Id);
        // An empty decrypted value is treated as missing, so no blank Bearer header is sent.
        return string.IsNullOrEmpty(decrypted) ? null : decrypted;
    }

    // 429 and 500-599 are transient — retry with backoff rather than fall back to offline.
    // 4xx other than 429 are NOT transient (auth, bad request, payload too large, etc).
    private static bool IsTransientStatus(HttpStatusCode status) =>
        status == HttpStatusCode.TooManyRequests ||
        ((int)status >= 500 && (int)status < 600);

    // Honour Retry-After, cap at 30s, otherwise exponential backoff.
    private static TimeSpan ComputeBackoff(int attempt, RetryConditionHeaderValue? retryAfter)
    {
        // Example: attempt 1 waits 1 s and attempt 2 waits 3 s. With MaxAttempts at 3, the third
        // attempt never waits. A Retry-After of 45 s becomes 30 s, and a Retry-After date already
        // in the past falls back to the exponential delay.
        TimeSpan? serverHint = null;
        if (retryAfter != null)
        {
            if (retryAfter.Delta is { } delta)
                serverHint = delta;
            else if (retryAfter.Date is { } when)
            {
                var untilDate = when - DateTimeOffset.UtcNow;
                if (untilDate > TimeSpan.Zero) serverHint = untilDate;
            }
        }
        if (serverHint is { } hint)
            return hint > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : hint;
        // 1s, 3s, 9s, attempt-1 indexed. No jitter — deterministic for diagnostic logs.
        return TimeSpan.FromSeconds(Math.Pow(3, attempt - 1));
    }

    // Executes a request with up to 3 attempts; transient failures (HttpRequestException,
    // IOException, 429, 500-599) retry with exponential backoff. Cancellation honoured both
    // when the request is started and during the backoff wait. Returns null only when every
    // attempt fails — callers MUST then fall back to offline.
    private async Task<(HttpResponseMessage? response, string? error)> SendWithRetryAsync(
        Func<HttpRequestMessage> requestFactory,
        HttpCompletionOption completion,
        Action<int, TimeSpan, string>? onRetry,
        CancellationToken ct,
        bool allowPrivateNetwork = false)
    {
        // Non-transient responses, including 4xx and 2xx, come back as (response, null) on the
        // first attempt. The caller owns and must dispose that response and still has to check its
        // status.
        Exception? lastException = null;
        int lastStatus = 0;
        string lastBody = "";

        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            HttpResponseMessage? resp = null;
            try
            {
                // requestFactory runs on every attempt because an HttpRequestMessage can only be
                // sent once.
                using var req = requestFactory();
                resp = await (_httpClientOverride ?? GetHttpClient(allowPrivateNetwork)).SendAsync(req, completion, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                resp?.Dispose();
                throw;
            }
            catch (HttpRequestException e)
            {
                lastException = e;
            }
            catch (IOException e)
            {
                lastException = new HttpRequestException(e.Message, e);
            }

            if (resp != null)
            {
                if (!IsTransientStatus(resp.StatusCode))
                    return (resp, null);

                var retryAfter = resp.Headers.RetryAfter;
                lastStatus = (int)resp.StatusCode;
                // The body of a transient failure is kept for the final error message. Read
                // failures other than caller cancellation are ignored so they cannot stop the
                // retry loop.
                try { lastBody = await SafeReadAsync(resp.Content, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { resp.Dispose(); throw; }
                catch { }
                resp.Dispose();

                if (attempt == MaxAttempts) break;
                var delay = ComputeBackoff(attempt, retryAfter);
                // Retry progress is a notification path — never let a
                // misbehaving subscriber mask the primary failure with its
                // own thrown exception.
                try { onRetry?.Invoke(attempt, delay, $"HTTP {lastStatus}"); }
                catch (Exception subEx) { CoreDiagnostics.Log("OPENAI_RETRY_HOOK", subEx.Message); }
                // Cancellation during the wait throws OperationCanceledException out of this
                // method instead of returning an error.
                await Task.Delay(delay, ct);
                continue;
            }

            // A network failure clears the last status, so if an earlier attempt got 503 and the
            // last one failed on the network, the final message reports the network error.
            lastStatus = 0;
            lastBody = "";
            if (attempt == MaxAttempts) break;
            var delayNet = ComputeBackoff(attempt, null);
            // See note above on retry-callback trust boundary.
            try { onRetry?.Invoke(attempt, delayNet, "network error"); }
            catch (Exception subEx) { CoreDiagnostics.Log("OPENAI_RETRY_HOOK", subEx.Message); }
            await Task.Delay(delayNet, ct);
        }

        // Example: three 503 replies give "HTTP 503 after 3 attempts: " followed by the first 500
        // chars of the last body.
        if (lastStatus > 0)
        {
            var safeBody = string.IsNullOrEmpty(lastBody) ? "(empty body)" : Truncate(lastBody, 500);
            return (null, $"HTTP {lastStatus} after {MaxAttempts} attempts: {safeBody}");
        }
        return (null, $"Network error after {MaxAttempts} attempts: {lastException?.Message ?? "unknown"}");
    }

    /// <param name="bypassCache">Skip the 60s model-list cache and always
    /// issue a fresh /models request.</param>
    /// <param name="userInitiated">User clicked a button: the breaker does not
    /// short-circuit the call, and a node that answers force-closes it.</param>
    public async Task<(List<OpenAiModelInfo> models, string? error)> ListModelsAsync(
        OpenAiProvider provider, CancellationToken ct = default, bool bypassCache = false,
        bool userInitiated = false)
    {
        // When the provider targets a mesh node, relay through node-link
        // instead of hitting provider.ApiEndpoint directly.
        if (!string.IsNullOrEmpty(provider.MachineId))
        {
            string machineId = provider.MachineId!;
            var selfId = _localHost?.SelfMachineId;
            // The self-loop check runs before the node-link checks, so a process without a node
            // link can still list its own machine's models. Neither the breaker nor the cache is
            // involved on this path.
            if (selfId is { Length: > 0 }
                && string.Equals(selfId, machineId, StringComparison.Ordinal)
                && _localHost!.TryResolveEndpoint() is { } localSelf)
            {
                CoreDiagnostics.Log("LLM_ROUTER",
                    $"self-loop models for machine {machineId}: serving host.json baseUrl; provider \"{provider.Name}\" apiEndpoint '{provider.ApiEndpoint}' NOT used");
                return await ListModelsDirectAsync(
                    localSelf.BaseUrl, localSelf.ApiKey, localSelf.AllowPrivateNetwork, ct);
            }

            // No node-link wired (e.g. CLI process): treat as misconfiguration.
            if (_nodeLink == null)
            {
                return (new List<OpenAiModelInfo>(),
                    $"Provider \"{provider.Name}\" targets machine {machineId} but this app has no node link (update required).");
            }

            // Presence offline = hard floor: no dial, ever.
            if (!_nodeLink.IsMachineOnline(machineId))
            {
                CoreDiagnostics.Log("LLM_ROUTER", $"node {machineId} offline (presence)");
                return (new List<OpenAiModelInfo>(), $"machine {machineId} is offline");
            }

            // Never fall back to a local address that belongs to a different machine.
            if (string.IsNullOrWhiteSpace(provider.ApiEndpoint))
            {
                return (new List<OpenAiModelInfo>(),
                    $"Provider \"{provider.Name}\" targets machine {machineId} but has no endpoint configured.");
            }

            // Presence and endpoint are checked before the cache, so an offline machine never gets
            // a cached list. The cache is consulted before the breaker, so a fresh cached list is
            // returned even while the breaker is open.
            var cacheKey = ModelsCacheKey(machineId, provider.ApiEndpoint!);
            if (!bypassCache && TryGetCachedModels(cacheKey, out var cachedModels))
                return (cachedModels, null);

            // Breaker open → return [] without dialing. userInitiated bypasses it.
            if (!userInitiated && _breaker.ShouldShortCircuit(machineId))
            {
                CoreDiagnostics.Log("LLM_ROUTER", $"node {machineId} breaker open, short-circuiting");
                return (new List<OpenAiModelInfo>(), $"machine {machineId} is offline");
            }

            (List<OpenAiModelInfo> models, string? error) meshResult =
                (new List<OpenAiModelInfo>(), null);
            // finally, not catch: the caller can cancel with
            // OperationCanceledException, which must still be recorded.
            bool nodeAnswered = false;
            // If the link call throws, meshResult still has no error and nodeAnswered stays false,
            // so the breaker records an abandoned call before the exception propagates. The order
            // below matters: a transport-failure message wins over userInitiated, so a user click
            // against a dead node does not close the breaker.
            try
            {
                meshResult = await _nodeLink.ListModelsAsync(
                    machineId, provider.ApiEndpoint!, null, ct);
                nodeAnswered = true;
            }
            finally
            {
                if (NodeTransportFailureClassifier.IsTransportFailure(meshResult.error))
                    _breaker.RecordTransportFailure(machineId);
                else if (!nodeAnswered)
                    _breaker.RecordAbandoned(machineId);
                else if (userInitiated)
                    _breaker.ForceClose(machineId);
                else
                    _breaker.RecordSuccess(machineId);
            }
            // Only error-free results are cached, including an empty list. The direct path below
            // never touches this cache, so bypassCache and userInitiated matter only for mesh
            // providers.
            if (meshResult.error == null)
                StoreCachedModels(cacheKey, meshResult.models);
            return meshResult;
        }

        // Direct path: validate provider config and resolve API key from the vault.
        var (config, buildError) = BuildConfigFromProvider(provider);
        if (config == null)
            return (new List<OpenAiModelInfo>(), buildError);

        string? apiKey = string.IsNullOrEmpty(config.ApiKeySecretName)
            ? null
            : GetApiKeyOrNull(config.ApiKeySecretName);
        // With AllowPrivateNetwork, a missing key is not an error; the listing request is sent
        // without an Authorization header.
        if (string.IsNullOrEmpty(apiKey) && !provider.AllowPrivateNetwork)
        {
            var maskedName = config.ApiKeySecretName;
            return (new List<OpenAiModelInfo>(), $"API key '{maskedName}' is missing from the Secret Vault.");
        }

        return await ListModelsDirectAsync(config.ApiEndpoint, apiKey, provider.AllowPrivateNetwork, ct);
    }

    private async Task<(List<OpenAiModelInfo> models, string? error)> ListModelsDirectAsync(
        string endpoint, string? apiKey, bool allowPrivateNetwork, CancellationToken ct)
    {
        // The override replaces the whole network part, including the 90 s ceiling.
        if (_listModelsDirectOverride is { } modelsOverride)
            return await modelsOverride(endpoint, apiKey, allowPrivateNetwork, ct);

        try
        {
            // Hard end-to-end ceiling (listing + retries). Cancellation of the
            // caller's ct (e.g. app shutdown) still maps to silent empty result
            // below — the timeout-specific catch only fires on our own deadline.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // 90 s covers all three attempts plus the 1 s and 3 s backoffs between them.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(90));

            var (resp, err) = await SendWithRetryAsync(
                () =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, $"{endpoint}/models?dedicated=false");
                    if (!string.IsNullOrEmpty(apiKey))
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    return req;
                },
                HttpCompletionOption.ResponseContentRead,
                onRetry: null,
                timeoutCts.Token,
                allowPrivateNetwork);

            if (resp == null)
                return (new List<OpenAiModelInfo>(), err);

            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    var body = await SafeReadAsync(resp.Content, timeoutCts.Token);
                    return (new List<OpenAiModelInfo>(), $"/models HTTP {(int)resp.StatusCode}: {Truncate(body, 500)}");
                }
                var json = await resp.Content.ReadAsStringAsync(timeoutCts.Token);
                return (ParseModels(json), null);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancelled — return empty silently; never label a shutdown as an error.
            return (new List<OpenAiModelInfo>(), null);
        }
        catch (OperationCanceledException)
        {
            // Reached when the 90 s deadline fired: SendWithRetryAsync rethrows cancellation of
            // the linked token instead of returning an error.
            return (new List<OpenAiModelInfo>(), "/models request timed out (90s including retries).");
        }
        catch (Exception ex)
        {
            return (new List<OpenAiModelInfo>(), $"Failed to list models: {ex.Message}");
        }
    }

    /// <summary>
    /// The newline separator keeps machine id and endpoint apart, so different pairs form different
    /// keys as long as machine ids hold no newline.
    /// </summary>
    private static string ModelsCacheKey(string machineId, string endpoint) =>
        $"{machineId}\n{endpoint}";

    private bool TryGetCachedModels(string cacheKey, out List<OpenAiModelInfo> models)
    {
        lock (_modelsCacheLock)
        {
            if (_modelsCache.TryGetValue(cacheKey, out var entry))
            {
                // The comparison is strict: an entry fetched at T is served until just before T+60
                // s and dropped on the first read at or after that. Expired entries are removed
                // only here, on read. Callers get a copy, so changing the returned list never
                // alters the cache.
                if (_clock() - entry.fetchedAtUtc < ModelsCacheTtl)
                {
                    models = entry.models.ToList();
                    return true;
                }
                _modelsCache.Remove(cacheKey);
            }
        }
        models = new List<OpenAiModelInfo>();
        return false;
    }

    private void StoreCachedModels(string cacheKey, List<OpenAiModelInfo> models)
    {
        lock (_modelsCacheLock)
        {
            // A copy is stored so that later changes to the caller's list do not reach the cache.
            _modelsCache[cacheKey] = (models.ToList(), _clock());
        }
    }

    /// <summary>
    /// An object body makes the array attempt throw JsonException, and an empty array also falls
    /// through, so both reach the envelope path. JSON that fits neither shape yields an empty list
    /// with no error, which TestConnectionAsync reports as a failure.
    /// </summary>
    private static List<OpenAiModelInfo> ParseModels(string json)
    {
        List<OpenAiModelInfo> raw = new();
        try
        {
            // Some servers return a top-level array.
            var list = JsonSerializer.Deserialize<List<OpenAiModelInfo>>(json);
            if (list is { Count: > 0 }) raw = list;
        }
        catch (JsonException)
        {
            // fall through to the envelope path
        }
        if (raw.Count == 0)
        {
            // OpenAI's /v1/models returns {"object":"list","data":[...]}.
            try { raw = JsonSerializer.Deserialize<OpenAiModelsResponse>(json)?.Data ?? new(); }
            catch (JsonException) { return new(); }
        }

        // Entries without an id are dropped. Entries with no type are kept, and typed entries are
        // kept only when the type is chat. Duplicate ids differing only in case keep the first
        // occurrence.
        return raw
            .Where(m => !string.IsNullOrEmpty(m.Id) &&
                        (string.IsNullOrEmpty(m.Type) || m.Type.Equals("chat", StringComparison.OrdinalIgnoreCase)))
            .GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    // LM Studio extension endpoint: GET /api/v0/models returns per-model
    // context_length / max_context_length, which OpenAI's /v1/models omits.
    public async Task<long?> ProbeLmStudioContextWindowAsync(
        OpenAiProvider provider, string modelId, CancellationToken ct = default)
    {
        // Mesh providers return null because this probe only dials the endpoint directly. It uses
        // neither retries nor HttpClientOverride, and every failure comes back as null.
        if (provider == null || !string.IsNullOrEmpty(provider.MachineId))
            return null;
        if (string.IsNullOrWhiteSpace(modelId))
            return null;

        var baseUrl = DeriveVendorBaseUrl(provider.ApiEndpoint, provider.AllowPrivateNetwork);
        if (baseUrl == null)
            return null;

        string? apiKey = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(provider.ApiKeySecretName))
                apiKey = GetApiKeyOrNull(provider.ApiKeySecretName!.Trim());
        }
        catch
        {
            // Vault unlock errors must not blank the badge — anonymous try still runs.
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/v0/models");
            if (!string.IsNullOrEmpty(apiKey))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

            using var resp = await GetHttpClient(provider.AllowPrivateNetwork)
                .SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);

            if (!resp.IsSuccessStatusCode)
                return null;

            var json = await resp.Content.ReadAsStringAsync(ct);
            return ParseLmStudioContextWindow(json, modelId);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return null;
        }
        catch
        {
            // 404 = older LM Studio; connection errors = provider unreachable. Badge
            // simply not drawn — no exception escape.
            return null;
        }
    }

    /// <summary>
    /// Maps chat endpoint "http://host:1234/v1" to "http://host:1234" so the
    /// vendor-namespace /api/v0/* path can be appended without doubling /v1.
    /// Re-uses ValidateEndpoint with allowPrivateNetwork passthrough so the same
    /// SSRF blocklist and direct-LM-Studio exception apply as for chat post.
    /// </summary>
    private static string? DeriveVendorBaseUrl(string? endpoint, bool allowPrivateNetwork)
    {
        var validated = ValidateEndpoint(endpoint, allowPrivateNetwork);
        if (validated == null)
            return null;
        if (validated.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            validated = validated[..^3];
        return validated.TrimEnd('/');
    }

    private static long? ParseLmStudioContextWindow(string json, string modelId)
    {
        try
        {
            var response = JsonSerializer.Deserialize<LmStudioModelsResponse>(json);
            if (response?.Data == null || response.Data.Count == 0)
                return null;

            var match = response.Data.FirstOrDefault(m =>
                string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                return null;

            // LM Studio loaded models carry the actually allocated window in
            // loaded_context_length; fall back to max_context_length on unloaded entries.
            if (match.LoadedContextLength is { } loaded && loaded > 0)
                return match.LoadedContextLength;
            // Zero or negative values count as absent, so a loaded entry reporting 0 still falls
            // back to max_context_length.
            if (match.MaxContextLength is { } max && max > 0)
                return match.MaxContextLength;
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns (success, errorMessage). Success means at least one model was returned.
    /// </summary>
    public async Task<(bool success, string? error)> TestConnectionAsync(
        OpenAiProvider provider, CancellationToken ct = default, bool bypassCache = false,
        bool userInitiated = false)
    {
        var (models, error) = await ListModelsAsync(provider, ct, bypassCache, userInitiated);
        // A caller cancellation during listing returns an empty list with no error, which arrives
        // here as (false, null).
        return (models.Count > 0, error);
    }

    public async IAsyncEnumerable<OpenAiStreamEvent> ChatStreamAsync(
        string model,
        List<OpenAiChatMessage> messages,
        List<OpenAiToolDefinition>? tools,
        OpenAiProvider provider,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default,
        float? temperatureOverride = null,
        int? maxTokensOverride = null,
        bool userInitiated = false)
    {
        // Test seam: when set, the override replaces transport entirely. Yields its
        // events verbatim and returns. The caller's outer-retry loop interprets
        // these as transport errors exactly like a real stream failure.
        if (_chatStreamOverride is { } chatOverride)
        {
            // tools is passed as given, null included.
            await using var enumerator = chatOverride(model, messages, tools!, provider, ct).GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
                yield return enumerator.Current;
            yield break;
        }

        // Route via node relay when the provider targets a mesh node.
        if (!string.IsNullOrEmpty(provider.MachineId))
        {
            var nodeMachineId = provider.MachineId!;
            var selfId = _localHost?.SelfMachineId;
            if (selfId is { Length: > 0 }
                && string.Equals(selfId, nodeMachineId, StringComparison.Ordinal)
                && _localHost!.TryResolveEndpoint() is { } localSelf)
            {
                // Self-loop path: it runs the direct client against the local host's URL, feeds
                // only the reachability tracker from the first event, and never touches the
                // breaker.
                if (string.IsNullOrEmpty(model))
                {
                    yield return new OpenAiStreamError("Model id is empty.");
                    yield break;
                }

                // Example: an override of 3.5 becomes 2. A NaN override falls back to the provider
                // value, clamped the same way, and then to 0.3 if that is not finite either.
                float localTemp = temperatureOverride is { } t && float.IsFinite(t)
                    ? Math.Clamp(t, 0f, 2f)
                    : provider.Temperature is var pt && float.IsFinite(pt) ? Math.Clamp(pt, 0f, 2f)
                    : DefaultTemperature;

                // Values outside 1..200000 are ignored. An override of 0 or 250000 falls back to
                // the provider MaxTokens, and to 8192 when that is out of range too.
                int localMaxTokens = maxTokensOverride is > 0 and <= 200_000
                    ? maxTokensOverride.Value
                    : (provider.MaxTokens is var localProviderMaxTokens && localProviderMaxTokens > 0 && localProviderMaxTokens <= 200_000 ? provider.MaxTokens : DefaultMaxTokens);

                bool observed = false;
                await foreach (var selfEvent in ChatStreamDirectAsync(
                    localSelf.BaseUrl,
                    localSelf.ApiKey,
                    localSelf.AllowPrivateNetwork,
                    model,
                    messages,
                    (tools?.Count > 0) ? tools : null,
                    localTemp,
                    localMaxTokens,
                    ct))
                {
                    if (!observed)
                    {
                        observed = true;
                        if (selfEvent is OpenAiStreamError selfErr)
                            CognitNodeReachabilityTracker.Observe(nodeMachineId, false, selfErr.Message);
                        else
                            CognitNodeReachabilityTracker.Observe(nodeMachineId, true);
                    }
                    yield return selfEvent;
                }

                yield break;
            }

            if (_nodeLink == null)
            {
                yield return new OpenAiStreamError(
                    $"Provider \"{provider.Name}\" targets machine {nodeMachineId} but this app has no node link (update required).");
                yield break;
            }

            // Presence offline = hard floor: no dial, ever.
            if (!_nodeLink.IsMachineOnline(nodeMachineId))
            {
                // Presence-offline does not touch the breaker; it only marks the node unreachable.
                CognitNodeReachabilityTracker.Observe(nodeMachineId, false, "machine offline");
                CoreDiagnostics.Log("LLM_ROUTER", $"node {nodeMachineId} offline (presence)");
                yield return new OpenAiStreamError($"machine {nodeMachineId} is offline");
                yield break;
            }

            // Never fall back to a local ApiEndpoint address.
            if (string.IsNullOrWhiteSpace(provider.ApiEndpoint))
            {
                yield return new OpenAiStreamError(
                    $"Provider \"{provider.Name}\" targets machine {nodeMachineId} but has no endpoint configured.");
                yield break;
            }
            var nodeEndpoint = provider.ApiEndpoint!;

            if (string.IsNullOrEmpty(model))
            {
                yield return new OpenAiStreamError("Model id is empty.");
                yield break;
            }

            // Breaker open → skip immediately without dialing. userInitiated
            // bypasses it; the outcome is recorded below.
            if (!userInitiated && _breaker.ShouldShortCircuit(nodeMachineId))
            {
                CognitNodeReachabilityTracker.Observe(nodeMachineId, false, "breaker open");
                CoreDiagnostics.Log("LLM_ROUTER", $"node {nodeMachineId} breaker open, short-circuiting");
                yield return new OpenAiStreamError($"machine {nodeMachineId} is offline");
                yield break;
            }

            float effectiveTemp = temperatureOverride is { } t2 && float.IsFinite(t2)
                ? Math.Clamp(t2, 0f, 2f)
                : provider.Temperature is var pt2 && float.IsFinite(pt2) ? Math.Clamp(pt2, 0f, 2f)
                : DefaultTemperature;

            int effectiveMaxTokens = maxTokensOverride is > 0 and <= 200_000
                ? maxTokensOverride.Value
                : (provider.MaxTokens is var providerMaxTokens && providerMaxTokens > 0 && providerMaxTokens <= 200_000 ? provider.MaxTokens : DefaultMaxTokens);

            // Only the first event decides reachability. transportErrorMessage keeps the message
            // of the last error event, so an error followed by more events is still classified.
            var gotEvent = false;
            string? transportErrorMessage = null;
            try
            {
                // Credential resolution happens on the worker — this process
                // only holds the machine/endpoint/model identity.
                await foreach (var ev in _nodeLink.ChatAsync(
                    nodeMachineId,
                    nodeEndpoint,
                    model,
                    messages,
                    (tools is { Count: > 0 }) ? tools : null,
                    effectiveTemp,
                    effectiveMaxTokens,
                    ct))
                {
                    if (!gotEvent)
                    {
                        gotEvent = true;
                        if (ev is OpenAiStreamError firstErr)
                            CognitNodeReachabilityTracker.Observe(nodeMachineId, false, firstErr.Message);
                        else
                            CognitNodeReachabilityTracker.Observe(nodeMachineId, true);
                    }
                    if (ev is OpenAiStreamError err)
                        transportErrorMessage = err.Message;
                    yield return ev;
                }
            }
            finally
            {
                // This also runs when the consumer stops enumerating early or cancels. With at
                // least one event seen, the call counts as a success (ForceClose when
                // user-initiated); with none, it counts as abandoned.
                if (NodeTransportFailureClassifier.IsTransportFailure(transportErrorMessage))
                    _breaker.RecordTransportFailure(nodeMachineId);
                else if (!gotEvent)
                    // Nothing came back: says nothing about the worker's
                    // health — record as abandoned.
                    _breaker.RecordAbandoned(nodeMachineId);
                else if (userInitiated)
                    // A user-initiated dispatch that reaches the node is positive
                    // recovery evidence even when the business outcome is an error.
                    _breaker.ForceClose(nodeMachineId);
                else
                    _breaker.RecordSuccess(nodeMachineId);
            }

            yield break;
        }

        var (config, buildError) = BuildConfigFromProvider(provider);
        if (config == null)
        {
            yield return new OpenAiStreamError(buildError ?? "Provider configuration is invalid.");
            yield break;
        }

        // API key is optional — LM Studio, Ollama, and many local servers don't require one. Only attach
        // the Authorization header when a vault key is actually configured for this provider.
        string? apiKey = string.IsNullOrEmpty(config.ApiKeySecretName)
            ? null
            : GetApiKeyOrNull(config.ApiKeySecretName);
        // With AllowPrivateNetwork, a missing key is not an error; the request goes out without an
        // Authorization header.
        if (string.IsNullOrEmpty(apiKey) && !provider.AllowPrivateNetwork)
        {
            yield return new OpenAiStreamError($"API key '{config.ApiKeySecretName}' is missing from the Secret Vault.");
            yield break;
        }

        if (string.IsNullOrEmpty(model))
        {
            yield return new OpenAiStreamError("Model id is empty.");
            yield break;
        }

        // Per-call overrides for temperature and max_tokens. Read-light chat passes a
        // low temperature for deterministic tool selection; compose passes higher
        // max_tokens so large documents aren't truncated.
        float effectiveTemp2 = temperatureOverride is { } tOverride && float.IsFinite(tOverride)
            ? Math.Clamp(tOverride, 0f, 2f)
            : config.Temperature;

        // An override outside 1..200000 falls back to config.MaxTokens, which
        // BuildConfigFromProvider has already limited to that range.
        int effectiveMaxTokens2 = maxTokensOverride is { } mtOverride && mtOverride > 0 && mtOverride <= 200_000
            ? mtOverride
            : config.MaxTokens;

        await foreach (var ev in ChatStreamDirectAsync(
            config.ApiEndpoint,
            apiKey,
            provider.AllowPrivateNetwork,
            model,
            messages,
            tools,
            effectiveTemp2,
            effectiveMaxTokens2,
            ct))
        {
            yield return ev;
        }
    }

    internal async IAsyncEnumerable<OpenAiStreamEvent> ChatStreamDirectAsync(
        string endpoint, string? apiKey, bool allowPrivateNetwork,
        string model, List<OpenAiChatMessage> messages,
        List<OpenAiToolDefinition>? tools, float effectiveTemp, int effectiveMaxTokens,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        if (_chatStreamDirectOverride is { } directOverride)
        {
            await foreach (var directEvent in directOverride(
                endpoint, apiKey, allowPrivateNetwork, model, messages,
                tools, effectiveTemp, effectiveMaxTokens, ct))
            {
                yield return directEvent;
            }
            yield break;
        }

        var request = new OpenAiChatRequest
        {
            Model = model,
            Messages = messages,
            Stream = true,
            Temperature = effectiveTemp,
            MaxTokens = effectiveMaxTokens,
            Tools = (tools?.Count > 0) ? tools : null,
            ToolChoice = (tools is { Count: > 0 }) ? "auto" : null,
            // Usage accounting is requested unless this endpoint+model has
            // already been seen rejecting the stream_options field.
            StreamOptions = StreamOptionsRejected.ContainsKey(StreamOptionsKey(endpoint, model))
                ? null
                : new OpenAiStreamOptions { IncludeUsage = true },
        };

        // The serializer failure is captured and reported after the try because C# does not allow
        // yield return inside a try block that has a catch clause.
        string? serializeError = null;
        var requestJson = string.Empty;
        try
        {
            requestJson = JsonSerializer.Serialize(request, JsonOptions);
        }
        catch (Exception ex)
        {
            serializeError = ex.Message;
        }
        if (serializeError != null)
        {
            yield return new OpenAiStreamError($"Failed to serialize request: {serializeError}");
            yield break;
        }

        // Retry notices are buffered rather than yielded because the callback runs inside
        // SendWithRetryAsync, where this iterator cannot yield.
        var retries = new Queue<OpenAiStreamRetry>();

        // The request is rebuilt per attempt because HttpRequestMessage is single-use.
        HttpRequestMessage BuildRequest()
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"{endpoint}/chat/completions")
            {
                Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(apiKey))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            return req;
        }

        void EnqueueRetry(int attempt, TimeSpan delay, string reason) =>
            retries.Enqueue(new OpenAiStreamRetry(attempt, 3, delay, reason));

        HttpResponseMessage? response = null;
        string? sendError = null;
        bool retriedWithoutStreamOptions = false;
        while (true)
        {
            var (resp, err) = await SendWithRetryAsync(
                BuildRequest,
                HttpCompletionOption.ResponseHeadersRead,
                EnqueueRetry,
                ct,
                allowPrivateNetwork);

            // If the server 400s/422s the stream_options key, re-send once
            // without it. Any other 4xx still surfaces unchanged.
            if (resp is { StatusCode: HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity }
                && !retriedWithoutStreamOptions && request.StreamOptions != null)
            {
                // Reached at most once per call, and only while the request still carries
                // stream_options. 400 and 422 are not transient, so SendWithRetryAsync returns
                // them on the first attempt without retrying.
                string rejectionBody;
                try { rejectionBody = await SafeReadAsync(resp.Content, ct); }
                catch { resp.Dispose(); throw; }

                if (RejectionNamesStreamOptions(rejectionBody))
                {
                    CoreDiagnostics.Log("OPENAI",
                        $"stream_options rejected with HTTP {(int)resp.StatusCode} by {endpoint} [{model}] — " +
                        $"re-sending once without include_usage; usage/token stats will be unavailable for this " +
                        $"request. Body: {Truncate(rejectionBody, 300)}");
                    retriedWithoutStreamOptions = true;
                    request.StreamOptions = null;
                    // requestJson is reassigned in place because BuildRequest captures the
                    // variable, so the next SendWithRetryAsync call posts the body without
                    // stream_options. JsonOptions leaves null properties out, so the field
                    // disappears from the JSON entirely instead of being sent as null.
                    requestJson = JsonSerializer.Serialize(request, JsonOptions);
                    resp.Dispose();
                    // Retry notices from the rejected send are dropped, so the caller only sees
                    // retries that belong to the attempt whose outcome it receives.
                    retries.Clear();
                    continue;
                }
            }

            // The re-send without the field succeeded: remember the rejection
            // for this endpoint+model until restart.
            if (retriedWithoutStreamOptions && resp != null && resp.IsSuccessStatusCode)
            {
                // The rejection is remembered only after the re-send succeeded. If the re-send
                // also fails, nothing is recorded, and the next request tries stream_options
                // again. The dictionary is static and shared by every instance for the life of the
                // process; its keys compare case-insensitively.
                StreamOptionsRejected[StreamOptionsKey(endpoint, model)] = true;
                CoreDiagnostics.Log("OPENAI",
                    $"stream_options degradation confirmed for {endpoint} [{model}] — the re-send without " +
                    $"include_usage succeeded; usage/token stats stay off for this endpoint+model until restart.");
            }

            // Report the retries before this attempt's outcome event.
            while (retries.Count > 0)
                yield return retries.Dequeue();

            response = resp;
            sendError = err;
            break;
        }

        if (response == null)
        {
            yield return new OpenAiStreamError(sendError ?? "Request to OpenAI-compatible provider failed.");
            yield break;
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var body = await SafeReadAsync(response.Content, ct);
                yield return new OpenAiStreamError($"HTTP {(int)response.StatusCode}: {Truncate(body, 500)}");
                yield break;
            }

            await foreach (var ev in ParseSseStreamAsync(response, effectiveMaxTokens, ct))
            {
                yield return ev;
            }
        }
    }

    private static string StreamOptionsKey(string endpoint, string model) =>
        $"{endpoint.TrimEnd('/')}|{model}";

    /// <summary>
    /// True only when the 400/422 body is *about* the stream_options knob —
    /// never any 400. Anchored on the literal `stream_options` or the
    /// `include_usage` field name. Deliberately not "unrecognized"/"unknown"
    /// alone: the chat request also carries other optional fields. A body that
    /// is not JSON at all is read flat against the same anchor.
    /// </summary>
    private static bool RejectionNamesStreamOptions(string errorBody)
    {
        if (string.IsNullOrWhiteSpace(errorBody)) return false;
        try
        {
            using var doc = JsonDocument.Parse(errorBody);
            return StrSaysRejected(doc.RootElement);
        }
        catch (JsonException)
        {
            // A body that is not valid JSON is searched as plain text for the same two tokens.
            return RawSaysRejected(errorBody);
        }
    }

    internal static bool RawSaysRejected(string s) =>
        s.Contains("stream_options", StringComparison.OrdinalIgnoreCase)
        || s.Contains("include_usage", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only string values are searched, never property names, so a body that merely has a
    /// stream_options key with a non-matching value does not count.
    /// </summary>
    internal static bool StrSaysRejected(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                return RawSaysRejected(el.GetString() ?? "");
            case JsonValueKind.Array:
                foreach (var item in el.EnumerateArray())
                {
                    if (StrSaysRejected(item))
                        return true;
                }
                return false;
            case JsonValueKind.Object:
                // Containers under the request-echo keys are skipped: they mirror
                // this app's own request body, which carries the stream_options
                // token itself.
                foreach (var child in el.EnumerateObject())
                {
                    bool isContainer = child.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
                    // A child is skipped only when it is an object or array under one of these
                    // names; a plain string under details or body is still searched.
                    if (!isContainer
                        || !child.NameEquals("input") && !child.NameEquals("ctx")
                        && !child.NameEquals("details") && !child.NameEquals("request")
                        && !child.NameEquals("payload") && !child.NameEquals("body"))
                    {
                        if (StrSaysRejected(child.Value))
                            return true;
                    }
                }
                return false;
            default:
                return false;
        }
    }

    internal static async IAsyncEnumerable<OpenAiStreamEvent> ParseSseStreamAsync(
        HttpResponseMessage response, int effectiveMaxTokens,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        Stream? stream = null;
        string? openError = null;
        try
        {
            // Caller cancellation while opening propagates as OperationCanceledException. Any
            // other failure becomes a single error event.
            stream = await response.Content.ReadAsStreamAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            openError = ex.Message;
        }
        if (openError != null || stream == null)
        {
            yield return new OpenAiStreamError($"Failed to open response stream: {openError ?? "stream is null"}");
            yield break;
        }

        // Set once non-whitespace answer text has been emitted.
        bool sawVisibleContent = false;
        var contentBuilder = new StringBuilder();
        bool contentStarted = false;
        bool toolCallsStarted = false;
        // Reasoning is metered separately from content so an answer budget burned
        // inside reasoning_content is reported as such instead of as a silent
        // transport death.
        var reasoningBuilder = new StringBuilder();
        bool reasoningContentStarted = false;
        int reasoningChars = 0;

        StreamReader? reader = null;
        try
        {
            reader = new StreamReader(stream);
            string? finishReason = null;
            // Leaving the loop because ct was cancelled ends the stream silently, with no
            // Completed event and no reasoning diagnostic.
            while (!ct.IsCancellationRequested)
            {
                string? line;
                string? readError = null;
                bool cancelled = false;
                try { line = await reader.ReadLineAsync(ct); }
                catch (OperationCanceledException) { cancelled = true; line = null; }
                catch (Exception ex) { readError = ex.Message; line = null; }

                if (cancelled)
                {
                    // Respect cancellation explicitly: don't flush partial state as Completed.
                    yield break;
                }
                if (readError != null)
                {
                    yield return new OpenAiStreamError($"Stream read error: {readError}");
                    yield break;
                }
                if (line == null)
                {
                    // Natural end of stream. Reasoning-only output is reported with the
                    // budget that was hit, if any.
                    if (!sawVisibleContent && !toolCallsStarted && reasoningChars > 0)
                        yield return new OpenAiStreamError(BuildReasoningOnlyDiagnostic(finishReason, reasoningChars, effectiveMaxTokens));
                    yield break;
                }
                if (line.Length == 0) continue;
                // Only data: lines carry payload. Blank separators, event: lines and comment lines
                // starting with a colon are skipped.
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;

                var payload = line[5..].TrimStart();
                if (payload.Length == 0) continue;
                if (payload == "[DONE]")
                {
                    // Reasoning-only output is not a dead model: the answer tokens were
                    // burned inside reasoning_content — the message names that.
                    if (!sawVisibleContent && !toolCallsStarted && reasoningChars > 0)
                        yield return new OpenAiStreamError(BuildReasoningOnlyDiagnostic(finishReason, reasoningChars, effectiveMaxTokens));
                    yield break;
                }

                OpenAiStreamChunk? chunk;
                try
                {
                    chunk = JsonSerializer.Deserialize<OpenAiStreamChunk>(payload);
                }
                catch (JsonException)
                {
                    // Malformed chunks are skipped instead of ending the stream.
                    continue;
                }
                // Usage is checked before choices because the usage chunk requested through
                // include_usage arrives with an empty choices list.
                if (chunk?.Usage != null)
                {
                    yield return new OpenAiStreamUsage(chunk.Usage);
                }
                if (chunk?.Choices is not { Count: > 0 })
                    continue;

                // Only the first choice is read; any further choices are ignored.
                var choice = chunk.Choices[0];

                var reasoningChunk = choice.Delta?.ReasoningContent ?? choice.Delta?.Reasoning;
                bool isReasoningDelta = !string.IsNullOrEmpty(reasoningChunk);
                if (!isReasoningDelta)
                {
                    var accR = choice.Message?.ReasoningContent ?? choice.Message?.Reasoning;
                    if (accR is { Length: > 0 })
                    {
                        // Example: reasoning seen so far "abc" and message.reasoning "abcdef" adds
                        // "def". A message that does not extend the seen text is ignored once
                        // delta reasoning has started, and taken whole otherwise.
                        var sofarR = reasoningBuilder.ToString();
                        reasoningChunk = sofarR.Length == 0
                            ? accR
                            : accR.StartsWith(sofarR, StringComparison.Ordinal)
                                ? accR[sofarR.Length..]
                                : reasoningContentStarted ? null : accR;
                    }
                }
                if (reasoningChunk is { Length: > 0 })
                {
                    reasoningBuilder.Append(reasoningChunk);
                    if (isReasoningDelta)
                        reasoningContentStarted = true;
                    reasoningChars += reasoningChunk.Length;
                    // No yield for reasoning: it is only metered.
                }

                // Real server-streamed content is a delta.content field. Some backends
                // populate a backfilled message.content (the entire assistant text in one
                // field) instead — only the part not yet emitted is taken from it.
                var deltaText = choice.Delta?.Content;
                bool isDeltaChunk = !string.IsNullOrEmpty(deltaText);
                if (!isDeltaChunk)
                {
                    var accumulated = choice.Message?.Content;
                    if (accumulated is { Length: > 0 })
                    {
                        // The same rule as for reasoning applies: only the unseen tail of a
                        // backfilled message.content is emitted, and a non-matching backfill is
                        // ignored once delta content has started.
                        var sofar = contentBuilder.ToString();
                        deltaText = sofar.Length == 0
                            ? accumulated
                            : accumulated.StartsWith(sofar, StringComparison.Ordinal)
                                ? accumulated[sofar.Length..]
                                : (contentStarted ? null : accumulated);
                    }
                }

                if (deltaText != null && deltaText.Length > 0)
                {
                    var current = deltaText;
                    contentBuilder.Append(current);
                    if (isDeltaChunk)
                        contentStarted = true;
                    // Whitespace-only text is emitted but does not count as visible. A reasoning
                    // stream followed only by blank text therefore still gets the reasoning-only
                    // diagnostic.
                    if (!string.IsNullOrWhiteSpace(current))
                        sawVisibleContent = true;
                    yield return new OpenAiStreamText(current);
                }

                // Some servers (LM Studio) dump the final tool list with finish_reason="stop" instead of "tool_calls".
                // Emit tool call deltas before the Complete event so ToolDispatcher sees them; treat any
                // non-empty tool_calls list as authoritative — content presence does not gate it.
                var toolCalls = choice.Delta?.ToolCalls is { Count: > 0 } deltaCalls
                    ? deltaCalls
                    : toolCallsStarted ? null : choice.Message?.ToolCalls;
                // message.tool_calls is used only until the first tool call has been emitted, so a
                // backend that repeats the full list in message does not produce duplicate calls.
                // A call without an index takes its position in the list.
                if (toolCalls is { Count: > 0 })
                {
                    toolCallsStarted = true;
                    for (int f = 0; f < toolCalls.Count; f++)
                    {
                        var tc = toolCalls[f];
                        yield return new OpenAiStreamToolCallDelta(
                            tc.Index ?? f, tc.Id, tc.Function?.Name, tc.Function?.Arguments ?? "");
                    }
                }
                // finish_reason is remembered for the reasoning diagnostic. A chunk that carries
                // both usage and finish_reason reports usage twice, once as OpenAiStreamUsage and
                // once inside Completed.
                if (!string.IsNullOrEmpty(choice.FinishReason))
                {
                    // Keep reading after the finish chunk: a usage chunk may follow.
                    finishReason = choice.FinishReason;
                    yield return new OpenAiStreamCompleted(choice.FinishReason, chunk!.Usage);
                }
            }
        }
        finally
        {
            // Disposing the reader also disposes the stream. Disposing the stream a second time is
            // allowed.
            reader?.Dispose();
            await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Names the output budget that produced reasoning but no answer, separately for the
    /// two exits a reasoning model can take: ended on its own, or clipped
    /// (finish_reason=length). Only the clipped case may point at the cognit's maxTokens.
    /// </summary>
    internal static string BuildReasoningOnlyDiagnostic(string? finishReason, int reasoningChars, int? effectiveMaxTokens) =>
        string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase) && effectiveMaxTokens.HasValue
            ? $"Reasoning model returned only reasoning_content and no answer: the whole output budget " +
              $"(max_tokens={effectiveMaxTokens.Value}) went to reasoning (finish_reason=length). " +
              $"Raise the cognit's maxTokens or use a non-reasoning model."
            : $"Reasoning model produced {reasoningChars} chars of reasoning_content but an empty answer " +
              $"(finish_reason={(finishReason == null ? "none" : Truncate(finishReason, 200))}). " +
              $"This is not an offline provider.";

    /// <summary>
    /// Only caller cancellation escapes. Any other read failure yields an empty string, so building
    /// an error message never fails on the body.
    /// </summary>
    private static async Task<string> SafeReadAsync(HttpContent content, CancellationToken ct)
    {
        try
        {
            return await content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return "";
        }
    }

    internal static string Truncate(string? s, int max)
    {
        // Null and empty input come back unchanged. The result can be one character longer than
        // max because of the ellipsis. Example: with max 500 and a surrogate pair at indexes 499
        // and 500, 499 chars are kept plus the ellipsis.
        if (string.IsNullOrEmpty(s) || s.Length <= max) return s!;
        // Never split a surrogate pair — the diagnostics log file must stay valid UTF-8.
        return s[..SafeCutLength(s, max)] + "…";
    }

    /// <summary>
    /// The cut length for truncating <paramref name="s"/> to at most <paramref name="max"/> characters:
    /// one step back when the cut would land between UTF-16 surrogate halves, so the result never
    /// ends in a half pair. A result of 0 is safe — String.Substring(0, 0) is the empty string.
    /// </summary>
    internal static int SafeCutLength(string s, int max) =>
        max > 0 && max < s.Length && char.IsHighSurrogate(s[max - 1]) && char.IsLowSurrogate(s[max])
            ? max - 1
            : max;

    public void Dispose()
    {
    }

    private static (Config? config, string? error) BuildConfigFromProvider(OpenAiProvider p)
    {
        // SSRF guard: endpoint URL is only allowed if it's well-formed and uses an allowed scheme.
        // Private-network rule: done by ValidateEndpoint.

        string? validatedEndpoint = ValidateEndpoint(p.ApiEndpoint, p.AllowPrivateNetwork);
        // The endpoint is checked before the key name, so an invalid URL is reported even when the
        // key is missing too.
        if (validatedEndpoint == null)
            return (null, $"Provider '{p.Name}' has an invalid endpoint URL ('{p.ApiEndpoint}'). Open Settings and re-enter it.");

        // Blank names become empty, which callers treat as having no key.
        string apiKeySecretName = string.IsNullOrWhiteSpace(p.ApiKeySecretName) ? "" : p.ApiKeySecretName.Trim();

        if (string.IsNullOrEmpty(apiKeySecretName) && !p.AllowPrivateNetwork)
            return (null, $"Provider '{p.Name}' has no API key configured. Open Settings and link a vault entry.");

        // Per-provider temperature is clamped to the OpenAI-compatible range [0,2]. A stale
        // out-of-range value (including NaN) from settings.json would otherwise ship through
        // unchecked. Per-call overrides (temperatureOverride) bypass this config and are
        // clamped in ChatStreamAsync instead.
        float temperature = float.IsFinite(p.Temperature) ? Math.Clamp(p.Temperature, 0f, 2f) : DefaultTemperature;

        // Per-provider max_tokens outside (0, 200000] → DefaultMaxTokens (8192).
        int maxTokens = p.MaxTokens is > 0 and <= 200_000 ? p.MaxTokens : DefaultMaxTokens;

        // Example: Temperature 5 becomes 2 and NaN becomes 0.3; MaxTokens 0 or 300000 becomes
        // 8192.
        return (new Config(
            ApiEndpoint: validatedEndpoint,
            ApiKeySecretName: apiKeySecretName,
            ModelId: p.DefaultModelId ?? "",
            Temperature: temperature,
            MaxTokens: maxTokens), null);
    }
    private sealed record Config(
        string ApiEndpoint,
        string ApiKeySecretName,
        string ModelId,
        float Temperature,
        int MaxTokens);
}

/*
 * Talks to OpenAI-style chat endpoints over HTTP: it checks a provider's endpoint and settings,
 * gets the API key from the secret vault, lists models and streams chat completions as a sequence
 * of typed events. Before any request, provider settings pass through BuildConfigFromProvider and
 * the key lookup. Every request then goes through SendWithRetryAsync, which retries 429 and 5xx
 * responses and network errors, up to three attempts in all. All instances share two static
 * HttpClients: one refuses hosts whose resolved addresses include a private one, the other allows
 * loopback and private-use addresses for providers with AllowPrivateNetwork. A test-mode
 * constructor lets a scripted ChatStreamOverride replace the transport.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services
{
    /// <summary>
    /// Holds no per-request state, so one instance can serve several providers. The only mutable
    /// field is the test-only stream override.
    /// </summary>
    public class OpenAiCompatibleService : IDisposable
    {
        /// <summary>
        /// Used for providers without AllowPrivateNetwork. Its connect callback refuses any host
        /// whose resolved address set contains a private address.
        /// </summary>
        private static readonly HttpClient StrictHttp;
        /// <summary>
        /// Used for providers with AllowPrivateNetwork. Its connect callback narrows the resolved
        /// addresses rather than rejecting the host outright.
        /// </summary>
        private static readonly HttpClient PrivateNetHttp;
        /// <summary>
        /// Set up in the static constructor to leave null properties out, so optional request
        /// fields such as tools are not sent when unset.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions;
        private const float DefaultTemperature = 0.3f;
        private const int DefaultMaxTokens = 8192;
        private readonly SecretVaultService _vault;
        private readonly bool _isTestMode;
        /// <summary>
        /// When set in test mode, ChatStreamAsync yields this delegate's events and never touches
        /// the vault or the network.
        /// </summary>
        private Func<string, List<OpenAiChatMessage>, List<OpenAiToolDefinition>?, OpenAiProvider, CancellationToken, IAsyncEnumerable<OpenAiStreamEvent>>? _chatStreamOverride;
        /// <summary>
        /// Counts the first attempt, so a request is sent at most three times and waits between
        /// attempts at most twice.
        /// </summary>
        private const int MaxAttempts = 3;
        /// <summary>
        /// The choice follows the provider's AllowPrivateNetwork flag, which is passed through from
        /// each public entry point to SendWithRetryAsync.
        /// </summary>
        private static HttpClient GetHttpClient(bool allowPrivateNetwork) => allowPrivateNetwork ? PrivateNetHttp : StrictHttp;

        internal Func<string, List<OpenAiChatMessage>, List<OpenAiToolDefinition>?, OpenAiProvider, CancellationToken, IAsyncEnumerable<OpenAiStreamEvent>>? ChatStreamOverride
        {
            get => _chatStreamOverride;
            // The setter is gated so that production instances, built with the public constructor,
            // can never have their transport replaced.
            set
            {
                if (!_isTestMode)
                    throw new InvalidOperationException("ChatStreamOverride may only be set on instances created via the test-mode constructor.");
                _chatStreamOverride = value;
            }
        }

        /// <summary>
        /// On a test-mode instance the vault may be null. Any path that needs a key then fails here
        /// with an explicit message instead of a null reference.
        /// </summary>
        private SecretVaultService Vault => _vault ?? throw new InvalidOperationException("Secret vault is unavailable on a test-mode service — use ChatStreamOverride to script transport behaviour.");

        public bool IsProviderConfigured(OpenAiProvider provider)
        {
            // With a scripted transport, no key is needed, so only the enabled flag and model id
            // decide.
            if (_isTestMode && _chatStreamOverride != null)
                return provider.Enabled && !string.IsNullOrEmpty(provider.DefaultModelId);
            if (!provider.Enabled || string.IsNullOrEmpty(provider.DefaultModelId))
                return false;
            // A provider with no linked secret counts as configured only when it may use private
            // networks, which matches the keyless rule in BuildConfigFromProvider.
            if (string.IsNullOrWhiteSpace(provider.ApiKeySecretName))
                return provider.AllowPrivateNetwork;
            // Only checks that the stored protected value is non-empty. It does not decrypt, so
            // GetApiKeyOrNull can still return null later if decryption yields nothing.
            var vaultEntry = Vault.GetByName(provider.ApiKeySecretName);
            return vaultEntry != null && !string.IsNullOrEmpty(vaultEntry.ValueProtected);
        }

        private static (Config? Config, string? ErrorMessage) BuildConfigFromProvider(OpenAiProvider p)
        {
            // The endpoint comes back trailing-slash-trimmed, so later code can append paths such
            // as "/models" directly.
            var endpoint = ValidateEndpoint(p.ApiEndpoint, p.AllowPrivateNetwork);
            if (endpoint == null)
                return (null, $"Provider '{p.Name}' has an invalid endpoint URL ('{p.ApiEndpoint}'). Open Settings and re-enter it.");
            var keyName = string.IsNullOrWhiteSpace(p.ApiKeySecretName) ? "" : p.ApiKeySecretName.Trim();
            if (string.IsNullOrEmpty(keyName) && !p.AllowPrivateNetwork)
                return (null, $"Provider '{p.Name}' has no API key configured. Open Settings and link a vault entry.");
            // Out-of-range values are clamped and non-finite ones replaced. For example, 3.5
            // becomes 2, -1 becomes 0, and NaN becomes 0.3.
            var temperature = float.IsFinite(p.Temperature) ? Math.Clamp(p.Temperature, 0f, 2f) : DefaultTemperature;
            // Zero, negative or above-200,000 values fall back to the default. For example, 300000
            // becomes 8192, while 4096 is kept.
            var maxTokens = p.MaxTokens > 0 && p.MaxTokens <= 200_000 ? p.MaxTokens : DefaultMaxTokens;
            return (new Config(endpoint, keyName, p.DefaultModelId ?? "", temperature, maxTokens), null);
        }

        public OpenAiCompatibleService(SecretVaultService vault)
        {
            _vault = vault ?? throw new ArgumentNullException(nameof(vault));
            _isTestMode = false;
        }

        /// <summary>
        /// Requires testMode to be true, so this overload cannot quietly build a production
        /// instance. The vault may be null here.
        /// </summary>
        internal OpenAiCompatibleService(SecretVaultService vault, bool testMode)
        {
            if (!testMode)
                throw new ArgumentException("Use the primary constructor for production code.", nameof(testMode));
            _vault = vault;
            _isTestMode = true;
        }

        /// <summary>
        /// Returns the endpoint without trailing slashes, or null if it is rejected. Credentials,
        /// query strings and fragments are always rejected, and only http and https pass.
        /// </summary>
        public static string? ValidateEndpoint(string? endpoint, bool allowPrivateNetwork = false)
        {
            if (string.IsNullOrWhiteSpace(endpoint)) return null;
            endpoint = endpoint.TrimEnd('/');
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)) return null;
            if (!string.IsNullOrEmpty(uri.UserInfo)) return null;
            if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return null;
            var isHttp = uri.Scheme == Uri.UriSchemeHttp;
            var isHttps = uri.Scheme == Uri.UriSchemeHttps;
            if (!isHttp && !isHttps) return null;
            // The private-host decision is made on the literal host text here. The connect
            // callbacks in the static constructor check resolved addresses again at connect time.
            var isLiteralPrivateHost = PrivateNetworkGuard.IsPrivateHost(uri.Host);
            if (allowPrivateNetwork)
            {
                if (isLiteralPrivateHost)
                {
                    // A literal IP must itself be loopback or private-use. A name is accepted only
                    // if it is exactly "localhost".
                    var isLoopbackOrPrivateUse = IPAddress.TryParse(uri.Host, out var literal)
                        ? PrivateNetworkGuard.IsLoopbackOrPrivateUse(literal)
                        : uri.Host == "localhost";
                    return isLoopbackOrPrivateUse ? endpoint : null;
                }
                // For non-private hosts with private networking allowed, a literal IP needs https.
                // A name needs https unless it is "localhost", so plain http to a public name is
                // refused.
                return IPAddress.TryParse(uri.Host, out _) ? (isHttps ? endpoint : null) : (isHttps || uri.Host == "localhost" ? endpoint : null);
            }
            // Without private networking, only https to a host that is not literally private
            // passes.
            if (!isHttps) return null;
            return isLiteralPrivateHost ? null : endpoint;
        }

        private string? GetApiKeyOrNull(string secretName)
        {
            var vault = Vault;
            var entry = vault.GetByName(secretName);
            if (entry == null) return null;
            var decrypted = vault.GetDecryptedValue(entry.Id);
            // An entry that exists but decrypts to an empty string counts as missing. Callers then
            // report the key as absent.
            return string.IsNullOrEmpty(decrypted) ? null : decrypted;
        }

        private static bool IsTransientStatus(HttpStatusCode status)
        {
            // 429 and every 5xx code are retried. Any other status, including 4xx errors, goes
            // straight back to the caller, which checks IsSuccessStatusCode itself.
            return status == HttpStatusCode.TooManyRequests || ((int)status is >= 500 and < 600);
        }

        /// <summary>
        /// A Retry-After header wins over the fixed schedule. Its delta is used as-is, and its date
        /// only if it lies in the future; in both cases the wait is capped at 30 seconds.
        /// </summary>
        private static TimeSpan ComputeBackoff(int attempt, System.Net.Http.Headers.RetryConditionHeaderValue? retryAfter)
        {
            TimeSpan? retryDelay = null;
            if (retryAfter != null)
            {
                if (retryAfter.Delta is { } delta)
                    retryDelay = delta;
                else if (retryAfter.Date is { } date)
                {
                    var fromNow = date - DateTimeOffset.UtcNow;
                    if (fromNow > TimeSpan.Zero)
                        retryDelay = fromNow;
                }
            }
            if (retryDelay is { } d)
                return d > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : d;
            // Without a usable header the delay is 3^(attempt-1) seconds. Attempt 1 waits 1s and
            // attempt 2 waits 3s; attempt 3 never waits because the loop breaks first.
            return TimeSpan.FromSeconds(Math.Pow(3, attempt - 1));
        }

        /// <summary>
        /// Returns either a response whose status is not transient, which the caller must dispose,
        /// or an error text, never both. The factory builds a fresh request on each attempt because
        /// a sent HttpRequestMessage cannot be sent again.
        /// </summary>
        private async Task<(HttpResponseMessage? Response, string? Error)> SendWithRetryAsync(
            Func<HttpRequestMessage> requestFactory,
            HttpCompletionOption completion,
            Action<int, TimeSpan, string>? onRetry,
            CancellationToken ct,
            bool allowPrivateNetwork = false)
        {
            Exception? lastException = null;
            int lastStatus = 0;
            string lastBody = "";

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                HttpResponseMessage? resp = null;
                try
                {
                    // The request is disposed as soon as SendAsync returns. The response is
                    // managed separately below.
                    using var req = requestFactory();
                    resp = await GetHttpClient(allowPrivateNetwork).SendAsync(req, completion, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    resp?.Dispose();
                    throw;
                }
                catch (HttpRequestException ex)
                {
                    lastException = ex;
                }
                catch (IOException ioEx)
                {
                    // IO failures are wrapped so that the final error text reports them the same
                    // way as HttpRequestException.
                    lastException = new HttpRequestException(ioEx.Message, ioEx);
                }

                if (resp != null)
                {
                    if (!IsTransientStatus(resp.StatusCode))
                        return (resp, null);

                    var retryAfter = resp.Headers.RetryAfter;
                    lastStatus = (int)resp.StatusCode;
                    try
                    {
                        // The body of a transient failure is kept only to build the final error
                        // text. A read failure other than cancellation leaves the previous body
                        // text unchanged.
                        lastBody = await SafeReadAsync(resp.Content, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        resp.Dispose();
                        throw;
                    }
                    catch { /* non-critical — body read is advisory only */ }

                    resp.Dispose();

                    if (attempt == MaxAttempts) break;
                    var delay = ComputeBackoff(attempt, retryAfter);
                    // A throwing retry hook is logged and ignored, so observers cannot break the
                    // retry loop.
                    try { onRetry?.Invoke(attempt, delay, $"HTTP {lastStatus}"); } catch (Exception ex) { CoreDiagnostics.Log("OPENAI_RETRY_HOOK", ex.Message); }
                    await Task.Delay(delay, ct);
                }
                else
                {
                    // Clearing the status means that if the last attempt was a network failure,
                    // the network message is reported even when earlier attempts got HTTP errors.
                    lastStatus = 0;
                    lastBody = "";
                    if (attempt == MaxAttempts) break;
                    var delay = ComputeBackoff(attempt, null);
                    try { onRetry?.Invoke(attempt, delay, "network error"); } catch (Exception ex) { CoreDiagnostics.Log("OPENAI_RETRY_HOOK", ex.Message); }
                    await Task.Delay(delay, ct);
                }
            }

            if (lastStatus > 0)
            {
                // For example, three 503s with a 700-character body yield "HTTP 503 after 3
                // attempts: " followed by the first 500 characters and an ellipsis.
                var brief = string.IsNullOrEmpty(lastBody) ? "(empty body)" : Truncate(lastBody, 500);
                return (null, $"HTTP {lastStatus} after {MaxAttempts} attempts: {brief}");
            }
            return (null, $"Network error after {MaxAttempts} attempts: {lastException?.Message ?? "unknown"}");
        }

        /// <summary>
        /// Returns an empty list with an error text on failure, and an empty list with a null error
        /// when the caller cancels.
        /// </summary>
        public async Task<(List<OpenAiModelInfo> Models, string? ErrorMessage)> ListModelsAsync(OpenAiProvider provider, CancellationToken ct = default)
        {
            var (cfg, configError) = BuildConfigFromProvider(provider);
            if (cfg == null)
                return (new List<OpenAiModelInfo>(), configError);

            // A named key that is missing or empty in the vault is tolerated only for
            // private-network providers. These then send no Authorization header.
            var apiKey = string.IsNullOrEmpty(cfg.ApiKeySecretName) ? null : GetApiKeyOrNull(cfg.ApiKeySecretName);
            if (string.IsNullOrEmpty(apiKey) && !provider.AllowPrivateNetwork)
                return (new List<OpenAiModelInfo>(), $"API key '{cfg.ApiKeySecretName}' is missing from the Secret Vault.");

            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source limits the whole call to 90 seconds, retries and backoff
                // included, while still honouring the caller's token.
                cts.CancelAfter(TimeSpan.FromSeconds(90));

                var (resp, error) = await SendWithRetryAsync(
                    () => {
                        var req = new HttpRequestMessage(HttpMethod.Get, cfg.ApiEndpoint + "/models?dedicated=false");
                        if (!string.IsNullOrEmpty(apiKey)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                        return req;
                    },
                    HttpCompletionOption.ResponseContentRead,
                    null, cts.Token, provider.AllowPrivateNetwork);

                if (resp == null)
                    return (new List<OpenAiModelInfo>(), error);

                // Any status that gets here is non-transient. Failures such as 401 or 404 are
                // reported with their truncated body, without retrying.
                using (resp)
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        var body = await SafeReadAsync(resp.Content, cts.Token);
                        return (new List<OpenAiModelInfo>(), $"/models HTTP {(int)resp.StatusCode}: {Truncate(body, 500)}");
                    }
                    var json = await resp.Content.ReadAsStringAsync(cts.Token);
                    return (ParseModels(json), null);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return (new List<OpenAiModelInfo>(), null);
            }
            catch (OperationCanceledException)
            {
                return (new List<OpenAiModelInfo>(), "/models request timed out (90s including retries).");
            }
            catch (Exception ex)
            {
                return (new List<OpenAiModelInfo>(), $"Failed to list models: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts either a bare JSON array of models or an object with a data list. Unparseable
        /// input yields an empty list rather than an exception.
        /// </summary>
        private static List<OpenAiModelInfo> ParseModels(string json)
        {
            var models = new List<OpenAiModelInfo>();
            try
            {
                var records = JsonSerializer.Deserialize<List<OpenAiModelInfo>>(json);
                if (records != null && records.Count > 0)
                    models = records;
            }
            catch (JsonException) { }
            // This also runs when the array form parsed but was empty. The object form then fails
            // on the array and the method returns an empty list.
            if (models.Count == 0)
            {
                try
                {
                    var obj = JsonSerializer.Deserialize<OpenAiModelsResponse>(json);
                    models = obj?.Data ?? new List<OpenAiModelInfo>();
                }
                catch (JsonException)
                {
                    return new List<OpenAiModelInfo>();
                }
            }
            // Keeps entries with an id whose type is absent or "chat", and de-duplicates ids
            // case-insensitively, keeping the first. For example, "m1", "M1" and an "embedding"
            // entry leave only "m1".
            return models
                .Where(m => !string.IsNullOrEmpty(m.Id) && (string.IsNullOrEmpty(m.Type) || m.Type.Equals("chat", StringComparison.OrdinalIgnoreCase)))
                .GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        public async Task<(bool Success, string? ErrorMessage)> TestConnectionAsync(OpenAiProvider provider, CancellationToken ct = default)
        {
            // Success means at least one chat model survived filtering. A reachable provider that
            // lists none reports failure with a null error.
            var (models, error) = await ListModelsAsync(provider, ct);
            return (models.Count > 0, error);
        }

        /// <summary>
        /// Always yields events instead of throwing for setup, HTTP and parse failures. Any error
        /// ends the sequence after a single OpenAiStreamError.
        /// </summary>
        public async IAsyncEnumerable<OpenAiStreamEvent> ChatStreamAsync(
            string model,
            List<OpenAiChatMessage> messages,
            List<OpenAiToolDefinition>? tools,
            OpenAiProvider provider,
            [EnumeratorCancellation] CancellationToken ct = default,
            float? temperatureOverride = null,
            int? maxTokensOverride = null)
        {
            if (_isTestMode && ChatStreamOverride != null)
            {
                await foreach (var evt in ChatStreamOverride(model, messages, tools, provider, ct).WithCancellation(ct))
                    yield return evt;
                yield break;
            }

            var (cfg, configError) = BuildConfigFromProvider(provider);
            if (cfg == null)
            {
                yield return new OpenAiStreamError(configError ?? "Provider configuration is invalid.");
                yield break;
            }
            var apiKey = string.IsNullOrEmpty(cfg.ApiKeySecretName) ? null : GetApiKeyOrNull(cfg.ApiKeySecretName);
            if (string.IsNullOrEmpty(apiKey) && !provider.AllowPrivateNetwork)
            {
                yield return new OpenAiStreamError($"API key '{cfg.ApiKeySecretName}' is missing from the Secret Vault.");
                yield break;
            }
            // The model id checked is the argument, not the provider's default model.
            if (string.IsNullOrEmpty(model))
            {
                yield return new OpenAiStreamError("Model id is empty.");
                yield break;
            }

            // Overrides go through the same clamping and range rules as BuildConfigFromProvider.
            // Invalid overrides fall back to the provider's values.
            var temperature = temperatureOverride is float t && float.IsFinite(t) ? Math.Clamp(t, 0f, 2f) : cfg.Temperature;
            var maxTokens = maxTokensOverride is int m && m > 0 && m <= 200_000 ? maxTokensOverride.Value : cfg.MaxTokens;

            var bodyObj = new OpenAiChatRequest
            {
                Model = model,
                Messages = messages,
                Stream = true,
                Temperature = temperature,
                MaxTokens = maxTokens,
                Tools = tools != null && tools.Count > 0 ? tools : null,
                ToolChoice = tools != null && tools.Count > 0 ? "auto" : null
            };
            string requestJson;
            string? serializeError = null;
            // The error is captured and yielded after the try block, because C# does not allow
            // yield return inside a try that has a catch clause.
            try
            {
                requestJson = JsonSerializer.Serialize(bodyObj, JsonOptions);
            }
            catch (Exception serEx)
            {
                requestJson = "";
                serializeError = serEx.Message;
            }
            if (serializeError is not null)
            {
                yield return new OpenAiStreamError($"Failed to serialize request: {serializeError}");
                yield break;
            }

            // The retry callback runs inside SendWithRetryAsync, where no yield is possible. Retry
            // notices are queued and emitted only after sending has finished, before the outcome.
            var retryQueue = new Queue<OpenAiStreamRetry>();

            var (response, postError) = await SendWithRetryAsync(
                () =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, cfg.ApiEndpoint + "/chat/completions")
                    {
                        Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
                    };
                    if (!string.IsNullOrEmpty(apiKey)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                    return req;
                },
                HttpCompletionOption.ResponseHeadersRead,
                (attempt, delay, reason) => retryQueue.Enqueue(new OpenAiStreamRetry(attempt, 3, delay, reason)),
                ct, provider.AllowPrivateNetwork);

            while (retryQueue.Count > 0)
                yield return retryQueue.Dequeue();

            if (response == null)
            {
                yield return new OpenAiStreamError(postError ?? "Request to OpenAI-compatible provider failed.");
                yield break;
            }

            // The finally also runs when the consumer stops enumerating early, so the response is
            // always disposed.
            try
            {
                if (!response.IsSuccessStatusCode)
                {
                    var bodyErr = await SafeReadAsync(response.Content, ct);
                    yield return new OpenAiStreamError($"HTTP {(int)response.StatusCode}: {Truncate(bodyErr, 500)}");
                    yield break;
                }

                await foreach (var evt in ParseSseStreamAsync(response, ct))
                    yield return evt;
            }
            finally
            {
                response.Dispose();
            }
        }

        /// <summary>
        /// Reads the body line by line as server-sent events. Blank lines, non-"data:" lines, empty
        /// payloads and malformed JSON are skipped, and "[DONE]" or end of stream ends the
        /// sequence.
        /// </summary>
        private static async IAsyncEnumerable<OpenAiStreamEvent> ParseSseStreamAsync(
            HttpResponseMessage response,
            [EnumeratorCancellation] CancellationToken ct)
        {
            Stream? stream = null;
            string? streamError = null;
            try
            {
                stream = await response.Content.ReadAsStreamAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                streamError = ex.Message;
            }

            if (streamError is not null || stream is null)
            {
                yield return new OpenAiStreamError($"Failed to open response stream: {streamError ?? "stream is null"}");
                yield break;
            }

            StreamReader? reader = new(stream);
            try
            {
                // Cancellation during reading ends the sequence quietly, without an error event.
                while (!ct.IsCancellationRequested)
                {
                    string? line = null;
                    string? readError = null;
                    bool cancelled = false;
                    try
                    {
                        line = await reader.ReadLineAsync(ct);
                    }
                    catch (OperationCanceledException)
                    {
                        cancelled = true;
                    }
                    catch (Exception ex)
                    {
                        readError = ex.Message;
                    }

                    if (cancelled) break;
                    if (readError is not null)
                    {
                        yield return new OpenAiStreamError($"Stream read error: {readError}");
                        yield break;
                    }
                    if (line == null) break;
                    if (line.Length == 0) continue;
                    if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                    // Drops the five-character "data:" prefix and any leading spaces. For example,
                    // "data: {...}" gives "{...}".
                    var payload = line.Substring(5).TrimStart();
                    if (payload.Length == 0) continue;
                    if (payload == "[DONE]") break;

                    OpenAiStreamChunk? chunk;
                    try
                    {
                        chunk = JsonSerializer.Deserialize<OpenAiStreamChunk>(payload);
                    }
                    catch (JsonException) { continue; }

                    // Only the first choice of each chunk is used.
                    var choice = chunk?.Choices?.FirstOrDefault();
                    if (choice == null) continue;

                    // One chunk can yield text, tool-call fragments and a completion event, always
                    // in that order.
                    if (!string.IsNullOrEmpty(choice.Delta?.Content))
                    {
                        yield return new OpenAiStreamText(choice.Delta.Content);
                    }

                    if (choice.Delta?.ToolCalls is { Count: > 0 } toolCalls)
                    {
                        foreach (var tc in toolCalls)
                        {
                            // Fragments carry a missing index as 0 and missing arguments as an
                            // empty string. Consumers join fragments by index.
                            yield return new OpenAiStreamToolCallDelta(tc.Index ?? 0, tc.Id, tc.Function?.Name, tc.Function?.Arguments ?? "");
                        }
                    }

                    if (!string.IsNullOrEmpty(choice.FinishReason))
                    {
                        // Usage is taken from the same chunk that carries the finish reason, and
                        // may be null.
                        yield return new OpenAiStreamCompleted(choice.FinishReason, chunk?.Usage);
                    }
                }
            }
            finally
            {
                if (reader is not null) reader.Dispose();
            }
            await stream.DisposeAsync();
        }

        /// <summary>
        /// Used only for error reporting. Caller cancellation still propagates, and any other read
        /// failure yields an empty string.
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

        private static string Truncate(string s, int max)
        {
            // For example, a 600-character string with max 500 becomes its first 500 characters
            // plus an ellipsis. Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
            return s.Substring(0, max) + "…";
        }

        public void Dispose()
        {
            // HttpClients are static shared — never dispose
        }

        static OpenAiCompatibleService()
        {
            // The infinite client timeout leaves time limits to cancellation tokens, such as the
            // 90-second one in ListModelsAsync. The 10-minute pooled lifetime makes connections be
            // re-established, and the host resolved again, periodically.
            StrictHttp = new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                ConnectTimeout = TimeSpan.FromSeconds(15),
                UseCookies = false,
                ConnectCallback = async (context, ct) =>
                {
                    // The callback resolves the host itself and connects only to the addresses it
                    // checked, so the check and the connection use the same lookup.
                    var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct);
                    // A single private address anywhere in the resolved set blocks the whole host.
                    if (addresses.Any(PrivateNetworkGuard.IsPrivateAddress))
                        throw new HttpRequestException("OpenAI-compatible endpoint resolved to private IP — blocked (SSRF guard)");
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch { socket.Dispose(); throw; }
                }
            }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

            PrivateNetHttp = new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                ConnectTimeout = TimeSpan.FromSeconds(15),
                UseCookies = false,
                ConnectCallback = async (context, ct) =>
                {
                    var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct);
                    var requestedPrivateHost = PrivateNetworkGuard.IsPrivateHost(context.DnsEndPoint.Host);
                    // Addresses that are private but neither loopback nor private-use, such as the
                    // link-local and ULA ranges the message names, reject the host even when other
                    // addresses are fine.
                    foreach (var address in addresses)
                    {
                        if (!PrivateNetworkGuard.IsLoopbackOrPrivateUse(address) &&
                            PrivateNetworkGuard.IsPrivateAddress(address))
                            throw new HttpRequestException("OpenAI-compatible endpoint resolved to blocked private IP (link-local/ULA) — AllowPrivateNetwork covers only loopback and RFC1918");
                    }
                    // A host named as private connects only to loopback or private-use addresses,
                    // and any other host only to non-private ones. For example, a public name
                    // resolving to one public and one private-use address connects only to the
                    // public one.
                    var allowedAddresses = requestedPrivateHost
                        ? addresses.Where(PrivateNetworkGuard.IsLoopbackOrPrivateUse).ToArray()
                        : addresses.Where(a => !PrivateNetworkGuard.IsPrivateAddress(a)).ToArray();
                    if (allowedAddresses.Length == 0)
                        throw new HttpRequestException(requestedPrivateHost
                            ? "Private host resolved to no loopback/RFC1918 addresses — possible DNS rebinding"
                            : "Public host resolved exclusively to private addresses — DNS rebinding blocked");
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        await socket.ConnectAsync(allowedAddresses, context.DnsEndPoint.Port, ct);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch { socket.Dispose(); throw; }
                }
            }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

            // Leaving nulls out keeps unset optional fields, like tools and tool_choice, out of
            // the chat request body.
            JsonOptions = new JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };
        }

        /// <summary>
        /// The checked and normalised provider settings. ApiEndpoint has no trailing slash, and
        /// ApiKeySecretName is trimmed or empty.
        /// </summary>
        private sealed record Config(string ApiEndpoint, string ApiKeySecretName, string ModelId, float Temperature, int MaxTokens);
    }
}

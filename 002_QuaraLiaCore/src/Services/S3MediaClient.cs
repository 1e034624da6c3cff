using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>Networking surface for the cloud media layer.</summary>
public sealed class S3MediaClient
{
    private const string LogCategory = "S3_MEDIA";

    /// <summary>
    /// Camel case gives the request bodies property names such as endpoint, accessKeyId and
    /// forcePathStyle. Case-insensitive reads accept replies in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Static, so every instance built without an injected sender shares one connection pool. The
    /// two-minute PooledConnectionLifetime retires pooled connections, so later requests pick up
    /// DNS changes.
    /// </summary>
    private static readonly HttpClient _defaultS3Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
    })
    {
        // This bounds each upload POST, each S3 download leg and each probe leg up to the response
        // headers, not single reads. The default send stops waiting at the headers, so the capped
        // body read that follows is bounded only by the caller's token.
        Timeout = TimeSpan.FromMinutes(10),
    };

    /// <summary>Render transport — does not auto-follow redirects so the S3 Location
    /// header can be read by the caller.</summary>
    private static readonly HttpClient _defaultRenderHttp = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        AllowAutoRedirect = false,
    })
    {
        // Two minutes bounds only the cloud render leg up to its response headers. The S3 leg that
        // follows goes through the ten-minute client above.
        Timeout = TimeSpan.FromMinutes(2),
    };

    private readonly Func<HttpMethod, string, HttpRequestMessage> _authBuilder;
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _s3Send;
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _renderSend;
    /// <summary>Pacing hook between transient retries. Returns a task the retry loop
    /// awaits before each retry attempt. Constructor default is
    /// <see cref="Task.Delay(TimeSpan, CancellationToken)"/> with a short pacing delay
    /// (300 ms first retry, 900 ms second).</summary>
    private readonly Func<int, CancellationToken, Task> _retryDelay;
    private readonly string _baseUrl;

    /// <summary>Transient-failure retry budget for the download legs
    /// (<see cref="DownloadRenderAsync"/>).</summary>
    private const int MaxRenderRetries = 2;

    /// <summary>Transient-failure retry budget for the s3-direct upload POST leg
    /// (<see cref="PostToS3Async"/>).</summary>
    private const int MaxUploadRetries = 2;

    /// <summary>Render is full-resolution media bytes. Cap explicitly at 25 MB so a
    /// malformed/lying server can't drive the client to a large buffer.</summary>
    private const long MaxRenderBytes = 25L * 1024 * 1024;

    public S3MediaClient(
        Func<HttpMethod, string, HttpRequestMessage> authBuilder,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
        string baseUrl,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? s3Send = null,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? renderSend = null,
        Func<int, CancellationToken, Task>? retryDelay = null)
    {
        _authBuilder = authBuilder;
        _send = send;
        _baseUrl = baseUrl.TrimEnd('/');
        _s3Send = s3Send ?? ((req, ct) => _defaultS3Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct));
        _renderSend = renderSend ?? ((req, ct) => _defaultRenderHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct));
        // Attempt 1 = 300 ms, attempt 2 = 900 ms.
        _retryDelay = retryDelay ?? ((attempt, ct) =>
            Task.Delay(TimeSpan.FromMilliseconds(attempt <= 1 ? 300 : 900), ct));
    }

    /// <summary>Production-shaped constructor — production callers pass an existing
    /// <see cref="CloudAuthService"/>; tests pass the func pair directly.</summary>
    public S3MediaClient(CloudAuthService auth)
        : this(auth.CreateAuthenticatedRequest, (req, ct) => CloudAuthService.Http.SendAsync(req, ct), "https://media-cloud.example/api")
    {
    }

    private string ConnectionUrl => _baseUrl + "/media/s3-connection";
    private string UploadInitUrl => _baseUrl + "/media/upload-init";
    private string ExpiryUrl => _baseUrl + "/media/expiry";
    private string RenderTokenUrl(Guid mediaId) => $"{_baseUrl}/media/{mediaId.ToString("D")}/render-token";
    private string MediaListUrl => _baseUrl + "/media";
    private string MediaItemUrl(Guid id) => $"{_baseUrl}/media/{id.ToString("D")}";
    private string MediaShareUrl(Guid id) => $"{_baseUrl}/media/{id.ToString("D")}/share";

    /// <summary>Build the public render URL string for a media id. The token is passed
    /// as a query parameter so an &lt;img src=&gt; binding resolves end-to-end without
    /// extra header plumbing.</summary>
    public string BuildRenderUrl(Guid mediaId, string token) =>
        $"{_baseUrl}/media/{mediaId.ToString("D")}?t={Uri.EscapeDataString(token)}";

    // --- ops contract -------------------------------------------------------

    public async Task<S3ConfigValidationResult> ValidateConfigAsync(S3ConnectionConfig config, string secret, CancellationToken ct = default)
    {
        // Validation sends the same PUT as saving. It differs only in discarding the returned
        // body.
        var (ok, err, _) = await PutConnectionAsync(config, secret, ct).ConfigureAwait(false);
        return new S3ConfigValidationResult(ok, err);
    }

    public async Task<S3ConfigSaveResult> SaveConfigAsync(S3ConnectionConfig config, string secret, CancellationToken ct = default)
    {
        var (ok, err, body) = await PutConnectionAsync(config, secret, ct).ConfigureAwait(false);
        if (!ok)
        {
            return new S3ConfigSaveResult(false, err, null);
        }

        // When the success body is empty or unreadable, the caller's own config object is
        // returned, so in that case it is the same instance that was passed in.
        var saved = MapResponse(body) ?? config;
        // The response wire has no PathPrefix or Enabled, so these two always come from the
        // caller's input.
        saved.PathPrefix = config.PathPrefix;
        saved.Enabled = config.Enabled;
        return new S3ConfigSaveResult(true, null, saved);
    }

    public async Task<S3ConnectionConfig?> GetConfigAsync(CancellationToken ct = default)
    {
        HttpRequestMessage request;
        try
        {
            // Only a missing-auth failure while building the request becomes null. Exceptions from
            // the send itself reach the caller.
            request = _authBuilder(HttpMethod.Get, ConnectionUrl);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "GetConfig: " + ex.Message);
            return null;
        }

        using var response = await _send(request, ct).ConfigureAwait(false);
        // 404 yields null without a log entry. Callers receive the same null for not found, a
        // failed status and a parse error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        if (!response.IsSuccessStatusCode)
        {
            CoreDiagnostics.Log(LogCategory, $"GetConfig failed: HTTP {(int)response.StatusCode}");
            return null;
        }

        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        S3ConnectionResponseWire? wire;
        try
        {
            wire = JsonSerializer.Deserialize<S3ConnectionResponseWire>(json, _json);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "GetConfig parse error: " + ex.GetType().Name);
            return null;
        }

        return MapResponse(wire);
    }

    public async Task<int?> GetExpiryAsync(CancellationToken ct = default)
    {
        // Unlike SetExpiryAsync, this method throws: auth, transport, non-2xx and parse failures
        // all reach the caller.
        var request = _authBuilder(HttpMethod.Get, ExpiryUrl);
        using var response = await _send(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            CoreDiagnostics.Log(LogCategory, $"GetExpiry failed: HTTP {(int)response.StatusCode}");
            throw new HttpRequestException($"GetExpiry failed: HTTP {(int)response.StatusCode}");
        }

        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            var body = JsonSerializer.Deserialize<MediaExpiryResponseWire>(json, _json);
            // Null covers both an expiry of Never and a body that is JSON null.
            return body?.ExpiryDays;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "GetExpiry parse error: " + ex.GetType().Name);
            throw;
        }
    }

    /// <summary>PUT the media expiry (in days, or null for Never).</summary>
    public async Task<MediaExpiryResult> SetExpiryAsync(int? expiryDays, CancellationToken ct = default)
    {
        var body = new MediaExpiryRequestBody { ExpiryDays = expiryDays };
        var bodyBytes = JsonSerializer.SerializeToUtf8Bytes(body, _json);
        try
        {
            var request = _authBuilder(HttpMethod.Put, ExpiryUrl);
            request.Content = new ByteArrayContent(bodyBytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var response = await _send(request, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                // Server's 400 carries the validation reason — surface verbatim when present.
                CoreDiagnostics.Log(LogCategory, "SetExpiry rejected: 400 validation failure");
                // ValidationFailed: true marks a rejection by the server's own validation, separating it
                // from the transport and status failures below.
                return new MediaExpiryResult(
                    Ok: false,
                    ExpiryDays: null,
                    AppliedAt: null,
                    Reason: TryExtractError(responseBody) ?? "Expiry must be at least 7 days (or Never).",
                    ValidationFailed: true);
            }
            if (!response.IsSuccessStatusCode)
            {
                var msg = TryExtractError(responseBody) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"SetExpiry failed: HTTP {(int)response.StatusCode}");
                return new MediaExpiryResult(false, null, null, msg, ValidationFailed: false);
            }

            MediaExpiryResponseWire? parsed;
            // A 2xx with an unreadable body still reports Ok, with null days and null applied
            // time.
            try { parsed = JsonSerializer.Deserialize<MediaExpiryResponseWire>(responseBody, _json); }
            catch { parsed = null; }
            return new MediaExpiryResult(true, parsed?.ExpiryDays, parsed?.AppliedAt, null, ValidationFailed: false);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "SetExpiry: " + ex.Message);
            return new MediaExpiryResult(false, null, null, ex.Message, ValidationFailed: false);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "SetExpiry error: " + ex.GetType().Name);
            return new MediaExpiryResult(false, null, null, "Connection error: " + ex.GetType().Name, ValidationFailed: false);
        }
    }

    // --- Private helpers ----------------------------------------------------

    /// <summary>Wire shape of the S3-connection PUT body.</summary>
    private sealed class S3ConnectionPutBody
    {
        public string Endpoint { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string Bucket { get; set; } = string.Empty;
        public string AccessKeyId { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
        public bool ForcePathStyle { get; set; }
    }

    private sealed class S3ConnectionResponseWire
    {
        public string? Endpoint { get; set; }
        public string? Region { get; set; }
        public string? Bucket { get; set; }
        public string? AccessKeyId { get; set; }
        public bool ForcePathStyle { get; set; }
        public DateTime? ValidatedAt { get; set; }
        public int? MediaExpiryDays { get; set; }
    }

    private sealed class MediaExpiryResponseWire
    {
        public int? ExpiryDays { get; set; }
        public DateTime? AppliedAt { get; set; }
    }

    private sealed class MediaExpiryRequestBody
    {
        public int? ExpiryDays { get; set; }
    }

    private sealed class MediaUploadInitBody
    {
        public string? ChatId { get; set; }
        public long Size { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
    }

    private sealed class MediaUploadInitResponseWire
    {
        public Guid MediaId { get; set; }
        public PresignedPostWire? PresignedPost { get; set; }
        public DateTime ExpiresAt { get; set; }
    }

    private sealed class PresignedPostWire
    {
        public Dictionary<string, string>? Fields { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string Url { get; set; } = string.Empty;
    }

    private sealed class MediaListResponseWire
    {
        public List<MediaListItemWire>? Items { get; set; }
        public string? NextPageToken { get; set; }
    }

    private sealed class MediaListItemWire
    {
        public Guid MediaId { get; set; }
        public string? ContentType { get; set; }
        public long SizeBytes { get; set; }
        public string? OriginChatId { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    private sealed class MediaShareResponseWire
    {
        public string? ShareUrl { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    private async Task<(bool ok, string? error, S3ConnectionResponseWire? body)>
        PutConnectionAsync(S3ConnectionConfig config, string secret, CancellationToken ct)
    {
        var body = new S3ConnectionPutBody
        {
            Endpoint = config.Endpoint,
            Region = config.Region,
            Bucket = config.Bucket,
            AccessKeyId = config.AccessKeyId,
            Secret = secret,
            ForcePathStyle = config.ForcePathStyle,
        };

        // Serialized outside the try. The finally zeroes this array only after the send and the
        // response read have completed or thrown.
        var bodyBytes = JsonSerializer.SerializeToUtf8Bytes(body, _json);
        try
        {
            var request = _authBuilder(HttpMethod.Put, ConnectionUrl);
            var content = new ByteArrayContent(bodyBytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            request.Content = content;

            using var response = await _send(request, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var msg = TryExtractError(responseBody) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"PutConnection failed: HTTP {(int)response.StatusCode}");
                return (false, msg, null);
            }

            S3ConnectionResponseWire? parsed;
            // An unreadable 2xx body still counts as ok with a null body. SaveConfigAsync then
            // falls back to the input config.
            try { parsed = JsonSerializer.Deserialize<S3ConnectionResponseWire>(responseBody, _json); }
            catch { parsed = null; }
            return (true, null, parsed);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "PutConnection: " + ex.Message);
            return (false, ex.Message, null);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "PutConnection error: " + ex.GetType().Name);
            return (false, "Connection error: " + ex.GetType().Name, null);
        }
        finally
        {
            // The body carries the secret — clear the bytes.
            CryptographicOperations.ZeroMemory(bodyBytes);
        }
    }

    /// <summary>
    /// POST upload-init. The desktop sends content metadata (no bytes); the cloud app
    /// hands back a presigned POST (URL + fields + expiry).
    /// </summary>
    public async Task<MediaUploadInitResult> UploadInitAsync(
        string? chatId, string fileName, string contentType, long size, CancellationToken ct = default)
    {
        var body = new MediaUploadInitBody
        {
            ChatId = chatId,
            FileName = fileName,
            ContentType = contentType,
            Size = size,
        };
        var bodyBytes = JsonSerializer.SerializeToUtf8Bytes(body, _json);
        try
        {
            var request = _authBuilder(HttpMethod.Post, UploadInitUrl);
            request.Content = new ByteArrayContent(bodyBytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var response = await _send(request, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The second flag is true only for the size and quota rejections (413 and the quota
            // 402). The premium gate sets NotPremium instead.
            if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            {
                var msg = TryExtractError(responseBody) ?? "Upload exceeds the maximum allowed size.";
                CoreDiagnostics.Log(LogCategory, "UploadInit rejected: 413 file over the per-object cap");
                return new MediaUploadInitResult(false, true, msg, Guid.Empty, null, null, NotPremium: false);
            }
            // TryExtractError reads "error" before "message", so "quota-exceeded" in either field
            // selects the quota path. The match is exact and case-sensitive. Any other 402 is
            // treated as the premium gate.
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                // 402 carries two distinct reasons: the house-quota cap (machine error
                // "quota-exceeded") and the not-premium gate.
                if (string.Equals(TryExtractError(responseBody), QuotaExceededError, StringComparison.Ordinal))
                {
                    var quotaMsg = QuotaReason(responseBody);
                    CoreDiagnostics.Log(LogCategory, "UploadInit rejected: 402 house quota exceeded");
                    return new MediaUploadInitResult(false, true, quotaMsg, Guid.Empty, null, null, NotPremium: false);
                }
                // The premium-gate copy reads only "message", so an "error" string from the body
                // is never shown here.
                var msg = TryExtractMessage(responseBody) ?? "Cloud storage requires a premium subscription.";
                CoreDiagnostics.Log(LogCategory, "UploadInit rejected: 402 not premium");
                return new MediaUploadInitResult(false, false, msg, Guid.Empty, null, null, NotPremium: true);
            }
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                // As with 402, only "message" is read. An "error" string falls back to the generic
                // copy.
                var msg = TryExtractMessage(responseBody)
                    // Generic platform-unavailable copy when the server gives no message.
                    ?? "Cloud storage is temporarily unavailable. Please try again later.";
                CoreDiagnostics.Log(LogCategory, "UploadInit rejected: 403 house storage unavailable");
                return new MediaUploadInitResult(false, false, msg, Guid.Empty, null, null, NotPremium: false);
            }
            if (!response.IsSuccessStatusCode)
            {
                var msg = TryExtractError(responseBody) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"UploadInit failed: HTTP {(int)response.StatusCode}");
                return new MediaUploadInitResult(false, false, msg, Guid.Empty, null, null);
            }

            // A body that is not valid JSON throws here and is reported through the generic catch
            // as a connection error.
            var parsed = JsonSerializer.Deserialize<MediaUploadInitResponseWire>(responseBody, _json);
            if (parsed?.PresignedPost == null || string.IsNullOrEmpty(parsed.PresignedPost.Url))
            {
                return new MediaUploadInitResult(false, false, "Malformed upload-init response.", Guid.Empty, null, null);
            }

            var presignedPost = new PresignedPost(
                parsed.PresignedPost.Url,
                parsed.PresignedPost.Fields ?? new Dictionary<string, string>(),
                parsed.PresignedPost.ExpiresAt);
            return new MediaUploadInitResult(true, false, null, parsed.MediaId, presignedPost, parsed.ExpiresAt, false);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "UploadInit: " + ex.Message);
            return new MediaUploadInitResult(false, false, ex.Message, Guid.Empty, null, null);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "UploadInit error: " + ex.GetType().Name);
            return new MediaUploadInitResult(false, false, "Connection error: " + ex.GetType().Name, Guid.Empty, null, null);
        }
    }

    /// <summary>
    /// POST multipart fields to an S3 presigned URL. Retries up to
    /// <see cref="MaxUploadRetries"/> times on transient errors (429, 500, 502-504) and
    /// on network exceptions. A new <see cref="HttpRequestMessage"/> + <see cref="HttpContent"/>
    /// stack is built per attempt, since a sent content cannot be reused. Other 4xx
    /// errors are deterministic and stay one-shot. Progress is reported at start and end.
    /// </summary>
    public async Task<S3PostResult> PostToS3Async(
        PresignedPost presignedPost, byte[] bytes, string? fileName = null, string? contentType = null,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        progress?.Report(0d);
        var last = new S3PostResult(false, 0, "S3 upload failed.");
        // Attempt 0 plus MaxUploadRetries gives up to three POSTs. Under the default pacing the
        // waits between them are 300 ms and 900 ms.
        for (int attempt = 0; attempt <= MaxUploadRetries; attempt++)
        {
            if (attempt > 0)
            {
                try { await _retryDelay(attempt, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return last; }
                CoreDiagnostics.Log(LogCategory, $"PostToS3 transient retry {attempt}/{MaxUploadRetries}");
            }

            // Build a fresh MultipartFormDataContent per attempt.
            using var form = new MultipartFormDataContent();
            // The policy fields are added before the file part because S3 requires the file to be
            // the last form field. Fields placed after it would be ignored.
            foreach (var kv in presignedPost.Fields)
            {
                form.Add(new StringContent(kv.Value), kv.Key);
            }
            // The file part carries the bytes; "file" is the fallback file name.
            var byteStream = new ByteArrayContent(bytes);
            if (!string.IsNullOrEmpty(contentType))
            {
                // contentType must be a plain media type such as "image/png". The header
                // constructor throws on anything it cannot parse, and because this runs outside
                // the try, that exception reaches the caller.
                byteStream.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            }
            form.Add(byteStream, "file", string.IsNullOrEmpty(fileName) ? "file" : fileName);

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, presignedPost.Url)
                {
                    Content = form,
                };
                using var response = await _s3Send(request, ct).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    progress?.Report(1d);
                    // S3 echoes the configured success code — carry it back.
                    return new S3PostResult(true, (int)response.StatusCode, null);
                }
                CoreDiagnostics.Log(LogCategory, $"PostToS3 failed: HTTP {(int)response.StatusCode}");
                last = new S3PostResult(false, (int)response.StatusCode,
                    $"S3 rejected the upload (HTTP {(int)response.StatusCode}).");
                // Retry only on transient classes; other rejections would just fail again.
                if (IsTransientS3UploadStatus(response.StatusCode) && attempt < MaxUploadRetries)
                {
                    continue;
                }
                progress?.Report(1d);
                return last;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's token counts as cancellation. A transport timeout, such as the
                // default client's ten-minute one, raises TaskCanceledException without it and is
                // retried below as a network failure.
                return new S3PostResult(false, 0, "Upload cancelled.");
            }
            catch (Exception ex)
            {
                // Network-level exceptions (timeouts, DNS, TCP drops) are treated as
                // transient, bounded by the same retry budget; terminal on the final attempt.
                CoreDiagnostics.Log(LogCategory, "PostToS3 error: " + ex.GetType().Name);
                last = new S3PostResult(false, 0, "Connection error: " + ex.GetType().Name);
                // On the final attempt the exception result is returned as is, so the caller sees
                // the last exception type rather than an earlier HTTP status.
                if (attempt < MaxUploadRetries)
                {
                    continue;
                }
                progress?.Report(1d);
                return last;
            }
        }

        progress?.Report(1d);
        return last;
    }

    /// <summary>
    /// POST render-token — mints a render query token for a media id. Returns null on
    /// any failure or when the response carries no token.
    /// </summary>
    public async Task<string?> MintRenderTokenAsync(Guid mediaId, CancellationToken ct = default)
    {
        try
        {
            var request = _authBuilder(HttpMethod.Post, RenderTokenUrl(mediaId));
            using var response = await _send(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                CoreDiagnostics.Log(LogCategory, $"MintRenderToken failed: HTTP {(int)response.StatusCode}");
                return null;
            }

            // An empty-string token is logged and then returned as is. Only a missing token or an
            // unreadable body yields null.
            var token = ExtractToken(body);
            if (string.IsNullOrEmpty(token))
            {
                CoreDiagnostics.Log(LogCategory, "MintRenderToken: response carried no token");
            }
            return token;
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "MintRenderToken: " + ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "MintRenderToken error: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// S3 transient classes worth retrying during a POST upload: 429, 500, 502, 503, 504.
    /// </summary>
    private static bool IsTransientS3UploadStatus(HttpStatusCode code)
        => code == HttpStatusCode.TooManyRequests
        || code == HttpStatusCode.InternalServerError
        || code == HttpStatusCode.BadGateway
        || code == HttpStatusCode.ServiceUnavailable
        || code == HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// Transient classes worth retrying on a render download leg: 401, 403 and any 5xx.
    /// The retry loop in <see cref="DownloadRenderAsync"/> is bounded at
    /// <see cref="MaxRenderRetries"/> retries.
    /// </summary>
    private static bool IsTransientRenderStatus(HttpStatusCode code)
        => code == HttpStatusCode.Unauthorized
        || code == HttpStatusCode.Forbidden
        || (int)code >= 500;

    /// <summary>
    /// Transient classification for the render-URL liveness probe
    /// (<see cref="ProbeResolvableAsync"/>): 401, 403, 404 and any 5xx.
    /// </summary>
    private static bool IsProbeTransientStatus(HttpStatusCode code)
        => code == HttpStatusCode.Unauthorized
        || code == HttpStatusCode.Forbidden
        || code == HttpStatusCode.NotFound
        || (int)code >= 500;

    // --- Client download path -----------------------------------------------

    /// <summary>
    /// Cap the in-memory buffer at <see cref="MaxRenderBytes"/>. Returns <c>null</c> when
    /// the body exceeds the cap so the caller can surface a clean Ok=false rather than
    /// running out of memory on a runaway response.
    /// </summary>
    private static async Task<byte[]?> ReadCappedAsync(HttpContent content, CancellationToken ct)
    {
        // Two checks keep the buffer bounded. A declared Content-Length over the cap fails before
        // any read, and the running total catches bodies with no length or a wrong one. The cap is
        // 25 × 1024 × 1024 = 26,214,400 bytes, so a body of exactly that size is accepted and one
        // byte more is rejected.
        var declared = content.Headers.ContentLength;
        if (declared.HasValue && declared.Value > MaxRenderBytes)
        {
            return null;
        }
        var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (stream)
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            long total = 0;
            int read;
            while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            {
                total += read;
                // The total is tested before the chunk is written, so the buffer never holds more
                // than the cap. With full 81,920-byte chunks, 320 chunks reach the cap exactly and
                // the 321st (26,296,320 bytes) is the first to trip it.
                if (total > MaxRenderBytes)
                {
                    return null;
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
    }

    // --- Management ---------------------------------------------------------

    /// <summary>
    /// GET media list. Returns a page of the caller's visible media items.
    /// <paramref name="pageToken"/> is null for the first page; subsequent pages pass the
    /// previous page's NextPageToken.
    /// </summary>
    public async Task<MediaListPage> ListMediaAsync(string? pageToken, int pageSize, CancellationToken ct = default)
    {
        // pageSize is sent as given. A null or empty pageToken both mean the first page.
        var url = $"{MediaListUrl}?pageSize={pageSize}";
        if (!string.IsNullOrEmpty(pageToken))
            url += "&pageToken=" + Uri.EscapeDataString(pageToken);

        var request = _authBuilder(HttpMethod.Get, url);
        using var response = await _send(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            CoreDiagnostics.Log(LogCategory, $"ListMedia failed: HTTP {(int)response.StatusCode}");
            throw new HttpRequestException($"ListMedia failed: HTTP {(int)response.StatusCode}");
        }

        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        MediaListResponseWire? body;
        try
        {
            body = JsonSerializer.Deserialize<MediaListResponseWire>(json, _json);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "ListMedia parse error: " + ex.GetType().Name);
            throw;
        }

        // A missing item list yields an empty page, and a null content type becomes an empty
        // string.
        var items = (body?.Items ?? new List<MediaListItemWire>())
            .Select(w => new MediaListItem(w.MediaId, w.ContentType ?? string.Empty, w.SizeBytes, w.OriginChatId, w.CreatedAt))
            .ToList();
        return new MediaListPage(items, body?.NextPageToken);
    }

    /// <summary>
    /// DELETE a media item. Returns true when deleted, false when not found; throws on
    /// any other status.
    /// </summary>
    public async Task<bool> DeleteMediaAsync(Guid id, CancellationToken ct = default)
    {
        // The try covers only building and sending. The using block below disposes the response on
        // every status path.
        HttpResponseMessage response;
        try
        {
            var request = _authBuilder(HttpMethod.Delete, MediaItemUrl(id));
            response = await _send(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "DeleteMedia error: " + ex.GetType().Name);
            throw;
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
                return true; // deleted
            // Returning false on 404 means deleting the same item twice does not throw.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return false; // already gone
            CoreDiagnostics.Log(LogCategory, $"DeleteMedia failed: HTTP {(int)response.StatusCode}");
            throw new HttpRequestException($"DeleteMedia failed: HTTP {(int)response.StatusCode}");
        }
    }

    /// <summary>
    /// POST share — returns the public share URL and its expiry. A 404 maps to a
    /// human-readable message.
    /// </summary>
    public async Task<MediaShareResult> ShareMediaAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            var request = _authBuilder(HttpMethod.Post, MediaShareUrl(id));
            using var response = await _send(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                CoreDiagnostics.Log(LogCategory, "ShareMedia rejected: 404 not found");
                return new MediaShareResult(false, null, null, TryExtractError(body) ?? "Media not found.");
            }
            if (!response.IsSuccessStatusCode)
            {
                var msg = TryExtractError(body) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"ShareMedia failed: HTTP {(int)response.StatusCode}");
                return new MediaShareResult(false, null, null, msg);
            }

            MediaShareResponseWire? parsed;
            // An unreadable 2xx body still reports Ok, with a null share URL and expiry.
            try { parsed = JsonSerializer.Deserialize<MediaShareResponseWire>(body, _json); }
            catch { parsed = null; }
            return new MediaShareResult(true, parsed?.ShareUrl, parsed?.ExpiresAt, null);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "ShareMedia: " + ex.Message);
            return new MediaShareResult(false, null, null, ex.Message);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "ShareMedia error: " + ex.GetType().Name);
            return new MediaShareResult(false, null, null, "Connection error: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// DELETE share — revokes the share. Returns true when a share was revoked, false when
    /// the item was not shared.
    /// </summary>
    public async Task<bool> RevokeShareAsync(Guid id, CancellationToken ct = default)
    {
        HttpResponseMessage response;
        try
        {
            var request = _authBuilder(HttpMethod.Delete, MediaShareUrl(id));
            response = await _send(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "RevokeShare error: " + ex.GetType().Name);
            throw;
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
                return true; // revoked
            if (response.StatusCode == HttpStatusCode.NotFound)
                return false; // not shared
            CoreDiagnostics.Log(LogCategory, $"RevokeShare failed: HTTP {(int)response.StatusCode}");
            throw new HttpRequestException($"RevokeShare failed: HTTP {(int)response.StatusCode}");
        }
    }

    /// <summary>Best-effort token extractor — accepts <c>token</c>, <c>t</c> or a
    /// <c>url</c> carrying a <c>t</c> query parameter.</summary>
    private static string? ExtractToken(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Precedence is "token", then "t", then a "url" whose query holds t. A non-string
            // value under one name moves on to the next.
            if (doc.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String)
                return t.GetString();
            if (doc.RootElement.TryGetProperty("t", out var t2) && t2.ValueKind == JsonValueKind.String)
                return t2.GetString();
            if (doc.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                return ExtractTokenFromUrl(u.GetString());
        }
        catch { }
        return null;
    }

    /// <summary>Pull a render token out of a URL's <c>t</c> query parameter.</summary>
    private static string? ExtractTokenFromUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        var q = url.IndexOf('?');
        if (q < 0) return null;
        foreach (var pair in url[(q + 1)..].Split('&'))
        {
            // Only a parameter named exactly t matches. For "?ts=1&t=ab%2Bc" the first pair is
            // skipped and "ab+c" is returned, while "t=" with nothing after it yields an empty
            // string.
            if (pair.Length >= 2 && pair[0] == 't' && pair[1] == '=')
            {
                // Unescaping mirrors the EscapeDataString in BuildRenderUrl, so a token
                // round-trips unchanged.
                return Uri.UnescapeDataString(pair[2..]);
            }
        }
        return null;
    }

    // --- Mapping / error helpers --------------------------------------------

    private static S3ConnectionConfig? MapResponse(S3ConnectionResponseWire? wire)
    {
        if (wire == null)
        {
            return null;
        }

        return new S3ConnectionConfig
        {
            Endpoint = wire.Endpoint ?? string.Empty,
            Region = wire.Region ?? string.Empty,
            Bucket = wire.Bucket ?? string.Empty,
            AccessKeyId = wire.AccessKeyId ?? string.Empty,
            ForcePathStyle = wire.ForcePathStyle,
            ValidatedAt = wire.ValidatedAt,
            Validated = wire.ValidatedAt.HasValue,
        };
    }

    /// <summary>
    /// Best-effort error extractor — handles <c>{"error": "..."}</c> and
    /// <c>{"message": "..."}</c> shapes. Falls back to null so callers can synthesize a
    /// status-based message on a non-conforming body.
    /// </summary>
    private static string? TryExtractError(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
            {
                return err.GetString();
            }
            if (root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
            {
                return msg.GetString();
            }
        }
        catch
        {
        }
        return null;
    }

    // The machine error value the cloud app returns on a 402 when the upload would
    // exceed the caller's house-storage quota.
    private const string QuotaExceededError = "quota-exceeded";

    /// <summary>
    /// Human quota message from a quota-exceeded 402 body — uses the server's
    /// {usedBytes, limitBytes} pair, e.g. <c>"Storage full: using 9.4 MB of 10 MB."</c>,
    /// and adds the needed headroom when a positive reserveBytes is given and usage is
    /// below the limit.
    /// </summary>
    private static string QuotaReason(string? responseBody)
    {
        // Fields that are missing, fractional or not numbers stay null, because TryGetInt64
        // rejects them.
        long? usedBytes = null, limitBytes = null, reserveBytes = null;
        try
        {
            // A null body parses as empty text and throws, which leads to the generic message.
            using var doc = JsonDocument.Parse(responseBody ?? string.Empty);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("usedBytes", out var u) && u.TryGetInt64(out var ub)) usedBytes = ub;
                if (doc.RootElement.TryGetProperty("limitBytes", out var l) && l.TryGetInt64(out var lb)) limitBytes = lb;
                if (doc.RootElement.TryGetProperty("reserveBytes", out var r) && r.TryGetInt64(out var rb)) reserveBytes = rb;
            }
        }
        catch { /* malformed body — fall through to the generic message. */ }

        // Without limitBytes only the generic copy is possible. A missing usedBytes is shown as 0
        // B.
        if (limitBytes is null) return "Storage quota exceeded.";
        var reason = $"Storage full: using {FormatBytes(usedBytes ?? 0)} of {FormatBytes(limitBytes.Value)}";
        // Example: used 9,856,614, limit 10,485,760 and reserve 2,097,152 give "Storage full:
        // using 9.4 MB of 10 MB; this upload needs 2 MB of headroom." At or over the limit the
        // headroom clause is left out.
        if (reserveBytes is > 0 && (usedBytes ?? 0) < limitBytes.Value)
        {
            reason += $"; this upload needs {FormatBytes(reserveBytes.Value)} of headroom";
        }
        return reason + ".";
    }

    /// <summary>Human size for quota copy: "512 B" / "9.4 MB" (up to one fractional
    /// digit above bytes). Invariant-culture safe.</summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int u = 0;
        // Divides by 1024 until below 1024 or at TB. 1,536 gives "1.5 KB" and 1,023 gives "1023
        // B", while 1,048,575 gives "1024 KB" because the loop stops at 1023.999 and rounding
        // happens afterwards.
        while (value >= 1024 && u < units.Length - 1) { value /= 1024; u++; }
        // Negative values are never divided and print in bytes, e.g. "-5 B". Invariant culture
        // keeps "." as the decimal mark in every locale.
        return value.ToString(u == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[u];
    }

    private static string? TryExtractMessage(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
            {
                return msg.GetString();
            }
        }
        catch
        {
        }
        return null;
    }

    // --- Render-URL liveness probe ------------------------------------------

    /// <summary>
    /// Probe whether the cloud render URL for a media id is currently live. A 2xx counts
    /// as resolvable; a 3xx redirect is followed with a one-byte ranged GET against S3.
    /// Single attempt; the result reports whether a failure looks transient.
    /// </summary>
    public async Task<MediaProbeResult> ProbeResolvableAsync(Guid mediaId, CancellationToken ct = default)
    {
        try
        {
            // Single attempt with no pacing. Callers decide whether to retry from the transient
            // flag.
            using var req = _authBuilder(HttpMethod.Get, MediaItemUrl(mediaId));

            using var resp = await _renderSend(req, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return new MediaProbeResult(true, false, null);

            // The cloud render endpoint redirects to S3 when the body resolves; the render
            // transport doesn't auto-follow, so read the Location ourselves.
            var status = resp.StatusCode;
            // Same 301 to 399 window as the download. A 300 is judged by IsProbeTransientStatus
            // and reported as not transient.
            if ((int)status >= 301 && (int)status < 400)
            {
                var redirectTarget = resp.Headers.Location;
                if (redirectTarget == null)
                {
                    CoreDiagnostics.Log(LogCategory, "Probe 3xx carried no Location header");
                    return new MediaProbeResult(false, false, "Resolve redirect had no target.");
                }

                try
                {
                    // Built directly rather than through _authBuilder, so the cloud credentials
                    // are not sent to the S3 host.
                    using var s3Req = new HttpRequestMessage(HttpMethod.Get, redirectTarget);
                    // Requesting one byte avoids pulling the full body just to check reachability.
                    s3Req.Headers.Range = new RangeHeaderValue(0, 0);
                    using var s3Resp = await _s3Send(s3Req, ct).ConfigureAwait(false);
                    if (s3Resp.IsSuccessStatusCode) return new MediaProbeResult(true, false, null);
                    // Here 404 also counts as transient, which the download retry set does not.
                    bool s3Transient = IsProbeTransientStatus(s3Resp.StatusCode);
                    CoreDiagnostics.Log(LogCategory,
                        $"Probe S3 reachability failed: HTTP {(int)s3Resp.StatusCode}");
                    return new MediaProbeResult(false, s3Transient, $"S3 not reachable: HTTP {(int)s3Resp.StatusCode}");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Caller cancellation is reported as not transient. Other exceptions from the
                    // S3 leg, timeouts included, count as transient.
                    return new MediaProbeResult(false, false, "Probe cancelled.");
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log(LogCategory, "Probe S3 error: " + ex.GetType().Name);
                    return new MediaProbeResult(false, true, "S3 probe error: " + ex.GetType().Name);
                }
            }

            bool transient = IsProbeTransientStatus(status);
            CoreDiagnostics.Log(LogCategory, $"Probe GET failed: HTTP {(int)status}");
            return new MediaProbeResult(false, transient, $"Resolve failed: HTTP {(int)status}");
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "Probe: " + ex.Message);
            return new MediaProbeResult(false, false, ex.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new MediaProbeResult(false, false, "Probe cancelled.");
        }
        catch (Exception ex)
        {
            // Network exception — reported as transient.
            CoreDiagnostics.Log(LogCategory, "Probe error: " + ex.GetType().Name);
            return new MediaProbeResult(false, true, "Probe error: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Fetch one media item's bytes via the cloud app's media GET → redirect path. Returns
    /// the payload + content type, or an Ok=false result on any error. The render transport
    /// does not auto-follow redirects, so the presigned URL is read from the response
    /// <c>Location</c> header and fetched directly from S3. Bounded at
    /// <see cref="MaxRenderBytes"/>; transient failures are retried up to
    /// <see cref="MaxRenderRetries"/> times.
    /// </summary>
    /// <param name="mediaId">S3-backed media id.</param>
    /// <param name="ct">Caller cancellation.</param>
    public async Task<MediaRenderResult> DownloadRenderAsync(Guid mediaId, CancellationToken ct = default)
    {
        var last = new MediaRenderResult(false, null, null, "Render failed.");
        // Attempt 0 plus MaxRenderRetries gives at most three tries. Under the default pacing, 300
        // ms pass before the second try and 900 ms before the third.
        for (int attempt = 0; attempt <= MaxRenderRetries; attempt++)
        {
            if (attempt > 0)
            {
                try { await _retryDelay(attempt, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return last; }
                CoreDiagnostics.Log(LogCategory, $"Render transient retry {attempt}/{MaxRenderRetries}");
            }
            // Each retry reruns both legs, so every attempt builds a fresh auth request and
            // follows a newly issued Location rather than replaying an S3 URL that already failed.
            var (attemptResult, transient) = await TryResolveRenderOnceAsync(mediaId, ct).ConfigureAwait(false);
            if (!transient) return attemptResult;
            last = attemptResult;
        }
        return last;
    }

    /// <summary>
    /// One-attempt download path. Returns the materialized result plus a <c>transient</c>
    /// flag — <c>true</c> instructs the caller's retry loop to try again after backoff;
    /// <c>false</c> is the terminal result (success or non-retriable failure).
    /// </summary>
    private async Task<(MediaRenderResult result, bool transient)> TryResolveRenderOnceAsync(Guid mediaId, CancellationToken ct)
    {
        try
        {
            // Leg 1 — auth'd GET on the cloud render endpoint without auto-following the
            // redirect, so the Location header (the S3 presigned URL) can be read.
            using var renderReq = _authBuilder(HttpMethod.Get, MediaItemUrl(mediaId));
            using var renderResp = await _renderSend(renderReq, ct).ConfigureAwait(false);

            // Only 301 to 399 count as redirects. A 300 and every other status take this branch,
            // where a non-2xx ends the attempt as transient only when IsTransientRenderStatus says
            // so.
            if ((int)renderResp.StatusCode < 301 || (int)renderResp.StatusCode >= 400)
            {
                // Not a redirect: a 2xx body the cloud returned directly, or a failure
                // status that is retried only when it is in the transient set.
                byte[]? rawBytes = null;
                var legTransient = false;
                if (renderResp.IsSuccessStatusCode)
                {
                    rawBytes = await ReadCappedAsync(renderResp.Content, ct).ConfigureAwait(false);
                }
                else
                {
                    legTransient = IsTransientRenderStatus(renderResp.StatusCode);
                    CoreDiagnostics.Log(LogCategory, $"Render GET failed: HTTP {(int)renderResp.StatusCode}");
                }
                // A 2xx whose body came back null was over the cap. That result is terminal,
                // because a retry would fetch the same oversize body.
                if (rawBytes is null && renderResp.IsSuccessStatusCode)
                {
                    return (new MediaRenderResult(false, null, null,
                        $"Render body exceeded the {MaxRenderBytes}-byte cap."), false);
                }
                if (rawBytes is { })
                {
                    return (new MediaRenderResult(true, rawBytes,
                        renderResp.Content.Headers.ContentType?.MediaType, null), false);
                }
                return (new MediaRenderResult(false, null, null,
                    $"Render failed: HTTP {(int)renderResp.StatusCode}"), legTransient);
            }

            var target = renderResp.Headers.Location;
            if (target is null)
            {
                CoreDiagnostics.Log(LogCategory, "Render GET 3xx carried no Location header");
                return (new MediaRenderResult(false, null, null, "Render redirect had no target."), false);
            }

            // Leg 2 — direct unsigned GET against S3; no token is sent to S3.
            using var s3Req = new HttpRequestMessage(HttpMethod.Get, target);
            using var s3Resp = await _s3Send(s3Req, ct).ConfigureAwait(false);
            if (!s3Resp.IsSuccessStatusCode)
            {
                // A retried 401 or 403 from S3 goes back through leg 1 and so follows a new
                // Location. Any 5xx, 501 included, is retried too, which is wider than the upload
                // set.
                var transient = IsTransientRenderStatus(s3Resp.StatusCode);
                CoreDiagnostics.Log(LogCategory, $"Render S3 download failed: HTTP {(int)s3Resp.StatusCode}");
                return (new MediaRenderResult(false, null, null, $"S3 download failed: HTTP {(int)s3Resp.StatusCode}"), transient);
            }

            var bytes = await ReadCappedAsync(s3Resp.Content, ct).ConfigureAwait(false);
            if (bytes is null)
                return (new MediaRenderResult(false, null, null, $"Render body exceeded the {MaxRenderBytes}-byte cap."), false);

            return (new MediaRenderResult(true, bytes, s3Resp.Content.Headers.ContentType?.MediaType, null), false);
        }
        catch (CloudAuthUnavailableException ex)
        {
            // Returned with transient false, so the retry loop stops at once when no auth is
            // available.
            CoreDiagnostics.Log(LogCategory, "Render: " + ex.Message);
            return (new MediaRenderResult(false, null, null, ex.Message), false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token is terminal here. A transport timeout raises
            // TaskCanceledException without that token set, so it falls to the catch below and is
            // retried.
            CoreDiagnostics.Log(LogCategory, "Render cancelled");
            return (new MediaRenderResult(false, null, null, "Render cancelled."), false);
        }
        catch (Exception ex)
        {
            // Network-level exceptions (timeouts, DNS, TCP drops) are treated as transient.
            CoreDiagnostics.Log(LogCategory, "Render error: " + ex.GetType().Name);
            return (new MediaRenderResult(false, null, null, "Render error: " + ex.GetType().Name), true);
        }
    }
}

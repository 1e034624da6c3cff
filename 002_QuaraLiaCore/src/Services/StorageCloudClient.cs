/*
 * Wraps a cloud media-storage HTTP API: usage totals, filtered and paged listing, share links,
 * unsharing, deletion and uploads. Every operation except upload builds its request through the
 * injected auth builder and sends it through the injected sender. It then reads the body as text
 * and maps the status code to a result record, flagging 403 as a premium requirement and, for
 * usage and listing, turning 413 into a quota message. Auth-unavailable, transport and parse
 * failures raised inside each operation's try block come back as unsuccessful results carrying a
 * reason instead of propagating. Upload reads the local file, asks the S3 media client for a
 * presigned POST, and then posts the bytes to S3 through that same client.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace QuaraLia.Core.Services;

public sealed class StorageCloudClient
{
    private const string LogCategory = "STORAGE";

    /// <summary>
    /// Shared by every deserialization here; case-insensitive matching lets camelCase server fields
    /// such as usedBytes bind to the PascalCase wire properties below.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Produces a ready-to-send request for a method and absolute URL; a new request is built on
    /// every call.
    /// </summary>
    private readonly Func<HttpMethod, string, HttpRequestMessage> _authBuilder;
    /// <summary>
    /// Performs the actual send; any function of this shape can be supplied, and the response it
    /// returns is disposed by the caller here.
    /// </summary>
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;
    private readonly string _baseUrl;
    private readonly S3MediaClient _s3;

    public StorageCloudClient(
        Func<HttpMethod, string, HttpRequestMessage> authBuilder,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
        string baseUrl,
        S3MediaClient s3)
    {
        _authBuilder = authBuilder;
        _send = send;
        // Trimming trailing slashes keeps the fixed path suffixes below from producing a double
        // slash: "…/api/" plus "/media" becomes "…/api/media".
        _baseUrl = baseUrl.TrimEnd('/');
        _s3 = s3;
    }

    /// <summary>
    /// Convenience overload that wires the auth service's request builder and its shared Http
    /// sender to a fixed base URL.
    /// </summary>
    public StorageCloudClient(CloudAuthService auth, S3MediaClient s3)
        : this(auth.CreateAuthenticatedRequest,
               (req, ct) => CloudAuthService.Http.SendAsync(req, ct),
               "https://cloud.quaralia.example/api",
               s3)
    {
    }

    private string UsageUrl => _baseUrl + "/media/usage";
    private string ListUrl => _baseUrl + "/media";
    /// <summary>
    /// Escaping keeps an id inside one path segment, so an id of "a/b" becomes "media/a%2Fb" rather
    /// than two segments.
    /// </summary>
    private string ItemUrl(string id) => _baseUrl + "/media/" + Uri.EscapeDataString(id);
    private string ShareUrl(string id) => _baseUrl + "/media/" + Uri.EscapeDataString(id) + "/share";

    public async Task<StorageUsageResult> UsageAsync(CancellationToken ct = default)
    {
        try
        {
            var msg = _authBuilder(HttpMethod.Get, UsageUrl);
            using var response = await _send(msg, ct).ConfigureAwait(false);
            // The body is read before any status check because the error branches pull their
            // reason text out of it.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // 403 and 413 are tested before the general success check; both are non-success codes
            // and would otherwise get only the generic server-error text.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                CoreDiagnostics.Log(LogCategory, "Usage: 403 not premium");
                // The second flag marks a premium requirement and is set only on this 403 path.
                return new StorageUsageResult(false, true, 0, null, null, PremiumReason(body));
            }

            if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            {
                CoreDiagnostics.Log(LogCategory, "Usage: 413 over capacity");
                return new StorageUsageResult(false, false, 0, null, null, QuotaReason(body));
            }

            if (!response.IsSuccessStatusCode)
            {
                var msgErr = TryExtractError(body) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"Usage failed: HTTP {(int)response.StatusCode}");
                return new StorageUsageResult(false, false, 0, null, null, msgErr);
            }

            StorageUsageWire? wire;
            try
            {
                // A body of literal null deserializes to null without throwing, which still yields
                // a successful result with zero used bytes.
                wire = JsonSerializer.Deserialize<StorageUsageWire>(body, _json);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "Usage parse error: " + ex.GetType().Name);
                return new StorageUsageResult(false, false, 0, null, null, "Malformed usage response.");
            }

            // A missing usedBytes reads as 0 because the wire property is non-nullable, while a
            // missing limit or tier stays null.
            return new StorageUsageResult(true, false, wire?.UsedBytes ?? 0, wire?.LimitBytes, wire?.Tier, null);
        }
        catch (CloudAuthUnavailableException authEx)
        {
            CoreDiagnostics.Log(LogCategory, "Usage: " + authEx.Message);
            return new StorageUsageResult(false, false, 0, null, null, authEx.Message);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "Usage error: " + ex.GetType().Name);
            return new StorageUsageResult(false, false, 0, null, null, "Connection error: " + ex.GetType().Name);
        }
    }

    public async Task<StorageListResult> ListAsync(StorageListFilter filter, string? cursor = null, int pageSize = 0, CancellationToken ct = default)
    {
        try
        {
            var url = BuildListUrl(filter, cursor, pageSize);
            var msg = _authBuilder(HttpMethod.Get, url);
            using var response = await _send(msg, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                CoreDiagnostics.Log(LogCategory, "List: 403 not premium");
                return new StorageListResult(false, true, Array.Empty<StorageObject>(), null, PremiumReason(body));
            }

            if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            {
                CoreDiagnostics.Log(LogCategory, "List: 413 over capacity");
                return new StorageListResult(false, false, Array.Empty<StorageObject>(), null, QuotaReason(body));
            }

            if (!response.IsSuccessStatusCode)
            {
                var msgErr = TryExtractError(body) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"List failed: HTTP {(int)response.StatusCode}");
                return new StorageListResult(false, false, Array.Empty<StorageObject>(), null, msgErr);
            }

            StorageListWire? wire;
            try
            {
                wire = JsonSerializer.Deserialize<StorageListWire>(body, _json);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "List parse error: " + ex.GetType().Name);
                return new StorageListResult(false, false, Array.Empty<StorageObject>(), null, "Malformed list response.");
            }

            // Entries without a non-empty media id are dropped, because that id becomes the
            // object's identifier string; the rest keep the server's order.
            var items = (wire?.Items ?? new List<StorageObjectWire>())
                .Where(o => o.MediaId is not null && o.MediaId != Guid.Empty)
                .Select(o => new StorageObject(
                    o.MediaId!.Value.ToString(),
                    o.Key ?? string.Empty,
                    o.Name ?? string.Empty,
                    o.ContentType ?? string.Empty,
                    o.SizeBytes,
                    o.CreatedAt,
                    JoinOrigin(o.OriginChatId, o.OriginMachine),
                    o.HasActiveShare))
                .ToList();

            // The next page token is passed through unchanged; a null token is what a caller would
            // see on the last page or when the field is absent.
            return new StorageListResult(true, false, items, wire?.NextPageToken, null);
        }
        catch (CloudAuthUnavailableException authEx)
        {
            CoreDiagnostics.Log(LogCategory, "List: " + authEx.Message);
            return new StorageListResult(false, false, Array.Empty<StorageObject>(), null, authEx.Message);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "List error: " + ex.GetType().Name);
            return new StorageListResult(false, false, Array.Empty<StorageObject>(), null, "Connection error: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Builds the list URL with parameters in a fixed order, skipping blank values; for example,
    /// prefix "a b", sort "size_desc" and page size 50 give
    /// "/media?prefix=a%20b&amp;sort=size&amp;dir=desc&amp;pageSize=50".
    /// </summary>
    private string BuildListUrl(StorageListFilter filter, string? cursor, int pageSize)
    {
        var qs = new List<string>();
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                qs.Add(key + "=" + Uri.EscapeDataString(value));
        }
        Add("prefix", filter.Prefix);
        Add("contentType", filter.Type);
        Add("createdFrom", filter.From);
        Add("createdTo", filter.To);
        Add("query", filter.Query);
        (string? sortParam, string? dirParam) = SplitSort(filter.Sort);
        Add("sort", sortParam);
        Add("dir", dirParam);
        Add("pageToken", cursor);
        // A page size of zero or less leaves the parameter out, so the server picks the page
        // length.
        if (pageSize > 0)
            qs.Add($"pageSize={pageSize}");
        // With nothing to add, the bare list URL is returned without a trailing question mark.
        return qs.Count == 0 ? ListUrl : ListUrl + "?" + string.Join("&", qs);
    }

    /// <summary>
    /// Splits a combined sort token such as <c>"name_desc"</c> into the field
    /// (<c>sort</c>) and the direction (<c>dir</c>) query parameters.
    /// </summary>
    /// <param name="sort">The combined sort token, or <c>null</c> when unset.</param>
    /// <returns>
    /// A tuple of <c>(sort, dir)</c>: the field token without a trailing
    /// <c>_desc</c> suffix, and <c>"desc"</c> or <c>"asc"</c>. Both are
    /// <c>null</c> when <paramref name="sort"/> is unset, which leaves the
    /// server to apply its own default ordering.
    /// </returns>
    private static (string? sort, string? dir) SplitSort(string? sort)
    {
        if (string.IsNullOrWhiteSpace(sort))
            return (null, null);

        string token = sort.Trim();
        const string DescSuffix = "_desc";
        // The match ignores case, so "Name_DESC" yields ("Name", "desc"), and the field keeps its
        // original casing.
        if (token.EndsWith(DescSuffix, StringComparison.OrdinalIgnoreCase))
            return (token[..^DescSuffix.Length], "desc");
        return (token, "asc");
    }

    /// <summary>
    /// Combines the two origin parts: ("c1", "pc") gives "c1 @ pc", ("", "pc") gives "pc", and two
    /// blank values give null.
    /// </summary>
    private static string? JoinOrigin(string? chatId, string? machine)
    {
        bool hasChat = !string.IsNullOrWhiteSpace(chatId);
        bool hasMachine = !string.IsNullOrWhiteSpace(machine);
        if (hasChat && hasMachine)
            return chatId + " @ " + machine;
        if (hasChat)
            return chatId;
        if (hasMachine)
            return machine;
        return null;
    }

    public async Task<StorageShareResult> ShareAsync(string id, CancellationToken ct = default)
    {
        try
        {
            // Id escaping happens inside the try here, so a bad id becomes a connection-error
            // result rather than an exception.
            var msg = _authBuilder(HttpMethod.Post, ShareUrl(id));
            using var response = await _send(msg, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Share has no 413 branch, so that status falls through to the generic failure
            // message.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                CoreDiagnostics.Log(LogCategory, "Share: 403 not premium");
                return new StorageShareResult(false, true, null, null, PremiumReason(body));
            }

            if (!response.IsSuccessStatusCode)
            {
                var msgErr = TryExtractError(body) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"Share failed: HTTP {(int)response.StatusCode}");
                return new StorageShareResult(false, false, null, null, msgErr);
            }

            StorageShareWire? wire;
            try
            {
                wire = JsonSerializer.Deserialize<StorageShareWire>(body, _json);
            }
            catch
            {
                wire = null;
            }

            return new StorageShareResult(true, false, wire?.ShareUrl, wire?.ExpiresAt, null);
        }
        catch (CloudAuthUnavailableException authEx)
        {
            CoreDiagnostics.Log(LogCategory, "Share: " + authEx.Message);
            return new StorageShareResult(false, false, null, null, authEx.Message);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "Share error: " + ex.GetType().Name);
            return new StorageShareResult(false, false, null, null, "Connection error: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The URL is built before DeleteActionAsync's try block, so an exception raised while escaping
    /// the id propagates to the caller.
    /// </summary>
    public Task<StorageActionResult> UnshareAsync(string id, CancellationToken ct = default)
        => DeleteActionAsync(ShareUrl(id), "Unshare", ct);

    public Task<StorageActionResult> RemoveAsync(string id, CancellationToken ct = default)
        => DeleteActionAsync(ItemUrl(id), "Remove", ct);

    /// <summary>
    /// Shared DELETE path for unsharing and removal; op only labels log lines, and the body is read
    /// just to extract error text.
    /// </summary>
    private async Task<StorageActionResult> DeleteActionAsync(string url, string op, CancellationToken ct)
    {
        try
        {
            var msg = _authBuilder(HttpMethod.Delete, url);
            using var response = await _send(msg, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                CoreDiagnostics.Log(LogCategory, op + ": 403 not premium");
                return new StorageActionResult(false, true, PremiumReason(body));
            }

            if (!response.IsSuccessStatusCode)
            {
                var msgErr = TryExtractError(body) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"{op} failed: HTTP {(int)response.StatusCode}");
                return new StorageActionResult(false, false, msgErr);
            }

            return new StorageActionResult(true, false, null);
        }
        catch (CloudAuthUnavailableException authEx)
        {
            CoreDiagnostics.Log(LogCategory, op + ": " + authEx.Message);
            return new StorageActionResult(false, false, authEx.Message);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, op + " error: " + ex.GetType().Name);
            return new StorageActionResult(false, false, "Connection error: " + ex.GetType().Name);
        }
    }

    public async Task<StoragePutResult> PutAsync(string? localPath, string? chatId = null, CancellationToken ct = default)
    {
        try
        {
            // A missing or blank path fails before any network call or file read.
            if (string.IsNullOrWhiteSpace(localPath) || !System.IO.File.Exists(localPath))
                return new StoragePutResult(false, false, false, null, null, "File not found.");

            byte[] bytes;
            try
            {
                // The whole file is loaded into memory, because the S3 POST is sent from this byte
                // array.
                bytes = await System.IO.File.ReadAllBytesAsync(localPath!, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "Put read error: " + ex.GetType().Name);
                return new StoragePutResult(false, false, false, null, null, "File is unreadable.");
            }

            // Empty files are rejected locally, so no upload slot is requested for them.
            if (bytes.Length == 0)
                return new StoragePutResult(false, false, false, null, null, "File is empty.");

            string fileName = System.IO.Path.GetFileName(localPath!);
            string contentType = GuessContentType(fileName);

            // The byte count sent with the init request matches what is posted later, because both
            // come from the same array.
            var init = await _s3.UploadInitAsync(chatId, fileName, contentType, bytes.Length, ct).ConfigureAwait(false);

            // Over-capacity is checked before not-premium, so if the init result sets both, only
            // the capacity failure is reported.
            if (init.OverCapacity)
            {
                CoreDiagnostics.Log(LogCategory, "Put rejected: 413 over capacity");
                return new StoragePutResult(false, false, true, null, null, init.Reason ?? "Upload exceeds the maximum allowed size.");
            }
            if (init.NotPremium)
            {
                CoreDiagnostics.Log(LogCategory, "Put: 403 not premium");
                // Passing an empty body makes PremiumReason fall back to its generic premium
                // message, because TryExtractError returns null for empty input.
                return new StoragePutResult(false, true, false, null, null, init.Reason ?? PremiumReason(string.Empty));
            }
            // A result marked OK but lacking a presigned POST is still treated as a failure, since
            // the next step needs it.
            if (!init.Ok || init.PresignedPost is null)
            {
                string reason = init.Reason ?? "Upload could not be started.";
                CoreDiagnostics.Log(LogCategory, "Put upload-init failed");
                return new StoragePutResult(false, false, false, null, null, reason);
            }

            var post = await _s3.PostToS3Async(init.PresignedPost, bytes, fileName, contentType, null, ct).ConfigureAwait(false);
            if (!post.Success)
            {
                CoreDiagnostics.Log(LogCategory, $"Put S3 POST failed: HTTP {post.StatusCode}");
                return new StoragePutResult(false, false, false, null, null, post.Reason ?? "S3 rejected the upload.");
            }

            // The storage key is taken from the presigned form's "key" field; when that field is
            // absent the result carries a null key.
            init.PresignedPost.Fields.TryGetValue("key", out var storageKey);

            // The returned object id is the media id from the init step, not anything read back
            // from S3.
            var objectId = init.MediaId.ToString();
            return new StoragePutResult(true, false, false, objectId, storageKey, null);
        }
        catch (CloudAuthUnavailableException authEx)
        {
            CoreDiagnostics.Log(LogCategory, "Put: " + authEx.Message);
            return new StoragePutResult(false, false, false, null, null, authEx.Message);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "Put error: " + ex.GetType().Name);
            return new StoragePutResult(false, false, false, null, null, "Connection error: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Used for every 403, preferring the server's own error or message text over the fixed
    /// wording.
    /// </summary>
    private static string PremiumReason(string body)
        => TryExtractError(body) ?? "Cloud storage requires a premium subscription.";

    /// <summary>
    /// Builds the user-facing reason for an HTTP 413 "over capacity" response. When the body
    /// carries a <c>limitBytes</c> field, a precise message naming the current usage and the
    /// limit is produced; otherwise the server's error text or the generic
    /// "Storage quota exceeded." is returned.
    /// </summary>
    private static string QuotaReason(string body)
    {
        (long? used, long? limit, long? reserve) = TryExtractQuota(body);
        if (limit is null)
            return TryExtractError(body) ?? "Storage quota exceeded.";

        // For example, used 10737418240 and limit 10737418240 give "Storage full: using 10 GB of
        // 10 GB." because used is not below the limit.
        string message =
            "Storage full: using " + FormatBytes(used ?? 0) + " of " + FormatBytes(limit.Value);

        // A headroom note is added only while usage is still under the limit and a positive
        // reserve was sent; used 9.5 GB, limit 10 GB and reserve 1 GB end with "; this upload
        // needs 1 GB of headroom."
        bool overLimit = (used ?? 0) >= limit.Value;
        if (reserve is not null && reserve.Value > 0 && !overLimit)
            message += "; this upload needs " + FormatBytes(reserve.Value) + " of headroom.";
        else
            message += ".";

        return message;
    }

    /// <summary>
    /// Pulls the optional <c>usedBytes</c>, <c>limitBytes</c> and
    /// <c>reserveBytes</c> longs out of a 413 response body. Each is surfaced only when the property
    /// is present and an integer; a missing or non-numeric field yields <c>null</c> for it rather
    /// than throwing. A body that is absent or not JSON yields three <c>null</c>s, which the caller
    /// reads as "keep the generic message".
    /// </summary>
    private static (long? Used, long? Limit, long? Reserve) TryExtractQuota(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return (null, null, null);
        try
        {
            // Parsing and disposal are scoped to this call; the catch below turns malformed JSON
            // into three nulls.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return (null, null, null);

            long? used = null;
            if (doc.RootElement.TryGetProperty("usedBytes", out var usedEl) && usedEl.TryGetInt64(out var usedVal))
                used = usedVal;

            long? limit = null;
            if (doc.RootElement.TryGetProperty("limitBytes", out var limitEl) && limitEl.TryGetInt64(out var limitVal))
                limit = limitVal;

            long? reserve = null;
            if (doc.RootElement.TryGetProperty("reserveBytes", out var reserveEl) && reserveEl.TryGetInt64(out var reserveVal))
                reserve = reserveVal;

            return (used, limit, reserve);
        }
        catch
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches TB; 1536 gives "1.5
    /// KB", 1023 gives "1023 B", and negative values stay in bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int unit = 0;
        while (value >= 1024.0 && unit < units.Length - 1)
        {
            value /= 1024.0;
            unit++;
        }
        // Bytes print as whole numbers, and larger units keep at most one decimal using invariant
        // digits, so 1126 gives "1.1 KB" in every culture.
        var number = value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture);
        return number + " " + units[unit];
    }

    /// <summary>
    /// Picks a MIME type from the extension alone; the extension is lowercased, so "A.PNG" maps to
    /// image/png.
    /// </summary>
    private static string GuessContentType(string fileName)
    {
        var ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".ico" => "image/x-icon",
            ".svg" => "image/svg+xml",
            ".pdf" => "application/pdf",
            ".txt" or ".log" or ".md" => "text/plain",
            ".json" => "application/json",
            ".zip" => "application/zip",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Returns server-supplied text from a JSON object body, or null for empty input, non-object
    /// roots or invalid JSON.
    /// </summary>
    private static string? TryExtractError(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            // "error" wins over "message" when both are strings; an "error" that is not a string
            // falls through to "message".
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                return err.GetString();
            if (doc.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                return msg.GetString();
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Target for the usage body; the nullable limit and tier let an absent field pass through as
    /// null.
    /// </summary>
    private sealed class StorageUsageWire
    {
        public long UsedBytes { get; set; }
        public long? LimitBytes { get; set; }
        public string? Tier { get; set; }
    }

    private sealed class StorageListWire
    {
        public List<StorageObjectWire>? Items { get; set; }
        public string? NextPageToken { get; set; }
    }

    /// <summary>
    /// Missing fields fall back to defaults: a size of 0, a creation time of DateTime.MinValue and
    /// a share flag of false.
    /// </summary>
    private sealed class StorageObjectWire
    {
        /// <summary>
        /// Nullable, so a missing id can be told apart from a present one and filtered out when the
        /// list is built.
        /// </summary>
        public Guid? MediaId { get; set; }
        public string? Key { get; set; }
        public string? Name { get; set; }
        public string? ContentType { get; set; }
        public long SizeBytes { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? OriginChatId { get; set; }
        public string? OriginMachine { get; set; }
        public bool HasActiveShare { get; set; }
    }

    /// <summary>
    /// Both fields are nullable, so a successful share with a sparse body yields nulls rather than
    /// a parse failure.
    /// </summary>
    private sealed class StorageShareWire
    {
        public string? ShareUrl { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }
}

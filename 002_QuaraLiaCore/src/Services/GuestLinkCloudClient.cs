/*
 * Wraps the cloud guest-link endpoints: creating, listing, regenerating and revoking guest links,
 * reading a link's host inbox and posting host messages to its feed. Each public method builds a
 * request with the injected auth builder, sends it with the injected send delegate, reads the body
 * as a string and maps the outcome to a result record. Failures split into three cases: a
 * non-success status (server error text or status code), a body that won't deserialize (a fixed
 * "Malformed" message), and exceptions while building, sending or reading (the auth-unavailable
 * message or "Connection error" plus the exception type name). The nested wire classes are the
 * JSON shapes, and enum-like fields are parsed leniently with fallback defaults.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;

namespace QuaraLia.Core.Services;

/// <summary>Calls the cloud guest-link endpoints. No UI dependency.</summary>
public sealed class GuestLinkCloudClient
{
    /// <summary>
    /// Prefix for every diagnostic line written by this client, so its log entries can be filtered
    /// together.
    /// </summary>
    private const string LogCategory = "GUEST";

    /// <summary>
    /// Shared by every serialize and deserialize call in this class. Camel case maps ChatId to
    /// "chatId" on the way out, case-insensitive matching accepts any casing on the way in, and
    /// type metadata is resolved through GuestJsonContext.Default.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        TypeInfoResolver = GuestJsonContext.Default,
    };

    /// <summary>
    /// Produces an authenticated request for a method and absolute URL. Every call site invokes it
    /// inside a try, so a CloudAuthUnavailableException from it becomes a failed result carrying
    /// that exception's message.
    /// </summary>
    private readonly Func<HttpMethod, string, HttpRequestMessage> _authBuilder;
    /// <summary>
    /// Performs the HTTP round trip; injectable so the client can run against a handler other than
    /// the shared HttpClient.
    /// </summary>
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;
    private readonly string _baseUrl;

    /// <summary>
    /// The token goes after '#', in the URL fragment, with no escaping. For token "abc123" the
    /// result is the guest base address followed by "#abc123".
    /// </summary>
    public static string BuildGuestUrl(string token) => "https://remote.guestlinks.example/guest#" + token;

    public GuestLinkCloudClient(
        Func<HttpMethod, string, HttpRequestMessage> authBuilder,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
        string baseUrl)
    {
        _authBuilder = authBuilder;
        _send = send;
        // Strips every trailing slash so the path helpers below can append "/guest-links" without
        // doubling it; "…/api/" and "…/api//" both become "…/api". A null baseUrl throws here.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Default wiring: CloudAuthService supplies authenticated requests and its shared HttpClient
    /// does the sending.
    /// </summary>
    public GuestLinkCloudClient(CloudAuthService auth)
        : this(auth.CreateAuthenticatedRequest, (req, ct) => CloudAuthService.Http.SendAsync(req, ct), "https://cloud.guestlinks.example/api")
    { }

    private const string GuestUrlBase = "https://remote.guestlinks.example/guest";

    private string LinksUrl => _baseUrl + "/guest-links";
    /// <summary>
    /// The chat id is percent-escaped, so "a b&amp;c" is sent as "chatId=a%20b%26c" and can't
    /// inject extra query parameters.
    /// </summary>
    private string LinksByChatUrl(string chatId) => _baseUrl + "/guest-links?chatId=" + Uri.EscapeDataString(chatId);
    private string RegenerateUrl(int id) => $"{_baseUrl}/guest-links/{id}/regenerate";
    private string LinkByIdUrl(int id) => $"{_baseUrl}/guest-links/{id}";
    /// <summary>
    /// The after value is passed to the server unchanged as a query parameter; no paging logic
    /// lives here.
    /// </summary>
    private string InboxUrl(int id, long after) => $"{_baseUrl}/guest-links/{id}/inbox?after={after}";
    private string FeedUrl(int id) => $"{_baseUrl}/guest-links/{id}/feed";

    /// <summary>
    /// POSTs a new link and, on success, returns its id, token, a locally built guest URL and the
    /// expiry. It never returns both success and an error string.
    /// </summary>
    public async Task<GuestLinkCreateResult> CreateAsync(
        string chatId, string title, int expiresInDays, int dailyMessageCap, CancellationToken ct = default)
    {
        var body = new CreateGuestLinkBody
        {
            ChatId = chatId,
            Title = title,
            ExpiresInDays = expiresInDays,
            DailyMessageCap = dailyMessageCap,
        };

        try
        {
            // Serialization sits inside the try, so a serializer failure is reported as a
            // connection error and is not thrown.
            var data = JsonSerializer.SerializeToUtf8Bytes(body, _json);
            using var req = _authBuilder(HttpMethod.Post, LinksUrl);
            req.Content = new ByteArrayContent(data);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var response = await _send(req, ct).ConfigureAwait(false);
            // The body is read even for failed statuses so that TryExtractError can surface the
            // server's own message.
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // A 404 with body {"error":"Chat not found"} yields "Chat not found"; a 500 with
                // an empty body yields "Server error: 500".
                var error = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"Create failed: HTTP {(int)response.StatusCode}");
                return new GuestLinkCreateResult(false, 0, null, null, null, error);
            }

            CreateGuestLinkResponse? wire;
            try
            {
                wire = JsonSerializer.Deserialize<CreateGuestLinkResponse>(json, _json);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "Create parse error: " + ex.GetType().Name);
                // Parse failures get their own message, distinct from transport errors, so callers
                // can tell a bad payload from a lost connection.
                return new GuestLinkCreateResult(false, 0, null, null, null, "Malformed guest-link response.");
            }

            // A 2xx response whose token is missing or empty still counts as a failure, because no
            // usable guest URL can be built from it.
            if (wire is null || string.IsNullOrEmpty(wire.Token))
                return new GuestLinkCreateResult(false, 0, null, null, null, "Malformed guest-link response.");

            // The guest URL is derived from the token with BuildGuestUrl, not read from the
            // response.
            return new GuestLinkCreateResult(true, wire.Id, wire.Token, BuildGuestUrl(wire.Token), wire.ExpiresAt, null);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "Create: " + ex.GetType().Name);
            return new GuestLinkCreateResult(false, 0, null, null, null, ex.Message);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "Create error: " + ex.GetType().Name);
            return new GuestLinkCreateResult(false, 0, null, null, null, "Connection error: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// A null chatId lists every link. Any non-null value, even an empty string, is sent as a
    /// chatId filter.
    /// </summary>
    public async Task<GuestLinkListResult> ListAsync(string? chatId = null, CancellationToken ct = default)
    {
        try
        {
            var url = chatId is null ? LinksUrl : LinksByChatUrl(chatId);
            using var req = _authBuilder(HttpMethod.Get, url);

            using var response = await _send(req, ct).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var error = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"List failed: HTTP {(int)response.StatusCode}");
                // The status code is included only for HTTP failures. Parse and exception failures
                // pass null, so callers can branch on specific statuses.
                return new GuestLinkListResult(false, Array.Empty<GuestLinkInfo>(), error, (int)response.StatusCode);
            }

            List<GuestLinkWire>? wires;
            try
            {
                wires = JsonSerializer.Deserialize<List<GuestLinkWire>>(json, _json);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "List parse error: " + ex.GetType().Name);
                return new GuestLinkListResult(false, Array.Empty<GuestLinkInfo>(), "Malformed list response.", null);
            }

            // A literal JSON null body deserializes to null and is treated as an empty, successful
            // list.
            var links = (wires ?? new List<GuestLinkWire>()).Select(ToInfo).ToList();
            return new GuestLinkListResult(true, links, null, null);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "List: " + ex.GetType().Name);
            return new GuestLinkListResult(false, Array.Empty<GuestLinkInfo>(), ex.Message, null);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "List error: " + ex.GetType().Name);
            return new GuestLinkListResult(false, Array.Empty<GuestLinkInfo>(), "Connection error: " + ex.GetType().Name, null);
        }
    }

    /// <summary>
    /// POSTs with no body; on success the new token replaces the old one, and the URL is rebuilt
    /// from it.
    /// </summary>
    public async Task<GuestLinkRegenerateResult> RegenerateAsync(int id, CancellationToken ct = default)
    {
        try
        {
            using var req = _authBuilder(HttpMethod.Post, RegenerateUrl(id));

            using var response = await _send(req, ct).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var error = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"Regenerate failed: HTTP {(int)response.StatusCode}");
                return new GuestLinkRegenerateResult(false, null, null, null, error);
            }

            RegenerateGuestLinkResponse? wire;
            try
            {
                wire = JsonSerializer.Deserialize<RegenerateGuestLinkResponse>(json, _json);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "Regenerate parse error: " + ex.GetType().Name);
                return new GuestLinkRegenerateResult(false, null, null, null, "Malformed guest-link response.");
            }

            if (wire is null || string.IsNullOrEmpty(wire.Token))
                return new GuestLinkRegenerateResult(false, null, null, null, "Malformed guest-link response.");

            return new GuestLinkRegenerateResult(true, wire.Token, BuildGuestUrl(wire.Token), wire.ExpiresAt, null);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "Regenerate: " + ex.GetType().Name);
            return new GuestLinkRegenerateResult(false, null, null, null, ex.Message);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "Regenerate error: " + ex.GetType().Name);
            return new GuestLinkRegenerateResult(false, null, null, null, "Connection error: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// DELETE on the link; any 2xx status counts as success, and the body is read only to extract
    /// error text.
    /// </summary>
    public async Task<GuestLinkActionResult> RevokeAsync(int id, CancellationToken ct = default)
    {
        try
        {
            using var req = _authBuilder(HttpMethod.Delete, LinkByIdUrl(id));

            using var response = await _send(req, ct).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var error = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"Revoke failed: HTTP {(int)response.StatusCode}");
                return new GuestLinkActionResult(false, error);
            }

            return new GuestLinkActionResult(true, null);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "Revoke: " + ex.GetType().Name);
            return new GuestLinkActionResult(false, ex.Message);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "Revoke error: " + ex.GetType().Name);
            return new GuestLinkActionResult(false, "Connection error: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Fetches the inbox for one link, passing the caller's after value through. Each item's state
    /// is mapped by ParseEntryState.
    /// </summary>
    public async Task<GuestInboxResult> InboxAsync(int id, long after, CancellationToken ct = default)
    {
        try
        {
            using var req = _authBuilder(HttpMethod.Get, InboxUrl(id, after));

            using var response = await _send(req, ct).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var error = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"Inbox failed: HTTP {(int)response.StatusCode}");
                return new GuestInboxResult(false, Array.Empty<GuestInboxItem>(), error, (int)response.StatusCode);
            }

            List<HostInboxItemWire>? wires;
            try
            {
                wires = JsonSerializer.Deserialize<List<HostInboxItemWire>>(json, _json);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "Inbox parse error: " + ex.GetType().Name);
                return new GuestInboxResult(false, Array.Empty<GuestInboxItem>(), "Malformed inbox response.", null);
            }

            // Items are converted in the order the server sent them; nothing is sorted or filtered
            // here.
            var items = (wires ?? new List<HostInboxItemWire>()).Select(ToInboxItem).ToList();
            return new GuestInboxResult(true, items, null, null);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "Inbox: " + ex.GetType().Name);
            return new GuestInboxResult(false, Array.Empty<GuestInboxItem>(), ex.Message, null);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "Inbox error: " + ex.GetType().Name);
            return new GuestInboxResult(false, Array.Empty<GuestInboxItem>(), "Connection error: " + ex.GetType().Name, null);
        }
    }

    /// <summary>
    /// The request body is built before the try, so a null fields argument throws to the caller
    /// instead of becoming a failed result.
    /// </summary>
    public async Task<GuestFeedPostResult> PostFeedAsync(int id, HostMessageRequest fields, CancellationToken ct = default)
    {
        // Author is sent as a lowercase string from ToWireAuthor; MediaIds is copied to a list,
        // and a null stays null so the property is still written as null.
        var body = new HostMessageBody
        {
            Author = ToWireAuthor(fields.Author),
            Text = fields.Text,
            ClientMsgId = fields.ClientMsgId,
            ReplyToSeq = fields.ReplyToSeq,
            MediaIds = fields.MediaIds?.ToList(),
        };

        try
        {
            var data = JsonSerializer.SerializeToUtf8Bytes(body, _json);
            using var req = _authBuilder(HttpMethod.Post, FeedUrl(id));
            req.Content = new ByteArrayContent(data);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var response = await _send(req, ct).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var error = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                CoreDiagnostics.Log(LogCategory, $"PostFeed failed: HTTP {(int)response.StatusCode}");
                return new GuestFeedPostResult(false, 0, error, (int)response.StatusCode);
            }

            HostFeedPostWire? wire;
            try
            {
                wire = JsonSerializer.Deserialize<HostFeedPostWire>(json, _json);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "PostFeed parse error: " + ex.GetType().Name);
                return new GuestFeedPostResult(false, 0, "Malformed feed response.", null);
            }

            // Only a literal null body is rejected. An object without "seq" deserializes with Seq
            // 0 and is still reported as success.
            if (wire is null)
                return new GuestFeedPostResult(false, 0, "Malformed feed response.", null);

            return new GuestFeedPostResult(true, wire.Seq, null, null);
        }
        catch (CloudAuthUnavailableException ex)
        {
            CoreDiagnostics.Log(LogCategory, "PostFeed: " + ex.GetType().Name);
            return new GuestFeedPostResult(false, 0, ex.Message, null);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "PostFeed error: " + ex.GetType().Name);
            return new GuestFeedPostResult(false, 0, "Connection error: " + ex.GetType().Name, null);
        }
    }

    /// <summary>
    /// Field-for-field copy into the public record; nothing is validated or defaulted.
    /// </summary>
    private static GuestLinkInfo ToInfo(GuestLinkWire w) =>
        new(w.Id, w.ChatId, w.Title, w.CreatedAt, w.ExpiresAt, w.RevokedAt, w.DailyMessageCap,
            w.PendingCount, w.HostOnline);

    private static GuestInboxItem ToInboxItem(HostInboxItemWire w) =>
        new(w.GuestLinkId, w.LinkTitle, w.Seq, w.GuestName, w.Text, ParseEntryState(w.State),
            w.ReplyToSeq, w.CreatedAt);

    /// <summary>
    /// The discard arm means any value outside the four named members, such as an arbitrary cast
    /// integer, is sent as "owner".
    /// </summary>
    private static string ToWireAuthor(GuestAuthor a) => a switch
    {
        GuestAuthor.Owner => "owner",
        GuestAuthor.Assistant => "assistant",
        GuestAuthor.Secretary => "secretary",
        GuestAuthor.Guest => "guest",
        _ => "owner",
    };

    /// <summary>
    /// Accepts either a name, matched case-insensitively, or an integer. Enum.TryParse also accepts
    /// numeric strings and comma lists, so the IsDefined check drops any value that isn't a
    /// declared member. Every other input falls back to Guest, including null, an absent property
    /// (Undefined), a non-integer number and an unknown name.
    /// </summary>
    private static GuestAuthor ParseAuthor(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String)
        {
            if (Enum.TryParse<GuestAuthor>(e.GetString(), ignoreCase: true, out var declaredAuthor)
                && Enum.IsDefined(typeof(GuestAuthor), declaredAuthor))
            {
                return declaredAuthor;
            }
        }
        else if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int authorNumber)
                 && Enum.IsDefined(typeof(GuestAuthor), authorNumber))
        {
            return (GuestAuthor)authorNumber;
        }
        return GuestAuthor.Guest;
    }

    /// <summary>
    /// Same lenient rules as ParseAuthor. "approved", "APPROVED" or a defined integer map directly;
    /// a missing state, null or unknown text falls back to Pending.
    /// </summary>
    private static GuestEntryState ParseEntryState(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String)
        {
            if (Enum.TryParse<GuestEntryState>(e.GetString(), ignoreCase: true, out var declaredState)
                && Enum.IsDefined(typeof(GuestEntryState), declaredState))
            {
                return declaredState;
            }
        }
        else if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int stateNumber)
                 && Enum.IsDefined(typeof(GuestEntryState), stateNumber))
        {
            return (GuestEntryState)stateNumber;
        }
        return GuestEntryState.Pending;
    }

    /// <summary>Extracts .error or .message from a JSON body; null when absent or unparseable.</summary>
    private static string? TryExtractError(string? json)
    {
        // Null or empty bodies short-circuit, so failed responses with no content fall back to the
        // status-code message.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Arrays and scalars at the root carry no error field, so only objects are inspected.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // "error" is checked before "message", so a body containing both returns the "error"
            // text. Values that are whitespace-only or not strings are skipped.
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(err.GetString()))
                return err.GetString();
            if (doc.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(msg.GetString()))
                return msg.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Request body for CreateAsync; with the camel-case policy it is sent as chatId, title,
    /// expiresInDays and dailyMessageCap.
    /// </summary>
    internal sealed class CreateGuestLinkBody
    {
        public string ChatId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public int ExpiresInDays { get; set; }
        public int DailyMessageCap { get; set; }
    }

    /// <summary>
    /// Create reply; Id stays 0 and Token null when those fields are missing from the JSON.
    /// </summary>
    internal sealed class CreateGuestLinkResponse
    {
        public int Id { get; set; }
        public string? Token { get; set; }
        public string? Url { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    internal sealed class RegenerateGuestLinkResponse
    {
        public string? Token { get; set; }
        public string? Url { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    /// <summary>
    /// One list entry. Missing numbers default to 0 and a missing hostOnline to false, and null
    /// timestamps pass through to GuestLinkInfo as null.
    /// </summary>
    internal sealed class GuestLinkWire
    {
        public int Id { get; set; }
        public string? ChatId { get; set; }
        public string? Title { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime? RevokedAt { get; set; }
        public int DailyMessageCap { get; set; }
        public int PendingCount { get; set; }
        public bool HostOnline { get; set; }
    }

    /// <summary>
    /// Feed post body; ReplyToSeq null means the message is not a reply.
    /// </summary>
    internal sealed class HostMessageBody
    {
        public string Author { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public string ClientMsgId { get; set; } = string.Empty;
        public int? ReplyToSeq { get; set; }
        public List<string>? MediaIds { get; set; }
    }

    /// <summary>
    /// Only the assigned sequence number is read from the post reply.
    /// </summary>
    internal sealed class HostFeedPostWire
    {
        public int Seq { get; set; }
    }

    internal sealed class HostInboxItemWire
    {
        public int GuestLinkId { get; set; }
        public string? LinkTitle { get; set; }
        public int Seq { get; set; }
        public string? GuestName { get; set; }
        public string? Text { get; set; }
        /// <summary>
        /// Kept as a raw JsonElement so the server can send state as a name or a number;
        /// ParseEntryState resolves it.
        /// </summary>
        public JsonElement State { get; set; }
        public int? ReplyToSeq { get; set; }
        public DateTime? CreatedAt { get; set; }
    }
}

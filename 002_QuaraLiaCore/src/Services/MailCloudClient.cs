/*
 * Wraps a fixed set of HTTP mail endpoints under one base URL. Each public method asks the auth
 * delegate for a credentialed request, hands it to the send delegate, and reads the response body
 * as text before looking at the status. It then sorts the outcome into three cases: 403 sets the
 * NotPremium flag, any other non-2xx becomes a failure whose reason comes from the body or the
 * status code, and 2xx is deserialized into a private wire class and mapped to a public result
 * record. The only state is the three readonly fields plus static serializer options, so calls
 * share nothing and need no ordering.
 */
using System.Text.Json;

namespace QuaraLia.Core.Services
{
    // Typed client for the cloud's Cognit mail endpoints: GET mail/address, GET mail/messages,
    // GET mail/messages/{uid}, POST mail/messages/{uid}/attachments/{index}/store,
    // POST mail/messages/{uid}/seen, POST mail/send. Every return -- failure included -- is a result
    // object, never a throw; callers branch on Ok / NotPremium.
    //
    // The SERVER's 403 is authoritative and this client surfaces it as NotPremium. No sessionId is sent -- the mail
    // endpoints authenticate purely by the account bearer request the auth builder creates.
    //
    // Test seams: _authBuilder builds the bearer request and _send dispatches it. The CloudAuthService ctor wires
    // the real auth + the shared CloudAuthService.Http invoker. Bodies are camelCase JSON.
    public sealed class MailCloudClient
    {
        /// <summary>
        /// Tag passed with every diagnostic line written here, so all mail logging can be filtered
        /// as one category.
        /// </summary>
        private const string LogCategory = "MAIL";

        /// <summary>
        /// Given a method and an absolute URL, returns a request that already carries credentials;
        /// it can throw CloudAuthUnavailableException, which every method catches separately from
        /// other errors so that exception's own message becomes the reason.
        /// </summary>
        private readonly Func<HttpMethod, string, HttpRequestMessage> _authBuilder;
        /// <summary>
        /// Dispatches the prepared request; each caller disposes the returned response through a
        /// using declaration.
        /// </summary>
        private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;
        /// <summary>
        /// Stored without a trailing slash; every URL property below appends a path that starts
        /// with '/'.
        /// </summary>
        private readonly string _baseUrl;

        /// <summary>
        /// Seam constructor: tests can pass fake builders and senders and point the client at any
        /// base URL.
        /// </summary>
        public MailCloudClient(
            Func<HttpMethod, string, HttpRequestMessage> authBuilder,
            Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
            string baseUrl)
        {
            _authBuilder = authBuilder;
            _send = send;
            // Trimming keeps exactly one slash at the join, e.g. base "…/api/" becomes "…/api" and
            // AddressUrl becomes "…/api/mail/address"; a null baseUrl throws here.
            _baseUrl = baseUrl.TrimEnd('/');
        }

        // Real wiring: the cloud auth service + the shared pooled HttpClient (one per app).
        public MailCloudClient(CloudAuthService auth)
            : this(
                auth.CreateAuthenticatedRequest,
                (req, ct) => CloudAuthService.Http.SendAsync(req, ct),
                "https://cloud.example/api")
        {
        }

        private string AddressUrl => _baseUrl + "/mail/address";
        private string MessagesUrl => _baseUrl + "/mail/messages";
        /// <summary>
        /// The uid is escaped so that reserved characters stay inside one path segment, e.g. uid
        /// "a/b" becomes "a%2Fb" rather than adding a level to the path.
        /// </summary>
        private string MessageUrl(string uid) => _baseUrl + "/mail/messages/" + Uri.EscapeDataString(uid);
        /// <summary>
        /// The index is concatenated as an integer and is not range-checked here; MailCommands
        /// rejects negatives before calling.
        /// </summary>
        private string StoreAttachmentUrl(string uid, int index) =>
            _baseUrl + "/mail/messages/" + Uri.EscapeDataString(uid) + "/attachments/" + index + "/store";
        private string SeenUrl(string uid) => _baseUrl + "/mail/messages/" + Uri.EscapeDataString(uid) + "/seen";
        private string SendUrl => _baseUrl + "/mail/send";

        // ---- address ----

        // Own mailbox address + status. Never throws.
        // NotPremium = HTTP 403.
        public async Task<MailAddressResult> GetAddressAsync(CancellationToken ct = default)
        {
            // The try also covers building the request, so auth failures reach the dedicated catch
            // below instead of escaping.
            try
            {
                var req = _authBuilder(HttpMethod.Get, AddressUrl);
                using var response = await _send(req, ct).ConfigureAwait(false);
                // The body is read before the status is checked so both the 403 branch and the
                // error branch can hand it to TryExtractError.
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                // 403 is tested before IsSuccessStatusCode; since 403 is also non-success,
                // reversing the two checks would report it as a plain failure and lose the
                // NotPremium flag.
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    CoreDiagnostics.Log(LogCategory, "GetAddress: 403 not premium");
                    return new MailAddressResult(false, true, null, "Not available", TryExtractError(json));
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Prefers the server's own text, e.g. a 500 with {"error":"down"} gives
                    // "down", while a 502 with an empty body gives "Server error: 502".
                    var msg = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                    CoreDiagnostics.Log(LogCategory, $"GetAddress failed: HTTP {(int)response.StatusCode}");
                    return new MailAddressResult(false, false, null, null, msg);
                }

                MailAddressWire? wire;
                // Options match names case-insensitively; a body of literal null yields a null
                // wire rather than an exception.
                try { wire = JsonSerializer.Deserialize<MailAddressWire>(json, _json); }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log(LogCategory, "GetAddress parse error: " + ex.GetType().Name);
                    return new MailAddressResult(false, false, null, null, "Malformed address response.");
                }
                // A null wire still counts as success, with null address and status.
                return new MailAddressResult(true, false, wire?.Address, wire?.Status, null);
            }
            catch (CloudAuthUnavailableException ex)
            {
                CoreDiagnostics.Log(LogCategory, "GetAddress: " + ex.Message);
                return new MailAddressResult(false, false, null, null, ex.Message);
            }
            catch (Exception ex)
            {
                // This general catch also takes cancellation: a cancelled token comes back as a
                // failed result whose reason names the exception type, not as a thrown exception.
                CoreDiagnostics.Log(LogCategory, "GetAddress error: " + ex.GetType().Name);
                return new MailAddressResult(false, false, null, null, "Connection error: " + ex.GetType().Name);
            }
        }

        // ---- list ----

        // Own inbox's messages (limit + offset). Never throws.
        // NotPremium = HTTP 403.
        public async Task<MailListResult> ListAsync(int limit, int offset, CancellationToken ct = default)
        {
            try
            {
                // Limit and offset are sent unvalidated, e.g. limit 25 and offset 50 give
                // "?limit=25&offset=50"; zero or negative values reach the server as given.
                var url = $"{MessagesUrl}?limit={limit}&offset={offset}";
                var req = _authBuilder(HttpMethod.Get, url);
                using var response = await _send(req, ct).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    CoreDiagnostics.Log(LogCategory, "List: 403 not premium");
                    return new MailListResult(false, true, Array.Empty<MailMessageSummary>(), TryExtractError(json));
                }

                if (!response.IsSuccessStatusCode)
                {
                    var msg = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                    CoreDiagnostics.Log(LogCategory, $"List failed: HTTP {(int)response.StatusCode}");
                    return new MailListResult(false, false, Array.Empty<MailMessageSummary>(), msg);
                }

                List<MailMessageWire>? wires;
                // The success body must be a top-level JSON array; an object body fails here and
                // returns the malformed result.
                try { wires = JsonSerializer.Deserialize<List<MailMessageWire>>(json, _json); }
                catch (Exception ex)
                {
                    // Logs at most the first 120 characters, so a large HTML error page cannot
                    // flood the log; shorter bodies are logged whole.
                    var head = json.Length <= 120 ? json : json[..120];
                    CoreDiagnostics.Log(LogCategory, "List parse error: " + ex.GetType().Name + "; body head: " + head);
                    return new MailListResult(false, false, Array.Empty<MailMessageSummary>(), "Malformed list response.");
                }
                // A null list, from a literal null body, is treated as empty, and rows with a
                // missing or empty uid are dropped, which is what backs the non-null Uid! below.
                var list = (wires ?? new List<MailMessageWire>())
                    .Where(m => !string.IsNullOrEmpty(m.Uid))
                    // FromName/Preview/DeleteAfterUtc/RetentionDaysLeft stay null when the cloud omits them.
                    .Select(m => new MailMessageSummary(m.Uid!, m.From, m.Subject, m.DateUtc, m.Seen, m.HasAttachments, m.FromName, m.Preview, m.DeleteAfterUtc, m.RetentionDaysLeft))
                    .ToList();
                return new MailListResult(true, false, list, null);
            }
            catch (CloudAuthUnavailableException ex)
            {
                CoreDiagnostics.Log(LogCategory, "List: " + ex.Message);
                return new MailListResult(false, false, Array.Empty<MailMessageSummary>(), ex.Message);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "List error: " + ex.GetType().Name);
                return new MailListResult(false, false, Array.Empty<MailMessageSummary>(), "Connection error: " + ex.GetType().Name);
            }
        }

        // ---- read ----

        // Full message + attachment metadata (bytes are NOT here). Never throws. NotPremium = HTTP 403.
        public async Task<MailReadResult> ReadAsync(string uid, CancellationToken ct = default)
        {
            try
            {
                // A null uid makes Uri.EscapeDataString throw inside MessageUrl; the general catch
                // then returns "Connection error: ArgumentNullException".
                var req = _authBuilder(HttpMethod.Get, MessageUrl(uid));
                using var response = await _send(req, ct).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    CoreDiagnostics.Log(LogCategory, "Read: 403 not premium");
                    // Failure results carry an empty attachment array rather than null, so callers
                    // can enumerate Attachments without a null check.
                    return new MailReadResult(false, true, null, Array.Empty<MailAttachmentInfo>(),
                        TryExtractError(json), null, null, null, null, null, null, false, null, null);
                }
                if (!response.IsSuccessStatusCode)
                {
                    var msg = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                    CoreDiagnostics.Log(LogCategory, $"Read failed: HTTP {(int)response.StatusCode}");
                    return new MailReadResult(false, false, null, Array.Empty<MailAttachmentInfo>(), msg,
                        null, null, null, null, null, null, false, null, null);
                }

                MailReadWire? wire;
                try { wire = JsonSerializer.Deserialize<MailReadWire>(json, _json); }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log(LogCategory, "Read parse error: " + ex.GetType().Name);
                    return new MailReadResult(false, false, null, Array.Empty<MailAttachmentInfo>(), "Malformed read response.",
                        null, null, null, null, null, null, false, null, null);
                }

                // Each attachment keeps the index the server sent, not its position in the list;
                // that index is what StoreAttachmentAsync expects.
                var attachments = (wire?.Attachments ?? new List<MailAttachmentWire>())
                    .Select(a => new MailAttachmentInfo(a.Index, a.FileName, a.ContentType, a.Size))
                    .ToList();
                // FromName/DeleteAfterUtc/RetentionDaysLeft stay null when the cloud omits them.
                return new MailReadResult(true, false, wire?.Body, attachments, null,
                    wire?.Uid, wire?.From, wire?.FromName, wire?.To, wire?.Subject, wire?.DateUtc, wire?.Seen ?? false,
                    wire?.DeleteAfterUtc, wire?.RetentionDaysLeft);
            }
            catch (CloudAuthUnavailableException ex)
            {
                CoreDiagnostics.Log(LogCategory, "Read: " + ex.Message);
                return new MailReadResult(false, false, null, Array.Empty<MailAttachmentInfo>(), ex.Message,
                    null, null, null, null, null, null, false, null, null);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "Read error: " + ex.GetType().Name);
                return new MailReadResult(false, false, null, Array.Empty<MailAttachmentInfo>(),
                    "Connection error: " + ex.GetType().Name, null, null, null, null, null, null, false, null, null);
            }
        }

        // ---- attach ----

        // Stores attachment #<index> of <uid> server-side into the media store; returns the MediaId only --
        // NO bytes. The attachment is never run or opened. Never throws. NotPremium = HTTP 403.
        public async Task<MailStoreAttachmentResult> StoreAttachmentAsync(string uid, int index, CancellationToken ct = default)
        {
            try
            {
                // POST without content: the uid and index in the path fully identify the
                // attachment to store.
                var req = _authBuilder(HttpMethod.Post, StoreAttachmentUrl(uid, index));
                using var response = await _send(req, ct).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    CoreDiagnostics.Log(LogCategory, "StoreAttachment: 403 not premium");
                    return new MailStoreAttachmentResult(false, true, Guid.Empty, null, null, 0, TryExtractError(json));
                }
                if (!response.IsSuccessStatusCode)
                {
                    var msg = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                    CoreDiagnostics.Log(LogCategory, $"StoreAttachment failed: HTTP {(int)response.StatusCode}");
                    return new MailStoreAttachmentResult(false, false, Guid.Empty, null, null, 0, msg);
                }

                MailStoreAttachmentWire? wire;
                try { wire = JsonSerializer.Deserialize<MailStoreAttachmentWire>(json, _json); }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log(LogCategory, "StoreAttachment parse error: " + ex.GetType().Name);
                    return new MailStoreAttachmentResult(false, false, Guid.Empty, null, null, 0, "Malformed store response.");
                }

                // An omitted mediaId deserializes to Guid.Empty, so a 2xx reply without a usable
                // id is reported as failure, not as a success with an empty id.
                if (wire == null || wire.MediaId == Guid.Empty)
                    return new MailStoreAttachmentResult(false, false, Guid.Empty, null, null, 0, "Store response carried no media id.");

                return new MailStoreAttachmentResult(true, false, wire.MediaId, wire.FileName, wire.ContentType, wire.Size, null);
            }
            catch (CloudAuthUnavailableException ex)
            {
                CoreDiagnostics.Log(LogCategory, "StoreAttachment: " + ex.Message);
                return new MailStoreAttachmentResult(false, false, Guid.Empty, null, null, 0, ex.Message);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "StoreAttachment error: " + ex.GetType().Name);
                return new MailStoreAttachmentResult(false, false, Guid.Empty, null, null, 0, "Connection error: " + ex.GetType().Name);
            }
        }

        // ---- seen ----

        // Marks the message read. Never throws. NotPremium = HTTP 403.
        public async Task<MailActionResult> MarkSeenAsync(string uid, CancellationToken ct = default)
        {
            try
            {
                // POST without content; the response body is read only so an error reason can be
                // extracted from it.
                var req = _authBuilder(HttpMethod.Post, SeenUrl(uid));
                using var response = await _send(req, ct).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    CoreDiagnostics.Log(LogCategory, "MarkSeen: 403 not premium");
                    return new MailActionResult(false, true, null, TryExtractError(json));
                }
                if (!response.IsSuccessStatusCode)
                {
                    var msg = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                    CoreDiagnostics.Log(LogCategory, $"MarkSeen failed: HTTP {(int)response.StatusCode}");
                    return new MailActionResult(false, false, null, msg);
                }
                // Any body on a 2xx is ignored, so the message id slot stays null for this action.
                return new MailActionResult(true, false, null, null);
            }
            catch (CloudAuthUnavailableException ex)
            {
                CoreDiagnostics.Log(LogCategory, "MarkSeen: " + ex.Message);
                return new MailActionResult(false, false, null, ex.Message);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "MarkSeen error: " + ex.GetType().Name);
                return new MailActionResult(false, false, null, "Connection error: " + ex.GetType().Name);
            }
        }

        // ---- send ----

        // Sends a plain-text message from the own inbox. replyToUid optional.
        // Never throws. NotPremium = HTTP 403.
        public async Task<MailActionResult> SendAsync(string to, string subject, string body, string? replyToUid = null, CancellationToken ct = default)
        {
            // Built outside the try; with camelCase naming the keys become to, subject, body and
            // replyToUid, and a null replyToUid is written as JSON null because no ignore-null
            // option is set.
            var payload = new MailSendBody
            {
                To = to,
                Subject = subject,
                Body = body,
                ReplyToUid = replyToUid,
            };
            // Serialized once into bytes, which become the request content below.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, _json);
            try
            {
                var req = _authBuilder(HttpMethod.Post, SendUrl);
                req.Content = new ByteArrayContent(bytes);
                // Content type is set explicitly because ByteArrayContent adds none on its own.
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                using var response = await _send(req, ct).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    CoreDiagnostics.Log(LogCategory, "Send: 403 not premium");
                    return new MailActionResult(false, true, null, TryExtractError(json));
                }
                if (!response.IsSuccessStatusCode)
                {
                    var msg = TryExtractError(json) ?? $"Server error: {(int)response.StatusCode}";
                    CoreDiagnostics.Log(LogCategory, $"Send failed: HTTP {(int)response.StatusCode}");
                    return new MailActionResult(false, false, null, msg);
                }

                MailSendWire? wire;
                // A parse failure on a 2xx is tolerated: the send already succeeded, so only the
                // returned message id is lost.
                try { wire = JsonSerializer.Deserialize<MailSendWire>(json, _json); }
                catch { wire = null; }
                return new MailActionResult(true, false, wire?.MessageId, null);
            }
            catch (CloudAuthUnavailableException ex)
            {
                CoreDiagnostics.Log(LogCategory, "Send: " + ex.Message);
                return new MailActionResult(false, false, null, ex.Message);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "Send error: " + ex.GetType().Name);
                return new MailActionResult(false, false, null, "Connection error: " + ex.GetType().Name);
            }
        }

        // ---- plumbing ----

        private static readonly JsonSerializerOptions _json = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        // Pulls a human message out of a non-2xx body: accept "error" then "message", else null so callers fall through.
        private static string? TryExtractError(string? json)
        {
            // A null or empty body yields null, so callers use their "Server error: N" fallback.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // A root that is an array, string or number carries no named field, so the result
                // is null.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                // "error" wins over "message", and a field that is not a string is skipped, e.g.
                // {"error":5,"message":"x"} gives "x".
                if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                    return err.GetString();
                if (doc.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                    return msg.GetString();
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Wire classes mirror the server JSON and are matched case-insensitively through _json;
        /// any omitted field keeps its type default.
        /// </summary>
        private sealed class MailAddressWire
        {
            public string? Address { get; set; }
            public string? Status { get; set; }
        }
        private sealed class MailMessageWire
        {
            public string? Uid { get; set; }
            public string? From { get; set; }
            public string? FromName { get; set; }
            public string? Subject { get; set; }
            public string? Preview { get; set; }
            public DateTime? DateUtc { get; set; }
            /// <summary>
            /// Non-nullable, so an omitted field reads as false rather than unknown.
            /// </summary>
            public bool Seen { get; set; }
            public bool HasAttachments { get; set; }
            public DateTime? DeleteAfterUtc { get; set; }
            public int? RetentionDaysLeft { get; set; }
        }
        private sealed class MailReadWire
        {
            public string? Uid { get; set; }
            public string? From { get; set; }
            public string? FromName { get; set; }
            public string? To { get; set; }
            public string? Subject { get; set; }
            public DateTime? DateUtc { get; set; }
            public bool Seen { get; set; }
            public DateTime? DeleteAfterUtc { get; set; }
            public int? RetentionDaysLeft { get; set; }
            public string? Body { get; set; }
            /// <summary>
            /// Null when omitted; ReadAsync replaces it with an empty list.
            /// </summary>
            public List<MailAttachmentWire>? Attachments { get; set; }
        }
        private sealed class MailAttachmentWire
        {
            public int Index { get; set; }
            public string? FileName { get; set; }
            public string? ContentType { get; set; }
            public long Size { get; set; }
        }
        private sealed class MailStoreAttachmentWire
        {
            /// <summary>
            /// Defaults to Guid.Empty when absent, which StoreAttachmentAsync treats as a failed
            /// store.
            /// </summary>
            public Guid MediaId { get; set; }
            public string? FileName { get; set; }
            public string? ContentType { get; set; }
            public long Size { get; set; }
        }
        /// <summary>
        /// Request body for send; the three required fields default to empty strings so the payload
        /// never writes them as null.
        /// </summary>
        private sealed class MailSendBody
        {
            public string To { get; set; } = string.Empty;
            public string Subject { get; set; } = string.Empty;
            public string Body { get; set; } = string.Empty;
            public string? ReplyToUid { get; set; }
        }
        private sealed class MailSendWire
        {
            /// <summary>
            /// Optional id of the sent message; null when the server omits it or the body fails to
            /// parse.
            /// </summary>
            public string? MessageId { get; set; }
        }
    }
}

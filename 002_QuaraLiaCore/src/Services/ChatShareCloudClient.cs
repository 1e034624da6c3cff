/*
 * Wraps the chat-sharing HTTP endpoints: creating a share, listing outgoing and incoming shares,
 * and deleting one by id. Each public call builds its request through the injected auth builder
 * and sends it through the injected transport. Each one turns the outcome into a result record
 * instead of throwing, so HTTP failures, malformed bodies and transport exceptions come back as a
 * false success flag with a message. Response bodies are read as text first, so the error
 * extractor and the deserializer can both use them. Grants are read into a loose wire shape whose
 * mode and status are then mapped to enums, with fixed fallbacks.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Services
{
    public sealed partial class ChatShareCloudClient
    {
        /// <summary>
        /// Prefix passed to every diagnostics log call in this class, so share-related entries can
        /// be filtered together.
        /// </summary>
        private const string LogCategory = "SHARE";

        /// <summary>
        /// Takes the HTTP method and absolute URL and returns a request ready to send; the callers
        /// here only add content to it, never headers beyond content type.
        /// </summary>
        private readonly Func<HttpMethod, string, HttpRequestMessage> _authBuilder;
        /// <summary>
        /// Transport seam; the responses it returns are disposed by the callers through using
        /// declarations.
        /// </summary>
        private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;
        /// <summary>
        /// Stored without any trailing slash, so the URL helpers below can append paths that start
        /// with a slash.
        /// </summary>
        private readonly string _baseUrl;

        // Dependency-injected seams (auth builder + transport + base URL).
        public ChatShareCloudClient(
            Func<HttpMethod, string, HttpRequestMessage> authBuilder,
            Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
            string baseUrl)
        {
            _authBuilder = authBuilder;
            _send        = send;
            // TrimEnd removes every trailing slash, so a base of "a/b//" becomes "a/b" and the
            // share URL becomes "a/b/share" rather than "a/b///share". A null base URL throws
            // here.
            _baseUrl     = baseUrl.TrimEnd('/');
        }

        // Production: reuse the shared CloudAuthService.Http.
        public ChatShareCloudClient(CloudAuthService auth)
            : this(auth.CreateAuthenticatedRequest,
                   (req, ct) => CloudAuthService.Http.SendAsync(req, ct),
                   "https://cloud.chatapp.example/api")
        {
        }

        private string ShareUrl => _baseUrl + "/share";
        private string OutgoingUrl => _baseUrl + "/share/outgoing";
        private string IncomingUrl => _baseUrl + "/share/incoming";
        /// <summary>
        /// The id is formatted straight into the path, so 42 gives ".../share/42"; negative ids are
        /// not rejected here.
        /// </summary>
        private string ShareByIdUrl(int id) => $"{_baseUrl}/share/{id}";

        // owner -> POST /share
        public async Task<ShareCreateResult> CreateAsync(
            string chatId, string recipientEmail, ShareMode mode,
            CancellationToken ct = default)
        {
            // Mode is sent as the enum's name, such as "Read"; a value outside the enum would
            // serialize as its number text instead.
            var body = new CreateShareBody
            {
                ChatId = chatId,
                RecipientEmail = recipientEmail,
                Mode = mode.ToString()
            };

            // Serialized before the try block, so a serialization failure propagates to the caller
            // instead of becoming a failed result.
            var bodyBytes = JsonSerializer.SerializeToUtf8Bytes(body, _json);
            try
            {
                // Built inside the try so that an auth failure raised while building the request
                // is caught by the CloudAuthUnavailableException handler below.
                var request = _authBuilder(HttpMethod.Post, ShareUrl);
                request.Content = new ByteArrayContent(bodyBytes);
                request.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/json");

                using var response = await _send(request, ct).ConfigureAwait(false);
                var text = await response.Content
                    .ReadAsStringAsync(ct).ConfigureAwait(false);

                // On a non-success status, a server-supplied error string is preferred; an empty
                // or non-JSON body falls back to the numeric code, for example "Server error:
                // 404".
                if (!response.IsSuccessStatusCode)
                {
                    var svrErr = TryExtractError(text)
                        ?? $"Server error: {(int)response.StatusCode}";
                    CoreDiagnostics.Log(LogCategory,
                        $"Create failed: HTTP {(int)response.StatusCode}");
                    return new ShareCreateResult(false, null, svrErr);
                }

                // Parsing is wrapped separately so a bad body on a success status is reported as
                // malformed rather than as a connection error.
                ShareGrantWire? wire;
                try
                {
                    wire = JsonSerializer.Deserialize<ShareGrantWire>(text, _json);
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log(LogCategory, "Create parse error: " + ex.GetType().Name);
                    return new ShareCreateResult(false, null, "Malformed share response.");
                }

                // A literal "null" body deserializes to null without throwing, so it is treated
                // the same as unparseable JSON.
                if (wire == null)
                    return new ShareCreateResult(false, null, "Malformed share response.");

                // Success carries the mapped grant and a null error; every failure path carries a
                // null grant and a message.
                return new ShareCreateResult(true, ToGrant(wire), null);
            }
            catch (CloudAuthUnavailableException ex)
            {
                // Only this exception's own message reaches the caller; other exceptions expose
                // just their type name.
                CoreDiagnostics.Log(LogCategory, "Create: " + ex.GetType().Name);
                return new ShareCreateResult(false, null, ex.Message);
            }
            catch (Exception ex)
            {
                // Cancellation through ct is caught here as well, so it returns a failed result
                // naming the cancellation exception type instead of propagating.
                CoreDiagnostics.Log(LogCategory, "Create error: " + ex.GetType().Name);
                return new ShareCreateResult(false, null, "Connection error: " + ex.GetType().Name);
            }
        }

        // owner -> GET /share/outgoing
        public Task<ShareListResult> ListOutgoingAsync(CancellationToken ct = default)
            => ListAsync(OutgoingUrl, "ListOutgoing", ct);

        // grantee -> GET /share/incoming
        public Task<ShareListResult> ListIncomingAsync(CancellationToken ct = default)
            => ListAsync(IncomingUrl, "ListIncoming", ct);

        /// <summary>
        /// Shared by both list endpoints; op only labels log lines. Failure results always carry an
        /// empty array, never null, so callers can enumerate grants without a null check.
        /// </summary>
        private async Task<ShareListResult> ListAsync(string url, string op, CancellationToken ct)
        {
            try
            {
                var request = _authBuilder(HttpMethod.Get, url);
                using var response = await _send(request, ct).ConfigureAwait(false);
                var text = await response.Content
                    .ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    var svrErr = TryExtractError(text)
                        ?? $"Server error: {(int)response.StatusCode}";
                    CoreDiagnostics.Log(LogCategory,
                        $"{op} failed: HTTP {(int)response.StatusCode}");
                    // The logged op text, such as "ListIncoming failed: HTTP 500", distinguishes
                    // the two list calls in diagnostics.
                    return new ShareListResult(false, Array.Empty<ShareGrant>(), svrErr);
                }

                List<ShareGrantWire>? wire;
                try
                {
                    // An empty body on a success status throws inside the deserializer and is
                    // reported as malformed, while a "null" body yields null and is handled below.
                    wire = JsonSerializer.Deserialize<List<ShareGrantWire>>(text, _json);
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log(LogCategory, op + " parse error: " + ex.GetType().Name);
                    return new ShareListResult(false, Array.Empty<ShareGrant>(), "Malformed list response.");
                }

                // A null list is treated as no shares, so a "null" body gives success with zero
                // grants rather than an error.
                var grants = (wire ?? new List<ShareGrantWire>()).Select(ToGrant).ToList();
                return new ShareListResult(true, grants, null);
            }
            catch (CloudAuthUnavailableException ex)
            {
                CoreDiagnostics.Log(LogCategory, op + ": " + ex.GetType().Name);
                return new ShareListResult(false, Array.Empty<ShareGrant>(), ex.Message);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, op + " error: " + ex.GetType().Name);
                return new ShareListResult(false, Array.Empty<ShareGrant>(), "Connection error: " + ex.GetType().Name);
            }
        }

        // owner OR grantee -> DELETE /share/{id}
        public async Task<ShareActionResult> RevokeAsync(int id, CancellationToken ct = default)
        {
            try
            {
                // The same DELETE route serves both sides of a share; the client does not check
                // which side the caller is on.
                var request = _authBuilder(HttpMethod.Delete, ShareByIdUrl(id));
                using var response = await _send(request, ct).ConfigureAwait(false);
                var text = await response.Content
                    .ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    var svrErr = TryExtractError(text)
                        ?? $"Server error: {(int)response.StatusCode}";
                    CoreDiagnostics.Log(LogCategory,
                        $"Revoke failed: HTTP {(int)response.StatusCode}");
                    return new ShareActionResult(false, svrErr);
                }

                // The response body is ignored on success; only the status code decides the
                // outcome.
                return new ShareActionResult(true, null);
            }
            catch (CloudAuthUnavailableException ex)
            {
                CoreDiagnostics.Log(LogCategory, "Revoke: " + ex.GetType().Name);
                return new ShareActionResult(false, ex.Message);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "Revoke error: " + ex.GetType().Name);
                return new ShareActionResult(false, "Connection error: " + ex.GetType().Name);
            }
        }

        // ---------------------------------------------------------------
        // Wire mapping
        // ---------------------------------------------------------------

        private static ShareGrant ToGrant(ShareGrantWire w)
        {
            // Tolerate BOTH the numeric enum and its string name.
            return new ShareGrant(
                Id: w.Id,
                ChatId: w.ChatId,
                Mode: ParseMode(w.Mode),
                Status: ParseStatus(w.Status),
                CreatedAt: w.CreatedAt,
                RevokedAt: w.RevokedAt,
                Title: w.Title,
                RecipientEmail: w.RecipientEmail,
                OwnerEmail: w.OwnerEmail,
                CopiedChatId: w.CopiedChatId);
        }

        /// <summary>
        /// Accepts either the member name, case-insensitively, or its integer value, and falls back
        /// to Read for anything else. That includes a missing property, whose default JsonElement
        /// has kind Undefined.
        /// </summary>
        private static ShareMode ParseMode(JsonElement el)
        {
            if (el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                // Enum.TryParse also accepts numeric text, so "7" parses to 7. The IsDefined check
                // then rejects it if 7 is not a declared member, and Read is returned.
                if (Enum.TryParse<ShareMode>(s, ignoreCase: true, out var byName)
                    && Enum.IsDefined(typeof(ShareMode), byName))
                    return byName;
                return ShareMode.Read;
            }

            // TryGetInt32 fails for non-integers such as 1.5 and for values outside the int range,
            // so those also fall through to Read.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var num)
                && Enum.IsDefined(typeof(ShareMode), num))
                return (ShareMode)num;

            return ShareMode.Read;
        }

        /// <summary>
        /// Same rules as ParseMode, but unknown, missing or undefined values default to Active.
        /// </summary>
        private static ShareStatus ParseStatus(JsonElement el)
        {
            if (el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                if (Enum.TryParse<ShareStatus>(s, ignoreCase: true, out var byName)
                    && Enum.IsDefined(typeof(ShareStatus), byName))
                    return byName;
                return ShareStatus.Active;
            }

            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var num)
                && Enum.IsDefined(typeof(ShareStatus), num))
                return (ShareStatus)num;

            return ShareStatus.Active;
        }

        /// <summary>
        /// Returns null for empty text, invalid JSON, or a root that is not an object. If both are
        /// present as strings, "error" wins over "message": {"error":"x","message":"y"} gives "x".
        /// </summary>
        private static string? TryExtractError(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                // A property that exists but is not a string, such as {"error":42}, is skipped,
                // and the "message" property is tried next.
                if (doc.RootElement.TryGetProperty("error", out var err)
                    && err.ValueKind == JsonValueKind.String)
                    return err.GetString();
                if (doc.RootElement.TryGetProperty("message", out var msg)
                    && msg.ValueKind == JsonValueKind.String)
                    return msg.GetString();
            }
            catch
            {
                // not JSON
            }
            return null;
        }

        // ---------------------------------------------------------------
        // DTOs
        // ---------------------------------------------------------------

        internal sealed class CreateShareBody
        {
            /// <summary>
            /// Defaults keep the serialized body from containing nulls when a property is never
            /// set.
            /// </summary>
            public string ChatId { get; set; } = string.Empty;
            public string RecipientEmail { get; set; } = string.Empty;
            public string Mode { get; set; } = string.Empty;
        }

        // Enum fields are JsonElement so we tolerate either the int or the
        // string name without depending on JsonStringEnumConverter.
        internal sealed class ShareGrantWire
        {
            public int Id { get; set; }
            public string? ChatId { get; set; }
            /// <summary>
            /// JsonElement keeps the raw token, so either a number or a string deserializes without
            /// error and the interpretation is deferred to ParseMode and ParseStatus.
            /// </summary>
            public JsonElement Mode { get; set; }
            public JsonElement Status { get; set; }
            /// <summary>
            /// Nullable so that a missing timestamp stays null instead of DateTime.MinValue;
            /// RevokedAt is the one that is likely to be absent.
            /// </summary>
            public DateTime? CreatedAt { get; set; }
            public DateTime? RevokedAt { get; set; }

            /// <summary>
            /// Remaining fields are optional and copied through unchanged; which of them the server
            /// fills may depend on whether the list is incoming or outgoing.
            /// </summary>
            public string? Title { get; set; }
            public string? RecipientEmail { get; set; }
            public string? OwnerEmail { get; set; }
            public string? CopiedChatId { get; set; }
        }
        // ---------------------------------------------------------------
        // JSON options
        // ---------------------------------------------------------------

        private static readonly JsonSerializerOptions _json = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            TypeInfoResolver = ShareJsonContext.Default
        };
    }
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services
{
    /// <summary>
    /// Cloud client for feedback reports: the authenticated
    /// <c>POST /feedback/report</c> submit, the authenticated
    /// <c>GET /feedback/my-updates</c> own-report feed, and a
    /// <see cref="IsSignedInAsync"/> convenience. Sign-in-gated (no HTTP without a fresh
    /// access token); the feed is paged with a <c>(resolved_at, request_id)</c> keyset cursor
    /// sent as query params. Reports are sent with <c>source="agent"</c>.
    /// </summary>
    public sealed class FeedbackReportService
    {
        private const string LogCategory = "FEEDBACK";
        private const int MaxPages = 50;
        private const int ServerPageSize = 200;

        private readonly Func<CancellationToken, Task<string?>> _ensureFreshToken;
        private readonly Func<HttpMethod, string, HttpRequestMessage> _authBuilder;
        private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;
        /// <summary>The signed-in user's email, used when the report carries none.</summary>
        private readonly Func<string?> _userEmail;
        private readonly string _baseUrl;

        /// <param name="baseUrl">Cloud API base (no trailing slash).</param>
        public FeedbackReportService(
            Func<CancellationToken, Task<string?>> ensureFreshToken,
            Func<HttpMethod, string, HttpRequestMessage> authBuilder,
            Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
            Func<string?> userEmail,
            string baseUrl)
        {
            _ensureFreshToken = ensureFreshToken;
            _authBuilder = authBuilder;
            _send = send;
            _userEmail = userEmail;
            // All trailing slashes are trimmed so the appended paths never contain "//".
            _baseUrl = baseUrl.TrimEnd('/');
        }

        /// <summary>Production wiring over the shared <see cref="CloudAuthService"/>.</summary>
        public FeedbackReportService(CloudAuthService auth)
            : this(
                ct => auth.EnsureFreshTokenAsync(ct),
                (m, p) => auth.CreateAuthenticatedRequest(m, p),
                (req, ct) => CloudAuthService.Http.SendAsync(req, ct),
                () => auth.UserEmail,
                "https://cloud.example/api")
        {
        }

        private string ReportUrl => _baseUrl + "/feedback/report";

        private string MyUpdatesUrl((DateTime Timestamp, int Id)? cursor)
        {
            if (!cursor.HasValue) return _baseUrl + "/feedback/my-updates";
            // ToUniversalTime treats an Unspecified kind as local time. The "O" format keeps full
            // precision, so the server gets back exactly the stamp it sent. Escaping protects the
            // colons and any '+' offset, which a query string would otherwise turn into a space.
            var t = Uri.EscapeDataString(cursor.Value.Timestamp.ToUniversalTime().ToString("O"));
            return $"{_baseUrl}/feedback/my-updates?since={t}&since_id={cursor.Value.Id}";
        }

        // ── write: submit a report ──────────────────────────────────────────

        /// <summary>
        /// Submit a report and return the server's verdict. When there is no session, or on
        /// any HTTP, parse or transport failure, this returns null so the caller can fall
        /// back to another channel.
        /// </summary>
        public async Task<FeedbackReportResult?> SubmitReportAsync(FeedbackReport report, CancellationToken ct = default)
        {
            var fresh = await _ensureFreshToken(ct).ConfigureAwait(false);
            if (fresh == null)
            {
                CoreDiagnostics.Log(LogCategory, "SubmitReport: signed out — deferring to anonymous fallback");
                return null; // no session at all → anonymous fallback
            }

            // Only null fields are filled in here. An empty string from the caller is sent as-is.
            report = report with
            {
                AppVersion = report.AppVersion ?? StampAppVersion(),
                Os = report.Os ?? System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                Email = report.Email ?? _userEmail(),
            };

            try
            {
                HttpRequestMessage req;
                // A failure while building the request is reported as "no session" rather than as
                // a transport error. The outer catch would also take it, but with a different log
                // line.
                try { req = _authBuilder(HttpMethod.Post, ReportUrl); }
                catch (CloudAuthUnavailableException)
                {
                    // Token could vanish between EnsureFreshToken and the request build.
                    CoreDiagnostics.Log(LogCategory, "SubmitReport: no session at request build — deferring to fallback");
                    return null;
                }

                var wire = new FeedbackReportRequestWire
                {
                    Kind = MapKind(report.Kind),
                    Title = report.Title,
                    Description = report.Description,
                    Benefit = report.Benefit,
                    ProductArea = report.Area,
                    AppVersion = report.AppVersion,
                    OsPlatform = report.Os,
                    ClientReportId = report.ClientReportId,
                    Source = FeedbackSource.Agent,
                    Email = report.Email,
                };
                // ByteArrayContent carries no content type by default, so the header is set right
                // after the content is attached.
                req.Content = new ByteArrayContent(
                    JsonSerializer.SerializeToUtf8Bytes(wire, _submitJson));
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                using var resp = await _send(req, ct).ConfigureAwait(false);
                // The body is read before the status check so a failed response can still yield
                // its "error" text for the log.
                var rawJson = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var serverMsg = TryExtractError(rawJson) ?? $"Server error: {(int)resp.StatusCode}";
                    CoreDiagnostics.Log(LogCategory,
                        $"SubmitReport failed: HTTP {(int)resp.StatusCode} ({serverMsg}) — deferring to fallback");
                    return null; // HTTP failure → anonymous fallback
                }

                FeedbackReportResultWire? dto;
                try { dto = JsonSerializer.Deserialize<FeedbackReportResultWire>(rawJson, _json); }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log(LogCategory, "SubmitReport parse error: " + ex.GetType().Name);
                    return null; // parse error → anonymous fallback
                }

                // A literal "null" body deserializes to a null dto. That still counts as success,
                // with IssueId null, Status "new", and Duplicate and Verified false.
                var duplicate = dto?.Duplicate ?? false;
                return new FeedbackReportResult(
                    IssueId: dto?.Id.ToString(),
                    Status: duplicate ? "duplicate" : "new",
                    Duplicate: duplicate,
                    Verified: dto?.Verified ?? false);
            }
            catch (CloudAuthUnavailableException)
            {
                // Session vanished after EnsureFreshToken (sign-out mid-request).
                CoreDiagnostics.Log(LogCategory, "SubmitReport: session expired mid-send — deferring to fallback");
                return null;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, $"SubmitReport error: {ex.GetType().Name} — deferring to fallback");
                return null; // transport error → anonymous fallback
            }
        }
        /// <summary>
        /// Through _submitJson these are sent as "problem", "suggestion" and "agent".
        /// </summary>
        private enum FeedbackKind { Problem, Suggestion }
        private enum FeedbackSource { Human, Agent }

        /// <summary>True when cloud sign-in is active (a fresh access token is
        /// returned). Any failure reads as "not signed in".</summary>
        public async Task<bool> IsSignedInAsync(CancellationToken ct = default)
        {
            // Every exception reads as signed out, including cancellation.
            try { return await _ensureFreshToken(ct).ConfigureAwait(false) != null; }
            catch { return false; }
        }

        // ── read: my shipped feedback ───────────────────────────────────────

        /// <summary>
        /// The signed-in user's own resolved feedback. Signed out yields an empty list.
        /// Pages with the <c>(resolved_at, request_id)</c> keyset until a short page, a
        /// tail row without <c>resolved_at</c>, or the page cap; a missing route, server
        /// error, parse error or transport failure stops with whatever was gathered. Rows
        /// without a title fall back to their group title.
        /// </summary>
        public async Task<IReadOnlyList<FeedbackMyReport>> GetMyReportsAsync(CancellationToken ct = default)
        {
            if (await _ensureFreshToken(ct).ConfigureAwait(false) == null)
                return Array.Empty<FeedbackMyReport>();

            var all = new List<FeedbackMyReport>();
            (DateTime Timestamp, int Id)? cursor = null;
            try
            {
                // At most 50 × 200 = 10,000 rows are gathered in one call. Anything beyond that is
                // dropped.
                for (var page = 0; page < MaxPages; page++)
                {
                    HttpRequestMessage req;
                    try
                    {
                        req = _authBuilder(HttpMethod.Get, MyUpdatesUrl(cursor));
                    }
                    catch (CloudAuthUnavailableException)
                    {
                        // Token vanished between the resolve above and the request build.
                        return all;
                    }

                    using var resp = await _send(req, ct).ConfigureAwait(false);
                    // A 404 stops quietly without a log entry. Other non-success codes are logged
                    // before stopping.
                    if (resp.StatusCode == HttpStatusCode.NotFound) return all; // route not deployed
                    if (!resp.IsSuccessStatusCode)
                    {
                        CoreDiagnostics.Log(LogCategory,
                            $"GetMyReports: HTTP {(int)resp.StatusCode} — stopping");
                        return all;
                    }

                    var rawJson = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    List<FeedbackMyUpdateRowWire>? dtos;
                    try { dtos = JsonSerializer.Deserialize<List<FeedbackMyUpdateRowWire>>(rawJson, _json); }
                    catch (Exception ex)
                    {
                        CoreDiagnostics.Log(LogCategory, "GetMyReports parse error: " + ex.GetType().Name + " — stopping");
                        return all;
                    }

                    var raw = dtos?.Count ?? 0;
                    if (dtos != null)
                    {
                        foreach (var row in dtos)
                        {
                            // Title can still be null here when group_title is missing too.
                            var title = row.Title ?? row.GroupTitle;
                            // D10 zero-pads the id so stamps with the same time sort by text: id
                            // 42 becomes "0000000042". A missing ResolvedAt formats as empty,
                            // giving "|0000000042".
                            var stamp = $"{row.ResolvedAt:O}|{row.RequestId:D10}";
                            all.Add(new FeedbackMyReport(row.RequestId.ToString(), title, "shipped", row.ResolvedInVersion, row.ResolvedAt, stamp));
                        }
                    }

                    // Short page (or an unstampable tail row) ends the pass.
                    if (raw < ServerPageSize) return all;
                    // The null-forgiving operator holds because raw can only reach 200 when dtos
                    // is non-null.
                    var last = dtos![raw - 1];
                    // A tail row without resolved_at cannot seed the keyset, so paging stops
                    // rather than guessing a position.
                    if (last.ResolvedAt is not DateTime lastAt) return all; // tail with no keyset field yet
                    // The next request resumes after this (resolved_at, request_id) pair, so it
                    // must come from the last row on the page.
                    cursor = (lastAt, last.RequestId);

                    // Local safety cap.
                    if (page == MaxPages - 1)
                        CoreDiagnostics.Log(LogCategory,
                            $"GetMyReports: reached {MaxPages}-page cap with {all.Count} rows — dropping the tail");
                }
                return all;
            }
            catch (CloudAuthUnavailableException)
            {
                // Sign-out mid-pagination returns whatever was gathered so far.
                return all;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "GetMyReports error: " + ex.GetType().Name);
                return all;
            }
        }

        // ── helpers ─────────────────────────────────────────────────────────

        private static string StampAppVersion()
        {
            var v = System.Reflection.Assembly.GetEntryAssembly()?
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
                .InformationalVersion;
            // A missing entry assembly or attribute gives a null v. If Normalize returns null, the
            // report carries "unknown".
            return Mesh.HeadlessVersion.Normalize(v) ?? "unknown";
        }

        private static string? TryExtractError(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Only a string-valued top-level "error" property is used. Any other body shape,
                // or invalid JSON, falls back to the status code.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out var e)
                    && e.ValueKind == JsonValueKind.String)
                    return e.GetString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The result wire has no attributes, so this policy maps Id, Duplicate and Verified to id,
        /// duplicate and verified. The row wire's snake_case attribute names take precedence over
        /// the policy.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        // explicit wire contract: property names from the attributes + camel-case string enums.
        private static readonly JsonSerializerOptions _submitJson = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        };

        // Any bug-like keyword in the free-text kind means "problem"; everything else,
        // including an empty kind, is a suggestion.
        private static FeedbackKind MapKind(string? kind)
        {
            if (string.IsNullOrWhiteSpace(kind)) return FeedbackKind.Suggestion;
            var lower = kind.ToLowerInvariant();
            // This is a substring test, not a whole-word one. "debug panel" matches "bug" and
            // "fewer errors please" matches "error", so both map to Problem. Lower-casing first
            // lets an ordinal compare act case-insensitively.
            foreach (var kw in new[] { "bug", "problem", "crash", "error", "defect", "fault", "broken", "regression" })
                if (lower.Contains(kw, StringComparison.Ordinal)) return FeedbackKind.Problem;
            return FeedbackKind.Suggestion;
        }

        /// <summary>
        /// Field names come only from the attributes, because _submitJson sets no naming policy.
        /// </summary>
        private sealed class FeedbackReportRequestWire
        {
            [JsonPropertyName("kind")] public FeedbackKind Kind { get; set; }
            [JsonPropertyName("title")] public string Title { get; set; } = "";
            [JsonPropertyName("description")] public string Description { get; set; } = "";
            [JsonPropertyName("benefit")] public string Benefit { get; set; } = "";
            [JsonPropertyName("product_area")] public string ProductArea { get; set; } = "";
            [JsonPropertyName("app_version")] public string? AppVersion { get; set; }
            [JsonPropertyName("os_platform")] public string? OsPlatform { get; set; }
            [JsonPropertyName("client_report_id")] public string? ClientReportId { get; set; }
            [JsonPropertyName("source")] public FeedbackSource Source { get; set; }
            [JsonPropertyName("email")] public string? Email { get; set; }
        }

        private sealed class FeedbackReportResultWire
        {
            public int Id { get; set; }
            public bool Duplicate { get; set; }
            public bool Verified { get; set; }
        }

        private sealed class FeedbackMyUpdateRowWire
        {
            [JsonPropertyName("request_id")] public int RequestId { get; set; }
            [JsonPropertyName("title")] public string? Title { get; set; }
            [JsonPropertyName("group_title")] public string? GroupTitle { get; set; }
            [JsonPropertyName("resolved_in_version")] public string? ResolvedInVersion { get; set; }
            /// <summary>
            /// This is nullable because a row may arrive unresolved. Such a row cannot serve as a
            /// cursor.
            /// </summary>
            [JsonPropertyName("resolved_at")] public DateTime? ResolvedAt { get; set; }
        }
    }
}

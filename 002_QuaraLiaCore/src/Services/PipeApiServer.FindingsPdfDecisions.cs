using System.Runtime.InteropServices;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Models;
using Microsoft.Extensions.FileSystemGlobbing;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    // ────────────────────────── findings.* ──────────────────────────

    /// <summary>Pipe method findings.list. Params: projectPath (optional — all tracked projects when absent), kind (optional —
    /// "buildWarning" or a leak signal kind; all kinds when absent), includeIgnored (optional — by default build-warning codes
    /// on the ignore list are filtered out). Each finding carries a URL-safe Id (URL-safe base64 of DedupKey for build
    /// warnings, of a composed key for leak signals).</summary>
    internal Task<object?> HandleFindingsList(JsonElement p)
    {
        // Storage must be configured even when kind asks only for leak findings.
        var store = _buildWarningStorage ?? throw new InvalidOperationException("BuildWarningStorageService not configured");
        var projectPath = ResolveFindingsProjectPath(p);
        var kind = GetString(p, "kind");
        var includeIgnored = GetNullableBool(p, "includeIgnored") == true;
        IReadOnlyList<string>? ignoredCodes = includeIgnored ? null : _ignoredBuildWarningCodes?.Invoke();

        var result = new List<object>();

        // Build-warning findings (persisted archive).
        if (kind == null || string.Equals(kind, "buildWarning", StringComparison.OrdinalIgnoreCase))
        {
            // With projectPath, only that project's archive is loaded, keyed by the path as given.
            // Without it, every stored project is loaded.
            IEnumerable<KeyValuePair<string, List<BuildWarningFinding>>> source = projectPath != null
                ? new[] { new KeyValuePair<string, List<BuildWarningFinding>>(projectPath, store.Load(projectPath)) }
                : store.LoadAll();
            foreach (var kv in source)
            {
                var projPath = kv.Key;
                foreach (var f in kv.Value)
                {
                    if (!includeIgnored && BuildWarningFilter.IsIgnored(f.Code, ignoredCodes))
                        continue;
                    result.Add(new
                    {
                        id = EncodeFindingId(f.DedupKey),
                        code = f.Code,
                        kind = "buildWarning",
                        projectName = f.ProjectName,
                        projectPath = projPath,
                        count = f.Count,
                        firstSeen = (DateTime?)f.FirstSeen,
                        lastSeen = (DateTime?)f.LastSeen,
                        hidden = f.Hidden,
                        preview = BuildFindingPreview(f.Text),
                    });
                }
            }
        }

        // Transient watchdog findings — no archive entry holds these.
        foreach (var f in _leakWatchdog?.CurrentFindings ?? Array.Empty<ResourceLeakFinding>())
        {
            if (f.Signal == ResourceLeakSignal.BuildWarning)
                continue; // build warnings are read from the archive above, with Code/Text/DedupKey intact
            // Leak rows are matched with PathsEqual, so separator and case differences still
            // match.
            if (projectPath != null && !PathsEqual(f.ProjectPath, projectPath))
                continue;
            var signalKind = SignalKind(f.Signal);
            if (kind != null && !string.Equals(kind, signalKind, StringComparison.OrdinalIgnoreCase))
                continue;
            // Leak rows are never persisted, so they always report count 1, no code, no dates, and
            // hidden false.
            result.Add(new
            {
                id = EncodeFindingId(LeakFindingKey(f)),
                code = "",
                kind = signalKind,
                projectName = f.ProjectName,
                projectPath = f.ProjectPath,
                count = 1,
                firstSeen = (DateTime?)null,
                lastSeen = (DateTime?)null,
                hidden = false,
                preview = BuildFindingPreview(f.Detail ?? f.OffendingPath ?? f.ProcessName ?? ""),
            });
        }

        return Task.FromResult<object?>(result.ToArray());
    }

    /// <summary>Pipe method findings.read. Params: id (required — from a findings.list row), projectPath (needed to find a
    /// build warning; optional for leak findings, where it narrows the lookup).</summary>
    internal Task<object?> HandleFindingsRead(JsonElement p)
    {
        var store = _buildWarningStorage ?? throw new InvalidOperationException("BuildWarningStorageService not configured");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var projectPath = ResolveFindingsProjectPath(p);
        var key = DecodeFindingId(id);

        // Build warnings are stored per project, so without projectPath only a leak finding can
        // match this id.
        var bw = projectPath == null ? null : store.Load(projectPath).FirstOrDefault(f => string.Equals(f.DedupKey, key, StringComparison.Ordinal));
        if (bw != null)
        {
            return Task.FromResult<object?>(new
            {
                id,
                kind = "buildWarning",
                code = bw.Code,
                projectName = bw.ProjectName,
                projectPath,
                count = bw.Count,
                firstSeen = bw.FirstSeen,
                lastSeen = bw.LastSeen,
                hidden = bw.Hidden,
                preview = bw.Text,
                fullText = bw.Text,
                url = bw.Url,
            });
        }

        // A leak id resolves only while the watchdog still reports a finding whose signal, paths,
        // pid and detail are all identical. Any change to one of them yields a different key.
        var leak = (_leakWatchdog?.CurrentFindings ?? Array.Empty<ResourceLeakFinding>())
            .FirstOrDefault(f => f.Signal != ResourceLeakSignal.BuildWarning
                                 && (projectPath == null || PathsEqual(f.ProjectPath, projectPath))
                                 && string.Equals(LeakFindingKey(f), key, StringComparison.Ordinal));
        if (leak != null)
        {
            return Task.FromResult<object?>(new
            {
                id,
                kind = SignalKind(leak.Signal),
                code = "",
                projectName = leak.ProjectName,
                projectPath = leak.ProjectPath,
                count = 1,
                hidden = false,
                preview = leak.Detail,
                fullText = leak.Detail ?? leak.OffendingPath ?? "",
                url = (string?)null,
                path = leak.OffendingPath,
                pid = leak.Pid,
                processName = leak.ProcessName,
            });
        }

        // Without projectPath a build warning can't be found, so the message points the caller to
        // the path findings.list returned.
        throw new ArgumentException(projectPath == null
            ? $"Finding '{id}' not found — pass the projectPath findings.list returned for this row to read a build warning"
            : $"Finding '{id}' not found for project '{projectPath}'");
    }

    /// <summary>Pipe method findings.mark. Required params: id (from findings.list), and hidden (or accepted — hidden wins
    /// when both are given). Optional: projectPath. Only persisted rows (build-warning archive entries) are mutable;
    /// transient leak findings have no persistence, so marking them errors.</summary>
    internal Task<object?> HandleFindingsMark(JsonElement p)
    {
        var store = _buildWarningStorage ?? throw new InvalidOperationException("BuildWarningStorageService not configured");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var projectPath = ResolveFindingsProjectPath(p);
        // hidden is read first; accepted is consulted only when hidden yields null.
        var hiddenParam = GetNullableBool(p, "hidden") ?? GetNullableBool(p, "accepted")
            ?? throw new ArgumentException("hidden (or accepted) is required and must be a boolean");
        var hidden = hiddenParam;
        var key = DecodeFindingId(id);

        var entry = projectPath == null ? null : store.Load(projectPath).FirstOrDefault(f => string.Equals(f.DedupKey, key, StringComparison.Ordinal));
        if (entry == null)
        {
            // Transient watchdog findings carry no archive entry and therefore cannot be marked — surface a clear
            // error rather than pretending the mark applied. A row never seen in the archive and absent from the watchdog list
            // errors the same way (unknown id), just with a more specific reason for the known-transient case.
            var watchdog = _leakWatchdog;  // volatile read once
            // This check ignores projectPath. A transient id still gets the specific "cannot mark"
            // error when the caller passed a non-matching project.
            var isTransient = (watchdog?.CurrentFindings ?? Array.Empty<ResourceLeakFinding>())
                .Any(f => f.Signal != ResourceLeakSignal.BuildWarning && string.Equals(LeakFindingKey(f), key, StringComparison.Ordinal));
            if (isTransient)
                throw new ArgumentException("Cannot mark a transient leak finding — only persistent build warnings can be hidden/accepted");

            throw new ArgumentException(projectPath == null
                ? $"Build warning '{id}' not found — pass the projectPath findings.list returned for this row"
                : $"Build warning '{id}' not found for project '{projectPath}'");
        }

        // projectPath is non-null here, because entry can only be found when projectPath was
        // given.
        store.SetHidden(projectPath!, key, hidden);
        // Re-reads the entry so the reply reflects what was stored. If the row is gone after the
        // write, it falls back to the pre-mark entry and the requested flag.
        var updated = store.Load(projectPath!).FirstOrDefault(f => string.Equals(f.DedupKey, key, StringComparison.Ordinal));
        var finding = updated ?? entry;
        return Task.FromResult<object?>(new
        {
            id,
            kind = "buildWarning",
            code = finding.Code,
            projectName = finding.ProjectName,
            projectPath,
            count = finding.Count,
            hidden = updated?.Hidden ?? hidden,
        });
    }

    // Watchdog-only key for a leak finding, fields joined with U+0001. Never persisted, so its exact shape only
    // needs to round-trip through EncodeFindingId/DecodeFindingId within one process's lifetime.
    private static string LeakFindingKey(ResourceLeakFinding f)
        => string.Join('\u0001',
            "leak",
            f.Signal.ToString(),
            f.ProjectPath,
            f.OffendingPath ?? "",
            f.Pid?.ToString() ?? "",
            f.Detail ?? "");

    private static string SignalKind(ResourceLeakSignal s)
    {
        var name = s.ToString();
        // Lower-cases the first letter so the BuildWarning enum name would read "buildWarning",
        // the same spelling used for archive rows. The length check guards name[0] on an empty
        // name.
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    private static string BuildFindingPreview(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        var flat = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // One Replace pass halves a run of spaces rather than collapsing it (four spaces become
        // two), so it repeats until no double space remains. Tabs are left as they are.
        while (flat.Contains("  "))
            flat = flat.Replace("  ", " ");
        // 157 chars plus "..." keeps a truncated preview at exactly 160.
        return flat.Length > 160 ? flat[..157] + "..." : flat;
    }

    /// <summary>
    /// URL-safe base64: '+' becomes '-', '/' becomes '_', and trailing '=' is dropped.
    /// DecodeFindingId reverses exactly these three steps, so any change here must be mirrored
    /// there.
    /// </summary>
    private static string EncodeFindingId(string rawKey)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(rawKey))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string DecodeFindingId(string id)
    {
        try
        {
            var s = id.Replace('-', '+').Replace('_', '/');
            // Restores the padding that EncodeFindingId trims. A length of 2 mod 4 needs "==", 3
            // needs "=", and 0 needs none. For example, the key "ab" encodes to "YWI=", is sent as
            // "YWI", and gets one "=" back here. A length of 1 mod 4 is never valid base64, so
            // FromBase64String throws and the catch below reports it as a malformed id.
            s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }
        catch (FormatException)
        {
            throw new ArgumentException($"Malformed finding id: '{id}'");
        }
    }

    /// <summary>
    /// Trailing '/' or '\' is ignored and case doesn't matter, so "C:\Proj\" equals "c:\proj". A
    /// null path compares as empty.
    /// </summary>
    private static bool PathsEqual(string a, string b)
        => string.Equals((a ?? "").TrimEnd('/', '\\'), (b ?? "").TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);

    // ────────────────────────── pdf.* ──────────────────────────

    /// <summary>pipe-API <c>pdf.info</c>: extract-on-demand (if not already cached/mid-extraction) and return the sidecar's
    /// page count, text-layer presence, graphics pages, and the sidecar/outline file paths.</summary>
    internal async Task<object?> HandlePdfInfo(JsonElement p)
    {
        var svc = _pdfSidecar ?? throw new InvalidOperationException("PdfSidecarService not configured");
        var path = GetString(p, "path") ?? throw new ArgumentException("path is required");
        // A null result covers an unreadable file as well as a failed or timed-out extraction.
        var info = await svc.EnsureExtractedAsync(path)
            ?? throw new ArgumentException($"Could not extract PDF '{Path.GetFileName(path)}' — not a readable PDF, or extraction failed/timed out");
        return new
        {
            path,
            pageCount = info.PageCount,
            hasTextLayer = info.HasTextLayer,
            graphicsPages = info.GraphicsPages,
            sidecarPath = info.SidecarPath,
            outlinePath = info.OutlinePath,
        };
    }

    /// <summary>pipe-API <c>pdf.text</c>: extract-on-demand, then slice the sidecar by <c>pages</c> (1-based singles/ranges,
    /// e.g. "3", "12-18", "3,9-14"), bounded at 50 pages / 200_000 chars (an outcome message naming the exceeded ceiling
    /// is returned instead of text). An absent <c>pages</c> returns only the sidecar path and the document page count — the
    /// ask is "don't force whole-document reads".</summary>
    internal async Task<object?> HandlePdfText(JsonElement p)
    {
        var svc = _pdfSidecar ?? throw new InvalidOperationException("PdfSidecarService not configured");
        var path = GetString(p, "path") ?? throw new ArgumentException("path is required");
        var info = await svc.EnsureExtractedAsync(path)
            ?? throw new ArgumentException($"Could not extract PDF '{Path.GetFileName(path)}' — not a readable PDF, or extraction failed/timed out");

        var pagesSpec = GetString(p, "pages");
        if (string.IsNullOrWhiteSpace(pagesSpec))
        {
            return new
            {
                path,
                sidecarPath = info.SidecarPath,
                pageCount = info.PageCount,
                hint = "No page range given — grep the sidecar to find content, then re-request pdf.text with a bounded \"pages\" range (e.g. \"12-18\").",
            };
        }

        var pages = ParsePageRange(pagesSpec, info.PageCount);
        // This is reached only for a non-blank spec. A blank or absent spec returned the hint
        // above.
        if (pages.Count == 0)
            throw new ArgumentException($"No pages in range '{pagesSpec}' fall within the document's {info.PageCount} page(s)");
        // The page ceiling is checked before the sidecar is read. The char ceiling can only be
        // checked after slicing. Both return a normal result carrying an outcome message, not an
        // error.
        if (pages.Count > PdfTextMaxPages)
        {
            return new
            {
                path,
                sidecarPath = info.SidecarPath,
                pageCount = info.PageCount,
                requestedPageCount = pages.Count,
                outcome = $"Requested {pages.Count} pages exceeds the {PdfTextMaxPages}-page ceiling — "
                          + "narrow the range, or read the sidecar directly.",
            };
        }

        // Pull only the requested pages' sections out of the sidecar — never hand the whole file's worth of content to
        // the caller if it asked for a sliver.
        var text = await Task.Run(() => ReadPageSlices(info.SidecarPath, pages));
        if (text.Length > PdfTextMaxChars)
        {
            return new
            {
                path,
                sidecarPath = info.SidecarPath,
                pageCount = info.PageCount,
                requestedPageCount = pages.Count,
                outcome = $"Requested slice is {text.Length} chars, over the {PdfTextMaxChars}-char ceiling — "
                          + "narrow the range, or read the sidecar directly.",
            };
        }

        return new
        {
            path,
            sidecarPath = info.SidecarPath,
            pageCount = info.PageCount,
            pages = pages.ToArray(),
            text,
        };
    }

    /// <summary>Parses "1"/"3,9"/"12-18"/"3,9-14" into a sorted, de-duplicated list of in-range 1-based page numbers.</summary>
    internal static List<int> ParsePageRange(string spec, int pageCount)
    {
        // The SortedSet de-duplicates and orders the pages, so "9,3,3-4" yields [3, 4, 9] whatever
        // order the spec used.
        var set = new SortedSet<int>();
        foreach (var raw in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = raw.IndexOf('-');
            if (dash < 0)
            {
                if (int.TryParse(raw, out var single) && single >= 1 && single <= pageCount)
                    set.Add(single);
            }
            else
            {
                var a = raw[..dash].Trim();
                var b = raw[(dash + 1)..].Trim();
                if (int.TryParse(a, out var lo) && int.TryParse(b, out var hi))
                {
                    // A reversed range like "18-12" is read as "12-18". "0-3" becomes 1..3. Parts
                    // that don't parse, including "-5" (empty left side), are dropped without
                    // error.
                    if (lo > hi) (lo, hi) = (hi, lo);
                    lo = Math.Max(1, lo);
                    hi = Math.Min(pageCount, hi);
                    // Clamping to 1..pageCount bounds this loop by the document size, whatever the
                    // request says. "1-2000000000" on a 40-page file adds only 40 pages, and a
                    // range lying wholly past the end leaves lo > hi, so it adds nothing.
                    for (var n = lo; n <= hi; n++)
                        set.Add(n);
                }
            }
        }
        return set.ToList();
    }

    /// <summary>Reads the page sections for the given 1-based page numbers out of a full sidecar text, in the order of
    /// <paramref name="pages"/>.</summary>
    private static string ReadPageSlices(string sidecarPath, IReadOnlyList<int> pages)
    {
        var content = File.ReadAllText(sidecarPath);
        var matches = PdfSidecarService.PageMarkerRegex.Matches(content);
        var sectionByPage = new Dictionary<int, (int Start, int End)>(matches.Count);
        for (var i = 0; i < matches.Count; i++)
        {
            var m = matches[i];
            // When a page number has more than one marker, only the first one counts. Markers
            // whose number doesn't parse are skipped.
            if (!int.TryParse(m.Groups[1].Value, out var page) || sectionByPage.ContainsKey(page))
                continue;
            // A section runs from its own marker to the next marker of any page, or to the end of
            // file. The returned text therefore includes each page's marker line.
            var end = i + 1 < matches.Count ? matches[i + 1].Index : content.Length;
            sectionByPage[page] = (m.Index, end);
        }

        var sb = new StringBuilder();
        foreach (var page in pages)
        {
            // Requested pages with no marker in the sidecar are skipped, so the text can hold
            // fewer sections than the pages array lists.
            if (!sectionByPage.TryGetValue(page, out var span))
                continue;
            var section = content[span.Start..span.End];
            sb.Append(section);
            // Keeps each following page's marker at the start of its own line when a section
            // doesn't end in a newline.
            if (section.Length > 0 && section[^1] != '\n')
                sb.Append('\n');
        }
        return sb.ToString();
    }

    // ────────────────────────── Team Feedback ──────────────────────────

    /// <summary>Pipe method team.feedback. Params: projectPath (optional), unreadOnly (optional).</summary>
    private Task<object?> HandleTeamFeedback(JsonElement p)
    {
        var teamFeedback = _teamFeedback;
        if (teamFeedback == null)
            return Task.FromResult<object?>(Array.Empty<object>());

        var projectPath = GetString(p, "projectPath");
        if (!string.IsNullOrEmpty(projectPath))
            projectPath = ValidateProjectPath(projectPath);
        // Only a JSON true enables the filter. The string "true" or the number 1 counts as false.
        var unreadOnly = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("unreadOnly", out var ur)
                         && ur.ValueKind == JsonValueKind.True;

        var reports = teamFeedback.GetReports(projectPath, unreadOnly);
        return Task.FromResult<object?>(reports.Select(r => new
        {
            featureId = r.FeatureId,
            featureTitle = r.FeatureTitle,
            projectPath = r.ProjectPath,
            completedAt = r.CompletedAt,
            totalPhases = r.TotalPhases,
            successfulPhases = r.SuccessfulPhases,
            failedPhases = r.FailedPhases,
            totalReviewRounds = r.TotalReviewRounds,
            totalTestRounds = r.TotalTestRounds,
            durationMinutes = r.DurationMinutes,
            changedFilesCount = r.ChangedFilesCount,
            issues = r.Issues,
            isRead = r.IsRead,
            // Derived for old reports with no persisted Outcome.
            outcome = Services.TeamFeedbackService.EffectiveOutcome(r).ToString(),
        }).ToArray());
    }

    /// <summary>Pipe method team.feedback.markRead. Params: featureId (optional), projectPath (optional, marks all for project).</summary>
    private Task<object?> HandleTeamFeedbackMarkRead(JsonElement p)
    {
        var teamFeedback = _teamFeedback;
        if (teamFeedback == null)
            return Task.FromResult<object?>(new { ok = false });

        var featureId = GetString(p, "featureId");
        if (!string.IsNullOrEmpty(featureId))
        {
            // featureId takes precedence over projectPath. markedCount is 1 without checking that
            // such a report exists.
            teamFeedback.MarkRead([featureId]);
            return Task.FromResult<object?>(new { ok = true, markedCount = 1 });
        }

        var projectPath = GetString(p, "projectPath");
        if (string.IsNullOrEmpty(projectPath))
            throw new ArgumentException("featureId or projectPath is required");
        projectPath = ValidateProjectPath(projectPath);

        // Only unread reports are fetched, so markedCount counts reports that change state.
        var reports = teamFeedback.GetReports(projectPath, unreadOnly: true);
        var ids = reports.Select(r => r.FeatureId).ToList();
        teamFeedback.MarkRead(ids);

        return Task.FromResult<object?>(new { ok = true, markedCount = ids.Count });
    }

    // ────────────────────────── Feedback Report ──────────────────────────

    /// <summary>Pipe method feedback.myReports. Returns per-item cursor SHA for efficient polling.</summary>
    internal async Task<object?> HandleFeedbackMyReports(JsonElement p)
    {
        var svc = _feedbackReport;
        // With no report service, the call returns an empty list rather than failing.
        if (svc == null) return Array.Empty<object>();

        var reports = await svc.GetMyReportsAsync().ConfigureAwait(false);
        return reports.Select(r => new
        {
            id              = r.Id,
            title           = r.Title,
            status          = r.Status,
            shippedInVersion = r.ShippedInVersion,
            resolvedAt      = r.ResolvedAt,
            cursor          = r.Cursor,
        }).ToArray();
    }

    // ────────────────────────── Decision Log + Providers ──────────────────────────

    /// <summary>Pipe method decision.log: store a decision checkpoint tied to <c>chatId</c>. Params: chatId,
    /// decision (≤500), reason (optional, ≤300), ttlDays (1..365, default 30), tags[] (optional, ≤5), projectPath
    /// (optional — resolved from the session's WorkingDirectory when absent, so a checkpoint never silently lands under the
    /// wrong store).</summary>
    internal async Task<object?> HandleDecisionLog(JsonElement p)
    {
        var chatId = GetString(p, "chatId") ?? throw new ArgumentException("chatId is required");
        var decision = GetString(p, "decision") ?? throw new ArgumentException("decision is required");
        // Length counts UTF-16 code units.
        if (decision.Length > 500)
            throw new ArgumentException("decision exceeds 500 chars");
        var reason = GetString(p, "reason");
        if (reason != null && reason.Length > 300)
            throw new ArgumentException("reason exceeds 300 chars");
        // Out-of-range values are clamped, not rejected: 0 becomes 1 and 1000 becomes 365.
        var ttlDays = Math.Clamp(GetInt(p, "ttlDays", 30), 1, 365);

        List<string> tags = [];
        if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("tags", out var tagsEl) && tagsEl.ValueKind == JsonValueKind.Array)
            foreach (var t in tagsEl.EnumerateArray())
            {
                // Non-string tags are skipped. The cap counts kept tags, so up to five strings are
                // taken and the rest are dropped silently.
                if (t.ValueKind == JsonValueKind.String && t.GetString() is { } ts)
                    tags.Add(ts);
                if (tags.Count >= 5)
                    break;
            }

        var projectPath = GetString(p, "projectPath");
        if (string.IsNullOrEmpty(projectPath))
        {
            ProjectScope scope;
            // Resolution failures are rethrown as ArgumentException with the original exception
            // kept as the inner one.
            try { scope = await ResolveProjectScope(p, false, true); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OperationCanceledException)
            {
                throw new ArgumentException("Cannot resolve projectPath for decision — provide projectPath explicitly or ensure chatId maps to an active session", ex);
            }
            if (!scope.IsResolved)
            {
                // The checks run in order: a daemon host reports its own reason, a missing
                // dispatcher is a server-side error, and anything else means no WorkingDirectory.
                if (scope.DaemonHost)
                    throw new ArgumentException(scope.Reason);
                if (scope.DispatcherUnavailable)
                    throw new InvalidOperationException("Application dispatcher not available");
                throw new ArgumentException("Cannot resolve projectPath for decision — session has no WorkingDirectory; provide projectPath explicitly");
            }
            projectPath = scope.WorkingDirectory!;
        }
        else
        {
            projectPath = ValidateProjectPath(projectPath);
        }

        // The service is checked only after projectPath is resolved, so resolution errors surface
        // first.
        var svc = _decisionLog ?? throw new InvalidOperationException("DecisionLogService not configured");
        var entry = svc.AddEntry(projectPath, chatId, decision, reason, tags, ttlDays);
        // A null entry means nothing was written.
        if (entry == null)
            throw new InvalidOperationException("Decision NOT recorded — the decision log could not be read or written (see DECISION_LOG diagnostics); retry");
        return new { entryId = entry.Id, decision = entry.Decision, createdAt = entry.CreatedAt, expiresAt = entry.ExpiresAt };
    }

    /// <summary>Pipe method decision.search: substring search across <b>every</b> tracked project's active decision log (or one project). Params: query, projectPath (optional), includeArchived (optional).</summary>
    internal Task<object?> HandleDecisionSearch(JsonElement p)
    {
        var query = GetString(p, "query") ?? throw new ArgumentException("query is required");
        var projectPath = GetString(p, "projectPath");
        if (!string.IsNullOrEmpty(projectPath))
            projectPath = ValidateProjectPath(projectPath);
        // As with unreadOnly, only a JSON true includes archived entries.
        var includeArchived = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("includeArchived", out var arch)
                              && arch.ValueKind == JsonValueKind.True;

        var svc = _decisionLog ?? throw new InvalidOperationException("DecisionLogService not configured");
        var results = svc.Search(query, projectPath, includeArchived);
        return Task.FromResult<object?>(results.Select(d => new
        {
            entryId = d.Id,
            decision = d.Decision,
            reason = d.Reason,
            tags = d.Tags,
            createdAt = d.CreatedAt,
            expiresAt = d.ExpiresAt,
            archived = d.IsArchived,
            chatId = d.ChatId,
        }).ToArray());
    }

    /// <summary>Pipe method decision.list: full decision.log dump for a project (or all tracked projects when no projectPath).
    /// Params: projectPath, includeArchived (optional).</summary>
    internal Task<object?> HandleDecisionList(JsonElement p)
    {
        var projectPath = GetString(p, "projectPath");
        if (!string.IsNullOrEmpty(projectPath))
            projectPath = ValidateProjectPath(projectPath);
        var includeArchived = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("includeArchived", out var arch)
                              && arch.ValueKind == JsonValueKind.True;

        var svc = _decisionLog ?? throw new InvalidOperationException("DecisionLogService not configured");
        var entries = svc.ListActive(projectPath, includeArchived);
        // active = non-archived only, even in the includeArchived:true path where ListActive returns live + archived
        // entries in one list — "active" in counts always means "not archived".
        return Task.FromResult<object?>(new
        {
            active = entries.Count(d => !d.IsArchived),
            archived = entries.Count(d => d.IsArchived),
            entries = entries.Select(d => new
            {
                entryId = d.Id,
                decision = d.Decision,
                reason = d.Reason,
                tags = d.Tags,
                createdAt = d.CreatedAt,
                expiresAt = d.ExpiresAt,
                archived = d.IsArchived,
            }).ToArray(),
        });
    }

    /// <summary>Pipe method providers.list — the registry backing the /provider client command</summary>
    internal Task<object?> HandleProvidersList(JsonElement p)
    {
        var svc = _providerRegistry ?? throw new InvalidOperationException("OpenAiProviderRegistry not configured");
        return Task.FromResult<object?>(new { providers = svc.GetAll().Select(MapProvider).ToArray() });
    }
}

/*
 * Serves pipe requests for experience analysis and maintenance, vector search, hit tracking, stats
 * reading, tag search and task creation. Each handler checks its JSON parameters and uses the UI
 * dispatcher to resolve the session, either to trigger an action or to read its working directory.
 * File and search work then runs after the await, and the blocking file work runs on the thread
 * pool through Task.Run. The hit-tracking writes and the stats reader share one SemaphoreSlim per
 * normalized _stats.json path, kept in _statsLocks. Writes go through a read-modify-write cycle
 * finished by a temp file and a move.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Named pipe server exposing QuaraLia state as a JSON RPC API.
/// Uses IUiDispatcher for all UI-thread access — no WPF dependency.
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// Requires summary, at most 5000 chars, and defaults taskType to "general". It hands them with
    /// errorCount to the resolved session on the UI thread. The reply says "started" once the
    /// dispatched call returns and carries nothing produced by the analysis.
    /// </summary>
    private async Task<object?> HandleExperienceAnalyze(JsonElement p)
    {
        var summary = GetString(p, "summary")
            ?? throw new ArgumentException("summary (string) is required");
        if (summary.Length > 5000)
            throw new ArgumentException("summary exceeds 5000 chars");
        var errorCount = GetInt(p, "errorCount");
        var taskType = GetString(p, "taskType") ?? "general";

        // The field is copied to a local so that the null and availability check and the
        // InvokeAsync call use the same instance.
        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        await dispatcher.InvokeAsync(() =>
        {
            // Session resolution and the trigger both run inside the dispatched delegate, on the
            // UI thread.
            ResolveSession(p).TriggerPostAnalysis(summary, errorCount, taskType);
        });

        return new { status = "started", message = "Post-analysis SubChat launched" };
    }

    private async Task<object?> HandleExperienceMaintain(JsonElement p)
    {
        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // TriggerMaintenance's string is returned as status unchanged. The switch only picks a
        // readable message, so a code it does not know, for example "busy", still comes back with
        // the message "Unexpected maintenance response: busy".
        var result = await dispatcher.InvokeAsync(() =>
            ResolveSession(p).TriggerMaintenance());

        string message = result switch
        {
            "started" => "Experience maintenance SubChat launched",
            "no_workdir" => "Working directory not set — open a project first",
            "no_claude" => "Claude CLI not found — check Health Check settings",
            "rate_limited" => "Maintenance rate-limited (5min cooldown)",
            _ => "Unexpected maintenance response: " + result,
        };

        return new { status = result, message };
    }

    private async Task<object?> HandleVectorSearch(JsonElement p)
    {
        var query = GetString(p, "query")
            ?? throw new ArgumentException("query (string) is required");
        if (query.Length > 1000)
            throw new ArgumentException("query exceeds 1000 chars");

        // topK is forced into 1..20, so 0 becomes 1 and 50 becomes 20.
        var topK = GetInt(p, "topK", 5);
        if (topK < 1) topK = 1;
        if (topK > 20) topK = 20;

        // Only these four values pass. Anything else, including a different casing such as
        // "Knowledge", is rejected.
        var sourceType = GetString(p, "sourceType") ?? "experience";
        if (sourceType is not ("experience" or "experience_neg" or "knowledge" or "all"))
            throw new ArgumentException($"Invalid sourceType: {sourceType}");

        // minSimilarity is read only when the property is a number that fits a float, and it is
        // clamped to 0..1, so 1.5 becomes 1. With the default 0, only results with negative
        // similarity are filtered out.
        var minSimilarity = 0f;
        if (p.TryGetProperty("minSimilarity", out var msEl) && msEl.TryGetSingle(out var ms))
            minSimilarity = Math.Clamp(ms, 0f, 1f);

        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // Only the session's VectorMemory and WorkingDirectory are read on the UI thread. Indexing
        // and searching happen after the await, off the dispatcher.
        var (vm, wd) = await dispatcher.InvokeAsync(() =>
        {
            var session = ResolveSession(p);
            return (session.VectorMemory, session.WorkingDirectory);
        });

        if (vm is null || !vm.IsAvailable)
            throw new InvalidOperationException("Vector memory not available");
        if (string.IsNullOrEmpty(wd))
            throw new InvalidOperationException("No working directory");

        // Index cases before searching if source includes experience cases
        if (sourceType is "experience" or "all")
            vm.IndexExperienceCases(wd);

        // "all" becomes a null filter, and every other value is passed to Search as it is. Since
        // indexing above runs only for "experience" and "all", the "experience_neg" and
        // "knowledge" searches skip it.
        var sourceFilter = sourceType == "all" ? null : sourceType;
        // The similarity filter applies after Search has already limited to topK, so fewer than
        // topK results can come back. Similarity is rounded to 4 places (0.876543 gives 0.8765),
        // and text over 200 chars is cut to 200 plus "...".
        var results = vm.Search(wd, query, topK, sourceFilter)
            .Where(r => r.Similarity >= minSimilarity)
            .Select(r => new
            {
                sourceId = r.SourceId,
                similarity = Math.Round(r.Similarity, 4),
                metadata = r.Metadata,
                text = r.Text?.Length > 200 ? r.Text[..200] + "..." : r.Text,
            })
            .ToList();

        return new { count = results.Count, results };
    }

    private async Task<object?> HandleExperienceTrackHit(JsonElement p)
    {
        var caseId = GetString(p, "caseId")
            ?? throw new ArgumentException("caseId (string) is required");
        // A malformed caseId is rejected here with an error, whereas UpdateStats itself would skip
        // it silently.
        if (!CaseIdRegex.IsMatch(caseId))
            throw new ArgumentException($"Invalid caseId format: {caseId}");

        // hitType defaults to "loaded", and ValidateHitType throws for anything but the three
        // allowed values.
        var hitType = GetString(p, "hitType") ?? "loaded";
        ValidateHitType(hitType);

        // variant: optional, ≤20 chars, alphanumeric+dash
        var variant = GetString(p, "variant");
        // variant is checked only when present. Length is tested first, so a string of 21 or more
        // chars fails before the regex runs.
        if (variant is not null && (variant.Length > 20 || !VariantRegex.IsMatch(variant)))
            throw new ArgumentException("variant must be ≤20 chars, alphanumeric/dash only");

        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        var wd = await dispatcher.InvokeAsync(() =>
            ResolveSession(p).WorkingDirectory);
        if (string.IsNullOrEmpty(wd))
            throw new InvalidOperationException("No working directory");

        // UpdateStats runs on the thread pool because it can block up to 10 s on the lock and does
        // synchronous file IO. The reply is "ok" once it returns, including when it gave up on the
        // lock and only logged a timeout.
        var statsPath = Path.Combine(wd, "memory", "experience", "_stats.json");
        await Task.Run(() => UpdateStats(statsPath, caseId, hitType, variant));

        return new { status = "ok", caseId, hitType, variant };
    }

    private async Task<object?> HandleExperienceGetStats(JsonElement p)
    {
        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        var wd = await dispatcher.InvokeAsync(() =>
            ResolveSession(p).WorkingDirectory);
        if (string.IsNullOrEmpty(wd))
            throw new InvalidOperationException("No working directory");

        var statsPath = Path.Combine(wd, "memory", "experience", "_stats.json");

        return await Task.Run(() =>
        {
            // The lock key is normalized exactly as in UpdateStatsInternal, so this reader and the
            // writers share one semaphore for a file whether it is named relatively or absolutely.
            var fullPath = Path.GetFullPath(statsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var sem = _statsLocks.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
            try
            {
                // A timeout returns empty stats instead of throwing. This return comes before the
                // inner try, so no Release runs for a semaphore that was never acquired.
                if (!sem.Wait(TimeSpan.FromSeconds(10)))
                    return new { stats = (object)new Dictionary<string, object>() };

                string json;
                try
                {
                    // A missing file also gives empty stats. Returning from inside the try still
                    // runs the finally, so the semaphore is released.
                    if (!File.Exists(statsPath))
                        return new { stats = (object)new Dictionary<string, object>() };
                    // If ReadAllText throws an IOException, the finally releases the semaphore
                    // before the outer catch turns it into empty stats.
                    json = File.ReadAllText(statsPath);
                }
                finally
                {
                    sem.Release();
                }

                // Parse + clone outside the semaphore — minimize lock hold time.
                using var doc = JsonDocument.Parse(json);
                // The root is cloned because doc is disposed when this scope ends, and the
                // returned element must outlive it.
                var root = doc.RootElement;
                return new { stats = (object)root.Clone() };
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // Only JSON and IO failures are logged and turned into empty stats. Other
                // exception types leave the Task.Run and reach the awaiting caller.
                CoreDiagnostics.Log("EXPERIENCE_STATS", $"Failed to read _stats.json: {ex.Message}");
                return new { stats = (object)new Dictionary<string, object>() };
            }
        });
    }

    /// <summary>
    /// Search experience cases by tag in _index.json.
    /// Static so tests can exercise the filesystem logic directly.
    /// </summary>
    public static object? SearchExperienceByTag(string indexPath, string tag, int limit)
    {
        // Every failure comes back as empty matches plus a reason instead of an exception. The
        // FileNotFoundException catch covers a file removed between the existence check and the
        // read.
        if (!File.Exists(indexPath))
            return new { matches = Array.Empty<object>(), reason = "index_not_found" };

        string json;
        try { json = File.ReadAllText(indexPath); }
        catch (FileNotFoundException) { return new { matches = Array.Empty<object>(), reason = "index_not_found" }; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new { matches = Array.Empty<object>(), reason = "io_error" }; }

        // doc is declared outside the using so that a parse failure can return before any disposal
        // scope is entered.
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { return new { matches = Array.Empty<object>(), reason = "parse_error" }; }

        using (doc)
        {
            // The index must be a JSON array of entries. An object or scalar root is reported as
            // parse_error too.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return new { matches = Array.Empty<object>(), reason = "parse_error" };

            var matches = new List<(string Sort, object Item)>();
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                // Entries whose tags are missing or are not an array can never match and are
                // skipped.
                if (!entry.TryGetProperty("tags", out var tagsEl) || tagsEl.ValueKind != JsonValueKind.Array)
                    continue;
                var hit = false;
                // The match is ordinal and case-insensitive, so "Build" matches "build". The loop
                // stops at the first match.
                foreach (var tagEl in tagsEl.EnumerateArray())
                {
                    if (tagEl.ValueKind == JsonValueKind.String &&
                        string.Equals(tagEl.GetString(), tag, StringComparison.OrdinalIgnoreCase))
                    {
                        hit = true;
                        break;
                    }
                }
                if (!hit) continue;

                // otherTags holds every string tag of the entry, including the one that matched.
                // Non-string tags are dropped.
                var otherTags = tagsEl.EnumerateArray()
                    .Where(t => t.ValueKind == JsonValueKind.String)
                    .Select(t => t.GetString()!)
                    .ToArray();

                // The entry's date string serves as the sort key, and a missing date gives "".
                var sort = entry.TryGetProperty("date", out var dateEl) ? (dateEl.GetString() ?? "") : "";
                matches.Add((sort, new
                {
                    id = entry.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "") : "",
                    file = entry.TryGetProperty("file", out var fileEl) ? (fileEl.GetString() ?? "") : "",
                    tags = otherTags,
                    severity = entry.TryGetProperty("severity", out var sevEl) ? (sevEl.GetString() ?? "") : "",
                    trigger = entry.TryGetProperty("trigger", out var trgEl) ? (trgEl.GetString() ?? "") : "",
                    summary = entry.TryGetProperty("summary", out var sumEl) ? (sumEl.GetString() ?? "") : "",
                    date = sort,
                    scope = entry.TryGetProperty("scope", out var scpEl) ? (scpEl.GetString() ?? "") : "",
                }));
            }

            // Matches are sorted by the date string in descending ordinal order before
            // Take(limit). ISO-style dates therefore come newest first, undated entries ("") come
            // last, and equal dates keep their index order.
            return new
            {
                matches = matches
                    .OrderByDescending(m => m.Sort, StringComparer.Ordinal)
                    .Take(limit)
                    .Select(m => m.Item)
                    .ToArray(),
            };
        }
    }

    private async Task<object?> HandleExperienceSearchByTag(JsonElement p)
    {
        var tag = GetString(p, "tag")
            ?? throw new ArgumentException("tag (string) is required");
        if (string.IsNullOrWhiteSpace(tag))
            throw new ArgumentException("tag must be non-empty");

        // limit is clamped to 1..200, so 500 becomes 200 and 0 becomes 1.
        var limit = GetInt(p, "limit", MaxContextEntries);
        limit = Math.Clamp(limit, 1, 200);

        // Unlike the other handlers, a missing or unavailable dispatcher is not an error here. wd
        // simply stays null, and the reply carries the no_working_directory reason.
        string? wd = null;
        var ui = _uiDispatcher;
        if (ui is not null && ui.IsAvailable)
        {
            try
            {
                // ArgumentException and InvalidOperationException from resolving the session are
                // swallowed so that the fallback below can still run.
                wd = await ui.InvokeAsync(() => ResolveSession(p).WorkingDirectory);
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }

            if (string.IsNullOrEmpty(wd))
            {
                try
                {
                    // The fallback takes the working directory of the tab host's active chat
                    // session. Any null along the chain leaves wd null.
                    wd = await ui.InvokeAsync(() => _tabHostProvider?.Invoke()?.ActiveChatSession?.WorkingDirectory);
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
        }

        // A missing directory gives a normal reply with a reason, not an error.
        if (string.IsNullOrEmpty(wd))
            return new { matches = Array.Empty<object>(), reason = "no_working_directory" };

        // _index.json lives in memory/experience/ (matching HandleExperienceTrackHit's statsPath).
        var indexPath = Path.Combine(wd, "memory", "experience", "_index.json");

        // The file read and parse run on the thread pool through the static search used by tests.
        return await Task.Run(() => SearchExperienceByTag(indexPath, tag, limit));
    }

    // ── Stats file management ────────────────────────────────────────

    /// <summary>
    /// Record hits for multiple recalled cases in one read-modify-write cycle.
    /// Avoids lost updates from concurrent single-case updates.
    /// </summary>
    public static void UpdateStatsBatch(string statsPath, IEnumerable<string> caseIds, string hitType)
    {
        // hitType is validated before any id is looked at. Ids that fail CaseIdRegex are dropped
        // silently, so three ids with one bad one record two hits in a single locked write. No
        // variant is recorded for batch updates.
        ValidateHitType(hitType);
        var validIds = caseIds.Where(id => CaseIdRegex.IsMatch(id)).ToList();
        // With no valid ids, no lock is taken and no file is touched.
        if (validIds.Count == 0) return;
        UpdateStatsInternal(statsPath, validIds.Select(id => (id, hitType, (string?)null)).ToList());
    }

    /// <summary>
    /// Record a cross-agent hit (loaded/applied/succeeded) for a case.
    /// Thread-safe via per-path SemaphoreSlim.
    /// </summary>
    public static void UpdateStats(string statsPath, string caseId, string hitType, string? variant = null)
    {
        ValidateHitType(hitType);
        // Unlike the pipe handler, an invalid caseId here returns quietly without an error.
        if (!CaseIdRegex.IsMatch(caseId)) return;
        UpdateStatsInternal(statsPath, [(caseId, hitType, variant)]);
    }

    private static void ValidateHitType(string hitType)
    {
        // The match is case-sensitive, so "Loaded" is rejected.
        if (hitType is not ("loaded" or "applied" or "succeeded"))
            throw new ArgumentException($"Invalid hitType: {hitType}. Use: loaded, applied, succeeded");
    }

    private static void UpdateStatsInternal(string statsPath, IReadOnlyList<(string caseId, string hitType, string? variant)> updates)
    {
        // Resolve to full path for reliable locking across different path representations
        var fullPath = Path.GetFullPath(statsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // One SemaphoreSlim(1,1) per normalized path in the shared static _statsLocks serializes
        // read-modify-write cycles on the same file.
        var sem = _statsLocks.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
        // A 10 s timeout drops the whole batch, logging it without throwing.
        if (!sem.Wait(TimeSpan.FromSeconds(10)))
        {
            CoreDiagnostics.Log("EXPERIENCE_STATS", $"Timeout waiting for stats lock on {fullPath}");
            return;
        }

        try
        {
            // A missing file leaves raw null, and the stats start empty; the write below then
            // creates the file with only this batch's cases. An unreadable file drops the batch.
            string? raw = null;
            if (File.Exists(statsPath))
            {
                // A read IOException drops the batch. The outer finally still releases the
                // semaphore.
                try { raw = File.ReadAllText(statsPath); }
                catch (IOException ex)
                {
                    CoreDiagnostics.Log("EXPERIENCE_STATS", $"Failed to read _stats.json: {ex.Message}");
                    return;
                }
            }

            // Entries are cloned into this dictionary because the parsed document is disposed when
            // the using ends.
            var stats = new Dictionary<string, JsonElement>();
            if (raw is not null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        stats[prop.Name] = prop.Value.Clone();
                }
                catch (JsonException ex)
                {
                    // The parse fails before any entry is copied, so stats stays empty, and the
                    // write below replaces the corrupt file with only this batch's cases.
                    CoreDiagnostics.Log("EXPERIENCE_STATS", $"Corrupt _stats.json — resetting: {ex.Message}");
                }
            }

            // One ISO 8601 round-trip timestamp is shared by every update in the batch.
            var timestamp = DateTime.UtcNow.ToString("o");

            // Each update reads its case from stats and writes it back before the next update, so
            // a case listed twice accumulates. For example, two "loaded" hits for one id add 2.
            foreach (var (caseId, hitType, variant) in updates)
            {
                int loaded = 0, applied = 0, succeeded = 0;
                string? lastLoaded = null;
                var variants = new Dictionary<string, (int Applied, int Succeeded)>();

                if (stats.TryGetValue(caseId, out var existing))
                {
                    // Counters are taken only when stored as integers. A missing or non-integer
                    // value restarts at 0.
                    if (existing.TryGetProperty("loaded", out var l) && l.TryGetInt32(out var lv))
                        loaded = lv;
                    if (existing.TryGetProperty("applied", out var a) && a.TryGetInt32(out var av))
                        applied = av;
                    if (existing.TryGetProperty("succeeded", out var s) && s.TryGetInt32(out var sv))
                        succeeded = sv;
                    if (existing.TryGetProperty("lastLoaded", out var ll))
                        lastLoaded = ll.GetString();

                    // Preserve existing variants
                    if (existing.TryGetProperty("variants", out var varrEl) && varrEl.ValueKind == JsonValueKind.Object)
                    {
                        // Existing variants are carried over, keeping only their integer applied
                        // and succeeded counts.
                        foreach (var vp in varrEl.EnumerateObject())
                        {
                            int vApplied = 0, vSucceeded = 0;
                            if (vp.Value.TryGetProperty("applied", out var va) && va.TryGetInt32(out var vai))
                                vApplied = vai;
                            if (vp.Value.TryGetProperty("succeeded", out var vs) && vs.TryGetInt32(out var vsi))
                                vSucceeded = vsi;
                            variants[vp.Name] = (vApplied, vSucceeded);
                        }
                    }
                }

                // Example: an existing entry with loaded 3 and applied 1 gets an "applied" hit
                // with variant "v2". It becomes applied 2, with v2 at applied 1 and succeeded 0.
                // "loaded" ignores any variant.
                switch (hitType)
                {
                    case "loaded":
                        loaded++;
                        // lastLoaded moves only on a "loaded" hit.
                        lastLoaded = timestamp;
                        break;
                    case "applied":
                        applied++;
                        // Track per-variant stats under "variants" key
                        if (variant is not null)
                        {
                            var (va, vs) = variants.GetValueOrDefault(variant, (0, 0));
                            variants[variant] = (va + 1, vs);
                        }
                        break;
                    case "succeeded":
                        succeeded++;
                        if (variant is not null)
                        {
                            var (va, vs) = variants.GetValueOrDefault(variant, (0, 0));
                            variants[variant] = (va, vs + 1);
                        }
                        break;
                }

                // Build variants sub-object
                var variantsObj = variants.ToDictionary(
                    kv => kv.Key,
                    kv => (object)new { applied = kv.Value.Applied, succeeded = kv.Value.Succeeded });

                // The case entry is replaced by these five fields, so any other stored property is
                // dropped. lastLoaded falls back to the batch timestamp when the case was never
                // loaded.
                stats[caseId] = JsonSerializer.SerializeToElement(new
                {
                    loaded,
                    applied,
                    succeeded,
                    lastLoaded = lastLoaded ?? timestamp,
                    variants = variantsObj,
                }, QuaraLia.Core.Infrastructure.JsonDefaults.Options);
            }

            var outputJson = JsonSerializer.Serialize(stats, QuaraLia.Core.Infrastructure.JsonDefaults.Options);
            var dir = Path.GetDirectoryName(statsPath)!;
            // Creates memory/experience if it is absent, so the first write succeeds.
            Directory.CreateDirectory(dir);

            // Atomic write: temp file + rename to prevent corruption on crash
            var tmpPath = Path.Combine(dir, $".iml-stats-{Guid.NewGuid():N}.tmp");
            try
            {
                // The temp file sits in the target directory under a unique GUID name, so the Move
                // stays within the same directory.
                File.WriteAllText(tmpPath, outputJson, Encoding.UTF8);
                try
                {
                    // overwrite: true replaces the existing stats file in one move.
                    File.Move(tmpPath, statsPath, overwrite: true);
                }
                catch (IOException) when (File.Exists(tmpPath))
                {
                    // Retry once on IOException — file may be locked by antivirus/sync service
                    Thread.Sleep(100);
                    // This retry runs only while the temp file still exists. If it also fails, the
                    // exception propagates after the temp file is deleted and the semaphore is
                    // released.
                    File.Move(tmpPath, statsPath, overwrite: true);
                }
            }
            finally
            {
                // Clean up temp file on any failure
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); }
                catch { /* best-effort cleanup */ }
            }
        }
        finally
        {
            // This runs on every path after the lock was acquired, including the early return
            // after a failed read.
            sem.Release();
        }
    }

    private async Task<object?> HandleTaskCreate(JsonElement p)
    {
        // The task service must be configured before anything else is checked. Then the dispatcher
        // must be available, then title must be present.
        var svc = _taskSpec
            ?? throw new InvalidOperationException("TaskSpecService not configured");
        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        var title = GetString(p, "title") ?? throw new ArgumentException("title is required");
        var goal = GetString(p, "goal");

        // The session lookup, CreateTask with its configuration callback, and the session refresh
        // all run on the UI thread.
        return await dispatcher.InvokeAsync<object?>(() =>
        {
            var session = ResolveSession(p);

            // Must have a chatId to bind the task
            var chatId = session.CurrentChatId
                ?? throw new ArgumentException("Session has no chatId");

            // The callback fills optional fields only when they are present. Array fields keep
            // only their string elements, so ["a", 1, "b"] gives ["a", "b"].
            var task = svc.CreateTask(chatId, title, goal, t =>
            {
                // Rich fields from JsonElement
                if (p.TryGetProperty("useCases", out var ucEl) && ucEl.ValueKind == JsonValueKind.Array)
                    t.UseCases = ucEl.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList();
                if (p.TryGetProperty("acceptanceCriteria", out var acEl) && acEl.ValueKind == JsonValueKind.Array)
                    t.AcceptanceCriteria = acEl.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList();
                if (p.TryGetProperty("checklist", out var clEl) && clEl.ValueKind == JsonValueKind.Array)
                    t.Checklist = clEl.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList();
                var contracts = GetString(p, "contracts");
                if (contracts is not null) t.Contracts = contracts;
                var specs = GetString(p, "specifications");
                if (specs is not null) t.Specifications = specs;
                var proto = GetString(p, "prototype");
                if (proto is not null) t.Prototype = proto;
                var proposal = GetString(p, "proposal");
                if (proposal is not null) t.Proposal = proposal;
                var plan = GetString(p, "plan");
                if (plan is not null) t.Plan = plan;
                var rawNotes = GetString(p, "notes");
                if (rawNotes is not null) t.Notes = rawNotes;
            });

            // Invalidate preamble so next message includes active task
            session.InvalidatePreamble();
            // Runs after InvalidatePreamble, once the new task exists.
            session.UpdateTaskIndicator();

            // The status enum name is lowercased for the reply.
            return new
            {
                taskId = task.Id,
                title = task.Title,
                status = task.Status.ToString().ToLowerInvariant(),
            };
        });
    }
}

/*
 * Serves the experience-memory requests: semantic vector search, hit tracking and stats reads for
 * experience cases, tag lookup over the experience index file, and task creation. Each handler
 * validates its JSON params, resolves the project working directory through the UI dispatcher or
 * the daemon project scope, then does blocking file work on the thread pool. Hit counts live in
 * memory/experience/_stats.json under the working directory. Every read and write of that file
 * takes a per-path SemaphoreSlim from the shared _statsLocks map, and writes go through a
 * read-modify-write loop that replaces the file from a temp file. Task creation runs natively in
 * daemon mode or inside a dispatcher call in GUI mode, with the same field initialisation in both.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// Semantic vector search over the project's experience and knowledge vectors.
    /// </summary>
    private async Task<object?> HandleVectorSearch(JsonElement p)
    {
        // ── Validate params ───────────────────────────────────────────────────
        var query = GetString(p, "query")
            ?? throw new ArgumentException("query (string) is required");

        // Over-long queries are rejected before any session lookup or vector work; Length counts
        // UTF-16 code units, not characters.
        if (query.Length > 1000)
            throw new ArgumentException("query exceeds 1000 chars");

        // topK defaults to 5 and is clamped to the range 1 to FeedbackReportDailyCap, so 0 or a
        // negative value becomes 1.
        var topK = GetInt(p, "topK", 5);
        if (topK < 1) topK = 1;
        if (topK > FeedbackReportDailyCap) topK = FeedbackReportDailyCap;

        // sourceType defaults to experience, and only the four listed values pass; any other
        // string throws.
        var sourceType = GetString(p, "sourceType") ?? "experience";
        if (sourceType != "experience" && sourceType != "experience_neg"
            && sourceType != "knowledge" && sourceType != "all")
            throw new ArgumentException($"Invalid sourceType: {sourceType}");

        // minSimilarity stays 0 when it is absent or not a float, so nothing is filtered out;
        // out-of-range values are clamped, e.g. 1.5 becomes 1 and -0.2 becomes 0.
        var minSimilarity = 0.0f;
        if (p.TryGetProperty("minSimilarity", out var minSimilarityProp) && minSimilarityProp.TryGetSingle(out var minSimilarityValue))
            minSimilarity = Math.Clamp(minSimilarityValue, 0f, 1f);

        // ── Fetch vector memory + working directory ───────────────────────────
        IVectorMemory vm;
        string? wd;
        // GUI mode resolves the session on the UI thread and returns both the vector memory and
        // the working directory in one dispatcher call.
        if (_uiDispatcher is { IsAvailable: true } uiD)
        {
            (vm, wd) = await uiD.InvokeAsync<(IVectorMemory, string?)>(() =>
            {
                var s = ResolveSession(p);
                return (s.VectorMemory, (string?)s.WorkingDirectory);
            });
        }
        else if (_vectorMemory != null)
        {
            // Daemon mode (no dispatcher): resolve the target project from the request.
            var scope = await ResolveProjectScope(p, false, false);
            // Daemon mode uses the shared vector memory; an unresolved scope leaves wd null, which
            // fails the working-directory check below.
            vm = _vectorMemory;
            wd = scope.IsResolved ? scope.WorkingDirectory : null;
        }
        else throw new InvalidOperationException("Application dispatcher not available");

        // Both checks run after either branch, so each mode fails the same way when memory or the
        // directory is missing.
        if (vm == null || !vm.IsAvailable)
            throw new InvalidOperationException("Vector memory not available");
        if (string.IsNullOrEmpty(wd))
            throw new InvalidOperationException("No working directory");

        // IndexExperienceCases is called before Search only for experience and all; experience_neg
        // and knowledge searches skip it.
        if (sourceType is "experience" or "all")
            vm.IndexExperienceCases(wd);

        // ── Execute search ────────────────────────────────────────────────────
        var sourceTypeFilter = sourceType == "all" ? null : sourceType;
        // all becomes a null filter. minSimilarity is applied after the topK results come back, so
        // fewer than topK can be returned. Similarity is rounded to 4 decimals, and a
        // 250-character text becomes a 203-character preview (200 plus "..."); null text stays
        // null.
        var results = vm.Search(wd, query, topK, sourceTypeFilter)
            .Where(r => r.Similarity >= minSimilarity)
            .Select(r => new
            {
                id = r.SourceId,
                similarity = Math.Round((double)r.Similarity, 4),
                metadata = r.Metadata,
                preview = r.Text?.Length > 200 ? r.Text[..200] + "..." : r.Text,
            })
            .ToList();

        // count is taken after the similarity filter, so it matches the returned list.
        return new
        {
            count = results.Count,
            results
        };
    }

    /// <summary>
    /// Increment hit counter for an experience case.
    /// Writes to memory/experience/_stats.json with per-path lock isolation.
    /// </summary>
    private async Task<object?> HandleExperienceTrackHit(JsonElement p)
    {
        var caseId = GetString(p, "caseId")
            ?? throw new ArgumentException("caseId (string) is required");
        // An invalid caseId throws here, while UpdateStats on its own would just return without
        // writing.
        if (!CaseIdRegex.IsMatch(caseId))
            throw new ArgumentException($"Invalid caseId format: {caseId}");

        // hitType defaults to loaded and must be loaded, applied or succeeded.
        var hitType = GetString(p, "hitType") ?? "loaded";
        ValidateHitType(hitType);

        var variant = GetString(p, "variant");
        // variant is optional; when given it must be at most 20 chars and match VariantRegex.
        if (variant != null && (variant.Length > 20 || !VariantRegex.IsMatch(variant)))
            throw new ArgumentException("variant must be ≤20 chars, alphanumeric/dash only");

        var scope = await ResolveProjectScope(p, false, true);
        // The error text depends on why the scope failed: the daemon's own reason, a missing
        // dispatcher, or no working directory.
        if (!scope.IsResolved)
            throw new InvalidOperationException(scope.DaemonHost ? scope.Reason!
                : scope.DispatcherUnavailable ? "Application dispatcher not available" : "No working directory");
        var wd = scope.WorkingDirectory!;

        var statsPath = Path.Combine(wd, "memory", "experience", "_stats.json");

        // Task.Run keeps the lock wait of up to 10 seconds and the file I/O off the caller. The ok
        // response echoes the input even when the update was dropped after a lock timeout or a
        // read failure.
        await Task.Run(() => UpdateStats(statsPath, caseId, hitType, variant));
        return new { status = "ok", caseId, hitType, variant };
    }

    /// <summary>
    /// Get hit statistics for all experience cases, including per-variant breakdown.
    /// </summary>
    private async Task<object?> HandleExperienceGetStats(JsonElement p)
    {
        var scope = await ResolveProjectScope(p, false, true);
        if (!scope.IsResolved)
            throw new InvalidOperationException(scope.DaemonHost ? scope.Reason!
                : scope.DispatcherUnavailable ? "Application dispatcher not available" : "No working directory");
        var wd = scope.WorkingDirectory!;

        var statsPath = Path.Combine(wd, "memory", "experience", "_stats.json");

        // ReadStats returns an empty stats map rather than throwing on a missing file, corrupt
        // JSON, an IO error or a lock timeout.
        return await Task.Run(() => ReadStats(statsPath));
    }

    /// <summary>
    /// Search experience cases by canonical tag (O(M) index scan, no vector embedding).
    /// </summary>
    public static object SearchExperienceByTag(string indexPath, string tag, int limit)
    {
        // A missing index gives an empty result with a reason instead of an exception.
        if (!File.Exists(indexPath))
            return new { results = Array.Empty<object>(), reason = "index_not_found" };

        string json;
        try
        {
            json = File.ReadAllText(indexPath);
        }
        catch (FileNotFoundException)
        {
            // This covers the file vanishing between the existence check and the read.
            return new { results = Array.Empty<object>(), reason = "index_not_found" };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new { results = Array.Empty<object>(), reason = "io_error" };
        }

        JsonDocument doc;
        // Malformed JSON and a non-array root both report parse_error.
        try { doc = JsonDocument.Parse(json); } catch (JsonException)
        {
            return new { results = Array.Empty<object>(), reason = "parse_error" };
        }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return new { results = Array.Empty<object>(), reason = "parse_error" };

            var all = new List<(string Date, object Entry)>();
             {
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    // Entries without a tags array are skipped rather than failing the whole
                    // search.
                    if (!el.TryGetProperty("tags", out var tagsEl) || tagsEl.ValueKind != JsonValueKind.Array)
                        continue;

                    var hasTag = false;
                    foreach (var t in tagsEl.EnumerateArray())
                    {
                        // Matching ignores case and only looks at string elements, so numeric or
                        // null tags never match.
                        if (t.ValueKind == JsonValueKind.String &&
                            string.Equals(t.GetString(), tag, StringComparison.OrdinalIgnoreCase))
                        {
                            hasTag = true;
                            break;
                        }
                    }
                    if (!hasTag) continue;

                    // The returned tags keep their stored casing and drop non-string elements.
                    var tagsArr = tagsEl.EnumerateArray()
                        .Where(t => t.ValueKind == JsonValueKind.String)
                        .Select(t => t.GetString()!)
                        .ToArray();

                    // A missing date becomes an empty string, so such entries sort last in the
                    // descending order below.
                    var date = GetString(el, "date") ?? "";

                    all.Add((date, new
                    {
                        id = GetString(el, "id") ?? "",
                        file = GetString(el, "file") ?? "",
                        tags = tagsArr,
                        severity = GetString(el, "severity") ?? "",
                        trigger = GetString(el, "trigger") ?? "",
                        summary = GetString(el, "summary") ?? "",
                        date = date,
                        scope = GetString(el, "scope") ?? "",
                    }));
                }
            }

            // Dates compare as plain ordinal strings, so ISO-style yyyy-MM-dd values sort newest
            // first. limit is applied after sorting; this public method does not clamp it itself.
            var cases = all
                .OrderByDescending(m => m.Date, StringComparer.Ordinal)
                .Take(limit)
                .Select(m => m.Entry)
                .ToArray();

            return new { results = cases };
        }
    }

    /// <summary>
    /// Thin async wrapper around SearchExperienceByTag: validates params, resolves
    /// project working directory, dispatches file I/O off the UI thread.
    /// </summary>
    private async Task<object?> HandleExperienceSearchByTag(JsonElement p)
    {
        var tag = GetString(p, "tag")
            ?? throw new ArgumentException("tag (string) is required");
        if (string.IsNullOrWhiteSpace(tag))
            throw new ArgumentException("tag must be non-empty");

        var limit = GetInt(p, "limit", PdfTextMaxPages);
        // limit defaults to PdfTextMaxPages and is clamped to 1..200, so 0 becomes 1 and 500
        // becomes 200.
        limit = Math.Clamp(limit, 1, 200);

        var scope = await ResolveProjectScope(p, true, false);
        // Unlike the stats handlers, a non-daemon host with no working directory gets an empty
        // result with a reason instead of an exception.
        if (!scope.IsResolved)
        {
            if (scope.DaemonHost)
                throw new InvalidOperationException(scope.Reason!);
            return new { results = Array.Empty<object>(), reason = "no_working_directory" };
        }
        var wd = scope.WorkingDirectory!;
        var indexPath = Path.Combine(wd, "memory", "experience", "_index.json");

        return await Task.Run(() => SearchExperienceByTag(indexPath, tag, limit));
    }

    /// <summary>Read _stats.json, return empty stats if missing/corrupt.</summary>
    public static object ReadStats(string statsPath)
    {
        // The key is the full path with trailing separators trimmed, so relative and absolute
        // forms of the same file share one semaphore with UpdateStatsInternal.
        var statsKey = Path.GetFullPath(statsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var gate = _statsLocks.GetOrAdd(statsKey, _ => new SemaphoreSlim(1, 1));
        try
        {
            // On a 10-second lock timeout the caller gets empty stats, the same result as a
            // missing file.
            if (!gate.Wait(TimeSpan.FromSeconds(10)))
                return new { stats = (object)new Dictionary<string, object>() };
            string json;
            try
            {
                if (!File.Exists(statsPath))
                    return new { stats = (object)new Dictionary<string, object>() };
                json = File.ReadAllText(statsPath);
            }
            finally
            {
                // The lock is held only for the existence check and the read; parsing happens
                // after release.
                gate.Release();
            }
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Clone lets the element outlive the JsonDocument disposed at the end of this scope.
            return new { stats = (object)root.Clone() };
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // An IOException from the read reaches this catch after the finally has already
            // released the lock.
            CoreDiagnostics.Log("EXPERIENCE_STATS", $"Failed to read _stats.json: {ex.Message}");
            return new { stats = (object)new Dictionary<string, object>() };
        }
    }

    /// <summary>
    /// Batch-increment counter in _stats.json for multiple case IDs.
    /// Single per-path lock entry, single read/write iteration.
    /// All case IDs receive hitType. Invalid case IDs are silently skipped.
    /// </summary>
    public static void UpdateStatsBatch(string statsPath, IEnumerable<string> caseIds, string hitType)
    {
        // hitType is validated before the ids are filtered, so a bad hitType throws even when no
        // caseId is valid.
        ValidateHitType(hitType);

        // Invalid ids are dropped. An empty list returns without taking the lock or touching the
        // file. Variants are always null here, so variant counts never change in a batch.
        var caseIdList = caseIds.Where(id => CaseIdRegex.IsMatch(id)).ToList();
        if (caseIdList.Count == 0) return;

        UpdateStatsInternal(statsPath, caseIdList.Select(id => (id, hitType, (string?)null)).ToList());
    }

    /// <summary>Single-case increment — delegates to shared updates loop.</summary>
    public static void UpdateStats(string statsPath, string caseId, string hitType, string? variant)
    {
        ValidateHitType(hitType);
        // An invalid caseId is ignored without an error on this path.
        if (!CaseIdRegex.IsMatch(caseId)) return;

        UpdateStatsInternal(statsPath, new[] { (caseId, hitType, variant) });
    }

    private static void ValidateHitType(string hitType)
    {
        if (hitType != "loaded" && hitType != "applied" && hitType != "succeeded")
            throw new ArgumentException($"Invalid hitType: {hitType}. Use: loaded, applied, succeeded");
    }

    /// <summary>
    /// Shared read-modify-write loop for all stat hit-type updates.
    /// Acquires per-path lock once, reads once, applies all updates, writes once.
    /// </summary>
    private static void UpdateStatsInternal(
        string statsPath,
        IReadOnlyList<(string caseId, string hitType, string? variant)> updates)
    {
        // The key normalisation must stay the same as in ReadStats, or the two would lock
        // different semaphores for one file.
        var statsKey = Path.GetFullPath(statsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var gate = _statsLocks.GetOrAdd(statsKey, _ => new SemaphoreSlim(1, 1));
        // A timeout logs and drops the whole update, and nothing is written.
        if (!gate.Wait(TimeSpan.FromSeconds(10)))
        {
            CoreDiagnostics.Log("EXPERIENCE_STATS", $"Timeout waiting for stats lock on {statsKey}");
            return;
        }

        try
        {
            // Load existing stats
            string? raw = null;
            if (File.Exists(statsPath))
            {
                // A read failure returns before writing, so an existing file that cannot be read
                // is left untouched.
                try { raw = File.ReadAllText(statsPath); }
                catch (IOException ex)
                {
                    CoreDiagnostics.Log("EXPERIENCE_STATS", $"Failed to read _stats.json: {ex.Message}");
                    return;
                }
            }
            // A corrupt file starts from an empty map, so the next write replaces it with only
            // the cases updated in this call. An unreadable file drops the update instead.
            var stats = new Dictionary<string, JsonElement>();
            if (raw != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    // Each top-level case entry is cloned so it stays valid after the document is
                    // disposed.
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        stats[prop.Name] = prop.Value.Clone();
                }
                catch (JsonException ex)
                {
                    CoreDiagnostics.Log("EXPERIENCE_STATS", $"Corrupt _stats.json — resetting: {ex.Message}");
                }
            }

            // One timestamp in round-trip format is shared by every update in the call.
            var now = DateTime.UtcNow.ToString("o");

            // Each update reads from the stats map that earlier updates have already rewritten, so
            // a caseId listed twice in a batch is incremented twice.
            foreach (var (caseId, hitType, variant) in updates)
            {
                // Read existing
                var loaded = 0;
                var applied = 0;
                var succeeded = 0;
                string? lastLoaded = null;
                var variants = new Dictionary<string, (int applied, int succeeded)>();

                // Missing or non-integer fields start at 0. Fields other than the five rebuilt
                // below are dropped when the entry is rewritten.
                if (stats.TryGetValue(caseId, out var existing))
                {
                    if (existing.TryGetProperty("loaded", out var l) && l.TryGetInt32(out var lv)) loaded = lv;
                    if (existing.TryGetProperty("applied", out var a) && a.TryGetInt32(out var av)) applied = av;
                    if (existing.TryGetProperty("succeeded", out var s) && s.TryGetInt32(out var sv)) succeeded = sv;
                    if (existing.TryGetProperty("lastLoaded", out var ll) && ll.ValueKind == JsonValueKind.String)
                        lastLoaded = ll.GetString();
                    if (existing.TryGetProperty("variants", out var vars) && vars.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var vp in vars.EnumerateObject())
                        {
                            var va = 0; var vs = 0;
                            if (vp.Value.TryGetProperty("applied", out var vAp) && vAp.TryGetInt32(out var vApv)) va = vApv;
                            if (vp.Value.TryGetProperty("succeeded", out var vSu) && vSu.TryGetInt32(out var vSuv)) vs = vSuv;
                            variants[vp.Name] = (va, vs);
                        }
                    }
                }

                // Only loaded sets lastLoaded, and loaded ignores any variant. applied and
                // succeeded change variant counts only when a variant is given.
                switch (hitType)
                {
                    case "loaded":
                        loaded++;
                        lastLoaded = now;
                        break;
                    case "applied":
                        applied++;
                        if (variant != null)
                        {
                            // A variant not seen before starts at (0,0), so the first applied hit
                            // on variant b stores (1,0).
                            var (va, vs) = variants.GetValueOrDefault(variant);
                            variants[variant] = (va + 1, vs);
                        }
                        break;
                    case "succeeded":
                        succeeded++;
                        if (variant != null)
                        {
                            var (va, vs) = variants.GetValueOrDefault(variant);
                            // Example: variant a holding (1,0) gets a succeeded hit, so succeeded
                            // goes up by one and a becomes (1,1).
                            variants[variant] = (va, vs + 1);
                        }
                        break;
                }

                // Build output
                var variantDict = variants.ToDictionary(kv => kv.Key, kv => new { applied = kv.Value.applied, succeeded = kv.Value.succeeded });
                // lastLoaded falls back to now, so a case first seen through applied or succeeded
                // still gets a timestamp.
                var entry = new
                {
                    loaded,
                    applied,
                    succeeded,
                    lastLoaded = lastLoaded ?? now,
                    variants = variantDict
                };
                // Storing the serialised entry back into the map is what lets a later update for
                // the same caseId in this loop see these counts.
                stats[caseId] = JsonSerializer.SerializeToElement(entry, JsonDefaults.Options);
            }

            // Write back
            var outputJson = JsonSerializer.Serialize(stats, JsonDefaults.Options);
            var dir = Path.GetDirectoryName(statsPath)!;
            // Creating the directory lets the first write succeed in a project that has no
            // experience folder yet.
            Directory.CreateDirectory(dir);

            // The temp file sits in the same directory under a unique name, and the stats file is
            // replaced only after the full JSON has been written to it.
            var tmp = Path.Combine(dir, $".iml-stats-{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(tmp, outputJson, Encoding.UTF8);
                // A failed move is retried once after 100 ms while the temp file still exists; a
                // second failure propagates once the temp file is cleaned up.
                try { File.Move(tmp, statsPath, overwrite: true); }
                catch (IOException) when (File.Exists(tmp))
                {
                    Thread.Sleep(100);
                    File.Move(tmp, statsPath, overwrite: true);
                }
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }
        finally { gate.Release(); }
    }

    private async Task<object?> HandleTaskCreate(JsonElement p)
    {
        var taskSpec = _taskSpec
            ?? throw new InvalidOperationException("TaskSpecService not configured");
        // title is required, while goal may be null and is passed through to CreateTask unchanged.
        var title = GetString(p, "title")
            ?? throw new ArgumentException("title is required");
        var goal = GetString(p, "goal");

        // Init closure: populates new spec before save. Extracted so the GUI
        // (dispatcher) and daemon (native, no UI thread) paths share it.
        void InitFields(TaskSpec t)
        {
            // List fields keep only string elements. Text fields are set only when GetString
            // returns non-null, so absent params leave the defaults CreateTask gives the spec.
            if (p.TryGetProperty("useCases", out var ucEl) && ucEl.ValueKind == JsonValueKind.Array)
                t.UseCases = ucEl.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!).ToList();
            if (p.TryGetProperty("acceptanceCriteria", out var acEl) && acEl.ValueKind == JsonValueKind.Array)
                t.AcceptanceCriteria = acEl.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!).ToList();
            if (p.TryGetProperty("checklist", out var clEl) && clEl.ValueKind == JsonValueKind.Array)
                t.Checklist = clEl.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!).ToList();
            var contracts = GetString(p, "contracts");
            if (contracts != null) t.Contracts = contracts;
            var specifications = GetString(p, "specifications");
            if (specifications != null) t.Specifications = specifications;
            var prototype = GetString(p, "prototype");
            if (prototype != null) t.Prototype = prototype;
            var proposal = GetString(p, "proposal");
            if (proposal != null) t.Proposal = proposal;
            var plan = GetString(p, "plan");
            if (plan != null) t.Plan = plan;
            var notes = GetString(p, "notes");
            if (notes != null) t.Notes = notes;
        }

        // Daemon mode: no dispatcher, no window. The task is created natively
        // for the live session; the preamble injection goes through the injector.
        if (_daemonWorkingDirectoryLookup is not null)
        {
            // The daemon path takes the chatId from the params and checks that the session is live
            // before creating the task.
            if (!await IsSessionLive(p))
                throw new InvalidOperationException($"Chat session '{GetString(p, "chatId")}' not found");
            var daemonChatId = GetString(p, "chatId")!;
            var daemonTask = taskSpec.CreateTask(
                daemonChatId, title, goal, InitFields);
            // The injector is optional; when it is null, no preamble is injected but the task is
            // still created.
            _taskPreambleInjector?.Invoke(daemonChatId, Services.TaskPreambleFormatter.Build(daemonTask));
            // Status is the enum name in lower case, the same shape the GUI path returns.
            return new { id = daemonTask.Id, title = daemonTask.Title, status = daemonTask.Status.ToString().ToLowerInvariant() };
        }

        var sessionDispatcher = _uiDispatcher;
        if (sessionDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");

        return await sessionDispatcher.InvokeAsync<object?>(() =>
        {
            var session = ResolveSession(p);

            // In GUI mode the chat comes from the resolved session's current chat, not from a
            // chatId param.
            var targetChatId = session.CurrentChatId
                ?? throw new ArgumentException("Session has no chatId");
            var task = taskSpec.CreateTask(
                targetChatId, title, goal, InitFields);

            // Invalidate the preamble cache and refresh the task indicator
            session.InvalidatePreamble();
            session.UpdateTaskIndicator();

            return new { id = task.Id, title = task.Title, status = task.Status.ToString().ToLowerInvariant() };
        });
    }
}

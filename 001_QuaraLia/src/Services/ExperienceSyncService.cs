/*
 * Synchronises a project's local experience store under memory/experience with a cloud service
 * over authenticated HTTP. The store is an _index.json array, a _stats.json counter object and
 * markdown case files. SyncAsync is the one entry point. It takes a single-slot gate, finds the
 * store, then runs three phases in a fixed order: push changed local candidates, push usage
 * counters, and pull global cases updated since a cursor. A failure in one phase does not stop the
 * next. A timer from StartAutoSync drives the same path for one project or for every open project,
 * and results leave through the OnProgress, OnError and OnSynced events.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

public class ExperienceSyncService : IDisposable
{
    private const string BaseUrl = "https://cloud.sync-host.example/api/experience";
    /// <summary>
    /// Shared options, so the rewritten index and stats files stay indented and readable.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions IndentedJson = new() { WriteIndented = true };
    /// <summary>
    /// Cancelled by Dispose and linked into every SyncAsync token, so in-flight requests and file
    /// reads stop on shutdown.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly CloudAuthService _auth;
    private readonly SettingsService _settings;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// The constructor replaces a null provider with one that returns null, so ResolveExperienceDir
    /// can always call it.
    /// </summary>
    private readonly Func<string?> _projectPathProvider;
    /// <summary>
    /// When set, each timer tick syncs every path this returns; when null, a tick syncs only the
    /// resolved single project.
    /// </summary>
    private readonly Func<IEnumerable<string>>? _allProjectPathsProvider;
    private readonly string _machineIdPath;
    /// <summary>
    /// Sent as machine_id in the candidate and stats payloads; it is set once, by the constructor.
    /// </summary>
    private string? _machineId;
    private System.Threading.Timer? _autoSyncTimer;
    /// <summary>
    /// One slot: only one SyncAsync body runs at a time, and SyncAsync's finally releases the slot.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// Stays 0 until Dispose swaps it to 1 atomically; a second Dispose sees 1 and returns.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// All three events are raised directly on whatever thread runs the sync, for example the
    /// timer's thread during auto-sync.
    /// </summary>
    public event Action<string>? OnProgress;
    public event Action<Exception>? OnError;
    public event Action? OnSynced;

    public ExperienceSyncService(CloudAuthService auth, SettingsService settings,
        IUiDispatcher ui,
        Func<string?>? projectPathProvider = null,
        Func<IEnumerable<string>>? allProjectPathsProvider = null)
    {
        _auth = auth;
        _settings = settings;
        _ui = ui;
        _projectPathProvider = projectPathProvider ?? (() => null);
        _allProjectPathsProvider = allProjectPathsProvider;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _machineIdPath = Path.Combine(appData, "QuaraLia", "machine-id.txt");
        LoadMachineId();
    }

    /// <summary>
    /// Uses the trimmed content of machine-id.txt under the application data folder. A missing,
    /// blank or unreadable file falls back to the OS machine name. This class only reads the file.
    /// </summary>
    private void LoadMachineId()
    {
        try
        {
            if (File.Exists(_machineIdPath))
            {
                var id = File.ReadAllText(_machineIdPath).Trim();
                if (!string.IsNullOrEmpty(id))
                {
                    _machineId = id;
                    return;
                }
            }
            _machineId = Environment.MachineName;
        }
        catch
        {
            _machineId = Environment.MachineName;
        }
    }

    /// <summary>
    /// Any earlier timer is disposed first, so repeated calls never stack timers. The default of
    /// 1440 minutes is one day. Zero or a negative value leaves auto-sync off. The first tick comes
    /// 30 seconds after the call and then once per interval.
    /// </summary>
    public void StartAutoSync(int intervalMinutes = 1440)
    {
        StopAutoSync();
        if (intervalMinutes <= 0) return;

        var interval = TimeSpan.FromMinutes(intervalMinutes);
        // The callback returns at AutoSyncTick's first await, so a slow sync can overlap the next
        // tick; the zero-wait gate in SyncAsync makes the later tick skip.
        _autoSyncTimer = new System.Threading.Timer(
            _ => AutoSyncTick(),
            null,
            TimeSpan.FromSeconds(30),
            interval);
    }

    public void StopAutoSync()
    {
        _autoSyncTimer?.Dispose();
        _autoSyncTimer = null;
    }

    /// <summary>
    /// Because this is async void, nothing may escape it; both outer catches end the method, and
    /// even a throwing OnError handler is swallowed.
    /// </summary>
    private async void AutoSyncTick()
    {
        try
        {
            // When signed out, the tick returns quietly instead of reaching SyncAsync, which would
            // raise OnError on every tick.
            if (!_auth.IsAuthenticated) return;

            if (_allProjectPathsProvider != null)
            {
                // Sync all open projects with a single shared cursor.
                var paths = _ui.Invoke(() => _allProjectPathsProvider().ToList());
                // Every project pulls from the same start point, read once here. Passing it as an
                // override stops PullGlobalsAsync from saving its own cursor, so the first project
                // cannot move the start for the others.
                var sharedSince = _settings.Load().LastExperienceSyncUtc ?? DateTime.UnixEpoch;
                DateTime? maxCursor = null;
                // The comparison ignores case, so two paths that differ only in letter case are
                // synced once.
                var synced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var path in paths)
                {
                    if (string.IsNullOrEmpty(path) || !synced.Add(path)) continue;
                    try
                    {
                        var result = await SyncAsync(path, pullSinceOverride: sharedSince);
                        // Keeps the newest cursor across projects; for example, results of 10:00,
                        // null and 10:05 leave maxCursor at 10:05.
                        if (result.HasValue && (!maxCursor.HasValue || result.Value > maxCursor.Value))
                            maxCursor = result;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        DiagnosticLogger.Log("EXP_SYNC", $"AutoSync error for {path}: {ex.Message}");
                    }
                }
                // The shared cursor is saved once, after all projects. If no pull saw a timestamp,
                // the stored cursor is left alone, so the next tick retries from the same point.
                if (maxCursor.HasValue)
                {
                    var appSettings = _settings.Load();
                    appSettings.LastExperienceSyncUtc = maxCursor.Value;
                    _settings.Save(appSettings);
                }
            }
            else
            {
                // With one project and no override, PullGlobalsAsync saves the cursor itself.
                await SyncAsync();
            }
        }
        catch (OperationCanceledException) { /* service is being disposed — expected on shutdown */ }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("EXP_SYNC", $"AutoSync error: {ex.Message}");
            try { OnError?.Invoke(ex); } catch { /* ignore secondary error */ }
        }
    }

    /// <summary>
    /// Returns the newest server updated_at seen by the pull phase. Returns null on a skip, when
    /// signed out, when no store is found, or after a caught exception. Errors inside the gated
    /// body go to OnError and are not thrown. Cancelling ct while a manual call waits for the gate
    /// throws to the caller.
    /// </summary>
    public async Task<DateTime?> SyncAsync(string? workingDirectory = null, CancellationToken ct = default, DateTime? pullSinceOverride = null, bool isManual = false)
    {
        if (isManual)
        {
            // Manual triggers must not silently skip — block briefly and propagate the result.
            var acquired = await _syncGate.WaitAsync(TimeSpan.FromSeconds(60), ct);
            if (!acquired)
            {
                OnError?.Invoke(new TimeoutException("Experience sync: timed out waiting for in-flight sync to complete."));
                return null;
            }
        }
        else
        {
            // Automatic callers use a zero wait: if another sync holds the gate, they return null
            // at once.
            if (!await _syncGate.WaitAsync(0))
            {
                OnProgress?.Invoke("Experience sync already in progress, skipping.");
                return null;
            }
        }
        // Created only after the gate is held. It cancels when either Dispose runs or the caller's
        // token fires.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token, ct);
        try
        {
            // This and the next early return still pass through finally, so the gate is released.
            if (!_auth.IsAuthenticated)
            {
                OnError?.Invoke(new InvalidOperationException("Experience sync: not authenticated. Sign in via Settings > Cloud Sync."));
                return null;
            }

            var experienceDir = ResolveExperienceDir(workingDirectory);
            if (experienceDir == null)
            {
                DiagnosticLogger.Log("EXP_SYNC", "ResolveExperienceDir returned null — no experience directory found for sync");
                return null;
            }

            // A phase counts as succeeded when it does not throw. A phase that got an HTTP error
            // status reports it through OnError and returns normally, so it still counts.
            int phasesSucceeded = 0;
            DateTime? pullCursor = null;

            // Push candidates
            try
            {
                // Each phase has its own try, so a later phase still runs after an earlier one
                // fails. OperationCanceledException is rethrown so cancellation leaves all phases
                // at once.
                OnProgress?.Invoke("Experience sync: pushing candidates...");
                await PushCandidatesAsync(experienceDir, linked.Token);
                phasesSucceeded++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("EXP_SYNC", $"Push candidates failed: {ex.Message}");
                OnError?.Invoke(new Exception($"Push candidates failed: {ex.Message}", ex));
            }

            // Push stats
            try
            {
                OnProgress?.Invoke("Experience sync: pushing stats...");
                await PushStatsAsync(experienceDir, linked.Token);
                phasesSucceeded++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("EXP_SYNC", $"Push stats failed: {ex.Message}");
                OnError?.Invoke(new Exception($"Push stats failed: {ex.Message}", ex));
            }

            // Pull globals
            try
            {
                OnProgress?.Invoke("Experience sync: pulling globals...");
                // Uses the override cursor when one was given; otherwise the stored cursor is
                // used.
                pullCursor = await PullGlobalsAsync(experienceDir, linked.Token, pullSinceOverride);
                phasesSucceeded++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("EXP_SYNC", $"Pull globals failed: {ex.Message}");
                OnError?.Invoke(new Exception($"Pull globals failed: {ex.Message}", ex));
            }

            if (phasesSucceeded > 0)
            {
                OnProgress?.Invoke("Experience sync complete.");
                OnSynced?.Invoke();
            }
            else
            {
                OnProgress?.Invoke("Experience sync: all phases failed.");
            }

            // Null if the pull threw or saw no parseable timestamps.
            return pullCursor;
        }
        catch (OperationCanceledException) when (_disposeCts.IsCancellationRequested)
        {
            // Service disposed while sync was running — this is intentional, not an error.
            // Do not fire OnError: the app is shutting down, UI is gone.
        }
        catch (HttpRequestException netEx)
        {
            OnError?.Invoke(new Exception($"Experience sync network error: {netEx.Message}", netEx));
        }
        catch (Exception ex)
        {
            OnError?.Invoke(new Exception($"Experience sync error: {ex.Message}", ex));
        }
        finally
        {
            // Releases only a slot this call acquired; failed gate waits return before the try and
            // never reach here.
            _syncGate.Release();
            // linked CTS disposed here in finally so every exit path (including early returns)
            // releases the linked token.
            linked.Dispose();
        }

        // Reached only after one of the catch blocks above.
        return null;
    }

    /// <summary>
    /// Posts each qualifying index entry as a candidate. On each 2xx reply, the entry gets
    /// synced_at and sync_status "pending". The index is rewritten once at the end, and only if
    /// some entry changed.
    /// </summary>
    private async Task PushCandidatesAsync(string experienceDir, CancellationToken ct)
    {
        var indexPath = Path.Combine(experienceDir, "_index.json");
        if (!File.Exists(indexPath)) return;

        var indexContent = await File.ReadAllTextAsync(indexPath, ct);
        var indexArray = JsonNode.Parse(indexContent)?.AsArray();
        if (indexArray == null) return;

        bool indexModified = false;

        foreach (var entry in indexArray)
        {
            if (entry == null) continue;
            ct.ThrowIfCancellationRequested();

            var globalCaseId = entry["global_case_id"]?.GetValue<string>();
            var localId = entry["id"]?.GetValue<string>();
            var file = entry["file"]?.GetValue<string>();

            // An entry needs all three values, so a case without a global_case_id already assigned
            // locally is never pushed.
            if (globalCaseId == null || localId == null || file == null) continue;

            // Skip if already synced
            var syncedAt = entry["synced_at"]?.GetValue<string>();
            var modifiedAt = entry["modified_at"]?.GetValue<string>();

            // Skips entries already pushed and unchanged. If synced_at exists and modified_at does
            // not, the entry is skipped. If synced is 10:00 and modified is 09:30, it is skipped;
            // if modified is 10:15, it is pushed. A timestamp that fails to parse makes the entry
            // push again.
            if (syncedAt != null && (modifiedAt == null ||
                (DateTime.TryParse(syncedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var syncedTime) &&
                DateTime.TryParse(modifiedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var modifiedTime) &&
                syncedTime >= modifiedTime)))
            {
                continue;
            }

            // Never push globals (is_global=true) — they already exist in the cloud
            var isGlobal = entry["is_global"]?.GetValue<bool>() ?? false;
            if (isGlobal) continue;

            // Path traversal guard: ensure the resolved path stays inside experienceDir
            var filePath = Path.GetFullPath(Path.Combine(experienceDir, file));
            // An entry whose file resolves outside experienceDir is skipped. The check is a
            // case-insensitive prefix match on full paths.
            if (!filePath.StartsWith(Path.GetFullPath(experienceDir), StringComparison.OrdinalIgnoreCase)) continue;
            if (!File.Exists(filePath)) continue;

            var mdContent = await File.ReadAllTextAsync(filePath, ct);
            // content_md carries only the body after the frontmatter. The frontmatter is consulted
            // only for preconditions.
            var (yamlFields, contentMd) = StripYamlFrontmatter(mdContent);

            // Metadata comes from the index entry, not from the frontmatter. Missing fields
            // default to today's UTC date, "minor" severity and "universal" scope.
            var candidate = new JsonObject
            {
                ["global_case_id"] = globalCaseId,
                ["machine_id"] = _machineId,
                ["local_id"] = localId,
                ["date"] = entry["date"]?.GetValue<string>() ?? DateTime.UtcNow.ToString("yyyy-MM-dd"),
                ["severity"] = entry["severity"]?.GetValue<string>() ?? "minor",
                ["scope"] = entry["scope"]?.GetValue<string>() ?? "universal",
                ["tags"] = JsonNode.Parse(entry["tags"]?.ToJsonString() ?? "[]"),
                ["trigger"] = entry["trigger"]?.GetValue<string>() ?? "",
                ["summary"] = entry["summary"]?.GetValue<string>() ?? "",
                ["content_md"] = contentMd
            };

            if (yamlFields.TryGetValue("preconditions", out var pc))
            {
                // The unquoted frontmatter value must parse as JSON; if it does not, preconditions
                // is simply left out.
                try { candidate["preconditions"] = JsonNode.Parse(pc); } catch { }
            }

            var request = _auth.CreateAuthenticatedRequest(
                HttpMethod.Post, $"{BaseUrl}/candidates");
            request.Content = new StringContent(candidate.ToJsonString(), Encoding.UTF8, "application/json");

            // A non-2xx status does not throw. It is reported, and the entry stays unmarked, so
            // the next sync tries it again.
            var response = await CloudAuthService.Http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            {
                // The round-trip "o" format parses back under RoundtripKind in the skip check
                // above.
                entry["synced_at"] = DateTime.UtcNow.ToString("o");
                entry["sync_status"] = "pending";
                indexModified = true;
            }
            else
            {
                var respBody = await response.Content.ReadAsStringAsync(ct);
                OnError?.Invoke(new Exception($"Failed to push candidate {localId}: {(int)response.StatusCode} {respBody}"));
            }
        }

        if (indexModified)
        {
            var updated = indexArray.ToJsonString(IndentedJson);
            FileHelper.AtomicWrite(indexPath, updated);
        }
    }

    /// <summary>
    /// Uploads nonzero loaded, applied and succeeded counters from _stats.json in one request. Keys
    /// are mapped from local ids to global ids through the index. After a 2xx reply, the uploaded
    /// keys are removed from the stats file.
    /// </summary>
    private async Task PushStatsAsync(string experienceDir, CancellationToken ct)
    {
        var statsPath = Path.Combine(experienceDir, "_stats.json");
        if (!File.Exists(statsPath)) return;

        var statsContent = await File.ReadAllTextAsync(statsPath, ct);
        var statsObj = JsonNode.Parse(statsContent)?.AsObject();
        if (statsObj == null || statsObj.Count == 0) return;

        var indexPath = Path.Combine(experienceDir, "_index.json");
        // If the index repeats a local id, the later entry wins.
        var idMap = new Dictionary<string, string>();
        if (File.Exists(indexPath))
        {
            var indexContent = await File.ReadAllTextAsync(indexPath, ct);
            var indexArray = JsonNode.Parse(indexContent)?.AsArray();
            if (indexArray != null)
            {
                foreach (var entry in indexArray)
                {
                    var id = entry?["id"]?.GetValue<string>();
                    var gid = entry?["global_case_id"]?.GetValue<string>();
                    if (id != null && gid != null)
                        idMap[id] = gid;
                }
            }
        }

        var hits = new JsonArray();
        var uploadedIds = new HashSet<string>();
        foreach (var (localId, node) in statsObj)
        {
            // Stats for ids with no global_case_id are left in the file, because only uploadedIds
            // are removed.
            if (node == null || !idMap.TryGetValue(localId, out var globalCaseId)) continue;

            var loaded = node["loaded"]?.GetValue<int>() ?? 0;
            var applied = node["applied"]?.GetValue<int>() ?? 0;
            var succeeded = node["succeeded"]?.GetValue<int>() ?? 0;

            // All-zero counters are skipped, and like unmapped ids they stay in the file.
            if (loaded == 0 && applied == 0 && succeeded == 0) continue;

            hits.Add(new JsonObject
            {
                ["global_case_id"] = globalCaseId,
                ["loaded"] = loaded,
                ["applied"] = applied,
                ["succeeded"] = succeeded
            });
            uploadedIds.Add(localId);
        }

        if (hits.Count == 0) return;

        var appSettings = _settings.Load();
        // The period starts at the last successful push, or 30 days back before any push.
        DateTime periodStart = appSettings.LastStatsPushUtc ?? DateTime.UtcNow.AddDays(-30);
        var periodEnd = DateTime.UtcNow;

        var payload = new JsonObject
        {
            ["machine_id"] = _machineId,
            ["period_start"] = periodStart.ToString("o"),
            ["period_end"] = periodEnd.ToString("o"),
            ["hits"] = hits
        };

        var request = _auth.CreateAuthenticatedRequest(
            HttpMethod.Post, $"{BaseUrl}/stats");
        request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

        var response = await CloudAuthService.Http.SendAsync(request, ct);
        if (response.IsSuccessStatusCode)
        {
            // This period's end becomes the next period's start, so successive periods meet with
            // no gap.
            appSettings.LastStatsPushUtc = periodEnd;
            _settings.Save(appSettings);

            foreach (var id in uploadedIds)
                statsObj.Remove(id);
            FileHelper.AtomicWrite(statsPath, statsObj.ToJsonString(IndentedJson));
        }
        else
        {
            var respBody = await response.Content.ReadAsStringAsync(ct);
            OnError?.Invoke(new Exception($"Failed to push stats: {(int)response.StatusCode} {respBody}"));
        }
    }

    /// <summary>
    /// Pages through globals updated since the cursor, 500 at a time. Each one is written as a
    /// markdown case with frontmatter, and its index entry is added or updated. The index is saved
    /// once after paging, and the method returns the newest updated_at seen.
    /// </summary>
    private async Task<DateTime?> PullGlobalsAsync(string experienceDir, CancellationToken ct, DateTime? sinceOverride = null)
    {
        // Cursor precedence: the override, then the stored setting, then the Unix epoch, which
        // means a full pull.
        var since = sinceOverride ?? _settings.Load().LastExperienceSyncUtc ?? DateTime.UnixEpoch;
        var indexPath = Path.Combine(experienceDir, "_index.json");
        var casesDir = Path.Combine(experienceDir, "cases");
        Directory.CreateDirectory(casesDir);

        // A missing index, or one whose content is JSON null, starts as an empty array.
        var indexArray = File.Exists(indexPath)
            ? (JsonNode.Parse(await File.ReadAllTextAsync(indexPath, ct))?.AsArray() ?? new JsonArray())
            : new JsonArray();

        // Lookup by global id, so a repeated pull updates entries instead of duplicating them; new
        // entries are added to it as well.
        var existingByGlobalId = new Dictionary<string, JsonNode>();
        foreach (var entry in indexArray)
        {
            var gid = entry?["global_case_id"]?.GetValue<string>();
            if (gid != null && entry != null)
                existingByGlobalId[gid] = entry;
        }

        bool indexModified = false;
        DateTime? lastServerTimestamp = null;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The round-trip timestamp contains ':' and may contain '+', so it is URL-escaped.
            var url = $"{BaseUrl}/globals/updated-since?since={Uri.EscapeDataString(since.ToString("o"))}&limit=500";
            var request = _auth.CreateAuthenticatedRequest(HttpMethod.Get, url);

            var response = await CloudAuthService.Http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync(ct);
                OnError?.Invoke(new Exception($"Failed to pull globals: {(int)response.StatusCode} {errBody}"));
                break;
            }

            var respContent = await response.Content.ReadAsStringAsync(ct);
            var globals = JsonNode.Parse(respContent)?.AsArray();
            // An empty page ends paging.
            if (globals == null || globals.Count == 0) break;

            foreach (var g in globals)
            {
                if (g == null) continue;

                var globalCaseId = g["global_case_id"]?.GetValue<string>();
                if (globalCaseId == null) continue;

                var updatedAt = g["updated_at"]?.GetValue<string>();
                if (updatedAt != null && DateTime.TryParse(updatedAt, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var ts))
                {
                    // Tracks the maximum across all pages. A missing or unparseable updated_at
                    // does not move the cursor, but the case is still written.
                    if (lastServerTimestamp == null || ts > lastServerTimestamp)
                        lastServerTimestamp = ts;
                }

                var contentMd = g["content_md"]?.GetValue<string>() ?? "";
                var severity = g["severity"]?.GetValue<string>() ?? "minor";
                var scope = g["scope"]?.GetValue<string>() ?? "universal";
                var tagList = g["tags"];
                var trigger = g["trigger"]?.GetValue<string>() ?? "";
                var summary = g["summary"]?.GetValue<string>() ?? "";
                var date = g["date"]?.GetValue<string>() ?? DateTime.UtcNow.ToString("yyyy-MM-dd");
                // Newlines in tags become spaces because the array is written raw on one
                // frontmatter line. If tags is not an array, or any tag is not a string, the catch
                // leaves tagsJson as "[]".
                var tagsJson = "[]";
                if (tagList != null)
                {
                    try
                    {
                        var arr = tagList.AsArray();
                        var sanitized = new JsonArray();
                        foreach (var t in arr)
                        {
                            var tagStr = t?.GetValue<string>();
                            if (tagStr != null)
                                sanitized.Add(tagStr.Replace("\n", " ").Replace("\r", " "));
                        }
                        tagsJson = sanitized.ToJsonString();
                    }
                    catch { }
                }

                // Quoted scalars pass through EscapeYamlString, and tags go in as a JSON array,
                // which YAML reads as a flow sequence. The summary is kept only in the index, not
                // in the frontmatter.
                var mdContent = $"---\ndate: \"{EscapeYamlString(date)}\"\nseverity: \"{EscapeYamlString(severity)}\"\nscope: \"{EscapeYamlString(scope)}\"\ntags: {tagsJson}\ntrigger: \"{EscapeYamlString(trigger)}\"\n---\n\n{contentMd}";

                // A known case has its file overwritten in place, keeping its local id and file
                // name.
                if (existingByGlobalId.TryGetValue(globalCaseId, out var existing))
                {
                    var existingFile = existing["file"]?.GetValue<string>();
                    if (existingFile != null)
                    {
                        var localPath = Path.GetFullPath(Path.Combine(experienceDir, existingFile));
                        // This continue skips both the file write and the index update for that
                        // case.
                        if (!localPath.StartsWith(Path.GetFullPath(experienceDir), StringComparison.OrdinalIgnoreCase))
                            continue;
                        FileHelper.AtomicWrite(localPath, mdContent);
                    }
                    // is_global makes PushCandidatesAsync skip this entry from now on.
                    existing["is_global"] = true;
                    existing["severity"] = severity;
                    existing["scope"] = scope;
                    existing["tags"] = JsonNode.Parse(tagsJson);
                    existing["trigger"] = trigger;
                    existing["summary"] = summary;
                    existing["synced_at"] = DateTime.UtcNow.ToString("o");
                    indexModified = true;
                }
                else
                {
                    // The new id is one above the highest case number in the index. For example,
                    // after case-007, a summary of "Null check" gives
                    // cases/case-008-null-check.md.
                    var nextId = GenerateNextCaseId(indexArray);
                    var slug = GenerateSlug(summary);
                    var fileName = $"{nextId}-{slug}.md";
                    FileHelper.AtomicWrite(Path.Combine(casesDir, fileName), mdContent);

                    var entry = new JsonObject
                    {
                        ["id"] = nextId,
                        ["global_case_id"] = globalCaseId,
                        ["date"] = date,
                        ["severity"] = severity,
                        ["scope"] = scope,
                        ["tags"] = JsonNode.Parse(tagsJson),
                        ["trigger"] = trigger,
                        ["file"] = $"cases/{fileName}",
                        ["summary"] = summary,
                        ["is_global"] = true,
                        ["synced_at"] = DateTime.UtcNow.ToString("o")
                    };
                    indexArray.Add(entry);
                    // Registered here so that a repeat of the same global id, in this page or a
                    // later one, updates this entry instead of adding another.
                    existingByGlobalId[globalCaseId] = entry;
                    indexModified = true;
                }
            }

            // A full page of 500 may mean more remain, while a shorter page is the last. Without a
            // parsed timestamp the cursor cannot move, so paging stops.
            if (globals.Count < 500 || lastServerTimestamp == null) break;

            // Guard: if cursor is stuck (server returned same-timestamp batch both times),
            // advance by one tick to avoid an infinite loop.
            if (lastServerTimestamp.Value <= since)
            {
                DiagnosticLogger.Log("EXP_SYNC", $"Pagination cursor stuck at {since:o} — advancing by 1 tick. Some globals with this exact timestamp may be skipped.");
                since = lastServerTimestamp.Value.AddTicks(1);
            }
            else
            {
                // The next page starts at the newest timestamp seen. Any case returned again is
                // matched through existingByGlobalId and updated, not duplicated.
                since = lastServerTimestamp.Value;
            }
        }

        if (indexModified)
        {
            var updated = indexArray.ToJsonString(IndentedJson);
            FileHelper.AtomicWrite(indexPath, updated);
        }

        // Saved only when no override was given; AutoSyncTick saves the shared cursor itself.
        if (lastServerTimestamp != null && sinceOverride == null)
        {
            var appSettings = _settings.Load();
            appSettings.LastExperienceSyncUtc = lastServerTimestamp.Value;
            _settings.Save(appSettings);
        }

        return lastServerTimestamp;
    }

    /// <summary>
    /// Takes the first of three candidates that has memory/experience/_index.json: the explicit
    /// directory, the current project (read through the UI dispatcher), then the saved working
    /// directory.
    /// </summary>
    private string? ResolveExperienceDir(string? workingDirectory)
    {
        var projectPath = _ui.Invoke(() => _projectPathProvider());
        foreach (var candidate in new[] { workingDirectory, projectPath, _settings.Load().WorkingDirectory })
        {
            if (string.IsNullOrEmpty(candidate)) continue;
            var dir = Path.Combine(candidate, "memory", "experience");
            if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, "_index.json")))
                return dir;
        }
        return null;
    }

    /// <summary>
    /// A line-based reader for "key: value" pairs that strips one pair of matching quotes, so
    /// severity: "major" gives major; nested YAML is not understood. Without frontmatter, it
    /// returns the text with CRLF normalised and no fields.
    /// </summary>
    private static (Dictionary<string, string> yamlFields, string contentMd) StripYamlFrontmatter(string text)
    {
        text = text.Replace("\r\n", "\n");
        var fields = new Dictionary<string, string>();
        if (!text.StartsWith("---"))
            return (fields, text);

        // The search starts at index 3, so the opening --- cannot be taken as the closing one.
        var endIdx = text.IndexOf("\n---", 3, StringComparison.Ordinal);
        if (endIdx < 0)
            return (fields, text);

        var yamlBlock = text[3..endIdx].Trim();
        // Adding 4 skips the newline and three dashes of the closing marker.
        var body = text[(endIdx + 4)..].TrimStart('\r', '\n');

        foreach (var line in yamlBlock.Split('\n'))
        {
            var trimmed = line.Trim();
            var colonIdx = trimmed.IndexOf(':');
            // Lines with no colon, or that start with one, are ignored. Only the first colon
            // splits, so "trigger: a: b" gives the key trigger and the value "a: b".
            if (colonIdx > 0)
            {
                var key = trimmed[..colonIdx].Trim();
                var value = trimmed[(colonIdx + 1)..].Trim();
                if (value.Length >= 2 && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
                    value = value[1..^1];
                fields[key] = value;
            }
        }

        return (fields, body);
    }

    /// <summary>
    /// Ids case-002, case-010 and foo give case-011, and an empty index gives case-001. D3 pads to
    /// three digits; numbers above 999 just grow longer.
    /// </summary>
    private static string GenerateNextCaseId(JsonArray indexArray)
    {
        var maxNum = 0;
        foreach (var entry in indexArray)
        {
            var id = entry?["id"]?.GetValue<string>();
            if (id != null && id.StartsWith("case-") && int.TryParse(id.AsSpan(5), out var num))
                maxNum = Math.Max(maxNum, num);
        }
        return $"case-{maxNum + 1:D3}";
    }

    /// <summary>
    /// "Fix: C# build/test" becomes "fix:-c#-build-test" after lowercasing and replacing, then the
    /// filter drops ':' and '#' to give "fix-c-build-test". Letters outside a to z are dropped. An
    /// empty result becomes "case", and the result is capped at 50 characters with trailing hyphens
    /// trimmed.
    /// </summary>
    private static string GenerateSlug(string summary)
    {
        var lower = summary.ToLowerInvariant().Replace(' ', '-').Replace('/', '-').Replace('\\', '-');
        var sb = new StringBuilder();
        foreach (var c in lower)
        {
            if (c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c == '-')
                sb.Append(c);
        }
        var result = sb.ToString().Trim('-');
        if (string.IsNullOrEmpty(result)) result = "case";
        return result.Length > 50 ? result[..50].TrimEnd('-') : result;
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added by the later escapes are not doubled
    /// again; the result fits a YAML double-quoted scalar.
    /// </summary>
    private static string EscapeYamlString(string value) =>
        value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");

    /// <summary>
    /// Cancelling first makes a running SyncAsync end through its dispose-filtered catch without
    /// raising OnError, and disposing the timer stops further ticks.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _disposeCts.Cancel();
        StopAutoSync();
        _disposeCts.Dispose();
    }
}

/*
 * Exposes JSON request handlers for team backlog tasks, application settings and chat-context
 * archiving. Each handler validates its parameters first, then runs every backlog, settings or
 * session read and write through the UI dispatcher. Work that does not touch shared state runs
 * elsewhere: transcript file reads happen on a thread-pool task, using a path list copied on the
 * UI thread. Failures are reported by throwing ArgumentException for bad input and
 * InvalidOperationException for missing services or a failed state change.
 */
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    // ── Team Orchestrator Handlers ─────────────────────────────────────────
    private async Task<object?> HandleTeamRetryTask(JsonElement p)
    {
        // Services are read before any dispatch, so a missing backlog fails fast without a
        // UI-thread hop. Every handler below checks the dispatcher the same way before calling
        // InvokeAsync.
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");
        return await uiDispatcher.InvokeAsync<object>(() =>
        {
            // The lookup and the status check both run inside the dispatched lambda, so they see
            // the same backlog state as the mutation that follows.
            var feature = backlog.GetFeatureById(id)
                ?? throw new ArgumentException($"Feature '{id}' not found");
            // Only failed plannings can be retried.
            if (feature.Status != FeatureStatus.PlanningFailed)
                throw new InvalidOperationException($"Cannot retry: feature is in {feature.Status} status (only PlanningFailed allowed)");

            // The planner is resolved per feature id rather than shared, so a retry goes to
            // whichever planner owns this feature.
            var planner = ResolveOwningPlanner(id)
                ?? throw new InvalidOperationException("PlannerService not available");

            // Transition to Planning.
            string? priorErrorSummary = feature.ErrorSummary;
            // The error fields are saved before they are cleared, so the catch block below can put
            // them back if the planner refuses to start.
            string? priorErrorDetails = feature.ErrorDetails;
            backlog.ModifyFeature(id, f =>
            {
                f.Status = FeatureStatus.Planning;
                f.ErrorSummary = null;
                f.ErrorDetails = null;
                // Status moves to Planning before StartPlanning is called, so the planner receives
                // a feature that is already in the Planning state.
                f.PlannerSessionId = null;  // fresh session for retry
            });

            // The feature is read again after ModifyFeature, so the planner and the response get
            // the updated status and the cleared fields.
            var updatedFeature = backlog.GetFeatureById(id)!;
            // If planning fails to start, restore the failed state so the feature is not left
            // in Planning without a running planner.
            try
            {
                planner.StartPlanning(updatedFeature);
            }
            catch
            {
                // The rollback restores the status and the two error fields. The cleared
                // PlannerSessionId stays null.
                backlog.ModifyFeature(id, f =>
                {
                    f.Status = FeatureStatus.PlanningFailed;
                    f.ErrorSummary = priorErrorSummary;
                    f.ErrorDetails = priorErrorDetails;
                });
                // The original exception is rethrown, so the caller still sees why planning failed
                // to start.
                throw;
            }

            // The status comes from the re-read feature, so on success it reports Planning.
            return new { id = updatedFeature.Id, status = updatedFeature.Status.ToString() };
        });
    }

    /// <summary>
    /// Lists the backlog's features that need user input, each with the planner's question and the
    /// reason it is waiting, so a client can decide which ones to answer.
    /// </summary>
    private async Task<object?> HandleTeamGetNeedingInput(JsonElement a)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");
        return await uiDispatcher.InvokeAsync(() =>
        {
            // ToArray runs inside the dispatched lambda, so the backlog is enumerated on the UI
            // thread and not later during serialization.
            return backlog.GetFeaturesNeedingUserInput().Select(f => new
            {
                id = f.Id,
                title = f.Title,
                rawIdea = f.RawIdea,
                status = f.Status.ToString(),
                question = f.PlannerQuestion,
                awaitingReason = f.AwaitingReason?.ToString()
            }).ToArray();
        });
    }

    /// <summary>
    /// Bridges the raw JSON request to TeamQuestionResolver.ApplyAnswer, which owns
    /// the decision logic for applying a user's answer to a planner question.
    /// </summary>
    internal async Task<object?> HandleTeamAnswerQuestion(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var featureId = GetString(p, "id");
        if (string.IsNullOrEmpty(featureId)) throw new ArgumentException("id is required");
        var planner = ResolveOwningPlanner(featureId)
            ?? throw new InvalidOperationException("PlannerService not available");
        // The first orchestrator snapshot is used, or null when none exists. It is resolved before
        // the answer is validated.
        var orchestrator = SnapshotOrchestrators().FirstOrDefault();
        var answer = GetString(p, "answer");
        if (string.IsNullOrEmpty(answer)) throw new ArgumentException("answer is required");

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");
        // All decision logic is delegated to TeamQuestionResolver. This handler only turns its
        // result into a return value or an exception.
        var result = await uiDispatcher.InvokeAsync(() =>
            TeamQuestionResolver.ApplyAnswer(
                backlog, planner, orchestrator,
                featureId, answer, MaxAnswerLength));

        if (!result.Ok)
        {
            // A failed planning restart is logged with its full message but returned with a
            // generic message, so it is treated as a server-side failure rather than bad input.
            if (result.Error == AnswerQuestionError.PlanningRestartFailed)
            {
                CoreDiagnostics.Log("PIPE_API",
                    $"Planning restart failed [team.answerQuestion]: {result.ErrorMessage}");
                throw new InvalidOperationException("Planning restart failed");
            }
            // Every other error code is treated as a caller error, and the resolver's message is
            // passed through unchanged.
            throw new ArgumentException(result.ErrorMessage);
        }
        return new { id = featureId, status = result.Status };
    }

    /// <summary>
    /// Returns archived features, optionally limited to one project. The project path is validated
    /// before it reaches the backlog.
    /// </summary>
    private async Task<object?> HandleTeamGetArchived(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var projectPath = GetString(p, "projectPath");
        // A missing projectPath stays null and is passed to GetArchivedFeatures as is. Only a
        // supplied path is validated.
        if (projectPath != null)
            projectPath = ValidateProjectPath(projectPath, "projectPath");

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");
        return await uiDispatcher.InvokeAsync(() =>
        {
            return backlog.GetArchivedFeatures(projectPath).Select(f => new
            {
                id = f.Id,
                title = f.Title,
                rawIdea = f.RawIdea,
                status = f.Status.ToString(),
                priority = f.Priority,
                createdAt = f.CreatedAt,
                archivedAt = f.ArchivedAt
            }).ToArray();
        });
    }

    /// <summary>
    /// Has two modes. With an id it returns one task's progress, including its input signals.
    /// Without an id it returns a count and the progress of every task, optionally filtered by
    /// projectPath.
    /// </summary>
    internal async Task<object?> HandleTeamProgress(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id");
        var projectPath = GetString(p, "projectPath");
        if (projectPath != null)
            projectPath = ValidateProjectPath(projectPath, "projectPath");

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");
        // The validated path is copied into a local so the lambda uses exactly the value that
        // passed validation.
        var capturedProjectPath = projectPath;
        return await uiDispatcher.InvokeAsync<object>(() =>
        {
            // An empty id is treated like a missing one and falls through to list mode.
            if (!string.IsNullOrEmpty(id))
            {
                var feature = backlog.GetFeatureById(id)
                    ?? throw new ArgumentException($"Task not found: {id} (use team.getTask/team.listTasks to find the id)");
                return ProgressForFeature(feature, includeInputSignals: true);
            }

            // Input signals are left out in list mode, so those three fields serialize as null for
            // every task.
            var tasks = backlog.GetFeatures(capturedProjectPath)
                .Select(f => ProgressForFeature(f, includeInputSignals: false))
                .ToArray();
            return new { count = tasks.Length, tasks };
        });
    }

    // The team protocol's status view: which task, which phase is active, and how many
    // review rounds each phase has gone through.
    private static object ProgressForFeature(BacklogFeature f, bool includeInputSignals)
    {
        // phasesComplete counts Done phases in any order. For example, three phases with one Done
        // gives phasesComplete 1 and phases 3.
        var phases = f.Phases.Count;
        var phasesComplete = f.Phases.Count(ph => ph.Status == PhaseStatus.Done);
        // Phases are sorted by Order, so the active phase is the lowest-ordered one that is
        // InProgress or AwaitingReview. For example, with Order 2 InProgress and Order 1
        // AwaitingReview, the Order 1 phase is active.
        var ordered = f.Phases.OrderBy(ph => ph.Order).ToList();
        var active = ordered.FirstOrDefault(ph => ph.Status is PhaseStatus.InProgress
            or PhaseStatus.AwaitingReview);
        return new
        {
            id = f.Id,
            title = f.Title,
            status = f.Status.ToString(),
            priority = f.Priority,
            phasesComplete,
            phases,
            // Attention signals are only included when a single task is queried.
            needsUserInput = includeInputSignals ? f.NeedsUserInput : (bool?)null,
            awaitingReason = includeInputSignals ? f.AwaitingReason?.ToString() : null,
            question = includeInputSignals ? f.PlannerQuestion : null,
            currentPhase = active == null ? null : new
            {
                id = active.Id,
                title = active.Title,
                status = active.Status.ToString(),
                reviewRoundsCompleted = active.ReviewRoundsCompleted,
            },
            // Per-phase detail.
            phaseDetails = ordered.Select(ph => new
            {
                id = ph.Id,
                title = ph.Title,
                status = ph.Status.ToString(),
                reviewRoundsCompleted = ph.ReviewRoundsCompleted,
                isActive = active != null && ph.Id == active.Id,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Returns the feature's session transcripts as text, limited both per file and in total. When
    /// a file is over its cap, only its tail is kept.
    /// </summary>
    internal async Task<object?> HandleTeamDumpTranscript(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        // Both caps are clamped to a floor of 1024 and to their configured maximum. For example,
        // maxBytesPerFile 500 becomes 1024, and a missing value uses the maximum.
        var perFileCap = Math.Clamp(GetInt(p, "maxBytesPerFile", MaxTranscriptBytesPerFile), 1024, MaxTranscriptBytesPerFile);
        var totalCap = Math.Clamp(GetInt(p, "maxBytesTotal", MaxTranscriptBytesTotal), 1024, MaxTranscriptBytesTotal);

        // The feature lookup runs on the UI thread.
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");
        // Only the path list is copied on the UI thread. The file reads run on the thread pool, so
        // large transcripts do not block the UI.
        var paths = await uiDispatcher.InvokeAsync(() =>
        {
            var feat = backlog.GetFeatureById(id)
                ?? throw new ArgumentException($"Feature not found: {id}");
            return feat.SessionHistoryPaths.ToList();
        });

        // Files are handled in the order of SessionHistoryPaths, so when the total budget runs
        // out, the later paths are the ones skipped.
        return await Task.Run<object>(() =>
        {
            var entries = new List<object?>();
            int totalRead = 0;
            foreach (var path in paths)
            {
                // The budget is checked before each file. Once it is spent, each remaining path
                // still gets an entry marked skipped, so the caller sees every path.
                if (totalRead >= totalCap)
                {
                    entries.Add(new { path, skipped = true, reason = "total byte cap reached" });
                    continue;
                }
                // A missing file is reported and uses none of the budget.
                if (!File.Exists(path))
                {
                    entries.Add(new { path, missing = true });
                    continue;
                }
                try
                {
                    var fi = new FileInfo(path);
                    // Each file's cap is reduced to what is left of the total. For example, with
                    // totalCap 10000 and 9000 already read, caplen is 1000 even if perFileCap is
                    // larger.
                    int remaining = totalCap - totalRead;
                    // Read only the last caplen bytes of a large transcript. Leading UTF-8
                    // continuation bytes (10xxxxxx) at the cut are skipped so decoding starts
                    // on a character boundary.
                    int caplen = Math.Min(perFileCap, remaining);
                    string txt;
                    bool truncatedByCaplen;
                    int bytesAccounted;
                    // FileShare.ReadWrite allows opening a transcript that another process still
                    // has open for writing.
                    if (fi.Length <= caplen)
                    {
                        // Whole file fits within the cap.
                        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var sr = new StreamReader(fs, Encoding.UTF8))
                            txt = sr.ReadToEnd();
                        truncatedByCaplen = false;
                        // The decoded text's UTF-8 byte count is used, capped at caplen. This
                        // count can differ from the file length, for example when a byte-order
                        // mark is dropped.
                        bytesAccounted = Math.Min(Encoding.UTF8.GetByteCount(txt), caplen);
                    }
                    else
                    {
                        // Tail of the file; the full cap is counted against the total.
                        var buf = new byte[caplen];
                        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            // Seeking backward by caplen from the end keeps the most recent part
                            // of the transcript. A 5000-byte file with caplen 1000 returns its
                            // last 1000 bytes.
                            fs.Seek(-caplen, SeekOrigin.End);
                            fs.ReadExactly(buf, 0, caplen);
                            int end = caplen;
                            int start = 0;
                            while (start < end && (buf[start] & 0xC0) == 0x80) start++;
                            txt = Encoding.UTF8.GetString(buf, start, end - start);
                            truncatedByCaplen = true;
                            // The whole caplen is charged, including any skipped continuation
                            // bytes, so after a truncated read the remaining budget goes down by
                            // exactly caplen.
                            bytesAccounted = end;
                        }
                    }
                    // Budget is charged only after a successful read. A file that throws uses none
                    // of it.
                    totalRead += bytesAccounted;
                    entries.Add(new
                    {
                        path,
                        sizeBytes = fi.Length,
                        truncated = truncatedByCaplen,
                        text = txt
                    });
                }
                catch (Exception ex)
                {
                    // An error is recorded for that path only, and the loop goes on with the next
                    // file.
                    entries.Add(new { path, error = ex.Message });
                }
            }
            return new { id, count = entries.Count, entries = entries.ToArray() };
        });
    }

    /// <summary>
    /// Gets a setting value by key. The reviewer and tester toggles prefer the active chat
    /// session's value and fall back to the global settings.
    /// </summary>
    private async Task<object?> HandleSettingsGet(JsonElement p)
    {
        // Settings and the key are checked before dispatch. An unknown key is rejected inside the
        // dispatched switch.
        var settings = _settings ?? throw new InvalidOperationException("Settings not available");
        var key = GetString(p, "key") ?? throw new ArgumentException("key is required");

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("UI dispatcher not available");
        return await uiDispatcher.InvokeAsync<object>(() =>
        {
            // The active chat session is looked up on the UI thread and may be null. In that case
            // the two toggles fall back to the global settings.
            var sessionForSnapshot = (_tabHostProvider?.Invoke())?.ActiveChatSession;
            var value = key switch
            {
                "WorkingDirectory" => (object?)settings.WorkingDirectory,
                // UseReviewer/UseTester live on the per-tab chat session; the session value
                // is authoritative when a session is active.
                "ReviewerEnabled" => (object?)(sessionForSnapshot?.UseReviewer ?? settings.ReviewerEnabled),
                "AutoApprovePlans" => settings.AutoApprovePlans,
                "UpdateChannel" => settings.UpdateChannel,
                "ReviewAutoRetries" => settings.ReviewAutoRetries,
                "ReviewTimeoutSeconds" => settings.ReviewTimeoutSeconds,
                "DevNudgeSeconds" => settings.DevNudgeSeconds,
                "DevTimeoutSeconds" => settings.DevTimeoutSeconds,
                "VoiceInputEnabled" => settings.VoiceInputEnabled,
                "CloudSyncEnabled" => settings.CloudSyncEnabled,
                "RemoteAccessEnabled" => settings.RemoteAccessEnabled,
                "TesterEnabled" => (object?)(sessionForSnapshot?.UseTester ?? settings.TesterEnabled),
                "ShowEnhancedThinking" => settings.ShowEnhancedThinking,
                "HrDelegationEnabled" => settings.HrDelegationEnabled,
                _ => throw new ArgumentException($"Unknown setting key: {key}"),
            };
            // The key is echoed back with the value, and null values are returned as null.
            return new { key, value };
        });
    }

    /// <summary>
    /// Sets a setting value by key. Only whitelisted keys with type validation are accepted.
    /// </summary>
    private async Task<object?> HandleSettingsSet(JsonElement p)
    {
        // The settings service is needed only for Save, but it is checked up front so nothing is
        // changed when it is missing.
        var settings = _settings ?? throw new InvalidOperationException("Settings not available");
        var settingsSvc = _settingsService ?? throw new InvalidOperationException("SettingsService not available");
        var key = GetString(p, "key") ?? throw new ArgumentException("key is required");

        // TryGetProperty needs an object, so missing or null params are rejected before it is
        // called.
        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null || !p.TryGetProperty("value", out var value))
            throw new ArgumentException("value is required");

        // WorkingDirectory is read-only through this API.
        if (key == "WorkingDirectory")
            throw new ArgumentException("WorkingDirectory cannot be changed via settings.set — it only affects the default startup directory, not the active tab. Use settings.get to read the current value.");

        // Type check per key
        var expectedType = key switch
        {
            "ReviewerEnabled" or "TesterEnabled" or "AutoApprovePlans"
                or "CloudSyncEnabled" or "VoiceInputEnabled" or "RemoteAccessEnabled" or "HrDelegationEnabled"
                or "ShowEnhancedThinking" => "bool",
            "UpdateChannel" => "string",
            "DevNudgeSeconds" or "ReviewAutoRetries" or "DevTimeoutSeconds" or "ReviewTimeoutSeconds" => "int",
            _ => throw new ArgumentException($"Unknown setting key: {key}"),
        };

        // A key that fails its type check throws here, before any value is read or any closure is
        // built.
        switch (expectedType)
        {
            case "bool" when value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False:
                throw new ArgumentException($"Setting '{key}' requires a JSON boolean value (true/false), got {value.ValueKind}");
            case "string" when value.ValueKind != JsonValueKind.String:
                throw new ArgumentException($"Setting '{key}' requires a JSON string value, got {value.ValueKind}");
            // TryGetInt32 also rejects numbers that are not integers or do not fit in Int32. For
            // example, 1.5 and 3000000000 both fail.
            case "int" when value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out _):
                throw new ArgumentException($"Setting '{key}' requires a JSON integer value, got {value.ValueKind}");
        }

        // Capture typed values for closure below
        bool boolValue = expectedType == "bool" && value.ValueKind == JsonValueKind.True;
        // After the type check, each key only reads the typed value for its own type, so the
        // defaults of false, null and 0 for the others are never used.
        string? stringValue = expectedType == "string" ? value.GetString() : null;
        // Range checks in the switch below run on the calling thread and throw before dispatch, so
        // a value that is out of range changes nothing.
        int intValue = expectedType == "int" && value.TryGetInt32(out var parsedInt) ? parsedInt : 0;

        // Mutation closure — centralized for UI-thread dispatch.
        Action applyMutation = key switch
        {
            // ReviewerEnabled/TesterEnabled apply to the active chat session.
            "ReviewerEnabled" => () =>
            {
                // The session is looked up when the closure runs on the UI thread, not when it is
                // built, so the tab active at that moment is used.
                if (_tabHostProvider?.Invoke()?.ActiveChatSession is not { } s) throw new InvalidOperationException("No active chat session");
                s.UseReviewer = boolValue;
            },
            "TesterEnabled" => () =>
            {
                if (_tabHostProvider?.Invoke()?.ActiveChatSession is not { } s) throw new InvalidOperationException("No active chat session");
                // Enabling the tester needs the reviewer already enabled on the same session.
                // Disabling the tester is always allowed.
                if (boolValue && !s.UseReviewer)
                    throw new ArgumentException("TesterEnabled requires ReviewerEnabled to be true");
                s.UseTester = boolValue;
            },
            "AutoApprovePlans" => () => { settings.AutoApprovePlans = boolValue; },
            "ShowEnhancedThinking" => () => { settings.ShowEnhancedThinking = boolValue; },
            "HrDelegationEnabled" => () => { settings.HrDelegationEnabled = boolValue; },
            "VoiceInputEnabled" => () => { settings.VoiceInputEnabled = boolValue; },
            "CloudSyncEnabled" => throw new ArgumentException("CloudSyncEnabled can only be changed via the Settings UI"),
            "RemoteAccessEnabled" => throw new ArgumentException("RemoteAccessEnabled can only be changed via the Settings UI"),
            "UpdateChannel" =>
                ValidUpdateChannels.Contains((stringValue ?? "stable"), StringComparer.OrdinalIgnoreCase)
                    ? () => { settings.UpdateChannel = stringValue ?? "stable"; }
                    : throw new ArgumentException($"Invalid UpdateChannel: {stringValue ?? "stable"}. Valid values: {string.Join(", ", ValidUpdateChannels)}"),
            "ReviewAutoRetries" =>
                intValue >= 0 && intValue <= 50
                    ? () => { settings.ReviewAutoRetries = intValue; }
                    : throw new ArgumentException("ReviewAutoRetries must be between 0 and 50"),
            "ReviewTimeoutSeconds" =>
                intValue >= 30 && intValue <= 3600
                    ? () => { settings.ReviewTimeoutSeconds = intValue; }
                    : throw new ArgumentException("ReviewTimeoutSeconds must be between 30 and 3600"),
            "DevNudgeSeconds" =>
                intValue >= 0 && intValue <= 3600
                    ? () => { settings.DevNudgeSeconds = intValue; }
                    : throw new ArgumentException("DevNudgeSeconds must be between 0 and 3600"),
            "DevTimeoutSeconds" =>
                intValue >= 30 && intValue <= 3600
                    ? () => { settings.DevTimeoutSeconds = intValue; }
                    : throw new ArgumentException("DevTimeoutSeconds must be between 30 and 3600"),
            _ => throw new ArgumentException($"Unknown setting key: {key}"),
        };

        // All settings writes happen on the UI thread.
        var uiDispatcher = _uiDispatcher;
        // The two settings switch arms that always throw do so while the closure is being built,
        // so those keys never reach the dispatcher.
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");
        // Per-tab toggles only change the active chat session and are never saved to the
        // shared settings store.
        var isPerTabToggle = key is "ReviewerEnabled" or "TesterEnabled";
        // Save runs after the mutation in the same dispatched lambda. If the mutation throws,
        // nothing is saved.
        await uiDispatcher.InvokeAsync(() =>
        {
            // The UpdateChannel check ignores case, but the value is stored exactly as sent, so
            // "Beta" is saved as "Beta".
            applyMutation();
            if (!isPerTabToggle)
                settingsSvc.Save(settings);
        });

        // The response only confirms the key. The stored value can be read back with settings.get.
        return new { key, ok = true };
    }

    /// <summary>
    /// Archives or, with restore true, un-archives chat messages by index. Each entry is checked
    /// against its expected role and text prefix when given, and entries that fail the checks are
    /// counted and described rather than failing the whole call.
    /// </summary>
    private async Task<object?> HandleContextArchive(JsonElement p)
    {
        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");
        // The session is resolved on the UI thread before any of the archive parameters are
        // parsed.
        var session = await ui.InvokeAsync(() => ResolveSession(p));

        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null)
            throw new ArgumentException("params required: {\"entries\": [{\"index\":5,\"role\":\"user\",\"textPrefix\":\"...\"}]} or {\"indices\": [5,6,7]}");
        // force and restore are treated as set only when they are the JSON literal true. Strings
        // and numbers count as false.
        var force = p.TryGetProperty("force", out var forceEl) && forceEl.ValueKind == JsonValueKind.True;
        var restore = p.TryGetProperty("restore", out var restoreEl) && restoreEl.ValueKind == JsonValueKind.True;
        // A restore, or a forced archive, skips the running-summary guard. Otherwise an active
        // summary blocks the call.
        if (!force && !restore)
        {
            var currentSummary = session.RunningContextSummary;
            if (!string.IsNullOrEmpty(currentSummary))
                throw new ArgumentException("Running summary is active. Calling context.archive will RESET it and trigger a CLI restart. Use context.updateSummary for incremental summarization instead. Pass force:true to proceed and reset the running summary.");
        }

        // Each tuple holds either a cloned entry, to be resolved later, or a plain index, never
        // both.
        var rawArchiveEntries = new List<(JsonElement? Entry, int? Index, string? Role, string? TextPrefix)>();
        if (p.TryGetProperty("entries", out var entriesEl) && entriesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var entryEl in entriesEl.EnumerateArray())
            {
                if (rawArchiveEntries.Count >= MaxContextEntries)
                    throw new ArgumentException($"Too many entries (max {MaxContextEntries})");
                // `uaIndex` is accepted as an alias for `index`.
                if (!entryEl.TryGetProperty("index", out _) && !entryEl.TryGetProperty("uaIndex", out _))
                    throw new ArgumentException("Each entry must have an integer 'index' or 'uaIndex'");
                var role = entryEl.TryGetProperty("role", out var rEl) ? rEl.GetString() : null;
                var textPrefix = entryEl.TryGetProperty("textPrefix", out var tpEl) ? tpEl.GetString() : null;
                // The entry is cloned so it stays usable after the request's JsonDocument is gone,
                // and it is resolved later on the UI thread.
                rawArchiveEntries.Add((entryEl.Clone(), null, role, textPrefix));
            }
        }
        else if (p.TryGetProperty("indices", out var indicesEl) && indicesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var numEl in indicesEl.EnumerateArray())
            {
                if (rawArchiveEntries.Count >= MaxContextEntries)
                    throw new ArgumentException($"Too many indices (max {MaxContextEntries})");
                // Indices that are not integers are dropped with no error entry and do not count
                // toward MaxContextEntries.
                if (numEl.TryGetInt32(out var idx))
                    rawArchiveEntries.Add((null, idx, null, null));
            }
        }
        else throw new ArgumentException("entries or indices array is required");

        // All resolution and flag changes run on the UI thread, so the message list cannot change
        // between the index checks and the writes.
        return await ui.InvokeAsync(() =>
        {
            var messages = session.Messages;
            // A session with no message list returns zero counts, and nothing is saved.
            if (messages == null) return new { archived = 0, skipped = 0, errors = Array.Empty<string>() };
            int archived = 0, skipped = 0;
            var errors = new List<string>();

            foreach (var (entry, rawIndex, role, textPrefix) in rawArchiveEntries)
            {
                int fullIndex;
                if (rawIndex.HasValue) { fullIndex = rawIndex.Value; }
                else
                {
                    // Only ArgumentException from ResolveFullIndex becomes a skipped entry. Any
                    // other exception ends the whole call.
                    try { fullIndex = ResolveFullIndex(entry!.Value, messages); }
                    catch (System.ArgumentException argEx) { skipped++; errors.Add(argEx.Message); continue; }
                }
                // Plain indices from the indices array are checked here too, since they skip
                // resolution.
                if (fullIndex < 0 || fullIndex >= messages.Count)
                {
                    skipped++;
                    errors.Add($"index {fullIndex}: out of range (count={messages.Count})");
                    continue;
                }
                var msg = messages[fullIndex];
                // System and notification messages are never archived or restored, even when their
                // index is given directly.
                if (msg.Role is MessageRole.System or MessageRole.Notification)
                {
                    skipped++;
                    errors.Add($"index {fullIndex}: system message");
                    continue;
                }
                // The role is compared with the enum name, ignoring case, so "user" matches
                // MessageRole.User.
                if (role != null && !msg.Role.ToString().Equals(role, StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    errors.Add($"index {fullIndex}: role mismatch, expected '{role}' got '{msg.Role}'");
                    continue;
                }
                // A message with null Text fails any prefix check. The prefix comparison is
                // ordinal and case-sensitive.
                if (textPrefix != null && !(msg.Text?.StartsWith(textPrefix, StringComparison.Ordinal) ?? false))
                {
                    skipped++;
                    errors.Add($"index {fullIndex}: textPrefix mismatch");
                    continue;
                }
                // The counter is named archived, but in restore mode it counts messages that were
                // un-archived.
                msg.IsArchived = !restore;
                archived++;
            }
            // The digest is marked dirty and the history saved only when at least one message
            // changed, so a call where every entry is skipped writes nothing.
            if (archived > 0)
            {
                session.MarkContextDigestDirty();
                session.SaveChatHistory(force: true);
            }
            return new { archived, skipped, errors = errors.ToArray() };
        });
    }

}

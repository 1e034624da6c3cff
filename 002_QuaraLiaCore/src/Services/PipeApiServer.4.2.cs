/*
 * Serves one group of named-pipe API requests: orchestrator session queries and controls,
 * orchestration log tailing, sub-chat and escalation handling, delegation, team notes, and
 * diagnostic log reading. Each handler reads its parameters from a JsonElement with GetString or
 * GetInt and validates them. It then returns an anonymous object that becomes the response. Most
 * handlers that read orchestrators or sub-chat items do that work inside the UI dispatcher and
 * throw InvalidOperationException when it is not available, while the notes and log-file handlers
 * run directly. Bad input raises ArgumentException; missing services or a wrong item state raise
 * InvalidOperationException.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Named-pipe API server for MCP communication.
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// Returns the first orchestrator's session snapshot as the top-level fields, plus a sessions
    /// array that merges every orchestrator's sessions into one entry per working directory.
    /// </summary>
    internal async Task<object?> HandleOrchestratorGetActiveSession(JsonElement a)
    {
        if (_uiDispatcher is not { IsAvailable: true } dispatcher)
            throw new InvalidOperationException("UI dispatcher not available");

        // The orchestrator list is captured before the hop to the UI thread, and the lambda works
        // only on this captured list.
        var orchestrators = SnapshotOrchestrators();

        return await dispatcher.InvokeAsync(() =>
        {
            // The empty check runs inside the dispatcher, so with no orchestrators the caller's
            // awaited InvokeAsync surfaces this exception.
            if (orchestrators.Count == 0)
                throw new InvalidOperationException("Orchestrator not available");

            // Collect sessions across all registered orchestrators, keyed by the
            // normalized working directory. When the same dir appears in more than
            // one orchestrator, the entry with an active session (Item2=true) wins.
            var merged = new List<(string State, bool IsActive, bool AutoApprove, bool PendingSoftPause, string Started, string Phase, string Dir)>();
            // Here State and Phase arrive as strings, unlike the primary snapshot further down,
            // where they are enums and are converted with ToString.
            foreach ((string State, bool IsActive, bool AutoApprove, bool PendingSoftPause, string Started, string Phase, string Dir) orch in orchestrators.SelectMany(o => o.GetAllSessionSnapshots()))
            {
                // Example: orchestrator A reports dir X inactive and B then reports X active, so
                // B's entry replaces A's. If both are active, or both inactive, the first one seen
                // stays. Each lookup is a linear scan, so the merge costs sessions squared
                // comparisons.
                int idx = merged.FindIndex(x => PathKeyEquals(x.Dir, orch.Dir));
                if (idx < 0)
                {
                    merged.Add(orch);
                }
                else if (orch.IsActive && !merged[idx].IsActive)
                {
                    merged[idx] = orch; // prefer active session
                }
            }

            // The projection renames the tuple fields to the camelCase keys used in the JSON
            // response.
            var sessions = merged.Select(s => new
            {
                state = s.State,
                isActive = s.IsActive,
                autoApprove = s.AutoApprove,
                pendingSoftPause = s.PendingSoftPause,
                started = s.Started,
                phase = s.Phase,
                dir = s.Dir
            }).ToArray();

            // Primary (first registered) orchestrator's state. The first orchestrator is
            // guaranteed present by the Count check above.
            (OrchestratorState State, bool IsActive, bool AutoApprove, bool PendingSoftPause, string Started, SessionPhase Phase, string Dir) primaryState = orchestrators[0].GetSessionSnapshot();
            // The top-level fields come only from orchestrators[0], so they can differ from the
            // merged sessions entry for the same directory.
            return new
            {
                state = primaryState.State.ToString(),
                isActive = primaryState.IsActive,
                autoApprove = primaryState.AutoApprove,
                pendingSoftPause = primaryState.PendingSoftPause,
                started = primaryState.Started,
                phase = primaryState.Phase.ToString(),
                dir = primaryState.Dir,
                sessions
            };
        });
    }

    /// <summary>
    /// Both ids are checked before any orchestrator is touched, so a missing one fails without side
    /// effects.
    /// </summary>
    private async Task<object?> HandleOrchestratorExtendReview(JsonElement p)
    {
        string featureId = GetString(p, "featureId") ?? throw new ArgumentException("featureId is required");
        string phaseId = GetString(p, "phaseId") ?? throw new ArgumentException("phaseId is required");
        // Receives the same parameter object along with the action to run on the resolved
        // orchestrator.
        return await InvokeOrchestratorResolved(p, orch =>
        {
            orch.ExtendPhaseReview(featureId, phaseId);
            return new { success = true };
        });
    }

    /// <summary>
    /// Whether the reset happened is reported through success rather than thrown, so a false result
    /// still returns a normal response.
    /// </summary>
    private async Task<object?> HandleOrchestratorHardResetStuck(JsonElement p)
    {
        string featureId = GetString(p, "featureId") ?? throw new ArgumentException("featureId is required");

        return await InvokeOrchestratorResolved(p, orch =>
        {
            bool result = orch.HardResetStuckFeature(featureId);
            return new { featureId, success = result };
        });
    }

    /// <summary>
    /// Lists one worker per session snapshot across all orchestrators, with orchestratorIndex set
    /// to the position in the captured list.
    /// </summary>
    internal async Task<object?> HandleOrchestratorListWorkers(JsonElement a)
    {
        if (_uiDispatcher is not { IsAvailable: true } dispatcher)
            throw new InvalidOperationException("UI dispatcher not available");

        var orchestrators = SnapshotOrchestrators();

        return await dispatcher.InvokeAsync(() =>
        {
            var workers = new List<object>();
            // An orchestrator that has no sessions adds no workers but still counts toward
            // orchestratorCount.
            for (int oi = 0; oi < orchestrators.Count; oi++)
            {
                var orch = orchestrators[oi];
                foreach (var (state, isActive, autoApprove, pendingSoftPause, started, phase, dir) in orch.GetAllSessionSnapshots())
                {
                    // projectPath is the caller's normalized WD (value matched to reach
                    // this orchestrator); workingDirectory is the canonical configured dir.
                    workers.Add(new
                    {
                        orchestratorIndex = oi,
                        workingDirectory = orch.ConfiguredWorkingDirectory,
                        projectPath = dir,
                        state,
                        isActive,
                        autoApprove,
                        pendingSoftPause,
                        started,
                        phase
                    });
                }
            }
            // Example: two orchestrators with three sessions between them give orchestratorCount 2
            // and count 3.
            return new { orchestratorCount = orchestrators.Count, count = workers.Count, workers = workers.ToArray() };
        });
    }

    /// <summary>
    /// Unlike the other handlers in this file, this one returns the resolver's task directly
    /// without awaiting it.
    /// </summary>
    internal Task<object?> HandleOrchestratorForceResume(JsonElement p)
    {
        return InvokeOrchestratorResolved(p, orch =>
        {
            // Clears the pending soft pause, resumes a soft pause, then does a plain resume, in
            // that order. State is read only after all three calls, so the response reflects their
            // combined effect.
            orch.ClearPendingSoftPause();
            orch.ResumeIfSoftPaused();
            orch.Resume();
            return new { success = true, workingDirectory = orch.ConfiguredWorkingDirectory, state = orch.State.ToString() };
        });
    }

    /// <summary>
    /// Tries the disk log first. Only if that yields no orchestration lines does it gather
    /// in-memory stream logs through the dispatcher, and otherwise it reports ok false instead of
    /// throwing.
    /// </summary>
    internal async Task<object?> HandleOrchestratorTail(JsonElement p)
    {
        // D-342: orchestration log tail via file IO (stream-<date>.log); in-memory
        // orchestrator stream logs via the UI dispatcher are the fallback.
        int lines = Math.Clamp(GetInt(p, "lines", MaxContextEntries), 1, 500);
        // projectPath filters only the in-memory fallback; lines read from the disk log are not
        // filtered by project.
        string? projectPath = GetString(p, "projectPath");
        // Without a date parameter the local date is used, so this matches the file for today in
        // local time.
        string date = GetString(p, "date") ?? DateTime.Now.ToString("yyyy-MM-dd");

        // Validating the exact yyyy-MM-dd form before the date is used in a file name keeps
        // separators and dots out of the path.
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _))
            throw new ArgumentException($"Invalid date format: '{date}'. Expected yyyy-MM-dd.");

        // A null result means no file, and an empty array means the file has no orchestration
        // lines. Both fall through to the in-memory source.
        string[]? diskLines = TryTailDiskLog(date, lines);
        if (diskLines is { Length: > 0 })
        {
            return new { ok = true, source = $"stream-{date}.log", lines = diskLines };
        }

        // With no dispatcher, or no orchestrators, the in-memory step is skipped and the not-found
        // response is returned.
        if (_uiDispatcher is { IsAvailable: true } dispatcher)
        {
            var uiOrch = SnapshotOrchestrators();
            if (uiOrch.Count > 0)
            {
                var uiLines = await dispatcher.InvokeAsync(() =>
                {
                    var buffered = new List<string>();
                    foreach (var orch in uiOrch)
                    {
                        // Only the directory is needed from each snapshot, to filter by project
                        // and to fetch that session's stream log.
                        foreach (var (_, _, _, _, _, _, dir) in orch.GetAllSessionSnapshots())
                        {
                            if (projectPath != null && !PathMatchesProject(dir, projectPath))
                                continue;
                            // Logs from all matching sessions are appended one after another,
                            // orchestrator by orchestrator, and the tail is cut only after the
                            // whole list is built.
                            buffered.AddRange(orch.GetStreamLog(dir));
                        }
                    }
                    return buffered;
                });

                if (uiLines.Count > 0)
                {
                    var tail = uiLines.Skip(Math.Max(0, uiLines.Count - lines)).ToArray();
                    return new { ok = true, source = "snapshots", lines = tail };
                }
            }
        }

        return new { ok = false, reason = "no orchestrator log source" };
    }

    /// <summary>
    /// D-342: file-IO tail of stream-&lt;date&gt;.log. Returns only orchestration
    /// lines (contains [TEAM] / [ORCHESTRATOR). Sanitizes the date so it cannot escape LogsDir.
    /// Returns null when the file or directory is missing.
    /// </summary>
    private static string[]? TryTailDiskLog(string date, int lines)
    {
        // Path traversal guard (mirrors HandleDiagnosticsGetLogs).
        var requestedPath = Path.GetFullPath(Path.Combine(LogsDir, $"stream-{date}.log"));
        // The full path is compared against LogsDir with a trailing separator. That rejects paths
        // that resolve outside the directory and also sibling folders whose names merely start
        // with the same prefix.
        if (!requestedPath.StartsWith(Path.GetFullPath(LogsDir + Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid date parameter.");

        // Tail via bounded queue over all lines, then keep only orchestration lines.
        var queue = new Queue<string>(lines + 1);
        // Only lines that pass the orchestration filter enter the queue, so lines bounds the
        // returned matches, not the lines scanned.
        try
        {
            // FileShare.ReadWrite lets the file open while another handle is still writing to it.
            using var fs = new FileStream(requestedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (!IsOrchestrationLine(line))
                    continue;
                queue.Enqueue(line);
                if (queue.Count > lines) queue.Dequeue();
            }
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }

        // A file with no matching lines returns an empty array, not null.
        return queue.ToArray();
    }

    /// <summary>Orchestration frames: '[TEAM]' and '[ORCHESTRATOR*]'. Case-insensitive substring.</summary>
    private static bool IsOrchestrationLine(string line) =>
        line.Contains("[TEAM]", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("[ORCHESTRATOR", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The tab host is resolved inside the dispatcher, so both the provider call and the reads of
    /// each item run on the UI thread.
    /// </summary>
    private async Task<object?> HandleSubChatList(JsonElement a)
    {
        if (_uiDispatcher is not { IsAvailable: true } dispatcher)
            throw new InvalidOperationException("Application dispatcher not available");

        return await dispatcher.InvokeAsync(() =>
        {
            var tabHost = _tabHostProvider?.Invoke()
                ?? throw new InvalidOperationException("TabHost not available");

            return tabHost.GlobalSubChatItems.Select(s => new
            {
                id = s.Id,
                title = s.Title,
                type = s.Type.ToString(),
                status = s.Status.ToString(),
                isActive = s.IsSessionActive,
                needsEscalation = s.NeedsEscalation,
                isReviewFix = s.IsReviewFixSession,
                messageCount = s.SessionMessageCount,
                projectName = s.ProjectName,
                elapsed = s.ElapsedText,
                startTime = s.StartTime
            }).ToArray();
        });
    }

    /// <summary>
    /// Same source and thread rules as the sub-chat list, limited to items with NeedsEscalation set
    /// and returning the escalation message instead of status fields.
    /// </summary>
    private async Task<object?> HandleEscalationList(JsonElement a)
    {
        if (_uiDispatcher is not { IsAvailable: true } dispatcher)
            throw new InvalidOperationException("Application dispatcher not available");

        return await dispatcher.InvokeAsync(() =>
        {
            var tabHost = _tabHostProvider?.Invoke()
                ?? throw new InvalidOperationException("TabHost not available");

            return tabHost.GlobalSubChatItems
                .Where(s => s.NeedsEscalation)
                .Select(s => new
                {
                    id = s.Id,
                    title = s.Title,
                    type = s.Type.ToString(),
                    escalationMessage = s.EscalationMessage,
                    projectName = s.ProjectName,
                    startTime = s.StartTime,
                    elapsed = s.ElapsedText
                }).ToArray();
        });
    }

    /// <summary>Snapshot up to lastN messages (newest N) via the UI dispatcher.</summary>
    private async Task<List<object>> SnapshotMessages(ISubChatItem item, int lastN)
    {
        // The clamp keeps every request between 1 and 100 messages, so 0 or a negative value still
        // returns the newest message.
        lastN = Math.Clamp(lastN, 1, 100);

        if (_uiDispatcher is not { IsAvailable: true } dispatcher)
            throw new InvalidOperationException("Application dispatcher not available");

        return await dispatcher.InvokeAsync(() =>
        {
            var messages = item.SessionOrReviewMessages;
            // A null or empty message list returns an empty list rather than throwing.
            if (messages == null || messages.Count == 0)
                return new List<object>();

            // Example: 50 messages with lastN 20 give startIndex 30, and the returned index values
            // run 30 to 49, positions in the full list.
            int startIndex = Math.Max(0, messages.Count - lastN);
            return messages.Skip(startIndex).Select((m, idx) => (object)new
            {
                // Each message text is cut to its first 2000 characters to bound the response
                // size.
                role = m.Role.ToString(),
                text = m.RawText.Length > 2000 ? m.RawText[..2000] : m.RawText,
                timestamp = m.Timestamp,
                hasToolUses = m.HasToolUses,
                index = startIndex + idx
            }).ToList();
        });
    }

    /// <summary>
    /// lastN defaults to 20 here and is clamped by SnapshotMessages.
    /// </summary>
    private async Task<object?> HandleSubChatGetMessages(JsonElement p)
    {
        string sessionId = GetString(p, "sessionId") ?? throw new ArgumentException("sessionId is required");
        int lastN = GetInt(p, "lastN", 20);

        var item = await FindSubChatItem(sessionId)
            ?? throw new InvalidOperationException($"Sub-chat not found: {sessionId}");

        return await SnapshotMessages(item, lastN);
    }

    /// <summary>
    /// Uses a default of 10 messages, fewer than the plain message listing.
    /// </summary>
    private async Task<object?> HandleEscalationGetContext(JsonElement p)
    {
        string sessionId = GetString(p, "sessionId") ?? throw new ArgumentException("sessionId is required");
        int lastN = GetInt(p, "lastN", 10);

        var item = await FindSubChatItem(sessionId)
            ?? throw new InvalidOperationException($"Sub-chat not found: {sessionId}");

        // Message snapshot via SnapshotMessages; EscalationMessage read on the UI thread.
        var msgList = await SnapshotMessages(item, lastN);

        if (_uiDispatcher is not { IsAvailable: true } dispatcher)
            throw new InvalidOperationException("Application dispatcher not available");

        // The escalation message is read in a second dispatcher call after the message snapshot,
        // so it can reflect a later state than the messages.
        var escMsg = await dispatcher.InvokeAsync(() => item.EscalationMessage);

        return new { escalationMessage = escMsg, messages = msgList };
    }

    /// <summary>
    /// The length limit and the lookup run before the dispatcher, and the state checks run inside
    /// it, so they see the item as it is when the reply is applied.
    /// </summary>
    private async Task<object?> HandleEscalationRespond(JsonElement p)
    {
        string sessionId = GetString(p, "sessionId") ?? throw new ArgumentException("sessionId is required");
        string message = GetString(p, "message") ?? throw new ArgumentException("message is required");

        // Messages are capped at 10,000 characters, the same limit as sub-chat send.
        if (message.Length > 10000)
            throw new ArgumentException("message exceeds maximum length of 10,000 characters");

        var item = await FindSubChatItem(sessionId)
            ?? throw new InvalidOperationException($"Sub-chat not found: {sessionId}");

        if (_uiDispatcher is not { IsAvailable: true } dispatcher)
            throw new InvalidOperationException("Application dispatcher not available");

        // Live session: clear NeedsEscalation and send the message to it.
        // Dead session: hand the response to RequestEscalationResponse; fail if it is not taken.
        await dispatcher.InvokeAsync(() =>
        {
            // An item that no longer needs escalation is refused, so this path cannot be used as a
            // general send.
            if (!item.NeedsEscalation)
                throw new ArgumentException($"Sub-chat {sessionId} is not in escalation state");

            if (!item.IsSessionActive)
            {
                // For a dead session the reply goes through RequestEscalationResponse, and its
                // false return becomes an error. The hint depends on whether the item is a user
                // task.
                if (!item.RequestEscalationResponse(message))
                {
                    string hint = item.Type == SubChatItemType.UserTask
                        ? " — please re-delegate the task"
                        : " and no review handler is subscribed";
                    throw new InvalidOperationException($"Sub-chat {sessionId} session is dead{hint}");
                }
                return;
            }


            // Escalation is cleared before the message is sent, so the item leaves escalation
            // state once the reply is delivered.
            item.ClearEscalation();
            item.SendMessageToSession(message);
        });

        return new { success = true, sessionId };
    }

    /// <summary>
    /// Refuses items in escalation, pointing callers to escalation.respond, and refuses items with
    /// no active session. Both checks run on the UI thread just before the send.
    /// </summary>
    private async Task<object?> HandleSubChatSendMessage(JsonElement p)
    {
        string sessionId = GetString(p, "sessionId") ?? throw new ArgumentException("sessionId is required");
        string message = GetString(p, "message") ?? throw new ArgumentException("message is required");

        if (message.Length > 10000)
            throw new ArgumentException("message exceeds maximum length of 10,000 characters");

        var item = await FindSubChatItem(sessionId)
            ?? throw new InvalidOperationException($"Sub-chat not found: {sessionId}");

        // Liveness gated on IsSessionActive.
        if (_uiDispatcher is not { IsAvailable: true } dispatcher)
            throw new InvalidOperationException("Application dispatcher not available");

        await dispatcher.InvokeAsync(() =>
        {
            if (item.NeedsEscalation)
                throw new InvalidOperationException($"Sub-chat {sessionId} is in escalation state — use escalation.respond instead");
            if (!item.IsSessionActive)
                throw new InvalidOperationException($"Sub-chat {sessionId} has no active session");

            item.SendMessageToSession(message);
        });

        return new { success = true, sessionId };
    }

    /// <summary>
    /// Stops the sub-chat session on the UI thread and returns success once the dispatcher call
    /// completes, without checking the item's state first.
    /// </summary>
    private async Task<object?> HandleSubChatStop(JsonElement p)
    {
        string sessionId = GetString(p, "sessionId") ?? throw new ArgumentException("sessionId is required");

        var item = await FindSubChatItem(sessionId)
            ?? throw new InvalidOperationException($"Sub-chat not found: {sessionId}");

        // StopSession runs on the dispatcher thread.
        if (_uiDispatcher is not { IsAvailable: true } dispatcher)
            throw new InvalidOperationException("Application dispatcher not available");

        await dispatcher.InvokeAsync(() => item.StopSession());

        return new { success = true, sessionId };
    }

    /// <summary>
    /// Matching ignores case. Null, "default" and any other value fall back to "HR Delegation".
    /// </summary>
    internal static string RoleToDelegateTitle(string? role) => role?.ToLowerInvariant() switch
    {
        "executor" => "Executor",
        "analyst" => "Analyst",
        "manager" => "Manager",
        _ => "HR Delegation"
    };

    internal static void ValidateDelegateExtendedParams(
        string? role,
        string? parentChatId,
        string? provider,
        string? model,
        string? trustProfile)
    {
        // Only role is checked against the allowed set. The other fields get the length rules of
        // ValidateOptionalStringField.
        if (role != null && !AllowedRoles.Contains(role))
            throw new ArgumentException($"Invalid role '{role}'. Allowed: executor, analyst, manager, default");
        ValidateOptionalStringField(parentChatId, "parentChatId");
        ValidateOptionalStringField(provider, "provider");
        ValidateOptionalStringField(model, "model");
        ValidateOptionalStringField(trustProfile, "trustProfile");
    }

    private static void ValidateOptionalStringField(string? value, string fieldName)
    {
        if (value is null) return;
        // Null means not supplied and passes. Example: "" throws, while a 201-character model name
        // also throws.
        if (string.IsNullOrEmpty(value) || value.Length > 200)
            throw new ArgumentException($"{fieldName} must be non-empty and ≤ 200 characters");
    }

    private async Task<object?> HandleSubChatDelegate(JsonElement p)
    {
        // Delegation is refused before any parameter is read unless the setting is explicitly
        // true, and a missing settings object counts as disabled.
        if (_settings?.HrDelegationEnabled != true)
            throw new InvalidOperationException("HR delegation disabled in settings (set HrDelegationEnabled=true in settings.json)");

        string brief = GetString(p, "brief") ?? "";
        if (string.IsNullOrEmpty(brief))
            throw new ArgumentException("brief is required");

        // allowWriteTools must be a JSON boolean. A string such as "true", or a missing property,
        // is rejected rather than defaulted.
        if (!p.TryGetProperty("allowWriteTools", out var writeToolsEl) ||
            (writeToolsEl.ValueKind != JsonValueKind.True && writeToolsEl.ValueKind != JsonValueKind.False))
            throw new ArgumentException("allowWriteTools is required (true/false)");

        bool allowWriteTools = writeToolsEl.ValueKind == JsonValueKind.True;

        string? role = GetString(p, "role");
        string? parentChatId = GetString(p, "parentChatId");
        string? provider = GetString(p, "provider");
        string? model = GetString(p, "model");
        string? trustProfile = GetString(p, "trustProfile");
        ValidateDelegateExtendedParams(role, parentChatId, provider, model, trustProfile);
        // Lowercasing happens after validation, so the title, the log entry, the handler and the
        // response all see the lowercase role.
        if (role is not null) role = role.ToLowerInvariant();

        // B-13: Truncate oversized briefs to a 200KB cap.
        if (brief.Length > 200_000)
        {
            // Example: a 250,000-character brief keeps its first 200,000 characters plus the
            // appended marker, so the result is slightly over 200,000.
            int originalLen = brief.Length;
            brief = brief[..200_000] + "\n\n[TRUNCATED: brief exceeded 200KB limit]";
            CoreDiagnostics.Log("HR_BRIEF_TRUNCATED", $"Brief truncated from {originalLen} to 200000 chars");
        }

        string title = RoleToDelegateTitle(role);

        // The extended-parameter log entry is written only when at least one optional field was
        // supplied.
        if (role != null || parentChatId != null || provider != null || model != null || trustProfile != null)
            CoreDiagnostics.Log("HR_DELEGATE_EXT",
                $"role={role}, parentChatId={parentChatId}, provider={provider}, model={model}, trustProfile={trustProfile}");

        var handler = _delegateHandler
            ?? throw new InvalidOperationException("Delegate handler not available");
        // The response echoes the validated optional fields alongside the session id the handler
        // returns.
        string sessionId = await handler.DelegateAsync(brief, allowWriteTools, role, parentChatId, provider, model, trustProfile, title);

        return new { success = true, sessionId, title, role, parentChatId, provider, model, trustProfile };
    }

    /// <summary>
    /// The notes handlers run synchronously without the dispatcher and wrap their results in
    /// Task.FromResult.
    /// </summary>
    private Task<object?> HandleNotesList(JsonElement p)
    {
        var notes = _teamNotes
            ?? throw new InvalidOperationException("TeamNotesService not available");

        string projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("Missing required param: projectPath");
        // The path is replaced by ValidateProjectPath's return value, so later calls receive that
        // result rather than the raw parameter.
        projectPath = ValidateProjectPath(projectPath, "projectPath");

        var result = notes.Load(projectPath)
            .Select(n => new { id = n.Id, timestamp = n.Timestamp, sourceRole = n.SourceRole, featureId = n.FeatureId, featureTitle = n.FeatureTitle, message = n.Message, isRead = n.IsRead })
            .ToArray();

        return Task.FromResult<object?>(result);
    }

    private Task<object?> HandleNotesAdd(JsonElement p)
    {
        var notes = _teamNotes
            ?? throw new InvalidOperationException("TeamNotesService not available");

        string projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("Missing required param: projectPath");
        projectPath = ValidateProjectPath(projectPath, "projectPath");

        string role = GetString(p, "role") ?? throw new ArgumentException("Missing required param: role");
        // role is capped at 100 characters and message at 10,000. featureId and featureTitle are
        // optional and passed through unchecked.
        if (role.Length > 100) throw new ArgumentException("role must be 100 characters or fewer");

        string message = GetString(p, "message") ?? throw new ArgumentException("Missing required param: message");
        if (message.Length > 10000) throw new ArgumentException("message must be 10000 characters or fewer");

        string? featureId = GetString(p, "featureId");
        string? featureTitle = GetString(p, "featureTitle");

        // The response returns only the new note's id and timestamp.
        var note = notes.AddNote(projectPath, role, featureId, featureTitle, message);
        return Task.FromResult<object?>(new { id = note.Id, timestamp = note.Timestamp });
    }

    private Task<object?> HandleNotesGetUnreadCount(JsonElement p)
    {
        var notes = _teamNotes
            ?? throw new InvalidOperationException("TeamNotesService not available");

        string projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("Missing required param: projectPath");
        projectPath = ValidateProjectPath(projectPath, "projectPath");

        int count = notes.GetUnreadCount(projectPath);
        return Task.FromResult<object?>(new { projectPath, count });
    }

    private Task<object?> HandleNotesMarkAllRead(JsonElement p)
    {
        var notes = _teamNotes
            ?? throw new InvalidOperationException("TeamNotesService not available");

        string projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("Missing required param: projectPath");
        projectPath = ValidateProjectPath(projectPath, "projectPath");

        notes.MarkAllRead(projectPath);
        return Task.FromResult<object?>(new { success = true });
    }

    /// <summary>
    /// A missing logs directory gives an empty dates array instead of an error.
    /// </summary>
    private Task<object?> HandleDiagnosticsGetLogDates(JsonElement _p)
    {
        if (!Directory.Exists(LogsDir))
            return Task.FromResult<object?>(new { dates = Array.Empty<string>() });

        // Single log source: stream-<date>.log. Pure file-IO — no dispatcher.
        var dates = Directory.GetFiles(LogsDir, "stream-*.log")
            .Select(f => Path.GetFileNameWithoutExtension(f))
            .Where(n => n.Length == "stream-yyyy-MM-dd".Length)
            .Select(n => n.Substring("stream-".Length))
            .Where(d => DateTime.TryParseExact(d, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _))
            .Select(d => d)
            .OrderBy(d => d)
            .ToArray();
        return Task.FromResult<object?>(new { dates });
    }

    private Task<object?> HandleDiagnosticsGetLogs(JsonElement p)
    {
        // Pure file-IO (filesystem) — no window/dispatcher coupling.

        string date = GetString(p, "date") ?? DateTime.Now.ToString("yyyy-MM-dd");
        // lines defaults to 100 and is clamped to the range 1 to 1000.
        int lines = Math.Clamp(GetInt(p, "lines", 100), 1, 1000); // Cap at 1000 lines
        string? category = GetString(p, "category"); // Optional filter: INIT, BUFFER, STALE, etc.

        // Validate date format
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _))
            throw new ArgumentException($"Invalid date format: '{date}'. Expected yyyy-MM-dd.");

        // Single log source = stream-<date>.log.
        string logFilePath = Path.GetFullPath(Path.Combine(LogsDir, $"stream-{date}.log"));

        // Path traversal guard
        if (!logFilePath.StartsWith(Path.GetFullPath(LogsDir + Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid date parameter.");

        // Read file with filtering
        string[] matchingLines;
        // total counts every line read from the file, not just the returned ones. With a category,
        // total can therefore exceed the number of matches by far.
        int totalLines = 0;

        try
        {
            var allLines = File.ReadLines(logFilePath);

            if (!string.IsNullOrEmpty(category))
            {
                // Filter by category, then take last N
                var filtered = new Queue<string>(lines + 1);
                foreach (var line in allLines)
                {
                    totalLines++;
                    // The category is matched as the bracketed text "[category]", ignoring case.
                    // For example, category INIT matches lines containing [init].
                    if (line.Contains($"[{category}]", StringComparison.OrdinalIgnoreCase))
                    {
                        filtered.Enqueue(line);
                        // The bounded queue keeps only the newest matches while the file is
                        // streamed once through File.ReadLines.
                        if (filtered.Count > lines) filtered.Dequeue();
                    }
                }
                matchingLines = filtered.ToArray();
            }
            else
            {
                // No filter, take last N lines
                var queue = new Queue<string>(lines + 1);
                totalLines = 0;
                foreach (var line in allLines)
                {
                    totalLines++;
                    queue.Enqueue(line);
                    if (queue.Count > lines) queue.Dequeue();
                }
                matchingLines = queue.ToArray();
            }
        }
        catch (FileNotFoundException)
        {
            // A missing file for a valid date returns an empty result with a message, not an
            // exception.
            return Task.FromResult<object?>(new
            {
                date,
                total = 0,
                lines = Array.Empty<string>(),
                category,
                message = $"No log file for {date}"
            });
        }

        return Task.FromResult<object?>(new { date, total = totalLines, lines = matchingLines, category });
    }
}

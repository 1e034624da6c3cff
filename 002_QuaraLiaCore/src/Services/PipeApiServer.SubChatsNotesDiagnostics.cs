/*
 * Serves pipe API requests for sub-chat conversations and escalations, HR delegation, team notes,
 * log and chat-history store diagnostics, vault lookups, S3 media setup and secret use. Each
 * handler reads its parameters from the request's JsonElement, rejects missing or oversized values
 * with ArgumentException, and returns an anonymous object that becomes the response payload.
 * Sub-chat handlers first resolve the item with FindSubChatItem, then read or change its state
 * only inside a UI dispatcher call, and fail if the dispatcher is unavailable. The vault value, S3
 * setup and secret-use handlers share one gate: a passed chatId whose session reports
 * IsExecutorSession is refused, and a missing chatId is logged as a security diagnostic and
 * allowed. Each store diagnostic builds a new StoreHygieneService over the chat history directory.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Named pipe server for AI access to notes and sub-chat operations.
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// Returns the last lastN messages of a sub-chat as plain objects. The whole read, including
    /// ToList, runs inside the dispatcher call, so the returned list is already materialised when
    /// control leaves the UI thread.
    /// </summary>
    private async Task<List<object>> SnapshotMessages(ISubChatItem item, int lastN)
    {
        // Keeps the window between 1 and 100: a request for 0 or a negative count returns one
        // message, and a request for 500 returns at most 100.
        lastN = Math.Clamp(lastN, 1, 100);
        // The field is copied to a local so that the availability check and the InvokeAsync call
        // use the same dispatcher instance.
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");

        return await uiDispatcher.InvokeAsync(() =>
        {
            var messages = item.SessionOrReviewMessages;
            // A sub-chat with no message list or an empty one gives an empty result, not an error.
            if (messages is null || messages.Count == 0)
                return new List<object>();

            // Worked example: with 25 messages and lastN 10, startIndex is 15 and messages 15 to
            // 24 are returned; with 5 messages it is 0 and all five are returned.
            var startIndex = Math.Max(0, messages.Count - lastN);
            return messages.Skip(startIndex).Select((m, idx) => (object)new
            {
                // Text is cut to its first 2000 characters. index is the message's position in the
                // full list (startIndex + idx), so the first returned item in the example above
                // carries index 15.
                role = m.Role.ToString(),
                text = m.RawText.Length > 2000 ? m.RawText[..2000] : m.RawText,
                timestamp = m.Timestamp,
                hasToolUses = m.HasToolUses,
                index = startIndex + idx
            }).ToList();
        });
    }

    /// <summary>
    /// Returns recent messages of one sub-chat. sessionId is required, and an unknown session gives
    /// InvalidOperationException rather than an empty list.
    /// </summary>
    private async Task<object> HandleSubChatGetMessages(JsonElement p)
    {
        var sessionId = GetString(p, "sessionId")
            ?? throw new ArgumentException("sessionId is required");
        // The default count comes from FeedbackReportDailyCap. Whatever value arrives is then
        // clamped to 1–100 by SnapshotMessages.
        var lastN = GetInt(p, "lastN", FeedbackReportDailyCap);

        var item = await FindSubChatItem(sessionId)
            ?? throw new InvalidOperationException("Sub-chat not found: " + sessionId);

        return await SnapshotMessages(item, lastN);
    }

    /// <summary>
    /// Combines the last messages (default 10) with the sub-chat's pending escalation question. The
    /// two values come from separate dispatcher calls.
    /// </summary>
    private async Task<object> HandleEscalationGetContext(JsonElement p)
    {
        var sessionId = GetString(p, "sessionId")
            ?? throw new ArgumentException("sessionId is required");
        var lastN = GetInt(p, "lastN", 10);

        var item = await FindSubChatItem(sessionId)
            ?? throw new InvalidOperationException("Sub-chat not found: " + sessionId);

        var msgList = await SnapshotMessages(item, lastN);

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");
        // EscalationMessage is read on the dispatcher like other item state and is returned as-is,
        // even when null.
        var escMsg = await uiDispatcher.InvokeAsync(() => item.EscalationMessage);

        return new { escalationMessage = escMsg, messages = msgList };
    }

    /// <summary>
    /// Answers a sub-chat that is waiting on an escalation, then marks the matching inbox card as
    /// answered. The message has the same 10,000-character limit as sub-chat.sendMessage.
    /// </summary>
    private async Task<object> HandleEscalationRespond(JsonElement p)
    {
        var sessionId = GetString(p, "sessionId")
            ?? throw new ArgumentException("sessionId is required");
        var message = GetString(p, "message")
            ?? throw new ArgumentException("message is required");
        if (message.Length > 10_000)
            throw new ArgumentException("message exceeds maximum length of 10,000 characters");

        var item = await FindSubChatItem(sessionId)
            ?? throw new InvalidOperationException("Sub-chat not found: " + sessionId);

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");

        // The state check and the answer run in one dispatcher call. The parent chat key and
        // question text are captured before ClearEscalation, so the inbox suppression below still
        // knows which question was answered.
        var (parentChatKeyForSuppress, questionMessageForSuppress) = await uiDispatcher.InvokeAsync(() =>
        {
            // An ArgumentException thrown inside the dispatcher lambda reaches the caller through
            // the awaited InvokeAsync, so nothing is sent.
            if (!item.NeedsEscalation)
                throw new ArgumentException("Sub-chat " + sessionId + " is not in escalation state");
            var parent = item.ParentChatKey;
            var question = item.EscalationMessage;
            // For a sub-chat whose session has ended, the answer is handed to
            // RequestEscalationResponse; when that returns false, the request fails.
            if (!item.IsSessionActive)
            {
                // Dead session: Level 2 Review can request escalation with
                // EscalationHandling enabled.
                if (!item.RequestEscalationResponse(message))
                {
                    // The error hint depends on the item type: UserTask items ask for
                    // re-delegation, and other types report that no review handler is subscribed.
                    var hint = item.Type == SubChatItemType.UserTask
                        ? " — please re-delegate the task"
                        : " and no review handler is subscribed";
                    throw new InvalidOperationException(
                        "Sub-chat " + sessionId + " session is dead" + hint);
                }
                return (parent, question);
            }
            // Live session: the escalation flag is cleared before the answer is sent as an
            // ordinary session message.
            item.ClearEscalation();
            item.SendMessageToSession(message);
            return (parent, question);
        });

        // Symmetric dismiss: mark the inbox card answered so the user sees the item
        // flip to answered locally (no waiting on the next authoritative poll). The
        // series key matches what `audit.inbox` produces for an open escalation —
        // Escalation/{sessionId}/{questionId} where questionId is a stable hash of
        // the question text.
        var coordinator = _inboxCoordinator;
        // The inbox coordinator is optional. Without it the answer is still delivered and ok is
        // returned; only the local card update is skipped.
        if (coordinator is not null)
        {
            var correlation = new InboxCorrelation(
                InboxSourceKind.Escalation,
                FeatureId: null,
                EscalationSessionId: sessionId,
                QuestionId: InboxCorrelation.MakeQuestionId(sessionId, questionMessageForSuppress));
            // The parent key and question text are those captured inside the dispatcher call, so
            // later changes to the item do not affect which card is suppressed.
            coordinator.SuppressAnswered(parentChatKeyForSuppress, correlation);
        }
        return new { ok = true, sessionId };
    }

    /// <summary>
    /// Sends a free-form message to a live sub-chat session. Empty strings pass the null check;
    /// only a missing message or one over 10,000 characters is rejected.
    /// </summary>
    private async Task<object> HandleSubChatSendMessage(JsonElement p)
    {
        var sessionId = GetString(p, "sessionId")
            ?? throw new ArgumentException("sessionId is required");
        var message = GetString(p, "message")
            ?? throw new ArgumentException("message is required");
        if (message.Length > 10_000)
            throw new ArgumentException("message exceeds maximum length of 10,000 characters");

        var item = await FindSubChatItem(sessionId)
            ?? throw new InvalidOperationException("Sub-chat not found: " + sessionId);

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");
        await uiDispatcher.InvokeAsync(() =>
        {
            // A sub-chat awaiting an escalation answer must be answered through
            // escalation.respond, which also clears the escalation and updates the inbox. Both
            // checks run on the dispatcher together with the send.
            if (item.NeedsEscalation)
                throw new InvalidOperationException("Sub-chat " + sessionId + " is in escalation state — use escalation.respond instead");
            if (!item.IsSessionActive)
                throw new InvalidOperationException("Sub-chat " + sessionId + " has no active session");
            item.SendMessageToSession(message);
        });
        return new { ok = true, sessionId };
    }

    /// <summary>
    /// Stops a sub-chat's session through the UI dispatcher and reports ok once the dispatcher call
    /// completes.
    /// </summary>
    private async Task<object> HandleSubChatStop(JsonElement p)
    {
        var sessionId = GetString(p, "sessionId")
            ?? throw new ArgumentException("sessionId is required");

        var item = await FindSubChatItem(sessionId)
            ?? throw new InvalidOperationException("Sub-chat not found: " + sessionId);

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");
        await uiDispatcher.InvokeAsync(() => item.StopSession());
        return new { ok = true, sessionId };
    }

    /// <summary>
    /// Maps a role string to a default title/visible-prompt.
    /// Pass-through for "default" and unknown roles → "HR Delegation".
    /// </summary>
    internal static string RoleToDelegateTitle(string? role) => role?.ToLowerInvariant() switch
    {
        "executor" => "Executor",
        "analyst" => "Analyst",
        "manager" => "Manager",
        _ => "HR Delegation"
    };

    /// <summary>
    /// Validates the extended delegate parameters for the hr.delegate pipe endpoint.
    /// Throws ArgumentException on any invalid value.
    /// </summary>
    internal static void ValidateDelegateExtendedParams(string? role,
                                                         string? parentChatId,
                                                         string? provider,
                                                         string? model,
                                                         string? trustProfile)
    {
        // A null role passes and later maps to the default title. A non-null role must be in
        // AllowedRoles, checked as given before it is lowercased.
        if (role is not null && !AllowedRoles.Contains(role))
            throw new ArgumentException(
                $"Invalid role '{role}'. Allowed: executor, analyst, manager, default");

        ValidateOptionalStringField(parentChatId, nameof(parentChatId));
        ValidateOptionalStringField(provider, nameof(provider));
        ValidateOptionalStringField(model, nameof(model));
        ValidateOptionalStringField(trustProfile, nameof(trustProfile));
    }

    /// <summary>
    /// Null means the optional field is absent and is accepted. A present value must have 1 to 200
    /// characters; whitespace-only text passes this check.
    /// </summary>
    private static void ValidateOptionalStringField(string? value, string fieldName)
    {
        if (value is null) return;
        if (string.IsNullOrEmpty(value) || value.Length > 200)
            throw new ArgumentException($"{fieldName} must be non-empty and ≤ 200 characters");
    }

    /// <summary>
    /// Validates that a pipe payload carries a chat-id at least as plausible as a GUID.
    /// Each sub-chat now belongs to a specific parent chat-id, so the caller must supply the
    /// owning parent reference. Used as a defensive guard: empty or non-GUID values would
    /// silently mis-route subsequent re-delegates and correlated mutations.
    /// </summary>
    internal static string NormalizeChatId(string? raw, string field)
    {
        // Null, empty and whitespace-only values are all rejected, so a returned chat ID is never
        // blank.
        if (string.IsNullOrWhiteSpace(raw))
            throw new ArgumentException(
                $"{field} is required — pass the current chat ID that owns this sub-chat " +
                "(see iml-api preamble: 'Current chat ID: ...').");
        // TryNormalize supplies the canonical form that is returned in place of the raw text. The
        // null-forgiving operator relies on it being set whenever TryNormalize returns true.
        if (!Infrastructure.ChatIdValidator.TryNormalize(raw, out var canonicalized))
            throw new ArgumentException(
                $"{field} must be a valid GUID (≤ 200 characters).");
        return canonicalized!;
    }

    /// <summary>
    /// Starts an HR delegation. Validation and truncation happen first; the request then goes to
    /// the delegate handler, which returns the new item's id.
    /// </summary>
    internal async Task<object> HandleSubChatDelegate(JsonElement p)
    {
        // A missing settings object counts as disabled too, because null compared with true is not
        // equal.
        if (_settings?.HrDelegationEnabled != true)
            throw new InvalidOperationException("HR delegation disabled in settings (set HrDelegationEnabled=true in settings.json)");

        var brief = GetString(p, "brief");
        if (string.IsNullOrEmpty(brief))
            throw new ArgumentException("brief is required");

        // allowWriteTools must be a JSON boolean. A string "true", a number or a missing property
        // are all rejected, so the write permission is never assumed.
        if (!p.TryGetProperty("allowWriteTools", out var writeProp) ||
            (writeProp.ValueKind != JsonValueKind.True && writeProp.ValueKind != JsonValueKind.False))
            throw new ArgumentException("allowWriteTools is required (true/false)");
        var allowWrite = writeProp.ValueKind == JsonValueKind.True;

        // Extended params: role scoping + parent linkage + explicit model override
        var role = GetString(p, "role");
        // parentChatId is required and normalised here. The validator below sees the canonical
        // value, which is under the 200-character limit because TryNormalize accepted it.
        var parentChatId = NormalizeChatId(GetString(p, "parentChatId"), "parentChatId");
        var provider = GetString(p, "provider");
        var model = GetString(p, "model");
        var trustProfile = GetString(p, "trustProfile");

        ValidateDelegateExtendedParams(role, parentChatId, provider, model, trustProfile);

        // Normalize role to lowercase for downstream comparison
        if (role is not null) role = role.ToLowerInvariant();

        // A brief longer than PdfTextMaxChars keeps its first PdfTextMaxChars characters plus a
        // truncation marker, so the final text is slightly longer than the limit. The original
        // length is logged.
        if (brief.Length > PdfTextMaxChars)
        {
            var original = brief.Length;
            brief = brief[..PdfTextMaxChars] + "\n\n[TRUNCATED: brief exceeded 200KB limit]";
            CoreDiagnostics.Log("HR_BRIEF_TRUNCATED", $"Brief truncated from {original} to {PdfTextMaxChars} chars");
        }

        // The title uses the lowercased role, so any role casing that passed validation maps to
        // the same title.
        var title = RoleToDelegateTitle(role);
        if (role is not null || parentChatId is not null || provider is not null || model is not null || trustProfile is not null)
            CoreDiagnostics.Log("HR_DELEGATE_EXT",
                $"role={role}, parentChatId={parentChatId}, provider={provider}, model={model}, trustProfile={trustProfile}");

        // The handler is checked only after all parameter checks, so bad input is reported even
        // when delegation cannot run.
        var delegateHandler = _delegateHandler ?? throw new InvalidOperationException("Delegate handler not available");
        var itemId = await delegateHandler.DelegateAsync(
            brief, allowWrite, role, parentChatId, provider, model, trustProfile, title);
        // The response echoes the lowercased role and the canonical parentChatId, not the raw
        // request values.
        return new { ok = true, itemId, title, role, parentChatId, provider, model, trustProfile };
    }

    /// <summary>
    /// Lists all team notes for a project. Unlike the sub-chat handlers, note handlers run
    /// synchronously and wrap their result in a completed task.
    /// </summary>
    internal Task<object> HandleNotesList(JsonElement p)
    {
        var service = _teamNotes ?? throw new InvalidOperationException("TeamNotesService not available");
        var projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("Missing required param: projectPath");
        // The value returned by ValidateProjectPath replaces the raw path, and that is what
        // TeamNotesService receives.
        projectPath = ValidateProjectPath(projectPath, nameof(projectPath));

        var notes = service.Load(projectPath);
        // Notes are copied into an array of plain objects that includes read state for each note.
        return Task.FromResult<object>(notes.Select(n => new
        {
            id = n.Id,
            timestamp = n.Timestamp,
            sourceRole = n.SourceRole,
            featureId = n.FeatureId,
            featureTitle = n.FeatureTitle,
            message = n.Message,
            isRead = n.IsRead
        }).ToArray());
    }

    internal Task<object> HandleNotesAdd(JsonElement p)
    {
        var service = _teamNotes ?? throw new InvalidOperationException("TeamNotesService not available");
        var projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("Missing required param: projectPath");
        projectPath = ValidateProjectPath(projectPath, nameof(projectPath));
        var role = GetString(p, "role") ?? throw new ArgumentException("Missing required param: role");
        // Note roles are limited to 100 characters. featureId and featureTitle below are optional
        // and passed through as null when absent.
        if (role.Length > 100) throw new ArgumentException("role must be 100 characters or fewer");
        var message = GetString(p, "message") ?? throw new ArgumentException("Missing required param: message");
        if (message.Length > 10_000) throw new ArgumentException("message must be 10000 characters or fewer");
        var featureId = GetString(p, "featureId");
        var featureTitle = GetString(p, "featureTitle");

        // The service creates the note, and its id and timestamp are returned to the caller.
        var note = service.AddNote(projectPath, role, featureId, featureTitle, message);
        return Task.FromResult<object>(new { id = note.Id, timestamp = note.Timestamp });
    }

    internal Task<object> HandleNotesGetUnreadCount(JsonElement p)
    {
        var service = _teamNotes ?? throw new InvalidOperationException("TeamNotesService not available");
        var projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("Missing required param: projectPath");
        projectPath = ValidateProjectPath(projectPath, nameof(projectPath));

        // The response repeats the validated path beside the count.
        var count = service.GetUnreadCount(projectPath);
        return Task.FromResult<object>(new { projectPath, count });
    }

    internal Task<object> HandleNotesMarkAllRead(JsonElement p)
    {
        var service = _teamNotes ?? throw new InvalidOperationException("TeamNotesService not available");
        var projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("Missing required param: projectPath");
        projectPath = ValidateProjectPath(projectPath, nameof(projectPath));

        // Marks every note of the project as read; the response carries no count.
        service.MarkAllRead(projectPath);
        return Task.FromResult<object>(new { ok = true });
    }

    /// <summary>
    /// Lists the dates that have a stream log file. A missing logs directory gives an empty list
    /// rather than an error.
    /// </summary>
    private Task<object> HandleDiagnosticsGetLogDates(JsonElement _p)
    {
        if (!System.IO.Directory.Exists(LogsDir))
            return Task.FromResult<object>(new { dates = Array.Empty<string>() });

        // Only names exactly as long as "stream-" plus ten characters survive the length filter,
        // and the exact yyyy-MM-dd parse then drops any other ten characters. Sorting these
        // fixed-width, year-first strings gives chronological order.
        var dates = System.IO.Directory.GetFiles(LogsDir, "stream-*.log")
            .Select(f => System.IO.Path.GetFileNameWithoutExtension(f))
            .Where(n => n.Length == "stream-yyyy-MM-dd".Length)
            .Select(n => n.Substring("stream-".Length))
            .Where(d => DateTime.TryParseExact(d, "yyyy-MM-dd", null,
                System.Globalization.DateTimeStyles.None, out _))
            .OrderBy(d => d)
            .ToArray();

        return Task.FromResult<object>(new { dates });
    }

    private Task<object> HandleDiagnosticsGetLogs(JsonElement p)
    {
        // Without a date, today's local date is used, matching the yyyy-MM-dd form the file names
        // carry.
        var date = GetString(p, "date") ?? DateTime.Now.ToString("yyyy-MM-dd");
        // The number of returned lines defaults to 100 and is held between 1 and 1000.
        var linesRequested = Math.Clamp(GetInt(p, "lines", 100), 1, 1000);
        var category = GetString(p, "category");

        // An exact parse accepts only the yyyy-MM-dd pattern, so the date cannot carry separators
        // or other path text into the file name.
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", null,
            System.Globalization.DateTimeStyles.None, out _))
            throw new ArgumentException($"Invalid date format: '{date}'. Expected yyyy-MM-dd.");

        // Double-check resolved path stays within LogsDir (traversal already blocked by strict
        // date parsing above, but this asserts the invariant at the handler level too).
        var resolvedPath = System.IO.Path.GetFullPath(
            System.IO.Path.Combine(LogsDir, $"stream-{date}.log"));
        // The trailing separator makes the prefix test match only paths inside LogsDir itself, not
        // a sibling directory whose name starts with the same text.
        var normalizedLogsDir = System.IO.Path.GetFullPath(LogsDir + System.IO.Path.DirectorySeparatorChar);
        if (!resolvedPath.StartsWith(normalizedLogsDir, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid date parameter.");

        try
        {
            // ReadLines streams the file lazily. FileNotFoundException is raised when enumeration
            // starts in the loops below, still inside this try block.
            IEnumerable<string> allLines = System.IO.File.ReadLines(resolvedPath);

            string[] tail;
            int totalMatches;
            // With a category, only tagged lines are kept in the tail; without one, the tail holds
            // the file's last lines.
            if (!string.IsNullOrEmpty(category))
            {
                // Single streaming pass: every line is counted, only lines tagged with the
                // category are kept in a ring buffer holding the last `linesRequested` of them.
                var ring = new Queue<string>(linesRequested + 1);
                totalMatches = 0;
                foreach (var line in allLines)
                {
                    // Every line is counted whether or not it matches, so totalLines in the
                    // response is the file's full line count, even when a category is given.
                    totalMatches++;
                    // A line matches when it contains the category in square brackets, ignoring
                    // case; a category of "ipc" matches lines containing "[IPC]".
                    if (line.Contains($"[{category}]", StringComparison.OrdinalIgnoreCase))
                    {
                        ring.Enqueue(line);
                        // Keeps only the newest linesRequested matches. With 3 requested and 5
                        // matching lines, the first two are dequeued and the last three are
                        // returned in file order.
                        if (ring.Count > linesRequested)
                            ring.Dequeue();
                    }
                }
                tail = ring.ToArray();
            }
            else
            {
                // Same bounded queue without filtering, so memory stays at linesRequested + 1
                // lines however large the file is.
                var ring = new Queue<string>(linesRequested + 1);
                totalMatches = 0;
                foreach (var line in allLines)
                {
                    totalMatches++;
                    ring.Enqueue(line);
                    if (ring.Count > linesRequested)
                        ring.Dequeue();
                }
                tail = ring.ToArray();
            }

            return Task.FromResult<object>(new
            {
                date,
                totalLines = totalMatches,
                lines = tail,
                category,
            });
        }
        catch (System.IO.FileNotFoundException)
        {
            // A missing file for the date returns an empty result with a message instead of an
            // error. Other I/O exceptions still propagate to the caller.
            return Task.FromResult<object>(new
            {
                date,
                totalLines = 0,
                lines = Array.Empty<string>(),
                category,
                message = $"No log file for {date}",
            });
        }
    }

    /// <summary>
    /// Reports how the chat-history store's files are classified, with a count and byte total for
    /// each class and for the whole store.
    /// </summary>
    private Task<object> HandleDiagnosticsStoreReport(JsonElement p)
    {
        var store = _chatHistory ?? throw new InvalidOperationException("ChatHistoryService not available");
        var report = new Services.StoreHygieneService(store, store.HistoryDir).Analyze();
        // Local helper that turns each class statistic into a count and bytes pair, so every class
        // has the same shape in the response.
        static object Stat(Models.StoreClassStat s) => new { count = s.Count, bytes = s.Bytes };
        return Task.FromResult<object>(new
        {
            storeDir = store.HistoryDir,
            liveMonolith = Stat(report.LiveMonolith),
            liveSegmentedDir = Stat(report.LiveSegmentedDir),
            sidecarIndex = Stat(report.SidecarIndex),
            backupGeneration = Stat(report.BackupGeneration),
            migratedRemnant = Stat(report.MigratedRemnant),
            orphanTemp = Stat(report.OrphanTemp),
            ownerOneOff = Stat(report.OwnerOneOff),
            unknown = Stat(report.Unknown),
            grandTotal = Stat(report.GrandTotal),
        });
    }

    /// <summary>
    /// Runs the remnant sweep. apply is false when absent, and the result's own Applied flag is
    /// echoed so the caller can see whether deletion took place.
    /// </summary>
    private Task<object> HandleDiagnosticsStoreSweep(JsonElement p)
    {
        var store = _chatHistory ?? throw new InvalidOperationException("ChatHistoryService not available");
        var apply = GetBool(p, "apply", false);
        // The response lists deleted and skipped entries in full, as well as their counts.
        var result = new Services.StoreHygieneService(store, store.HistoryDir).SweepRemnants(apply);
        return Task.FromResult<object>(new
        {
            storeDir = store.HistoryDir,
            applied  = result.Applied,
            reclaimedBytes = result.ReclaimedBytes,
            deletedCount = result.Deleted.Count,
            skippedCount = result.Skipped.Count,
            deleted  = result.Deleted,
            skipped  = result.Skipped,
        });
    }

    /// <summary>
    /// Lists or converts oversized monolith histories. apply defaults to false, and each candidate
    /// is reported by id and JSON size.
    /// </summary>
    private Task<object> HandleDiagnosticsStoreConvert(JsonElement p)
    {
        var store = _chatHistory ?? throw new InvalidOperationException("ChatHistoryService not available");
        var apply = GetBool(p, "apply", false);
        var result = new Services.StoreHygieneService(store, store.HistoryDir).ConvertOversizedMonoliths(apply);
        return Task.FromResult<object>(new
        {
            storeDir = store.HistoryDir,
            applied  = result.Applied,
            candidateCount = result.CandidateCount,
            candidateTotalBytes = result.CandidateTotalBytes,
            candidates = result.Candidates.Select(c => new { id = c.Id, jsonBytes = c.JsonBytes }),
            converted = result.Converted,
            failed = result.Failed,
        });
    }

    /// <summary>
    /// Lists vault entries as metadata only; the decrypted value is not part of any item.
    /// </summary>
    private Task<object> HandleVaultList(JsonElement p)
    {
        var vault = _vault ?? throw new InvalidOperationException("Vault not available");

        var categoryStr = GetString(p, "category");
        List<VaultEntry> entries;

        // A category string that does not parse as VaultCategory falls back to listing all entries
        // rather than returning an error.
        if (categoryStr is not null && Enum.TryParse<VaultCategory>(categoryStr, ignoreCase: true, out var cat))
            entries = vault.GetByCategory(cat);
        else
            entries = vault.GetAll();

        return Task.FromResult<object>(entries.Select(e =>
        {
            // Expiry status is computed only for entries with ExpiresAt. Others get placeholder
            // values, and their expiryStatus is emitted as null.
            var (days, isExpired, inWarning) = e.ExpiresAt is not null
                ? e.GetExpiryStatus()
                : (0, false, false);

            return new
            {
                id = e.Id,
                name = e.Name,
                category = e.Category.ToString().ToLowerInvariant(),
                notes = e.Notes,
                tags = e.Tags,
                createdAt = e.CreatedAt,
                updatedAt = e.UpdatedAt,
                expiresAt = e.ExpiresAt,
                warningDays = e.WarningDays,
                expiryStatus = e.ExpiresAt is not null ? (object)new { daysUntilExpiry = days, isExpired, inWarningPeriod = inWarning } : null
            };
        }).ToList());
    }

    /// <summary>
    /// Looks up one entry's metadata. When both id and name are given, id wins and name is ignored.
    /// </summary>
    private Task<object> HandleVaultGet(JsonElement p)
    {
        var vault = _vault ?? throw new InvalidOperationException("Vault not available");

        var id = GetString(p, "id");
        var name = GetString(p, "name");

        VaultEntry? entry = null;
        if (id is not null)
            entry = vault.GetById(id);
        else if (name is not null)
            entry = vault.GetByName(name);
        else
            throw new ArgumentException("id or name is required");

        // An unknown id or name is reported as ArgumentException, like a bad parameter.
        if (entry is null)
            throw new ArgumentException("Secret not found");

        // Metadata only — NEVER the decrypted value
        return Task.FromResult<object>(new
        {
            id = entry.Id,
            name = entry.Name,
            category = entry.Category.ToString().ToLowerInvariant(),
            notes = entry.Notes,
            tags = entry.Tags,
            createdAt = entry.CreatedAt,
            updatedAt = entry.UpdatedAt,
            expiresAt = entry.ExpiresAt,
            warningDays = entry.WarningDays
        });
    }

    /// <summary>
    /// Returns a decrypted vault value, after the executor check on the caller's chat.
    /// </summary>
    private Task<object> HandleVaultGetValue(JsonElement p)
    {
        var vault = _vault ?? throw new InvalidOperationException("Vault not available");

        // Trust-profile gate: Executor sessions must never receive decrypted plaintext values.
        // The pipe's connection is identified by the chatId the client passes (same mechanism
        // used by sub-chat.* handlers). We look up the live session and reject if it
        // reports IsExecutorSession. Callers that don't pass chatId are skipped with a
        // diagnostic that calls out the missing attribution explicitly.
        var chatId = GetString(p, "chatId");
        if (chatId is not null)
        {
            // The call is refused only when a session is found and reports IsExecutorSession. A
            // null lookup delegate or an unknown chatId yields no session, and the call continues.
            var session = _sessionLookup?.Invoke(chatId);
            if (session is not null && session.IsExecutorSession)
                throw new InvalidOperationException(
                    "Executor sessions cannot access vault plaintext values");
        }
        else
        {
            // A call without chatId is logged with the TrustedExecutor profile and then proceeds
            // to the lookup.
            ExecutorDiagnosticLog.LogSecurity("vault.getValue", $"chatId=null",
                TrustProfile.TrustedExecutor,
                "vault.getValue called without chatId — executor check skipped");
        }

        var id = GetString(p, "id");
        var name = GetString(p, "name");

        string entryId;
        // An id is passed straight to GetDecryptedValue without a metadata check here. A name must
        // resolve to an entry first, or the call fails with the name in the message.
        if (id is not null)
            entryId = id;
        else if (name is not null)
        {
            var entry = vault.GetByName(name);
            if (entry is null)
                throw new ArgumentException($"Secret '{name}' not found");
            entryId = entry.Id;
        }
        else
            throw new ArgumentException("id or name is required");

        var value = vault.GetDecryptedValue(entryId);
        return Task.FromResult<object>(new { id = entryId, value });
    }

    /// <summary>
    /// Validates and saves the S3 media connection, with the secret key read from a named vault
    /// entry instead of the request.
    /// </summary>
    internal async Task<object> HandleMediaSetS3Connection(JsonElement p)
    {
        var client = _s3MediaClient ?? throw new InvalidOperationException("S3MediaClient not available");
        var settings = _settings ?? throw new InvalidOperationException("Settings not available");
        var settingsService = _settingsService ?? throw new InvalidOperationException("SettingsService not available");
        var vault = _vault ?? throw new InvalidOperationException("Vault not available");

        // Trust-profile gate: Executor sessions must never configure the S3 connection
        // (they could point it at attacker-controlled storage and exfiltrate the vault secret).
        // Pipe connection is identified by the chatId the client supplies — same convention
        // as vault.getValue.
        var chatId = GetString(p, "chatId");
        // Same executor gate as vault.getValue: only a found session that reports
        // IsExecutorSession is refused.
        if (chatId is not null)
        {
            var session = _sessionLookup?.Invoke(chatId);
            if (session is not null && session.IsExecutorSession)
                throw new InvalidOperationException(
                    "Executor sessions cannot configure the S3 connection (reads a vault secret)");
        }
        else
        {
            ExecutorDiagnosticLog.LogSecurity("media.setS3Connection", "chatId=null",
                TrustProfile.TrustedExecutor,
                "media.setS3Connection called without chatId — executor check skipped");
        }

        // Endpoint, bucket, region, access key id and vault secret name must each be non-blank;
        // pathPrefix is optional.
        var endpoint = GetString(p, "endpoint");
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new ArgumentException("endpoint is required");

        var bucket = GetString(p, "bucket");
        if (string.IsNullOrWhiteSpace(bucket))
            throw new ArgumentException("bucket is required");

        var region = GetString(p, "region");
        if (string.IsNullOrWhiteSpace(region))
            throw new ArgumentException("region is required");

        var accessKeyId = GetString(p, "accessKeyId");
        if (string.IsNullOrWhiteSpace(accessKeyId))
            throw new ArgumentException("accessKeyId is required");

        var secretVaultName = GetString(p, "secretVaultName");
        if (string.IsNullOrWhiteSpace(secretVaultName))
            throw new ArgumentException("secretVaultName is required");

        var pathPrefix = GetString(p, "pathPrefix");

        // forcePathStyle is true only for a literal JSON true; a missing value or any other value
        // gives false.
        var forcePathStyle = p.TryGetProperty("forcePathStyle", out var fpsElement)
            && fpsElement.ValueKind == JsonValueKind.True;

        // Optional: defaults to true when absent. A caller can explicitly pass enabled=false
        // to stage a config without activating it.
        var enabled = !p.TryGetProperty("enabled", out var enabledElement) || enabledElement.ValueKind != JsonValueKind.False;

        // Resolve the secret value INSIDE the pipe worker — never serialise it through the
        // response buffer.
        var entry = vault.GetByName(secretVaultName);
        // The named vault entry must exist before anything is validated or saved.
        if (entry is null)
            throw new ArgumentException($"Secret '{secretVaultName}' not found");

        // The decrypted secret is only passed to SaveConfigAsync and never appears in the
        // response.
        var secretValue = vault.GetDecryptedValue(entry.Id);

        // The form config is built with an empty secret argument; the real secret travels
        // separately in SaveConfigAsync. The second element of the tuple is discarded.
        var (persisted, _) = S3MediaForm.ToConfig(endpoint, bucket, region, accessKeyId,
            string.Empty, pathPrefix, forcePathStyle);

        // The server's cancellation token is used when one exists, so shutdown can cancel the
        // save.
        var result = await client.SaveConfigAsync(persisted, secretValue, _cts?.Token ?? default);

        // On failure the reason is returned, and settings are left unchanged.
        if (!result.Ok)
            return new { ok = false, reason = result.Reason };

        // Persist the validated config together with the user's on/off intent.
        var persistedData = S3MediaForm.ToPersisted(result.Config ?? persisted, result.Config?.ValidatedAt ?? DateTime.UtcNow);
        // PathPrefix and Enabled are set from this request after conversion, so the saved record
        // keeps the caller's prefix and on/off choice.
        persistedData.PathPrefix = persisted.PathPrefix;
        persistedData.Enabled = enabled;

        settings.S3Media = persistedData;
        // Settings are saved only after SaveConfigAsync succeeded, so a failed check never
        // replaces the stored S3 section.
        settingsService.Save(settings);

        // The response echoes the stored non-secret fields and the validation time; no key
        // material is included.
        return new
        {
            ok = true,
            validated = persistedData.Validated,
            validatedAt = persistedData.ValidatedAt,
            endpoint = persistedData.Endpoint,
            bucket = persistedData.Bucket,
            region = persistedData.Region,
            accessKeyId = persistedData.AccessKeyId,
            forcePathStyle = persistedData.ForcePathStyle,
            enabled = persistedData.Enabled
        };
    }

    /// <summary>
    /// Runs a named action with a vault secret through SecretUseDispatcher, after the same executor
    /// gate as the other vault handlers.
    /// </summary>
    private async Task<object> HandleSecretUse(JsonElement p)
    {
        var dispatcher = _secretUseDispatcher
            ?? throw new InvalidOperationException("SecretUseDispatcher not available");

        // Executor gate: the `chatId` the client passes identifies the pipe connection's
        // parent chat session; its live session reports IsExecutorSession. Callers that
        // don't pass chatId are skipped with a diagnostic that calls out the missing
        // attribution explicitly.
        var chatId = GetString(p, "chatId");
        if (chatId is not null)
        {
            var session = _sessionLookup?.Invoke(chatId);
            if (session is not null && session.IsExecutorSession)
                throw new InvalidOperationException(
                    "Executor sessions cannot use secret.use via pipe API");
        }
        else
        {
            ExecutorDiagnosticLog.LogSecurity("secret.use", $"chatId=null",
                TrustProfile.TrustedExecutor,
                "secret.use called without chatId — executor check skipped");
        }

        var name = GetString(p, "name")
            ?? throw new ArgumentException("name is required");
        var action = GetString(p, "action")
            ?? throw new ArgumentException("action is required");

        // args is mandatory but may be an empty object. Validation of per-action args
        // happens in the handler itself — we only enforce presence here.
        JsonElement argsElement = default;
        // A missing args property leaves a default JsonElement whose ValueKind is Undefined, so it
        // fails the object check below.
        if (p.TryGetProperty("args", out var argsProp))
            argsElement = argsProp;

        // Args that are missing or not an object give a failure payload in the normal result
        // shape, not an exception.
        if (argsElement.ValueKind != JsonValueKind.Object)
        {
            return new
            {
                success = false,
                output = (string?)null,
                error = "missing required parameter: args (must be an object)",
                deniedReason = (string?)null
            };
        }

        // The dispatcher result is copied field by field, so success, output, error and
        // deniedReason always appear in the response.
        var result = await dispatcher.ExecuteAsync(name, action, argsElement, _cts?.Token ?? default);

        return new
        {
            success = result.Success,
            output = result.Output,
            error = result.Error,
            deniedReason = result.DeniedReason
        };
    }
}

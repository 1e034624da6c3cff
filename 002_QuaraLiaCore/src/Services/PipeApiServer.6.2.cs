using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using TaskStatus = QuaraLia.Core.Models.TaskStatus;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>task.update — update fields of the session's active task. UI-thread required.</summary>
    private async Task<object?> HandleTaskUpdate(JsonElement p)
    {
        // The service check comes before the dispatcher check, so when both are missing the caller
        // sees the service error.
        var svc = _taskSpec ?? throw new InvalidOperationException("TaskSpecService not configured");
        // Copies the field into a local, so the null/availability check and the later InvokeAsync
        // use the same dispatcher reference.
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // Session resolution, the mutation and both session refreshes all happen inside this one
        // delegate, so they run together on the dispatcher.
        return await uiDispatcher.InvokeAsync<object?>(() =>
        {
            var session = ResolveSession(p);
            var chatId = session.CurrentChatId ?? throw new ArgumentException("Session has no chatId");
            // The mutator gives partial-update semantics: a field changes only when GetString
            // yields a value for its key, and keys left out keep their stored contents.
            svc.UpdateTask(chatId, t =>
            {
                if (GetString(p, "title") is { } title) t.Title = title;
                if (GetString(p, "goal") is { } goal) t.Goal = goal;
                if (GetString(p, "contracts") is { } contracts) t.Contracts = contracts;
                if (GetString(p, "specifications") is { } specifications) t.Specifications = specifications;
                if (GetString(p, "prototype") is { } prototype) t.Prototype = prototype;
                if (GetString(p, "proposal") is { } proposal) t.Proposal = proposal;
                if (GetString(p, "plan") is { } plan) t.Plan = plan;
                if (GetString(p, "notes") is { } notes) t.Notes = notes;

                // An array replaces the whole list and an empty array clears it. Non-string
                // elements are dropped silently, so ["a", 3, "b"] stores ["a", "b"]. A non-array
                // value leaves the list untouched.
                if (p.TryGetProperty("useCases", out var ucProp) && ucProp.ValueKind == JsonValueKind.Array)
                    t.UseCases = ucProp.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList();
                if (p.TryGetProperty("acceptanceCriteria", out var acProp) && acProp.ValueKind == JsonValueKind.Array)
                    t.AcceptanceCriteria = acProp.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList();

                // Remembers whether the checklist was replaced. A new checklist sent without
                // checklistDone then gets its done flags reset, instead of inheriting flags that
                // belonged to the old items at the same positions.
                var hasChecklist = p.TryGetProperty("checklist", out var clProp) && clProp.ValueKind == JsonValueKind.Array;
                if (hasChecklist)
                    t.Checklist = clProp!.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList();
                // Runs after any checklist replacement, so Take trims to the new item count. With
                // 3 items, [true, false, true, true] stores [true, false, true]. Non-boolean
                // elements are removed before positions are taken, so [true, "x", false] becomes
                // [true, false]. A shorter list is kept as is, and later indexes count as
                // unchecked.
                if (p.TryGetProperty("checklistDone", out var cdProp) && cdProp.ValueKind == JsonValueKind.Array)
                    t.ChecklistDone = cdProp.EnumerateArray()
                        .Where(e => e.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        .Select(e => e.GetBoolean())
                        .Take(t.Checklist.Count)
                        .ToList();
                else if (hasChecklist)
                    t.ChecklistDone = new List<bool>();

                // Matches item text case-insensitively and checks every index whose text matches,
                // including duplicate items. ChecklistDone is padded with false up to the matched
                // index. For checklist ["A", "B", "C"], done [] and check ["c"], the result is
                // [false, false, true]. This runs after the list replacements, so names refer to
                // the new checklist.
                if (p.TryGetProperty("checkChecklist", out var checkProp) && checkProp.ValueKind == JsonValueKind.Array)
                {
                    var checkSet = checkProp.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < t.Checklist.Count; i++)
                        if (checkSet.Contains(t.Checklist[i]))
                        {
                            while (t.ChecklistDone.Count <= i) t.ChecklistDone.Add(false);
                            t.ChecklistDone[i] = true;
                        }
                }
                // Indexes beyond ChecklistDone already count as unchecked, so they are skipped
                // rather than padded. This runs after checkChecklist, so an item named in both
                // arrays ends up unchecked.
                if (p.TryGetProperty("uncheckChecklist", out var uncheckProp) && uncheckProp.ValueKind == JsonValueKind.Array)
                {
                    var uncheckSet = uncheckProp.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < t.Checklist.Count; i++)
                        if (uncheckSet.Contains(t.Checklist[i]) && i < t.ChecklistDone.Count)
                            t.ChecklistDone[i] = false;
                }

                // Status update. Done and Abandoned are terminal and must go through
                // task.complete or task.abandon explicitly.
                if (GetString(p, "status") is { } statusStr
                    && Enum.TryParse<TaskStatus>(statusStr, true, out var newStatus))
                {
                    // A status string that TryParse rejects is ignored without error. Parsing is
                    // case-insensitive, so "Done" and "done" both reach these checks.
                    if (newStatus == TaskStatus.Done)
                        throw new ArgumentException("Use task.complete to mark a task as done");
                    if (newStatus == TaskStatus.Abandoned)
                        throw new ArgumentException("Use task.abandon to abandon a task");
                    t.Status = newStatus;
                }
            });
            // Both refreshes run after the service has applied the mutation, so the session's
            // preamble and task indicator pick up the new state.
            session.InvalidatePreamble();
            session.UpdateTaskIndicator();

            // Re-reads the task from the service instead of using the mutator's copy, so the
            // response shows what the service holds after UpdateTask.
            var updated = svc.GetTask(chatId);
            // checklistProgress counts true flags against checklist length. Done flags [true,
            // false, true] on a 4-item checklist give "2/4", and an empty checklist gives null.
            return new
            {
                id = updated.Id,
                title = updated.Title,
                status = updated.Status.ToString().ToLowerInvariant(),
                checklistProgress = updated.Checklist.Count > 0
                    ? $"{updated.ChecklistDone.Count(d => d)}/{updated.Checklist.Count}"
                    : null
            };
        });
    }

    /// <summary>task.get — return current task content. Returns null for non-task tabs.</summary>
    private async Task<object?> HandleTaskGet(JsonElement p)
    {
        var svc = _taskSpec ?? throw new InvalidOperationException("TaskSpecService not configured");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        return await uiDispatcher.InvokeAsync<object?>(() =>
        {
            var session = ResolveSession(p);
            var chatId = session.CurrentChatId ?? throw new ArgumentException("Session has no chatId");
            // GetTask returns null for non-task tabs.
            var task = svc.GetTask(chatId);
            // Answers with an object whose task member is null rather than a bare null, so a
            // non-task tab still yields a well-formed result object.
            if (task == null) return new { task = (object?)null };

            // Returns every stored field. status is the enum name lower-cased, so TaskStatus.Done
            // becomes "done", and checklistProgress follows the same "done/total" rule as
            // task.update.
            return new
            {
                id = task.Id,
                title = task.Title,
                chatId = task.ChatId,
                status = task.Status.ToString().ToLowerInvariant(),
                goal = task.Goal,
                useCases = task.UseCases,
                contracts = task.Contracts,
                specifications = task.Specifications,
                prototype = task.Prototype,
                proposal = task.Proposal,
                plan = task.Plan,
                acceptanceCriteria = task.AcceptanceCriteria,
                checklist = task.Checklist,
                checklistDone = task.ChecklistDone,
                notes = task.Notes,
                createdAt = task.CreatedAt,
                updatedAt = task.UpdatedAt,
                completedAt = task.CompletedAt,
                checklistProgress = task.Checklist.Count > 0
                    ? $"{task.ChecklistDone.Count(d => d)}/{task.Checklist.Count}"
                    : null
            };
        });
    }

    /// <summary>task.complete — mark the session's active task as done. Archives in-place.</summary>
    private async Task<object?> HandleTaskComplete(JsonElement p)
    {
        var svc = _taskSpec ?? throw new InvalidOperationException("TaskSpecService not configured");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        return await uiDispatcher.InvokeAsync<object?>(() =>
        {
            var session = ResolveSession(p);
            var chatId = session.CurrentChatId ?? throw new ArgumentException("Session has no chatId");
            // The state change is left to CompleteTask. The session refreshes follow it, and the
            // reply is the fixed string "done", which matches the lower-cased enum name that
            // task.get reports.
            svc.CompleteTask(chatId);
            session.InvalidatePreamble();
            session.UpdateTaskIndicator();
            return new { status = "done" };
        });
    }

    /// <summary>task.abandon — abandon the session's active task. Archives in-place.</summary>
    private async Task<object?> HandleTaskAbandon(JsonElement p)
    {
        var svc = _taskSpec ?? throw new InvalidOperationException("TaskSpecService not configured");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        return await uiDispatcher.InvokeAsync<object?>(() =>
        {
            var session = ResolveSession(p);
            var chatId = session.CurrentChatId ?? throw new ArgumentException("Session has no chatId");
            // Same sequence as task.complete: AbandonTask, then both session refreshes, then the
            // fixed status "abandoned".
            svc.AbandonTask(chatId);
            session.InvalidatePreamble();
            session.UpdateTaskIndicator();
            return new { status = "abandoned" };
        });
    }

    /// <summary>todo.add — Claude creates a TODO item in the linked tab's todo file. UI-thread required.</summary>
    private async Task<object?> HandleTodoAdd(JsonElement p)
    {
        var storage = _todoStorage ?? throw new InvalidOperationException("TodoStorageService not configured");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // The text is trimmed before validation, so whitespace-only input counts as missing. The
        // 500 limit applies to the trimmed length in UTF-16 chars, which means "  x  " is stored
        // as "x".
        var text = GetString(p, "text")?.Trim();
        if (string.IsNullOrEmpty(text)) throw new ArgumentException("text is required");
        if (text.Length > 500) throw new ArgumentException("text exceeds 500 character limit");

        return await uiDispatcher.InvokeAsync<object?>(() =>
        {
            var session = ResolveSession(p);
            var chatId = session.CurrentChatId ?? throw new ArgumentException("Session has no chatId");
            var linkedTabId = session.LinkedSubTabId
                ?? throw new InvalidOperationException("Session has no linked tab");

            var items = storage.LoadStrict(linkedTabId);
            // Item cap: prevent unbounded growth of open items.
            const int MaxItems = 1000;
            // The cap counts only items whose Status is "open". Because the test is >=, a list
            // with 999 open items accepts one more to reach 1000, and the next add is refused.
            if (items.Count(i => i.Status == "open") >= MaxItems)
                throw new ArgumentException($"todo list exceeds {MaxItems}-item limit");
            // Status "open" is the same literal the cap test above counts.
            var newItem = new TodoItem
            {
                Id = Guid.NewGuid(),
                Text = text,
                CreatedBy = "claude",
                CreatedAt = DateTime.UtcNow,
                Status = "open",
                TabId = linkedTabId,
                ChatId = chatId
            };
            items.Add(newItem);
            // The whole list, with the new item appended, is written back for the tab.
            storage.Save(linkedTabId, items);

            if (!session.IsTodoPopupOpen)
                session.IncrementUnreadTodos();

            // Echoes the trimmed text that was actually stored.
            return new { id = newItem.Id, text = newItem.Text };
        });
    }

    /// <summary>todo.list — Claude reads the linked tab's todo list. UI-thread required.</summary>
    private async Task<object?> HandleTodoList(JsonElement p)
    {
        var storage = _todoStorage ?? throw new InvalidOperationException("TodoStorageService not configured");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        return await uiDispatcher.InvokeAsync<object?>(() =>
        {
            var session = ResolveSession(p);
            var linkedTabId = session.LinkedSubTabId
                ?? throw new InvalidOperationException("Session has no linked tab");

            // Strict load — todo.list reports errors instead of masking
            // them as empty.
            return storage.LoadStrict(linkedTabId)
                .Select(i => new { id = i.Id, text = i.Text, status = i.Status, createdBy = i.CreatedBy, createdAt = i.CreatedAt, completedAt = i.CompletedAt })
                .ToArray();
        });
    }

    /// <summary>todo.complete — mark a TODO item as done (removes it from the list). UI-thread required.</summary>
    private async Task<object?> HandleTodoComplete(JsonElement p)
    {
        var storage = _todoStorage ?? throw new InvalidOperationException("TodoStorageService not configured");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // The id is parsed with Guid.TryParse before the dispatcher call, so malformed ids fail
        // without touching the UI thread.
        var idStr = GetString(p, "id") ?? throw new ArgumentException("id is required");
        if (!Guid.TryParse(idStr, out var id)) throw new ArgumentException("id must be a valid GUID");

        return await uiDispatcher.InvokeAsync<object?>(() =>
        {
            var session = ResolveSession(p);
            var linkedTabId = session.LinkedSubTabId
                ?? throw new InvalidOperationException("Session has no linked tab");

            // Strict load — corrupt file must error rather than no-op.
            var items = storage.LoadStrict(linkedTabId);
            // Completing removes the item instead of changing its status. RemoveAll drops every
            // entry that carries this id.
            var removed = items.RemoveAll(i => i.Id == id);
            if (removed == 0) return new { ok = true, notFound = true };

            // Saves only when an item was removed, so a not-found id leaves the file untouched.
            storage.Save(linkedTabId, items);
            return new { ok = true };
        });
    }

    /// <summary>todo.delete — remove a TODO item by id. UI-thread required.</summary>
    private async Task<object?> HandleTodoDelete(JsonElement p)
    {
        var storage = _todoStorage ?? throw new InvalidOperationException("TodoStorageService not configured");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        var idStr = GetString(p, "id") ?? throw new ArgumentException("id is required");
        if (!Guid.TryParse(idStr, out var id)) throw new ArgumentException("id must be a valid GUID");

        return await uiDispatcher.InvokeAsync<object?>(() =>
        {
            var session = ResolveSession(p);
            var linkedTabId = session.LinkedSubTabId
                ?? throw new InvalidOperationException("Session has no linked tab");

            var items = storage.LoadStrict(linkedTabId);
            var removed = items.RemoveAll(i => i.Id == id);
            if (removed == 0) throw new InvalidOperationException($"Todo item '{id}' not found");

            storage.Save(linkedTabId, items);
            return new { ok = true };
        });
    }

    /// <summary>
    /// team.feedback — peer-feedback reports captured from team dispatches.
    /// Optional filters: <c>projectPath</c> (only reports for that path),
    /// <c>unreadOnly</c> (default false).
    /// </summary>
    private Task<object?> HandleTeamFeedback(JsonElement p)
    {
        // With no feedback service configured, the result is an empty array instead of an error.
        var svc = _teamFeedback;
        if (svc is null) return Task.FromResult<object?>(Array.Empty<object?>());

        var projectPath = GetString(p, "projectPath");
        if (!string.IsNullOrEmpty(projectPath))
            projectPath = ValidateProjectPath(projectPath, "projectPath");
        // TryGetProperty throws on a JsonElement that is not an object, so the kind is checked
        // first. Only a literal JSON true enables the filter; the string "true" or the number 1
        // does not.
        var unreadOnly = p.ValueKind == JsonValueKind.Object
                         && p.TryGetProperty("unreadOnly", out var unreadEl)
                         && unreadEl.ValueKind == JsonValueKind.True;

        // Each report is flattened into a result object. issuesCount counts Issues, and
        // effectiveOutcome comes from TeamFeedbackService.EffectiveOutcome as its enum name.
        var reports = svc.GetReports(projectPath, unreadOnly)
            .Select(r => new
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
                issuesCount = r.Issues.Count(),
                issues = r.Issues,
                isRead = r.IsRead,
                effectiveOutcome = TeamFeedbackService.EffectiveOutcome(r).ToString(),
            })
            .ToArray();
        return Task.FromResult<object?>(reports);
    }

    /// <summary>
    /// team.feedback_mark_read — mark one report as read (by featureId), or all
    /// reports under a projectPath as read when featureId is omitted.
    /// </summary>
    private Task<object?> HandleTeamFeedbackMarkRead(JsonElement p)
    {
        var svc = _teamFeedback;
        // With no service configured, the reply is ok false instead of an exception.
        if (svc is null) return Task.FromResult<object?>(new { ok = false });

        var featureId = GetString(p, "featureId");
        if (!string.IsNullOrEmpty(featureId))
        {
            // A non-empty featureId takes precedence over projectPath and reports marked 1 without
            // checking whether that report exists or was already read.
            svc.MarkRead([featureId]);
            return Task.FromResult<object?>(new { ok = true, marked = 1 });
        }

        // projectPath is consulted only when featureId is absent or empty. If neither is given,
        // the call is rejected.
        var projectPath = GetString(p, "projectPath");
        if (string.IsNullOrEmpty(projectPath))
            throw new ArgumentException("featureId or projectPath is required");
        projectPath = ValidateProjectPath(projectPath, "projectPath");

        // Enumerate unread reports under this projectPath so the returned
        // "marked" count is real.
        var toMark = svc.GetReports(projectPath, unreadOnly: true)
            .Select(r => r.FeatureId)
            .ToList();
        // When nothing under the path is unread, an empty list is passed and marked is 0.
        svc.MarkRead(toMark);
        return Task.FromResult<object?>(new { ok = true, marked = toMark.Count });
    }

    // ------------------------------------------------------------------
    // decision.log / decision.search / decision.list
    // ------------------------------------------------------------------

    /// <summary>
    /// decision.log — record an architectural decision.
    /// Params: chatId (required), decision (required, ≤500 chars), reason (optional, ≤300),
    /// tags (optional, max 5), ttlDays (optional, default 30, clamped 1–365),
    /// projectPath (optional, will use session's WorkingDirectory if not provided).
    /// </summary>
    private async Task<object?> HandleDecisionLog(JsonElement p)
    {
        var chatId = GetString(p, "chatId") ?? throw new ArgumentException("chatId is required");
        var decision = GetString(p, "decision") ?? throw new ArgumentException("decision is required");

        // Length limits apply to the raw strings, without trimming. An empty decision string
        // passes this check.
        if (decision.Length > 500) throw new ArgumentException("decision exceeds 500 chars");

        var reason = GetString(p, "reason");
        if (reason is { Length: > 300 }) throw new ArgumentException("reason exceeds 300 chars");

        // ttlDays defaults to 30 and is clamped, so 0 becomes 1 and 1000 becomes 365.
        var ttlDays = GetInt(p, "ttlDays", 30);
        ttlDays = Math.Clamp(ttlDays, 1, 365);

        var tags = new List<string>();
        // Non-string tags are skipped and collection stops after five strings. ["a", 1, "b", "c",
        // "d", "e", "f"] keeps a, b, c, d and e.
        if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("tags", out var tagsEl) && tagsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in tagsEl.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.String)
                {
                    var str = el.GetString();
                    if (str is not null) tags.Add(str);
                }
                if (tags.Count >= 5) break; // Max 5 tags, truncate silently
            }
        }

        // Get projectPath — use param if provided, otherwise resolve from session
        var projectPath = GetString(p, "projectPath");
        // A missing or empty projectPath falls back to the session's WorkingDirectory. That lookup
        // is the only step in this handler that needs the dispatcher.
        if (string.IsNullOrEmpty(projectPath))
        {
            // Need to resolve from session — this requires UI thread access
            var uiDispatcher = _uiDispatcher;
            if (uiDispatcher is null || !uiDispatcher.IsAvailable)
                throw new InvalidOperationException("Application dispatcher not available");

            try
            {
                projectPath = await uiDispatcher.InvokeAsync(() =>
                {
                    var session = ResolveSession(chatId);
                    return session.WorkingDirectory;
                });
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or TaskCanceledException)
            {
                // Lookup failures of these three kinds are rethrown as one ArgumentException that
                // tells the caller to pass projectPath. The original exception is kept as the
                // inner exception.
                throw new ArgumentException("Cannot resolve projectPath for decision — provide projectPath explicitly or ensure chatId maps to an active session", ex);
            }

            // The session resolved but gave no working directory, so the caller must supply the
            // path.
            if (string.IsNullOrEmpty(projectPath))
                throw new ArgumentException("Cannot resolve projectPath for decision — session has no WorkingDirectory; provide projectPath explicitly");
        }
        else
        {
            // Only an explicitly supplied path goes through ValidateProjectPath; a path taken from
            // the session is used as returned.
            projectPath = ValidateProjectPath(projectPath, "projectPath");
        }

        // The service is checked only after the inputs and session path are resolved, so input
        // errors are reported before a missing-service error.
        var svc = _decisionLog ?? throw new InvalidOperationException("DecisionLogService not configured");
        // projectPath is non-null here because both branches above either set it or throw.
        var entry = svc.AddEntry(projectPath!, chatId, decision, reason, tags, ttlDays);

        return new
        {
            id = entry.Id,
            decision = entry.Decision,
            createdAt = entry.CreatedAt,
            expiresAt = entry.ExpiresAt
        };
    }

    /// <summary>
    /// decision.search — search decisions by keyword/phrase.
    /// Params: query (required), projectPath (optional), includeArchived (optional, default false).
    /// </summary>
    private Task<object?> HandleDecisionSearch(JsonElement p)
    {
        // Only a null or absent query is rejected; an empty string is passed on to Search.
        var query = GetString(p, "query") ?? throw new ArgumentException("query is required");

        var projectPath = GetString(p, "projectPath");
        if (!string.IsNullOrEmpty(projectPath))
            projectPath = ValidateProjectPath(projectPath, "projectPath");

        // As elsewhere, only a literal JSON true includes archived entries.
        var includeArchived = p.ValueKind == JsonValueKind.Object
                              && p.TryGetProperty("includeArchived", out var archEl)
                              && archEl.ValueKind == JsonValueKind.True;

        var svc = _decisionLog ?? throw new InvalidOperationException("DecisionLogService not configured");
        var results = svc.Search(query, projectPath, includeArchived);

        return Task.FromResult<object?>(results.Select(d => new
        {
            id = d.Id,
            decision = d.Decision,
            reason = d.Reason,
            tags = d.Tags,
            createdAt = d.CreatedAt,
            expiresAt = d.ExpiresAt,
            isArchived = d.IsArchived,
            chatId = d.ChatId
        }).ToArray());
    }

    /// <summary>
    /// decision.list — list active decisions for a project.
    /// Params: projectPath (optional), includeArchived (optional, default false).
    /// </summary>
    private Task<object?> HandleDecisionList(JsonElement p)
    {
        var projectPath = GetString(p, "projectPath");
        if (!string.IsNullOrEmpty(projectPath))
            projectPath = ValidateProjectPath(projectPath, "projectPath");

        var includeArchived = p.ValueKind == JsonValueKind.Object
                              && p.TryGetProperty("includeArchived", out var archEl)
                              && archEl.ValueKind == JsonValueKind.True;

        var svc = _decisionLog ?? throw new InvalidOperationException("DecisionLogService not configured");
        // The active and archived counts below are taken over exactly the entries ListActive
        // returned for these arguments.
        var entries = svc.ListActive(projectPath, includeArchived);

        return Task.FromResult<object?>(new
        {
            active = entries.Count(d => !d.IsArchived),
            archived = entries.Count(d => d.IsArchived),
            entries = entries.Select(d => new
            {
                id = d.Id,
                decision = d.Decision,
                reason = d.Reason,
                tags = d.Tags,
                createdAt = d.CreatedAt,
                expiresAt = d.ExpiresAt,
                isArchived = d.IsArchived
            }).ToArray()
        });
    }
}

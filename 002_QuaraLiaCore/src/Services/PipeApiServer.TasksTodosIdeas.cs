using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    private async Task<object> HandleTaskUpdate(JsonElement p)
    {
        // A missing service or dispatcher is surfaced as an honest error rather than a null dereference.
        var svc = _taskSpec ?? throw new InvalidOperationException("TaskSpecService not configured");
        // The field is read once into a local, so the availability check and the InvokeAsync call
        // use the same instance.
        var dispatcher = _uiDispatcher;
        if (dispatcher == null || !dispatcher.IsAvailable)
        {
            throw new InvalidOperationException("Application dispatcher not available");
        }

        // Session lookup, the task write and the tab refresh all run inside one dispatcher call.
        // This handler has no daemon branch, so it needs the dispatcher even when the daemon
        // lookup is set.
        return await dispatcher.InvokeAsync(() =>
        {
            // Resolve target session from chatId, then update its
            // TaskSpec and notify the session to refresh its tracker
            // bar. Routing through the target session (not the
            // caller) lets the MCP client manage tasks belonging to
            // other sessions.
            var tab = ResolveSession(p);
            var chatId = tab.CurrentChatId ?? throw new ArgumentException("Session has no chatId");
            svc.UpdateTask(chatId, task =>
            {
                // Partial update: a field that is absent or not a string is left unchanged, and
                // only an explicit string overwrites it, including an empty one.
                var title = GetString(p, "title");
                if (title != null) task.Title = title;
                var goal = GetString(p, "goal");
                if (goal != null) task.Goal = goal;
                var contracts = GetString(p, "contracts");
                if (contracts != null) task.Contracts = contracts;
                var specifications = GetString(p, "specifications");
                if (specifications != null) task.Specifications = specifications;
                var prototype = GetString(p, "prototype");
                if (prototype != null) task.Prototype = prototype;
                // The "proposal" field sets Proposal, which task.get reports as "plan". Renaming
                // either side breaks clients that round-trip the two calls.
                var proposal = GetString(p, "proposal");
                if (proposal != null) task.Proposal = proposal;
                // The "plan" field sets Plan, which task.get reports as "implementationPlan", not
                // "plan".
                var plan = GetString(p, "plan");
                if (plan != null) task.Plan = plan;
                var notes = GetString(p, "notes");
                if (notes != null) task.Notes = notes;
                if (p.TryGetProperty("useCases", out var ucProp) && ucProp.ValueKind == JsonValueKind.Array)
                    task.UseCases = ucProp.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList();
                if (p.TryGetProperty("acceptanceCriteria", out var acProp) && acProp.ValueKind == JsonValueKind.Array)
                    task.AcceptanceCriteria = acProp.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList();
                var checklistProvided = p.TryGetProperty("checklist", out var clProp) && clProp.ValueKind == JsonValueKind.Array;
                if (checklistProvided)
                    task.Checklist = clProp.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList();
                // Runs after "checklist", so Take caps the flags at the new item count. With 3
                // items, [true,false,true,true] keeps only the first 3 flags, and flags never
                // outnumber items.
                if (p.TryGetProperty("checklistDone", out var cdProp) && cdProp.ValueKind == JsonValueKind.Array)
                    task.ChecklistDone = cdProp.EnumerateArray()
                        .Where(e => e.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        .Select(e => e.GetBoolean())
                        .Take(task.Checklist.Count)
                        .ToList();
                else if (checklistProvided)
                    task.ChecklistDone = new List<bool>();

                // Names match checklist items ignoring case, and every item with a matching text
                // is checked, including duplicates. Names that match no item are ignored.
                if (p.TryGetProperty("checkChecklist", out var ccProp) && ccProp.ValueKind == JsonValueKind.Array)
                {
                    var items = ccProp.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < task.Checklist.Count; i++)
                    {
                        if (items.Contains(task.Checklist[i]))
                        {
                            while (task.ChecklistDone.Count <= i) task.ChecklistDone.Add(false);
                            task.ChecklistDone[i] = true;
                        }
                    }
                }

                // Runs after checkChecklist, so a name sent in both lists ends up unchecked.
                if (p.TryGetProperty("uncheckChecklist", out var uncheckProp) && uncheckProp.ValueKind == JsonValueKind.Array)
                {
                    var items = uncheckProp.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < task.Checklist.Count; i++)
                    {
                        // A position past the end of ChecklistDone already counts as unchecked,
                        // both here and in latestCheck, so there is nothing to clear.
                        if (items.Contains(task.Checklist[i]) && i < task.ChecklistDone.Count)
                            task.ChecklistDone[i] = false;
                    }
                }

                var statusStr = GetString(p, "status");
                // An unrecognised status string is ignored without an error. Done and Abandoned
                // are refused so that they only go through their own calls.
                if (statusStr != null && Enum.TryParse<Models.TaskStatus>(statusStr, ignoreCase: true, out var status))
                {
                    if (status == Models.TaskStatus.Done)
                        throw new ArgumentException("Use task.complete to mark a task as done");
                    if (status == Models.TaskStatus.Abandoned)
                        throw new ArgumentException("Use task.abandon to abandon a task");
                    task.Status = status;
                }
            });
            // The target session already holds the old preamble cached;
            // invalidate so the tracker bar reflects the change.
            tab.InvalidatePreamble();
            tab.UpdateTaskIndicator();
            // Re-read after the update so the reply reflects what the service stored, not the
            // local edits.
            var updated = svc.GetTask(chatId);
            // Counts true flags over checklist items: 2 flags set on a 5-item checklist gives
            // "2/5". It is null when there is no checklist.
            string latestCheck = updated.Checklist.Count > 0
                ? $"{updated.ChecklistDone.Count(d => d)}/{updated.Checklist.Count}"
                : null;
            return new { taskId = updated.Id, title = updated.Title, status = updated.Status.ToString().ToLowerInvariant(), latestCheck };
        });
    }

    private async Task<object> HandleTaskGet(JsonElement p)
    {
        // A missing service is surfaced as an honest error rather than a null dereference.
        var svc = _taskSpec ?? throw new InvalidOperationException("TaskSpecService not configured");
        // The daemon branch uses chatId straight from the request. It is only read after
        // IsSessionLive accepts it, and the error message uses an empty string when chatId is
        // absent.
        if (_daemonWorkingDirectoryLookup != null)
        {
            // task.get is a pure read, so this branch resolves the caller's chat scope with no
            // dispatch to the UI and reads through the same TaskSpecService.GetTask as the
            // dispatched branch below.
            if (!await IsSessionLive(p))
            {
                throw new InvalidOperationException("Chat session '" + (GetString(p, "chatId") ?? "") + "' not found");
            }
            // A missing task comes back as { task: null }, not as an error.
            return ProjectTaskGetResult(svc.GetTask(GetString(p, "chatId")));
        }
        var dispatcher = _uiDispatcher;
        if (dispatcher == null || !dispatcher.IsAvailable)
        {
            throw new InvalidOperationException("Application dispatcher not available");
        }

        return await dispatcher.InvokeAsync(() =>
        {
            var chatId = ResolveSession(p).CurrentChatId ?? throw new ArgumentException("Session has no chatId");
            return ProjectTaskGetResult(svc.GetTask(chatId));
        });
    }

    /// <summary>
    /// Shared projection for task.get, so both branches of HandleTaskGet (the daemon
    /// direct-read branch and the UI-dispatched branch) serialize the result identically.
    /// </summary>
    internal static object ProjectTaskGetResult(Models.TaskSpec? task) => task == null
        ? new { task = (object?)null }
        : new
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
            plan = task.Proposal,
            implementationPlan = task.Plan,
            acceptanceCriteria = task.AcceptanceCriteria,
            checklist = task.Checklist,
            checklistDone = task.ChecklistDone,
            notes = task.Notes,
            createdAt = task.CreatedAt,
            updatedAt = task.UpdatedAt,
            completedAt = task.CompletedAt,
            latestCheck = task.Checklist.Count > 0
                ? (string?)$"{task.ChecklistDone.Count(d => d)}/{task.Checklist.Count}"
                : null
        };

    private async Task<object> HandleTaskComplete(JsonElement p)
    {
        var svc = _taskSpec ?? throw new InvalidOperationException("TaskSpecService not configured");
        // A daemon-only chat (no desktop tab) completes its task through this instance's
        // TaskSpecService directly, never through the UI dispatcher. Desktop-tab chats keep
        // the dispatcher path so the tab's cached preamble and tracker bar are refreshed.
        if (_daemonWorkingDirectoryLookup != null)
        {
            if (!await IsSessionLive(p))
            {
                throw new InvalidOperationException("Chat session '" + (GetString(p, "chatId") ?? "") + "' not found");
            }
            // This branch has no desktop tab, so it does no preamble or tracker refresh.
            var daemonChatId = GetString(p, "chatId");
            svc.CompleteTask(daemonChatId);
            return new { result = "done" };
        }
        var dispatcher = _uiDispatcher;
        if (dispatcher == null || !dispatcher.IsAvailable)
        {
            throw new InvalidOperationException("Application dispatcher not available");
        }
        return await dispatcher.InvokeAsync(() =>
        {
            // Route by chatId so Claude can mark ANY session's
            // task as done from its own session.
            var tab = ResolveSession(p);
            var chatId = tab.CurrentChatId ?? throw new ArgumentException("Session has no chatId");
            svc.CompleteTask(chatId);
            // Target session's cached preamble shows an active task;
            // clear it (and the tracker bar label).
            tab.InvalidatePreamble();
            tab.UpdateTaskIndicator();
            return new { result = "done" };
        });
    }

    /// <summary>
    /// Like HandleTaskUpdate, abandoning has no daemon branch and always requires the dispatcher.
    /// </summary>
    private async Task<object> HandleTaskAbandon(JsonElement p)
    {
        var svc = _taskSpec ?? throw new InvalidOperationException("TaskSpecService not configured");
        var dispatcher = _uiDispatcher;
        if (dispatcher == null || !dispatcher.IsAvailable)
        {
            throw new InvalidOperationException("Application dispatcher not available");
        }
        return await dispatcher.InvokeAsync(() =>
        {
            var tab = ResolveSession(p);
            var chatId = tab.CurrentChatId ?? throw new ArgumentException("Session has no chatId");
            svc.AbandonTask(chatId);
            tab.InvalidatePreamble();
            tab.UpdateTaskIndicator();
            return new { result = "abandoned" };
        });
    }

    private async Task<object> HandleTodoAdd(JsonElement p)
    {
        var storage = _todoStorage ?? throw new InvalidOperationException("TodoStorageService not configured");
        // A daemon chat with no open tab manages todos via its resolved project scope,
        // without going through _uiDispatcher.
        if (_daemonWorkingDirectoryLookup != null)
        {
            // Text is validated before scope resolution, so bad input never triggers a
            // project-scope lookup.
            var daemonText = GetString(p, "text")?.Trim();
            if (string.IsNullOrEmpty(daemonText)) throw new ArgumentException("text is required");
            if (daemonText.Length > 500) throw new ArgumentException("text exceeds 500 character limit");
            // Scope uncertainty is surfaced, never hidden: an unresolved project scope fails
            // loudly rather than writing to whatever directory happens to be set.
            var scope = await ResolveProjectScope(p, requireOpenFolder: false, resolveWhenUnknownSnapshot: true);
            if (!scope.IsResolved) throw new InvalidOperationException(scope.Reason);
            // tabId here is deliberately a per-project synthesized hash, not a real desktop tab
            // id or a chat id: a daemon chat has no open desktop tab, so a stable id per project
            // locates the same persisted list across daemon restarts.
            var todo = (_projectTodoReader ?? new ProjectTodoReader(storage)).Add(
                daemonText,
                DaemonTodoTabId(scope.WorkingDirectory),
                GetString(p, "chatId"),
                scope.WorkingDirectory,
                "claude") ?? throw new InvalidOperationException("todo add failed: per-project cap reached or the store could not be written");
            return new { id = todo.Id, text = todo.Text };
        }
        var dispatcher = _uiDispatcher;
        if (dispatcher == null || !dispatcher.IsAvailable)
        {
            throw new InvalidOperationException("Application dispatcher not available");
        }
        // Input is validated before the dispatcher hop, so bad text fails without touching the UI
        // thread. The 500 limit applies after trimming, so 503 characters with 3 edge spaces pass.
        var text = GetString(p, "text")?.Trim();
        if (string.IsNullOrEmpty(text))
            throw new ArgumentException("text is required");
        if (text.Length > 500)
            throw new ArgumentException("text exceeds 500 character limit");

        return await dispatcher.InvokeAsync(() =>
        {
            var session = ResolveSession(p);
            var chatId = session.CurrentChatId ?? throw new ArgumentException("Session has no chatId");
            var tabId = session.LinkedSubTabId ?? throw new InvalidOperationException("Session has no linked tab");
            // LoadStrict, never Load: a corrupt todo file would otherwise read back as an EMPTY
            // list here and the Save() right after would silently replace the corrupt-but-possibly-
            // -recoverable file with just this one new todo, destroying everything already in it.
            var todos = storage.LoadStrict(tabId);
            // Only open items count toward the cap: 999 open items allow one more add, while 1000
            // open items reject it.
            if (todos.Count(i => i.Status == "open") >= 1000)
                throw new ArgumentException("todo list exceeds 1000-item limit");
            var item = new TodoItem
            {
                Id = Guid.NewGuid(),
                Text = text,
                CreatedBy = "claude",
                CreatedAt = DateTime.UtcNow,
                Status = "open",
                TabId = tabId,
                ChatId = chatId,
                ProjectPath = session.WorkingDirectory
            };
            todos.Add(item);
            storage.Save(tabId, todos);

            if (!session.IsTodoSurfaceVisible)
                session.IncrementUnreadTodos();

            return (object)new { id = item.Id, text = item.Text };
        });
    }

    internal async Task<object> HandleTodoList(JsonElement p)
    {
        var storage = _todoStorage ?? throw new InvalidOperationException("TodoStorageService not configured");
        // An explicit projectPath lists the open todos for a project across all chats:
        // every tab's persisted todo list filtered by that ProjectPath. Checked BEFORE the
        // daemon branch below: it works for a desktop session too and needs no dispatcher.
        //
        // An explicit unresolved=true lists only items stamped with NO ProjectPath at all.
        // A projectPath, when also supplied, takes precedence.
        var projectPath = GetString(p, "projectPath");
        var unresolved = GetBool(p, "unresolved", defaultValue: false);
        // An empty projectPath counts as absent. The order of precedence is projectPath, then
        // unresolved, then the daemon scope, then the dispatched session.
        if (!string.IsNullOrEmpty(projectPath))
        {
            // No daemon-vs-dispatcher branch needed: the project lists are read from disk directly.
            return ProjectTodoItems((_projectTodoReader ?? new ProjectTodoReader(storage)).ListForProject(projectPath));
        }
        // Items with a null or an empty ProjectPath both count as unresolved.
        if (unresolved)
        {
            // A plain disk read across all tabs, so it needs no dispatcher hop either.
            return ProjectTodoItems(storage.LoadAll()
                .SelectMany(kv => kv.Value).Where(i => string.IsNullOrEmpty(i.ProjectPath)));
        }

        if (_daemonWorkingDirectoryLookup != null)
        {
            // Scope uncertainty is surfaced, never hidden.
            var scope = await ResolveProjectScope(p, requireOpenFolder: false);
            if (!scope.IsResolved) throw new InvalidOperationException(scope.Reason);
            return ProjectTodoItems((_projectTodoReader ?? new ProjectTodoReader(storage)).ListForProject(scope.WorkingDirectory));
        }
        var dispatcher = _uiDispatcher;
        if (dispatcher == null || !dispatcher.IsAvailable)
        {
            throw new InvalidOperationException("Application dispatcher not available");
        }

        return await dispatcher.InvokeAsync(() =>
        {
            var session = ResolveSession(p);
            var tabId = session.LinkedSubTabId ?? throw new InvalidOperationException("Session has no linked tab");
            // LoadStrict: a corrupt todo file throws rather than reading back as an empty list
            // (see HandleTodoAdd above for the same destructive-read-as-empty hazard).
            return ProjectTodoItems(storage.LoadStrict(tabId));
        });
    }

    /// <summary>
    /// Project the persisted todo model into the stable pipe/MCP todo.list wire shape —
    /// one point so all branches of HandleTodoList expose the same fields.
    /// </summary>
    private static object[] ProjectTodoItems(IEnumerable<TodoItem> items) =>
        items.Select(i => new
        {
            id = i.Id,
            text = i.Text,
            status = i.Status,
            createdBy = i.CreatedBy,
            createdAt = i.CreatedAt,
            completedAt = i.CompletedAt,
            projectPath = i.ProjectPath
        }).ToArray();

    private async Task<object> HandleTodoComplete(JsonElement p)
    {
        var storage = _todoStorage ?? throw new InvalidOperationException("TodoStorageService not configured");
        // A daemon-only chat has no tab to dispatch to; the id alone locates the item across
        // every persisted tab list.
        if (_daemonWorkingDirectoryLookup != null)
        {
            var idStr = GetString(p, "id") ?? throw new ArgumentException("id is required");
            if (!Guid.TryParse(idStr, out var id)) throw new ArgumentException("id must be a valid GUID");
            // Only the daemon branch searches every tab list. The dispatcher branch below only
            // looks in the resolved session's linked tab.
            if (!TryRemoveTodoAcrossTabs(storage, id))
                return new { result = true, alreadyAbsent = true }; // idempotent: already absent = desired end state (MCP contract)
            return new { result = true };
        }
        var dispatcher = _uiDispatcher;
        if (dispatcher == null || !dispatcher.IsAvailable)
        {
            throw new InvalidOperationException("Application dispatcher not available");
        }
        var idStr2 = GetString(p, "id") ?? throw new ArgumentException("id is required");
        if (!Guid.TryParse(idStr2, out var id2)) throw new ArgumentException("id must be a valid GUID");

        return await dispatcher.InvokeAsync(() =>
        {
            var session = ResolveSession(p);
            var tabId = session.LinkedSubTabId ?? throw new InvalidOperationException("Session has no linked tab");
            // LoadStrict, never Load: mirrors HandleTodoAdd's own deliberately-strict load for a
            // mutating path -- a corrupt todo file must throw rather than read back as an empty
            // list and then be overwritten by a Save() that destroys everything already in it.
            var todos = storage.LoadStrict(tabId);
            if (todos.RemoveAll(i => i.Id == id2) == 0)
                return (object)new { result = true, alreadyAbsent = true }; // idempotent: already absent = desired end state (MCP contract)
            storage.Save(tabId, todos);
            return (object)new { result = true };
        });
    }

    private async Task<object> HandleTodoDelete(JsonElement p)
    {
        var storage = _todoStorage ?? throw new InvalidOperationException("TodoStorageService not configured");
        // See HandleTodoComplete above for why a daemon-only chat bypasses the dispatcher here.
        if (_daemonWorkingDirectoryLookup != null)
        {
            var idStr = GetString(p, "id") ?? throw new ArgumentException("id is required");
            if (!Guid.TryParse(idStr, out var id)) throw new ArgumentException("id must be a valid GUID");
            if (!TryRemoveTodoAcrossTabs(storage, id))
                throw new InvalidOperationException($"Todo item '{id}' not found");
            return new { result = true };
        }
        var dispatcher = _uiDispatcher;
        if (dispatcher == null || !dispatcher.IsAvailable)
        {
            throw new InvalidOperationException("Application dispatcher not available");
        }
        var idStr2 = GetString(p, "id") ?? throw new ArgumentException("id is required");
        if (!Guid.TryParse(idStr2, out var id2)) throw new ArgumentException("id must be a valid GUID");

        return await dispatcher.InvokeAsync(() =>
        {
            var session = ResolveSession(p);
            var tabId = session.LinkedSubTabId ?? throw new InvalidOperationException("Session has no linked tab");
            // LoadStrict: same destructive-read-as-empty hazard as HandleTodoComplete above.
            var todos = storage.LoadStrict(tabId);
            if (todos.RemoveAll(i => i.Id == id2) == 0)
                throw new InvalidOperationException($"Todo item '{id2}' not found");
            storage.Save(tabId, todos);
            return (object)new { result = true };
        });
    }

    /// <summary>
    /// Stable per-project daemon todo tabId: a fixed one per distinct project folder, never
    /// random per process, since a daemon has no open desktop tab of its own to key a todo
    /// list off. SHA-256 over PathHelper.CanonicalPathKeySafe's spelling of the project path,
    /// first 16 hex characters in lowercase.
    /// </summary>
    private static string DaemonTodoTabId(string projectPath)
    {
        var key = PathHelper.CanonicalPathKeySafe(projectPath);
        // Convert.ToHexString yields uppercase, hence the lowering. 16 hex characters are the
        // first 8 bytes of the hash, so the id is the same for every spelling that
        // CanonicalPathKeySafe maps to the same key.
        return "daemon-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(key))).Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// Removes the todo with <paramref name="id"/> from whichever persisted tab list holds it.
    /// Returns false when no tab list contains it.
    /// </summary>
    private static bool TryRemoveTodoAcrossTabs(TodoStorageService storage, Guid id)
    {
        // Every persisted tab list is loaded. The scan stops at the first list holding the id, and
        // RemoveItemAtomic's result is returned as is.
        foreach (var (tabId, items) in storage.LoadAll())
        {
            if (items.Any(i => i.Id == id))
                return storage.RemoveItemAtomic(tabId, id);
        }
        return false;
    }

    private static void RequireNoteLength(string body)
    {
        // Length is counted in UTF-16 chars, and the untrimmed body is measured, so surrounding
        // whitespace counts toward the limit.
        if (body.Length > MaxAnswerLength)
            throw new ArgumentException($"body too large ({body.Length} chars, max {MaxAnswerLength})");
    }

    internal Task<object> HandleIdeasList(JsonElement p)
    {
        var store = _notepadStore ?? throw new InvalidOperationException("NotepadFileStore not configured");
        // Unread names are compared ignoring case, matching how note names are looked up here.
        var unread = new HashSet<string>(store.GetUnreadNames(), StringComparer.OrdinalIgnoreCase);
        var list = new List<object>();
        foreach (var name in store.GetNoteNames())
        {
            try
            {
                string body = store.LoadNote(name);
                // The timestamp may be null, and it is reported as null rather than skipping the
                // note.
                DateTime? updatedAt = store.GetLastWriteTimeUtc(name);
                list.Add(new
                {
                    id = name,
                    title = name,
                    unread = unread.Contains(name),
                    updatedAt,
                    // The same last-write timestamp already reported as `updatedAt`.
                    id_ = updatedAt,
                    preview = NotepadFileStore.BuildPreview(body)
                });
            }
            catch (Exception ex)
            {
                // One note whose file can't be read must not abort the whole listing.
                CoreDiagnostics.Log("IDEAS_LIST_SKIP", name + ": " + ex.Message);
            }
        }
        return Task.FromResult<object>(list.ToArray());
    }

    internal Task<object> HandleIdeasRead(JsonElement p)
    {
        var store = _notepadStore ?? throw new InvalidOperationException("NotepadFileStore not configured");
        string id = GetString(p, "id") ?? throw new ArgumentException("id is required");

        // A null last-write time is the only not-found test here. Delete and update use the same
        // test.
        DateTime? lastWrite = store.GetLastWriteTimeUtc(id);
        if (lastWrite is null)
        {
            throw new ArgumentException("Idea '" + id + "' not found");
        }
        // Cannot default, since null was rejected just above.
        DateTime writeStamp = lastWrite.GetValueOrDefault();
        return Task.FromResult<object>(new
        {
            id,
            title = id,
            body = store.LoadNote(id),
            unread = store.IsUnread(id),
            updatedAt = writeStamp,
            // The same last-write timestamp as HandleIdeasList reports.
            id_ = writeStamp
        });
    }

    internal Task<object> HandleIdeasAdd(JsonElement p)
    {
        var store = _notepadStore ?? throw new InvalidOperationException("NotepadFileStore not configured");
        string body = GetString(p, "body") ?? throw new ArgumentException("body is required");
        // A body of only whitespace is refused, but an accepted body is stored untrimmed. The
        // title is optional, and the id CreateIdea returns doubles as the title.
        if (string.IsNullOrEmpty(body.Trim())) throw new ArgumentException("body must not be empty");
        RequireNoteLength(body);
        string title = GetString(p, "title");
        string id = store.CreateIdea(title, body);
        return Task.FromResult<object>(new { id, title = id, unread = store.IsUnread(id) });
    }

    internal Task<object> HandleIdeasUpdate(JsonElement p)
    {
        var store = _notepadStore ?? throw new InvalidOperationException("NotepadFileStore not configured");
        string id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        string newTitle = GetString(p, "title"), newBody = GetString(p, "body");
        if (newTitle is null && newBody is null) throw new ArgumentException("at least one of title or body is required");
        // All checks finish before any write, so an oversized body or an unknown id leaves the
        // note untouched.
        if (newBody != null) RequireNoteLength(newBody);
        if (store.GetLastWriteTimeUtc(id) is null)
        {
            throw new ArgumentException("Idea '" + id + "' not found");
        }

        string currentId = id;
        // The body is saved before the rename so that it lands under the id that is known to
        // exist.
        if (newBody != null) store.SaveNote(currentId, newBody);
        if (newTitle != null)
        {
            // A blank title is not kept as is. It is derived from the new body, or from the stored
            // body when only the title was sent.
            if (string.IsNullOrWhiteSpace(newTitle))
                newTitle = NotepadFileStore.DeriveIdeaTitle(newBody ?? store.LoadNote(currentId));
            // RenameNote returns the new id, so the reply's id can differ from the request's id.
            // When only the title was sent, a rename failure propagates unchanged, because nothing
            // was written.
            try { currentId = store.RenameNote(currentId, newTitle); }
            catch (Exception ex) when (newBody != null)
            {
                // SaveNote(currentId, newBody) above ALREADY committed the note's body under its
                // old id, so report that only the rename failed rather than a bare internal error.
                throw new InvalidOperationException(
                    $"Idea '{id}': body WAS saved, but the rename to '{newTitle}' failed ({ex.Message}). " +
                    $"The note still exists under its old id '{id}' with the new body.", ex);
            }
        }
        return Task.FromResult<object>(new { id = currentId, title = currentId });
    }

    internal Task<object> HandleIdeasDelete(JsonElement p)
    {
        var store = _notepadStore ?? throw new InvalidOperationException("NotepadFileStore not configured");
        string id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        if (store.GetLastWriteTimeUtc(id) is null)
        {
            throw new ArgumentException("Idea '" + id + "' not found");
        }
        store.DeleteNote(id);
        return Task.FromResult<object>(new { result = true });
    }

    /// <summary>
    /// Validated explicit projectPath, or null when none was supplied.
    /// </summary>
    private string ResolveFindingsProjectPath(JsonElement p)
    {
        // A whitespace-only projectPath counts as absent and returns null without validation.
        string projectPath = GetString(p, "projectPath");
        return string.IsNullOrWhiteSpace(projectPath) ? null : ValidateProjectPath(projectPath, "projectPath");
    }
}

/*
 * Handlers for the pipe API cover the secretary's status, observation flag and journal, its
 * per-chat standing instructions, thinking events, project search and home-machine assignment, and
 * dev knowledge-base lookup. Each handler takes a JsonElement of parameters, reads fields through
 * GetString, GetBool and GetInt, and returns an anonymous object or a detached JsonElement as the
 * reply. Bad input is reported by throwing. Work that must touch UI-owned state goes through the
 * UI dispatcher when one is set, and runs inline when none is. All instruction handlers share one
 * standing-instruction store, which is created lazily on first use.
 */
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// API server for CLI tools to communicate with the running QuaraLia tool.
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// Runs a mutation on the UI thread and awaits its completion. With no dispatcher
    /// (tests) it applies inline.
    /// </summary>
    private async Task MutateOnUiAsync(Action mutate)
    {
        // The field is read once into a local, so the null check and every later call use the same
        // dispatcher instance.
        var ui = _uiDispatcher;
        // With no dispatcher, the mutation runs on the calling thread and the task completes
        // synchronously.
        if (ui is null) { mutate(); return; }

        // A dispatcher that cannot accept mutations must surface as a clear error,
        // not as a cancellation or a misleading silent success.
        if (!ui.IsAvailable)
            throw new InvalidOperationException("UI is shutting down — the change was not persisted");

        // When the caller already has UI-thread access, the mutation runs directly instead of
        // being queued through InvokeAsync.
        if (ui.CheckAccess())
        {
            mutate();
            return;
        }
        try
        {
            // Awaiting means this method completes only once the queued mutation has run on the UI
            // thread.
            await ui.InvokeAsync(mutate);
        }
        catch (OperationCanceledException oce)
        {
            // A cancelled invocation means the mutation may not have run, so it is reported with
            // the same message as an unavailable dispatcher, with the cancellation kept as the
            // inner exception.
            throw new InvalidOperationException("UI is shutting down — the change was not persisted", oce);
        }
    }

    /// <summary>
    /// Matching is case-insensitive and returns the list's own spelling, so input differing only in
    /// case comes back canonical. No match throws, naming every known role.
    /// </summary>
    private static string ValidateRole(string role)
    {
        var known = LlmRoleRouter.KnownRoles;
        return known.FirstOrDefault(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown role '{role}'. Known roles: {string.Join(", ", known)}");
    }

    /// <summary>
    /// Handlers that need the secretary call this first, so a host without one answers with an
    /// error rather than a null dereference.
    /// </summary>
    private SecretaryService RequireSecretary()
        => _secretary ?? throw new InvalidOperationException("Secretary not available");

    internal Task<object?> HandleAnomalyReport(JsonElement p)
    {
        // The parsed merge is echoed back to the caller alongside accepted=true.
        var merge = AnomalyReportCommand.ParseAndMerge(p); // ArgumentException → pipe error reply, no crash
        return Task.FromResult<object?>(new { accepted = true, merge });
    }

    /// <summary>
    /// Selects registered handler names starting with "anomaly." in any case. ToArray takes a
    /// snapshot of the keys at call time.
    /// </summary>
    internal IReadOnlyCollection<string> RegisteredAnomalyCommands =>
        _handlers.Keys.Where(k => k.StartsWith("anomaly.", StringComparison.OrdinalIgnoreCase)).ToArray();

    // ── secretary-status ────────────────────────────────────────────────────────────────
    internal Task<object?> HandleSecretaryStatus(JsonElement p)
    {
        // The status reply is a read-only snapshot assembled from the journal, cursors, cold
        // catch-up and pass stats; nothing here changes them.
        var sec = RequireSecretary();
        var journal = sec.Journal;
        var stats = sec.PassStats;
        // totalFindings counts whatever List() returns when called with no arguments.
        var totalFindings = journal.List().Count;
        var cursors = sec.Cursors.GetAllCursors();
        // Without a cold catch-up component an empty map is used, so unexamined projects to an
        // empty result rather than null.
        var unexamined = sec.ColdCatchUp?.GetAll()
            ?? new Dictionary<string, SecretaryColdCatchUpEntry>();
        // Set when any of the ledgers (journal, cursors, cold catch-up, pass stats) is unsynchronized.
        var ledgerUnsynchronized = journal.Unsynchronized || sec.Cursors.Unsynchronized
            || (sec.ColdCatchUp?.Unsynchronized ?? false) || sec.PassStatsUnsynchronized;

        // When PassStats is null, every counter reports zero and lastBreachKind reports None, so
        // the reply always carries the same fields.
        return Task.FromResult<object?>(new
        {
            enabled = sec.IsObservationEnabled,
            journalPath = journal.JournalPath,
            totalFindings,
            cursors,
            materializedTodoCount = stats?.MaterializedTodoCount ?? 0,
            materializedBacklogCount = stats?.MaterializedBacklogCount ?? 0,
            droppedCommitChoreCount = stats?.DroppedCommitChoreCount ?? 0,
            droppedNoRetirementSignalCount = stats?.DroppedNoRetirementSignalCount ?? 0,
            totalBreaches = stats?.TotalBreaches ?? 0,
            lastBreachKind = (stats?.LastBreachKind ?? SecretaryCapBreachKind.None).ToString(),
            lastBreachAt = stats?.LastBreachAt,
            lastBreachCount = stats?.LastBreachCount ?? 0L,
            unexamined = SecretaryUnexaminedSpanDto.Project(unexamined),
            ledgerUnsynchronized,
        });
    }

    // ── secretary-enable ────────────────────────────────────────────────────────────────
    /// <summary>Enables the secretary observation flag.</summary>
    internal Task<object?> HandleSecretaryEnable(JsonElement p)
        => SetObservationEnabledAsync(true);

    // ── secretary-disable ───────────────────────────────────────────────────────────────
    internal Task<object?> HandleSecretaryDisable(JsonElement p)
        => SetObservationEnabledAsync(false);

    /// <summary>
    /// Enable and disable both route here. The flag is written on the UI thread when a dispatcher
    /// exists, otherwise inline.
    /// </summary>
    private async Task<object?> SetObservationEnabledAsync(bool enabled)
    {
        var sec = RequireSecretary();
        // Checked before any dispatcher work, so a host that cannot write the flag fails
        // immediately.
        if (!sec.CanSetObservationEnabled)
            throw new InvalidOperationException("Secretary observation flag is not writable on this host");

        bool wasEnabled;
        var ui = _uiDispatcher;
        if (ui is not null)
        {
            if (!ui.IsAvailable)
                throw new InvalidOperationException("Application dispatcher not available");
            // The bool returned by SetObservationEnabled is carried back through InvokeAsync and
            // replied as wasEnabled.
            wasEnabled = await ui.InvokeAsync(() => sec.SetObservationEnabled(enabled));
        }
        else
        {
            wasEnabled = sec.SetObservationEnabled(enabled);
        }

        // The live run state and the result of the flag change are surfaced separately.
        return new
        {
            enabled = sec.IsObservationEnabled,
            wasEnabled,
            commanded = true,
        };
    }

    // ── secretary-journal ───────────────────────────────────────────────────────────────
    internal Task<object?> HandleSecretaryJournal(JsonElement p)
    {
        var sec = RequireSecretary();
        // chatId is optional. When given, it must match ChatIdPattern before it is used as a
        // filter.
        var chatId = GetString(p, "chatId");
        if (chatId is not null && !Validation.ChatIdPattern.IsMatch(chatId))
            throw new ArgumentException($"Invalid chatId: {chatId}");

        SecretaryDebtType? typeFilter = null;
        var typeStr = GetString(p, "type");
        if (typeStr is not null)
        {
            // The name is matched case-insensitively against the enum's names and then parsed from
            // the matched exact name. Input that is not one of those names, a numeric string
            // included, therefore throws.
            var matchedName = Enum.GetNames<SecretaryDebtType>().FirstOrDefault(n =>
                string.Equals(n, typeStr, StringComparison.OrdinalIgnoreCase));
            if (matchedName is null)
                throw new ArgumentException($"Invalid type: {typeStr}. Valid: {string.Join(", ", Enum.GetNames<SecretaryDebtType>())}");
            typeFilter = Enum.Parse<SecretaryDebtType>(matchedName);
        }

        // Archived findings are excluded unless includeArchived is passed as true.
        var includeArchived = GetBool(p, "includeArchived", false);
        // The type filter runs after the journal lists findings. Enum fields are projected with
        // ToString, so the wire carries names rather than numbers.
        var findings = sec.Journal.List(chatId, includeArchived)
            .Where(f => typeFilter is null || f.Type == typeFilter)
            .Select(f => new
            {
                f.Id, f.ChatId, f.FromSeq, f.ToSeq,
                Type = f.Type.ToString(),
                f.DebtText, f.Confidence, f.DedupKey,
                f.CreatedAt, f.ExpiresAt, f.IsArchived,
                Status = f.Status.ToString(),
                ClosureOutcome = f.ClosureOutcome.ToString(),
                f.ClosureReason, f.ClosureEvidenceChatId, f.ClosureEvidenceFromSeq,
                f.ClosureEvidenceToSeq, f.ClosureEvidenceQuote, f.ClosedAt,
                MaterializedKind = f.MaterializedKind.ToString(),
                f.MaterializedItemId, f.MaterializedAt,
                PreconditionKind = f.PreconditionKind.ToString(),
                f.PreconditionRef, f.PreconditionSatisfied,
                f.DeliveredAt, f.DeliveryId,
                f.RetirementSignal
            }).ToArray();
        // The current unexamined spans, filtered to the requested chat (all chats when none is given).
        var unexamined = SecretaryUnexaminedSpanDto.Project(
            sec.ColdCatchUp?.GetAll() ?? new Dictionary<string, SecretaryColdCatchUpEntry>(), chatId);
        // count is the length after the type filter, not the journal's total.
        return Task.FromResult<object?>(new { findings, count = findings.Length, unexamined });
    }

    // ── secretary-get-instruction / set-instruction / list-instructions ────────────────
    private SecretaryStandingInstructionStore RequireStandingInstructions()
    {
        // The fast path reads the field without locking. Once set, the same store serves every
        // instruction handler.
        var store = _standingInstructions;
        if (store is not null)
            return store;

        // Concurrent first handler invocations are possible — serialized lazy init so two
        // racing handlers never build separate stores.
        lock (_standingInstructionsLock)
            return _standingInstructions ??= new SecretaryStandingInstructionStore();
    }

    /// <summary>Serializes a contract model through its source-generated type info and
    /// detaches it from the transient document.</summary>
    private static JsonElement StandingInstructionElement<T>(T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
    {
        // Serializing to text and reparsing yields a JsonElement. Clone is needed because the root
        // element belongs to the document disposed at the end of this scope.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value, typeInfo));
        return doc.RootElement.Clone();
    }

    internal Task<object?> HandleSecretaryGetInstruction(JsonElement p)
    {
        var store = RequireStandingInstructions();
        // A missing chatId becomes an empty string and is passed to the store as-is.
        var chatId = GetString(p, "chatId") ?? "";
        var instruction = store.Get(chatId);

        // Set=false is the absent-instruction case.
        return Task.FromResult<object?>(StandingInstructionElement(new SecretaryInstructionResponse
        {
            Set = instruction is not null,
            Instruction = instruction,
        }, SecretaryStandingInstructionJsonContext.Default.SecretaryInstructionResponse));
    }

    internal Task<object?> HandleSecretarySetInstruction(JsonElement p)
    {
        var store = RequireStandingInstructions();
        var chatId = GetString(p, "chatId") ?? "";
        var projectPath = GetString(p, "projectPath") ?? "";
        var text = GetString(p, "text") ?? "";
        // intervalMinutes defaults to 5 when absent. No checks on chatId, path, text or interval
        // are applied in this method.
        var interval = GetInt(p, "intervalMinutes", 5);

        // The reply is the instruction record returned by SetInstruction, serialized through the
        // generated context.
        var instruction = store.SetInstruction(chatId, projectPath, text, interval);
        return Task.FromResult<object?>(StandingInstructionElement(
            instruction, SecretaryStandingInstructionJsonContext.Default.SecretaryStandingInstruction));
    }

    internal Task<object?> HandleSecretaryListInstructions(JsonElement p)
    {
        var store = RequireStandingInstructions();
        // The reply wraps whatever ListAll returns in a list response.
        var instructions = store.ListAll();
        return Task.FromResult<object?>(StandingInstructionElement(new SecretaryInstructionListResponse
        {
            Instructions = instructions,
        }, SecretaryStandingInstructionJsonContext.Default.SecretaryInstructionListResponse));
    }

    internal Task<object?> HandleSecretaryPauseInstruction(JsonElement p)
    {
        var chatId = GetString(p, "chatId") ?? "";
        // Pause and resume differ only in the value passed to SetPaused. The lambda captures
        // chatId, so the shared helper reads back the same record.
        return FlipStandingFlagAndRead(chatId, store => store.SetPaused(chatId, true));
    }

    internal Task<object?> HandleSecretaryResumeInstruction(JsonElement p)
    {
        var chatId = GetString(p, "chatId") ?? "";
        return FlipStandingFlagAndRead(chatId, store => store.SetPaused(chatId, false));
    }

    internal Task<object?> HandleSecretaryEnableInstruction(JsonElement p)
    {
        var chatId = GetString(p, "chatId") ?? "";
        // Enable and disable change a different flag from pause and resume, through SetEnabled.
        return FlipStandingFlagAndRead(chatId, store => store.SetEnabled(chatId, true));
    }

    internal Task<object?> HandleSecretaryDisableInstruction(JsonElement p)
    {
        var chatId = GetString(p, "chatId") ?? "";
        return FlipStandingFlagAndRead(chatId, store => store.SetEnabled(chatId, false));
    }

    // Shared pause/resume/enable/disable body: flip the persisted standing-instruction flag
    // and reply with the instruction's state read back from the store.
    private Task<object?> FlipStandingFlagAndRead(string chatId, Func<SecretaryStandingInstructionStore, bool> flip)
    {
        var store = RequireStandingInstructions();
        // The flip runs before the read-back, so the reply shows the record as it stands after the
        // change.
        var flipped = flip(store);
        // An instruction may never have been set for this chat: only surface an error when a
        // stored record exists but the flip did not apply.
        var instruction = store.Get(chatId);
        // Traced cases are as follows. If flip returns false and no record exists, the reply has
        // Set=false. If flip returns false and a record exists, an IOException is thrown. If flip
        // returns true, the reply carries the record read back.
        if (!flipped && instruction is not null)
            throw new System.IO.IOException("Standing-instruction flag change was not persisted.");
        return Task.FromResult<object?>(StandingInstructionElement(new SecretaryInstructionResponse
        {
            Set = instruction is not null,
            Instruction = instruction,
        }, SecretaryStandingInstructionJsonContext.Default.SecretaryInstructionResponse));
    }

    /// <summary>
    /// Caps a string at <paramref name="max"/> UTF-16 chars without leaving a dangling high
    /// surrogate at the cut.
    /// </summary>
    private static string? CapChars(string? s, int max)
    {
        // Null, or a string no longer than max, comes back unchanged.
        if (s is null || s.Length <= max)
            return s;
        var cut = max;
        // For example, with max 3 and a string whose index 2 holds a high surrogate, cut drops to
        // 2, so a surrogate pair is never split. With max 0 the result is empty.
        if (cut > 0 && char.IsHighSurrogate(s[cut - 1]))
            cut--;
        return s[..cut];
    }

    // ── thinking.event ───────────────────────────────────────────────────────────────────
    private async Task<object?> HandleThinkingEvent(JsonElement p)
    {
        // type is required and parsed case-insensitively. An unknown value throws, listing the
        // valid names.
        var typeStr = GetString(p, "type") ?? throw new ArgumentException("type (string) is required");
        if (!Enum.TryParse<ThinkingEventType>(typeStr, ignoreCase: true, out var eventType))
            throw new ArgumentException($"Invalid thinking event type: {typeStr}. Valid: {string.Join(", ", Enum.GetNames<ThinkingEventType>())}");

        // Hard per-field/array caps (memory-exhaustion guards) at the protocol edge.
        var caseId = CapChars(GetString(p, "caseId"), 100);
        var summary = CapChars(GetString(p, "summary"), 500) ?? ""; // required field: never null
        var variant = CapChars(GetString(p, "variant"), 200);
        // Type-guarded iteration: a non-string array entry is skipped.
        string[]? sources = null;
        // sources is read only when it is a JSON array. Strings longer than 200 chars are dropped
        // rather than shortened, and at most FeedbackReportDailyCap entries are kept.
        if (p.TryGetProperty("sources", out var srcProp) && srcProp.ValueKind == JsonValueKind.Array)
            sources = srcProp.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String)
                .Select(v => v.GetString())
                .Where(s => s is not null && s.Length <= 200)
                .Take(FeedbackReportDailyCap).ToArray()!;

        var evt = new ThinkingEvent { Type = eventType, CaseId = caseId, Summary = summary, Variant = variant, Sources = sources };

        // chatId is checked after the event is built, so an invalid type or field is reported
        // before a missing chat id.
        var chatId = GetString(p, "chatId") ?? throw new ArgumentException("chatId is required for thinking.event");
        var ui = _uiDispatcher;
        // The dispatcher path is taken only when a dispatcher exists and reports itself available.
        // Otherwise the handler falls through to the session runner.
        if (ui is not null && ui.IsAvailable)
        {
            // Serialize onto the UI thread: the session's collections are not thread-safe.
            await ui.InvokeAsync(() => ResolveSession(chatId).AddThinkingEvent(evt));
            return new { status = "ok", type = typeStr };
        }

        // On the fallback path, the runner gets the chat id and a callback that adds the event to
        // that chat's session.
        var runner = _contextWriteSessionRunner;
        if (runner is not null)
        {
            // A client-supplied chatId names an on-disk chat file.
            if (!Validation.ChatIdPattern.IsMatch(chatId))
                throw new ArgumentException($"Invalid chatId format: '{chatId}'");

            // The ChatIdPattern check above applies only on this runner path. The dispatcher path
            // hands chatId directly to ResolveSession.
            var runOutcome = runner(chatId, session =>
            {
                session.AddThinkingEvent(evt);
                return true;
            });
            // A null outcome means no live session took the callback. It is reported as an error
            // rather than a silent ok.
            if (runOutcome is null)
                throw new InvalidOperationException(
                    $"No live session for chat '{chatId}' on this node — thinking.event requires a live session; open or resume the chat first.");

            return new { status = "ok", type = typeStr };
        }

        // Reached when neither an available dispatcher nor a runner exists, so the event cannot be
        // delivered anywhere.
        throw new InvalidOperationException("Application dispatcher not available");
    }

    /// <summary>
    /// Projects one thinking event onto the pipe wire vocabulary.
    /// </summary>
    private static object ProjectThinkingEvent(ThinkingEvent e)
    {
        // The "o" round-trip format renders the timestamp as ISO 8601 with fractional seconds, so
        // clients can parse it back exactly.
        return new
        {
            type = e.Type.ToString(),
            caseId = e.CaseId,
            summary = e.Summary,
            variant = e.Variant,
            sources = e.Sources,
            timestamp = e.Timestamp.ToString("o")
        };
    }

    // ── projects.search ──────────────────────────────────────────────────────────────────
    internal Task<object?> HandleProjectsSearch(JsonElement p)
    {
        // Without a registry the reply is an empty array, returned before query is checked, so a
        // missing query raises no error in that case.
        var store = _projectRegistry;
        if (store is null)
            return Task.FromResult<object?>(Array.Empty<object>());

        var query = GetString(p, "query") ?? throw new ArgumentException("query is required");
        // Only the listed project fields are projected into the reply.
        var results = store.SearchProjects(query).Select(proj => new
        {
            proj.Name, proj.Path, proj.Description,
            proj.GitRemoteUrl, proj.TechStack, proj.LastOpened, proj.Notes,
        }).ToArray();
        return Task.FromResult<object?>(results);
    }

    // ── projects.set-home (assign a project's home machine) ─────────────────────────
    /// <summary>
    /// Sets a project's home machine: the given <c>machineId</c> (resolved against this
    /// machine's identity or the mesh machine list), or this machine when none is given.
    /// An existing assignment to another machine is only replaced with <c>force</c>.
    /// </summary>
    internal Task<object?> HandleProjectSetHome(JsonElement p)
    {
        // A missing, empty or whitespace-only projectPath is rejected.
        var projectPathField = GetString(p, "projectPath");
        if (string.IsNullOrWhiteSpace(projectPathField))
            throw new ArgumentException("projectPath is required and must not be blank");
        var projectPath = projectPathField;

        // The property pattern copies the registry field into a local, failing when it is null.
        if (_projectRegistry is not { } registry)
            throw new InvalidOperationException("project registry not available");

        var force = GetBool(p, "force", false);

        var meshCallCtxRead = _machineCallContext;
        // Identity is null when no mesh call context exists or the context cannot read this
        // machine's identity.
        var callerIdentity = meshCallCtxRead?.TryReadSelfIdentity();
        string? callerMachineId;
        string callerMachineName;
        var explicitMachineIdField = GetString(p, "machineId");
        if (!string.IsNullOrWhiteSpace(explicitMachineIdField))
        {
            callerMachineId = explicitMachineIdField;
            // An explicit id equal to this machine's id takes its name from the self identity. Any
            // other id must appear in the mesh machine list, compared ordinally.
            if (callerIdentity is { } self && string.Equals(self.MachineId, explicitMachineIdField, StringComparison.Ordinal))
                callerMachineName = self.Name;
            else
            {
                var selected = meshCallCtxRead?.Machines.FirstOrDefault(m => string.Equals(m.MachineId, explicitMachineIdField, StringComparison.Ordinal))
                    ?? null;
                // An unknown id yields a refusal reply with changed=false and a notice rather than
                // an exception.
                if (selected is null)
                    return Refuse("unknown machineId '" + SanitizePipeField(explicitMachineIdField) + "'");
                // The machine's Descriptor serves as the home name, empty when it is null.
                callerMachineName = selected.Descriptor ?? "";
            }
        }
        else if (callerIdentity is { } c)
        {
            callerMachineId = c.MachineId;
            callerMachineName = c.Name;
        }
        else
        {
            // With neither an explicit id nor an established identity, there is no machine to
            // assign, so the request is refused.
            return Refuse("this machine's identity is not established; assign with an explicit machineId or establish identity first");
        }

        // force is passed through, and the registry decides between assigning, leaving unchanged,
        // or refusing.
        var result = registry.SetHome(projectPath, callerMachineId, callerMachineName, force);

        switch (result.Outcome)
        {
            // Ok and Unchanged share one reply shape, and the changed field tells them apart.
            case SetHomeOutcome.Ok:
            case SetHomeOutcome.Unchanged:
                return Task.FromResult<object?>(new
                {
                    projectPath,
                    homeMachineId = SanitizePipeField(result.HomeMachineId),
                    homeMachineName = SanitizePipeField(result.HomeMachineName),
                    assignedAtUtc = result.AssignedAtUtc,
                    changed = result.Changed,
                });

            // Example: with an empty home name, home id m1 and no assignment time, reason reads
            // "project is already homed to m1 — pass force:true to reassign".
            case SetHomeOutcome.RefusedConflict:
                // The project is already homed to a different machine and force was not set.
                return Task.FromResult<object?>(new
                {
                    projectPath,
                    homeMachineId = SanitizePipeField(result.HomeMachineId),
                    homeMachineName = SanitizePipeField(result.HomeMachineName),
                    assignedAtUtc = result.AssignedAtUtc,
                    changed = false,
                    reason = "project is already homed to "
                             + (string.IsNullOrEmpty(result.HomeMachineName) ? SanitizePipeField(result.HomeMachineId) : SanitizePipeField(result.HomeMachineName))
                             + (result.AssignedAtUtc is { } a ? $" (assigned {a:yyyy-MM-dd})" : "")
                             + " — pass force:true to reassign",
                });

            // Any outcome besides the three above is answered as an unreadable registry, with
            // nothing written.
            default:
                return Refuse("the project registry is present but could not be read; not overwriting an intact-but-unreadable registry");
        }

        // A local function capturing projectPath, used for refusals both before and after SetHome.
        // It replies with changed=false and a notice rather than throwing.
        Task<object?> Refuse(string notice) => Task.FromResult<object?>(new
        {
            projectPath,
            changed = false,
            notice,
        });
    }

    // ── devkb.list ─────────────────────────────────────────────────────────────────────────────
    private Task<object?> HandleDevKbList(JsonElement p)
    {
        // With no dev KB service, the reply is an empty results list rather than an error.
        var store = _devKbService;
        if (store is null)
            return Task.FromResult<object?>(new { results = Array.Empty<object>() });

        // requiredOnly holds only when p is an object whose property is JSON true. A string "true"
        // or any other value counts as false.
        var requiredOnly = p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("requiredOnly", out var rq) && rq.ValueKind == JsonValueKind.True;
        var articles = requiredOnly ? store.GetRequiredArticles() : store.GetAllArticles();
        var results = articles
            .Select(a => new { a.Id, a.Title, a.Tags, a.WhenToRead, a.IsRequired })
            .ToArray();
        return Task.FromResult<object?>(new { results });
    }

    // ── devkb.read ─────────────────────────────────────────────────────────────────────────────
    private Task<object?> HandleDevKbRead(JsonElement p)
    {
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var article = _devKbService?.GetArticleById(id);
        // A missing service and a missing article both produce the same not-found error, since the
        // null-conditional call yields null.
        if (article is null)
            throw new InvalidOperationException($"Dev KB article '{id}' not found");

        // The read reply repeats the list fields and adds the article's ContentMd body.
        return Task.FromResult<object?>(new { article.Id, article.Title, article.Tags, article.WhenToRead, article.IsRequired, article.ContentMd });
    }
}

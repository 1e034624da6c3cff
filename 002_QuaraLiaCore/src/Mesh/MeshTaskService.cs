/*
 * Exposes the per-chat task spec as mesh commands once Register has wired its handlers to a
 * MeshRouter. Each handler pulls chatId and the optional fields from the JSON params and calls
 * TaskSpecService, mostly inside MapStoreException so that store errors come back as
 * INVALID_PARAMS. It then returns a small anonymous result object. The optional preamble callbacks
 * tie into the task lifecycle: creation appends a formatted preamble for the chat, and completing
 * or abandoning a task clears it.
 */
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using TaskStatus = QuaraLia.Core.Models.TaskStatus;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Mesh adapter for the per-chat task spec. Handlers translate params into
/// <see cref="TaskSpecService"/> calls and store-thrown exceptions into mesh
/// errors, returning structured results the extension formats for the model.
/// </summary>
public sealed class MeshTaskService : IDisposable
{
    private readonly TaskSpecService _taskSpec;
    /// <summary>
    /// Both callbacks are optional; when null, the preamble steps are skipped and the task commands
    /// still work. Their bool results are never read here.
    /// </summary>
    private readonly Func<string, string, bool>? _appendTaskPreamble;
    private readonly Func<string, bool>? _clearTaskPreamble;

    public MeshTaskService(TaskSpecService taskSpec,
                           Func<string, string, bool>? appendTaskPreamble = null,
                           Func<string, bool>? clearTaskPreamble = null)
    {
        _taskSpec = taskSpec ?? throw new ArgumentNullException(nameof(taskSpec));
        _appendTaskPreamble = appendTaskPreamble;
        _clearTaskPreamble = clearTaskPreamble;
    }

    public void Register(MeshRouter router)
    {
        router.Register("task.create", HandleCreate);
        router.Register("task.get", HandleGet);
        router.Register("task.update", HandleUpdate);
        router.Register("task.complete", HandleComplete);
        router.Register("task.abandon", HandleAbandon);
    }

    /// <summary>
    /// Only title is required; a missing or non-string title fails with INVALID_PARAMS before the
    /// store is touched.
    /// </summary>
    private Task<object?> HandleCreate(MeshCommandFrame command, MeshConnectionContext _)
    {
        var p = command.Params;
        var chatId = RequireChatId(p);
        var title = GetString(p, "title") ?? throw new MeshErrorException("INVALID_PARAMS", "title is required");
        var goal = GetString(p, "goal");

        // The initializer copies only the fields that are present as strings or arrays, so absent
        // fields keep whatever defaults CreateTask gives them.
        var task = MapStoreException(() => _taskSpec.CreateTask(chatId, title, goal, t =>
        {
            if (TryGetArray(p, "useCases", out var a)) t.UseCases = StringItems(a);
            if (TryGetArray(p, "acceptanceCriteria", out var a2)) t.AcceptanceCriteria = StringItems(a2);
            if (TryGetArray(p, "checklist", out var cl)) t.Checklist = StringItems(cl);
            var c = GetString(p, "contracts"); if (c is not null) t.Contracts = c;
            var s = GetString(p, "specifications"); if (s is not null) t.Specifications = s;
            var proto = GetString(p, "prototype"); if (proto is not null) t.Prototype = proto;
            var prop = GetString(p, "proposal"); if (prop is not null) t.Proposal = prop;
            var pl = GetString(p, "plan"); if (pl is not null) t.Plan = pl;
            var n = GetString(p, "notes"); if (n is not null) t.Notes = n;
        }));

        // Runs only after CreateTask returned, because a mapped exception leaves the method first.
        _appendTaskPreamble?.Invoke(chatId, TaskPreambleFormatter.Build(task));
        return Task.FromResult<object?>(new
        {
            taskId = task.Id,
            title = task.Title,
            status = task.Status.ToString().ToLowerInvariant(),
        });
    }

    private Task<object?> HandleGet(MeshCommandFrame command, MeshConnectionContext _)
    {
        var chatId = RequireChatId(command.Params);
        var task = _taskSpec.GetTask(chatId);
        return Task.FromResult<object?>(PipeApiServer.ProjectTaskGetResult(task));
    }

    private Task<object?> HandleUpdate(MeshCommandFrame command, MeshConnectionContext _)
    {
        var p = command.Params;
        var chatId = RequireChatId(p);

        MapStoreException(() =>
        {
            _taskSpec.UpdateTask(chatId, t =>
            {
                var title = GetString(p, "title"); if (title is not null) t.Title = title;
                var goal = GetString(p, "goal"); if (goal is not null) t.Goal = goal;
                var specs = GetString(p, "specifications"); if (specs is not null) t.Specifications = specs;
                var contracts = GetString(p, "contracts"); if (contracts is not null) t.Contracts = contracts;
                var proto = GetString(p, "prototype"); if (proto is not null) t.Prototype = proto;
                var prop = GetString(p, "proposal"); if (prop is not null) t.Proposal = prop;
                var pl = GetString(p, "plan"); if (pl is not null) t.Plan = pl;
                var n = GetString(p, "notes"); if (n is not null) t.Notes = n;
                if (TryGetArray(p, "useCases", out var ucs)) t.UseCases = StringItems(ucs);
                if (TryGetArray(p, "acceptanceCriteria", out var acs)) t.AcceptanceCriteria = StringItems(acs);
                // The checklist is assigned before checklistDone is parsed, so the Take below
                // trims against the new item count. If a new checklist arrives without
                // checklistDone, the done flags are reset to an empty list.
                bool clChanged = TryGetArray(p, "checklist", out var cl);
                if (clChanged) t.Checklist = StringItems(cl);
                // Non-boolean entries are dropped before truncation. For example, with checklist
                // ["a","b"] and checklistDone [true,"x",false,true], the result is [true,false].
                if (TryGetArray(p, "checklistDone", out var done))
                    t.ChecklistDone = done.EnumerateArray()
                        .Where(e => e.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        .Select(e => e.GetBoolean())
                        .Take(t.Checklist.Count)
                        .ToList();
                else if (clChanged)
                    t.ChecklistDone = new List<bool>();

                // toggle individual items by title: the model doesn't have to count positions
                if (TryGetArray(p, "checkChecklist", out var ck))
                {
                    // Titles match without regard to case. ChecklistDone is padded with false up
                    // to the matched index, so with three items, an empty done list and
                    // checkChecklist ["C"] matching the third item, it becomes [false,false,true].
                    var names = StringItems(ck).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < t.Checklist.Count; i++)
                        if (names.Contains(t.Checklist[i]))
                        {
                            while (t.ChecklistDone.Count <= i) t.ChecklistDone.Add(false);
                            t.ChecklistDone[i] = true;
                        }
                }
                // Unchecking only rewrites indices already inside ChecklistDone and never grows
                // the list.
                if (TryGetArray(p, "uncheckChecklist", out var unck))
                {
                    var names = StringItems(unck).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < t.Checklist.Count; i++)
                        if (names.Contains(t.Checklist[i]) && i < t.ChecklistDone.Count)
                            t.ChecklistDone[i] = false;
                }

                // A status string that doesn't parse as a TaskStatus is ignored, not rejected.
                // Done and Abandoned raise ArgumentException, which MapStoreException turns into
                // INVALID_PARAMS, so those transitions must go through their own commands.
                var status = GetString(p, "status");
                if (status is not null && Enum.TryParse<TaskStatus>(status, ignoreCase: true, out var s))
                {
                    if (s == TaskStatus.Done)
                        throw new ArgumentException("Use task.complete to mark a task as done");
                    if (s == TaskStatus.Abandoned)
                        throw new ArgumentException("Use task.abandon to abandon a task");
                    t.Status = s;
                }
            });

            // The dummy value exists only because MapStoreException takes a Func<T>.
            return 0;
        });

        // The task is read again after the update, so the response shows the stored state. The
        // checklist field reads done/total, for example "2/3" when two of three flags are true,
        // and null when the checklist is empty.
        var updated = _taskSpec.GetTask(chatId);
        return Task.FromResult<object?>(new
        {
            taskId = updated.Id,
            title = updated.Title,
            status = updated.Status.ToString().ToLowerInvariant(),
            checklist = updated.Checklist.Count > 0
                ? $"{updated.ChecklistDone.Count(d => d)}/{updated.Checklist.Count}"
                : null,
        });
    }

    private Task<object?> HandleComplete(MeshCommandFrame command, MeshConnectionContext _)
    {
        var chatId = RequireChatId(command.Params);
        // The preamble is cleared only when CompleteTask did not throw.
        MapStoreException(() => { _taskSpec.CompleteTask(chatId); return 0; });
        _clearTaskPreamble?.Invoke(chatId);
        return Task.FromResult<object?>(new { status = "done" });
    }

    private Task<object?> HandleAbandon(MeshCommandFrame command, MeshConnectionContext _)
    {
        var chatId = RequireChatId(command.Params);
        // Same order as completion: a failed abandon leaves the preamble in place.
        MapStoreException(() => { _taskSpec.AbandonTask(chatId); return 0; });
        _clearTaskPreamble?.Invoke(chatId);
        return Task.FromResult<object?>(new { status = "abandoned" });
    }

    /// <summary>
    /// An absent, non-string or empty chatId all give the same INVALID_PARAMS error.
    /// </summary>
    private static string RequireChatId(JsonElement? @params)
    {
        var chatId = GetString(@params, "chatId");
        if (string.IsNullOrEmpty(chatId))
        {
            throw new MeshErrorException("INVALID_PARAMS", "chatId is required");
        }

        return chatId;
    }

    /// <summary>
    /// Only ArgumentException and InvalidOperationException are translated; any other exception
    /// propagates unchanged to the caller of the handler.
    /// </summary>
    private static T MapStoreException<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (ArgumentException ex)
        {
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }
    }

    /// <summary>
    /// Returns null for null params, non-object params, a missing property or a non-string value,
    /// so JSON null or a number is handled the same as an omitted field.
    /// </summary>
    private static string? GetString(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }

        return null;
    }

    /// <summary>
    /// On false, array is default and must not be enumerated.
    /// </summary>
    private static bool TryGetArray(JsonElement? @params, string name, out JsonElement array)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Array)
        {
            array = value;
            return true;
        }

        array = default;
        return false;
    }

    /// <summary>
    /// Non-string elements are silently dropped, so [1,"x",null] yields ["x"].
    /// </summary>
    private static List<string> StringItems(JsonElement array) =>
        array.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!)
            .ToList();

    /// <summary>
    /// Dispose releases nothing; the TaskSpecService belongs to whoever passed it in.
    /// </summary>
    public void Dispose()
    {
        // nothing to release: the service only borrows the TaskSpecService
    }
}

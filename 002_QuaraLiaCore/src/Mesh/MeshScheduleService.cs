/*
 * Turns the schedule.create, schedule.list, schedule.update and schedule.cancel mesh commands into
 * calls on a shared ScheduleService, converting JSON params into typed values and mapping service
 * exceptions to INVALID_PARAMS errors. Register has to be called on a router before any of these
 * commands can reach the handlers. Each handler reads command.Params through the static helpers at
 * the end of the class. The lenient helpers turn absent or wrong-typed values into null, while the
 * strict helpers reject wrong types. List and update responses both go through Project, which asks
 * the service for each entry's wait status at a given instant, and create is gated on the
 * write-authority probe before any param is read.
 */
using System.Globalization;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// v1.3.72 — Mesh dispatcher for schedule.create/list/update/cancel.
/// v1.5.65: exposes deterministic wait-status projection on schedule.list.
/// v2.1.47: allowWriteTools per schedule, chatId/newChat target.
/// v2.1.48: alias for friendly human-readable labels.
/// v2.1.50: optional command working directory for script schedules.
/// v2.1.51: quiet-condition gating.
/// v2.1.52: limit-aware pause (WaitForLimitRecovery) + cross-schedule wait conditions.
/// </summary>
public sealed class MeshScheduleService : IDisposable
{
    /// <summary>
    /// The store that all four handlers delegate to; this class keeps no schedule state of its own.
    /// </summary>
    private readonly ScheduleService _svc;

    /// <summary>
    /// Probe deciding whether this host owns the pending-queue write authority.
    /// <c>schedule.create</c> is refused on a host without it.
    /// </summary>
    private readonly Func<bool> _writeAuthority;

    /// <summary>Returned verbatim for a refused <c>schedule.create</c>.</summary>
    public const string NonOwnerRefusal =
        "This host does not own the pending-queue write authority, so a scheduled message could never be delivered; schedule from the host that owns it.";

    /// <summary>
    /// Throws ArgumentNullException if any of the three arguments is null; only svc and
    /// writeAuthority are kept in fields.
    /// </summary>
    public MeshScheduleService(ScheduleService svc, Func<bool> writeAuthority, TeamCompletionNotifierService notifier)
    {
        _svc = svc ?? throw new ArgumentNullException(nameof(svc));
        // Kept as a delegate, so authority is evaluated again on every schedule.create rather than
        // fixed once at construction.
        _writeAuthority = writeAuthority ?? throw new ArgumentNullException(nameof(writeAuthority));
        if (notifier == null)
            throw new ArgumentNullException(nameof(notifier));
    }

    /// <summary>
    /// Until this runs, the router has no handler for any schedule command.
    /// </summary>
    public void Register(MeshRouter router)
    {
        router.Register("schedule.create", HandleCreate);
        router.Register("schedule.list", HandleList);
        router.Register("schedule.update", HandleUpdate);
        router.Register("schedule.cancel", HandleCancel);
    }

    private async Task<object> HandleCreate(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        // v2.1.62: refuse at a host that doesn't own pending-queue write authority,
        // BEFORE any param validation, so a schedule can never be created somewhere
        // that could never deliver it.
        if (!_writeAuthority())
            throw new MeshErrorException("METHOD_UNAVAILABLE", NonOwnerRefusal);

        // GetString yields null for a non-string value, so a numeric chatId gets the same
        // "required" error as an absent one.
        var chatId = GetString(command.Params, "chatId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "chatId is required");

        if (!Validation.ChatIdPattern.IsMatch(chatId))
            throw new MeshErrorException("INVALID_PARAMS", "Invalid chatId format");

        // Optional at this point; only a script schedule has a null prompt replaced below, and a
        // prompt schedule passes null on unchanged.
        var prompt = GetString(command.Params, "prompt");

        var modeStr = GetString(command.Params, "mode")
            ?? throw new MeshErrorException("INVALID_PARAMS", "mode is required");
        // ignoreCase is true, so "oneshot" and "ONESHOT" both parse.
        if (!Enum.TryParse<ScheduleMode>(modeStr, true, out var mode))
            throw new MeshErrorException("INVALID_PARAMS", $"Invalid mode '{modeStr}'. Must be 'oneShot' or 'recurring'");

        // Lenient reads: a string, a fraction or an out-of-range number becomes null here rather
        // than an error, and null is what CreateAsync receives.
        var delaySeconds = GetNullableInt(command.Params, "delaySeconds");
        var intervalSeconds = GetNullableInt(command.Params, "intervalSeconds");

        var targetStr = GetString(command.Params, "target")
            ?? throw new MeshErrorException("INVALID_PARAMS", "target is required");
        if (!Enum.TryParse<ScheduleTarget>(targetStr, true, out var target))
            throw new MeshErrorException("INVALID_PARAMS", $"Invalid target '{targetStr}'. Must be 'subchat', 'newChat', or 'chatId'");

        var targetChatId = GetString(command.Params, "targetChatId");
        // An empty targetChatId skips the format check and is passed through as-is.
        if (!string.IsNullOrEmpty(targetChatId) && !Validation.ChatIdPattern.IsMatch(targetChatId))
            throw new MeshErrorException("INVALID_PARAMS", "Invalid targetChatId format");

        // v2.1.47: allowWriteTools is strictly typed. Missing → default true.
        // Present-but-wrong-type → INVALID_PARAMS.
        var allowWriteTools = GetStrictBool(command.Params, "allowWriteTools", defaultValue: true, label: "allowWriteTools");

        var notes = GetString(command.Params, "notes");

        // v2.1.48: optional alias — strings only
        var alias = GetString(command.Params, "alias");

        // v2.1.49: optional kind ("prompt" or "script")
        var kindStr = GetString(command.Params, "kind");
        // Prompt is the default only when the param is absent; when it is present, TryParse
        // overwrites kind and a failed parse throws.
        var kind = ScheduleKind.Prompt;
        if (kindStr != null && !Enum.TryParse<ScheduleKind>(kindStr, true, out kind))
            throw new MeshErrorException("INVALID_PARAMS", $"Invalid kind '{kindStr}'. Must be 'prompt' or 'script'");

        // v2.1.49: script fields
        var command_ = GetString(command.Params, "command");
        // Read with the same lenient helpers as the other script fields, so a wrong type is
        // treated as absent.
        var commandWorkingDirectory = GetString(command.Params, "commandWorkingDirectory");
        var commandTimeoutSeconds = GetNullableInt(command.Params, "commandTimeoutSeconds");
        var onCompletionConditionStr = GetString(command.Params, "onCompletionCondition");
        // Never applies when onCompletionCondition is absent; a present but unknown value throws
        // instead of falling back.
        var onCompletionCondition = CompletionCondition.Never;
        if (onCompletionConditionStr != null && !Enum.TryParse<CompletionCondition>(onCompletionConditionStr, true, out onCompletionCondition))
            throw new MeshErrorException("INVALID_PARAMS", $"Invalid onCompletionCondition '{onCompletionConditionStr}'. Must be 'never', 'always', 'onNonZero', or 'onStdoutMatch'");
        var stdoutMatchPattern = GetString(command.Params, "stdoutMatchPattern");
        var onCompletionPrompt = GetString(command.Params, "onCompletionPrompt");
        var onCompletionTargetStr = GetString(command.Params, "onCompletionTarget");
        // SubChat is the completion target when onCompletionTarget is absent.
        var onCompletionTarget = ScheduleTarget.SubChat;
        if (onCompletionTargetStr != null && !Enum.TryParse<ScheduleTarget>(onCompletionTargetStr, true, out onCompletionTarget))
            throw new MeshErrorException("INVALID_PARAMS", $"Invalid onCompletionTarget '{onCompletionTargetStr}'. Must be 'subchat', 'newChat', or 'chatId'");

        // v2.1.49: prompt schedules need a prompt; script schedules default to empty prompt
        if (kind == ScheduleKind.Script && prompt == null)
            prompt = "";

        // v2.1.51: quiet-condition gating
        var quietProjectPath = GetString(command.Params, "quietProjectPath");
        // For example, a non-empty quietProjectPath with no quietSeconds gets 60, while
        // quietSeconds without a path is passed through untouched.
        var quietSeconds = GetNullableInt(command.Params, "quietSeconds");
        if (!string.IsNullOrEmpty(quietProjectPath) && quietSeconds == null)
            quietSeconds = 60;   // default grace period

        // v2.1.52: limit-aware pause and cross-schedule wait conditions
        var waitForLimitRecovery = GetStrictBool(command.Params, "waitForLimitRecovery", defaultValue: false, label: "waitForLimitRecovery");
        // Checked against the same pattern as chatId, but only when non-empty.
        var quietChatId = GetString(command.Params, "quietChatId");
        if (!string.IsNullOrEmpty(quietChatId) && !Validation.ChatIdPattern.IsMatch(quietChatId))
            throw new MeshErrorException("INVALID_PARAMS", "Invalid quietChatId format");

        // ArgumentException, which includes ArgumentNullException, and InvalidOperationException
        // from CreateAsync become INVALID_PARAMS carrying the service's message; any other
        // exception propagates unchanged.
        try
        {
            var entry = await _svc.CreateAsync(
                chatId, prompt, mode, delaySeconds, intervalSeconds,
                target, targetChatId, allowWriteTools, notes,
                kind, command_, commandWorkingDirectory, commandTimeoutSeconds,
                onCompletionCondition, stdoutMatchPattern, onCompletionPrompt, onCompletionTarget,
                alias,
                quietProjectPath, quietSeconds,
                waitForLimitRecovery, quietChatId);

            // Create returns a short summary rather than the full Project shape; timestamps use
            // the round-trip "o" format.
            return new
            {
                id = entry.Id,
                nextFireAt = entry.NextFireAt.ToString("o"),
                target = entry.Target.ToString(),
                mode = entry.Mode.ToString(),
                kind = entry.Kind.ToString(),
                alias = entry.Alias,
                waitForLimitRecovery = entry.WaitForLimitRecovery,
                quietChatId = entry.QuietChatId
            };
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
    /// Not async: the list call is synchronous and its result is wrapped in a completed task.
    /// </summary>
    private Task<object> HandleList(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        // v2.1.58: optional `createdByChatId` string filter. Absent/null => no filter.
        var createdByChatId = GetString(command.Params, "createdByChatId");
        // A non-string createdByChatId reads as null through GetString and therefore lists every
        // entry.
        var all = _svc.List(createdByChatId);
        // Captured once so that every entry's wait status is computed against the same instant.
        var now = DateTime.UtcNow;

        var result = all.Select(e => Project(e, now)).ToList();

        return Task.FromResult<object>(new { schedules = result });
    }

    private Task<object> HandleUpdate(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        // Unlike create, update and cancel do not consult the write-authority probe.
        var id = GetString(command.Params, "id")
            ?? throw new MeshErrorException("INVALID_PARAMS", "id is required");

        // v1.5.65: validate target/nextFireAt types up-front so wrong-type input
        // returns INVALID_PARAMS instead of being silently dropped by ScheduleService.Update.
        ScheduleTarget? target = null;
        // Absent or explicit JSON null leaves target unset; a number or other non-string value
        // fails with the given message.
        var targetStr = GetStrictNullableString(command.Params, "target", "target must be a string ('subchat', 'newChat', or 'chatId')");
        if (targetStr != null)
        {
            if (!Enum.TryParse<ScheduleTarget>(targetStr, true, out var parsedTarget))
                throw new MeshErrorException("INVALID_PARAMS", $"Invalid target '{targetStr}'. Must be 'subchat', 'newChat', or 'chatId'");
            target = parsedTarget;
        }

        DateTime? nextFireAt = null;
        var nextFireAtStr = GetStrictNullableString(command.Params, "nextFireAt", "nextFireAt must be an ISO-8601 UTC string");
        if (nextFireAtStr != null)
        {
            // RoundtripKind keeps the input's kind: a trailing Z gives a Utc value, an explicit
            // offset gives a value converted to local time, and no designator gives Unspecified.
            // The value is not converted to UTC before it reaches the service.
            if (!DateTime.TryParse(nextFireAtStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedFireAt))
                throw new MeshErrorException("INVALID_PARAMS", "Invalid nextFireAt — expected ISO-8601 UTC");
            nextFireAt = parsedFireAt;
        }

        // Mixed strictness: the string fields use lenient GetString, so a wrong type counts as
        // absent, while the int and bool fields use strict readers that throw. An absent param
        // always arrives here as null.
        var patch = new SchedulePatch(
            GetString(command.Params, "prompt"),
            GetString(command.Params, "notes"),
            GetString(command.Params, "alias"),
            nextFireAt,
            GetStrictNullableInt(command.Params, "intervalSeconds"),
            target,
            GetString(command.Params, "targetChatId"),
            GetString(command.Params, "command"),
            GetString(command.Params, "commandWorkingDirectory"),
            GetStrictNullableInt(command.Params, "commandTimeoutSeconds"),
            GetNullableStrictBool(command.Params, "allowWriteTools"),
            GetNullableStrictBool(command.Params, "enabled"));

        // Declared outside the try so the projection after the catch blocks can use it.
        ScheduleEntry updated;
        try
        {
            // An unknown id surfaces as KeyNotFoundException and is reported as INVALID_PARAMS
            // like any other input error.
            updated = _svc.Update(id, patch);
        }
        catch (KeyNotFoundException ex)
        {
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }
        catch (ArgumentException ex)
        {
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }

        // Returns the same shape as a schedule.list item, with wait status computed at this
        // moment.
        return Task.FromResult<object>(Project(updated, DateTime.UtcNow));
    }

    /// <summary>
    /// Projects a schedule entry plus its wait status into the wire
    /// shape for <c>schedule.list</c> and <c>schedule.update</c> responses. Shared between
    /// HandleList and HandleUpdate so both commands stay consistent.
    /// <para>
    /// v2.1.51: command truncated to 100 chars, stdout preview to 500 chars.
    /// </para>
    /// <para>
    /// v2.1.52: surfaces WaitingFor and ExpectedFireAtUtc fields.
    /// </para>
    /// </summary>
    private object Project(ScheduleEntry e, DateTime now)
    {
        // Wait status is computed against the caller's now, not a fresh clock read.
        var waitStatus = _svc.GetWaitStatus(e, now);

        // Truncation example: a 250-character command is returned as its first 100 characters. A
        // null command stays null, because the lifted comparison null > 100 is false.
        return new
        {
            id = e.Id,
            createdByChatId = e.CreatedByChatId,
            mode = e.Mode.ToString(),
            kind = e.Kind.ToString(),
            target = e.Target.ToString(),
            nextFireAt = e.NextFireAt.ToString("o"),
            status = e.Status.ToString(),
            firesTotal = e.FiresTotal,
            firesSkipped = e.FiresSkipped,
            lastFireAt = e.LastFireAt?.ToString("o"),
            boundChatId = e.BoundChatId,
            notes = e.Notes,
            alias = e.Alias,
            command = e.Command?.Length > 100 ? e.Command[..100] : e.Command,
            lastScriptExitCode = e.LastScriptExitCode,
            lastStdoutPreview = e.LastStdoutPreview?.Length > 500 ? e.LastStdoutPreview[..500] : e.LastStdoutPreview,
            onCompletionCondition = e.OnCompletionCondition.ToString(),
            // v2.1.51: quiet-condition fields
            quietProjectPath = e.QuietProjectPath,
            quietSeconds = e.QuietSeconds,
            // v2.1.52: limit-aware pause + cross-schedule wait conditions
            waitForLimitRecovery = e.WaitForLimitRecovery,
            quietChatId = e.QuietChatId,
            waitingFor = waitStatus.WaitingFor,
            expectedFireAtUtc = waitStatus.ExpectedFireAtUtc?.ToString("o")
        };
    }

    /// <summary>
    /// Cancelling does not read any param other than id.
    /// </summary>
    private Task<object> HandleCancel(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        var id = GetString(command.Params, "id")
            ?? throw new MeshErrorException("INVALID_PARAMS", "id is required");

        try
        {
            // The response status is the literal "cancelled" rather than a value read from the
            // returned entry.
            var entry = _svc.Cancel(id);
            return Task.FromResult<object>(new { id = entry.Id, status = "cancelled" });
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is mapped to INVALID_PARAMS here; other exceptions
            // from Cancel propagate unchanged.
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }
    }

    /// <summary>
    /// Lenient string reader: missing params, non-object params, a missing property, JSON null or
    /// any non-string kind all yield null.
    /// </summary>
    private static string? GetString(JsonElement? @params, string name)
    {
        return @params.HasValue && @params.Value.ValueKind == JsonValueKind.Object
            && @params.Value.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }

    /// <summary>
    /// TryGetInt32 fails for fractions such as 3.5 and for values beyond Int32 such as 3000000000,
    /// and both yield null instead of an error.
    /// </summary>
    private static int? GetNullableInt(JsonElement? @params, string name)
    {
        return @params.HasValue && @params.Value.ValueKind == JsonValueKind.Object
            && @params.Value.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Absent means defaultValue, but an explicit JSON null or the string "true" throws, since only
    /// the true and false kinds are accepted.
    /// </summary>
    private static bool GetStrictBool(JsonElement? @params, string name, bool defaultValue, string label)
    {
        if (!@params.HasValue || @params.Value.ValueKind != JsonValueKind.Object
            || !@params.Value.TryGetProperty(name, out var el))
            return defaultValue;

        if (el.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return el.ValueKind == JsonValueKind.True;

        throw new MeshErrorException("INVALID_PARAMS", $"{label} must be true or false");
    }

    /// <summary>
    /// Unlike GetString, this separates absent or null, which give null, from a wrong type, which
    /// throws with the caller's typeError message.
    /// </summary>
    private static string? GetStrictNullableString(JsonElement? @params, string name, string typeError)
    {
        if (!@params.HasValue || @params.Value.ValueKind != JsonValueKind.Object
            || !@params.Value.TryGetProperty(name, out var el))
            return null;

        if (el.ValueKind == JsonValueKind.Null)
            return null;

        if (el.ValueKind != JsonValueKind.String)
            throw new MeshErrorException("INVALID_PARAMS", typeError);

        return el.GetString();
    }

    /// <summary>
    /// Strict counterpart of GetNullableInt: 3.5 or "10" throws "intervalSeconds must be an
    /// integer" instead of becoming null.
    /// </summary>
    private static int? GetStrictNullableInt(JsonElement? @params, string name)
    {
        if (!@params.HasValue || @params.Value.ValueKind != JsonValueKind.Object
            || !@params.Value.TryGetProperty(name, out var el))
            return null;

        if (el.ValueKind == JsonValueKind.Null)
            return null;

        if (el.ValueKind != JsonValueKind.Number || !el.TryGetInt32(out var value))
            throw new MeshErrorException("INVALID_PARAMS", $"{name} must be an integer");

        return value;
    }

    /// <summary>
    /// Like GetStrictBool but without a default: absent or JSON null gives null, so update can tell
    /// "not provided" apart from false.
    /// </summary>
    private static bool? GetNullableStrictBool(JsonElement? @params, string name)
    {
        if (!@params.HasValue || @params.Value.ValueKind != JsonValueKind.Object
            || !@params.Value.TryGetProperty(name, out var el))
            return null;

        if (el.ValueKind == JsonValueKind.Null)
            return null;

        if (el.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return el.ValueKind == JsonValueKind.True;

        throw new MeshErrorException("INVALID_PARAMS", $"{name} must be true or false");
    }

    /// <summary>
    /// Holds nothing to release; the injected ScheduleService is not disposed here.
    /// </summary>
    public void Dispose() { }
}

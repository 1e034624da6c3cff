/*
 * Serves the pipe API's requests for thinking events, the SSH server list, schedules, aliases and
 * chat lookup by alias. Each handler reads its fields from the params JsonElement through
 * GetString, GetNullableInt or GetInt, validates them, calls one of the class's service fields and
 * returns an anonymous object for the caller to serialize. Work that touches chat sessions runs
 * inside _uiDispatcher.InvokeAsync. Most handlers throw InvalidOperationException when their
 * service is absent and ArgumentException on bad input, while lookups that find nothing return a
 * status string instead. Synchronous handlers wrap their result in Task.FromResult to keep the
 * shared async signature.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable {
    // ── thinking.* handlers ──────────────────────────────────────────────────

    private async Task<object?> HandleThinkingGetEvents(JsonElement p) {
        // GetString gives null both when chatId is absent and when it is not a JSON string, so
        // both cases end here with the same ArgumentException.
        var chatId = GetString(p, "chatId") ?? throw new ArgumentException("chatId is required for thinking.getEvents");
        // The field is copied to a local so that the availability check and the InvokeAsync call
        // use the same instance.
        var dispatcher = _uiDispatcher;
        if (dispatcher == null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // The session is resolved and its messages are read inside the dispatched delegate.
        // ResolveSession throws for an empty, malformed or unknown chatId.
        var events = await dispatcher.InvokeAsync(() => {
            var session = ResolveSession(chatId);
            var evts = new List<object>();
            foreach (var msg in session.Messages) {
                // Only messages flagged with thinking events contribute. Their events are
                // flattened into a single list in message order, then in event order within each
                // message.
                if (msg.HasThinkingEvents) {
                    foreach (var e in msg.ThinkingEvents) {
                        // The type enum is sent by name, and the timestamp uses the "o" round-trip
                        // format so that clients can parse it exactly.
                        evts.Add(new {
                            type = e.Type.ToString(),
                            caseId = e.CaseId,
                            summary = e.Summary,
                            variant = e.Variant,
                            sources = e.Sources,
                            timestamp = e.Timestamp.ToString("o"),
                        });
                    }
                }
            }
            // The array is built inside the delegate so that all reads of session data finish
            // there, before control returns to the pipe thread.
            return evts.ToArray();
        });

        // count is the array length, so it is 0 for a chat with no thinking events rather than an
        // error.
        return new { events, count = events.Length };
    }

    // ── projects.* handlers ──────────────────────────────────────────────────

    // ── ssh.* handler ────────────────────────────────────────────────────────

    private async Task<object?> HandleSshList(JsonElement p) {
        // When settings are missing, the response has the same keys with empty values, but it
        // carries no connectionsUnavailable flag.
        var settings = _settings;
        if (settings == null) {
            return new {
                sshKeyPath = (string?)null,
                legacyServers = Array.Empty<object?>(),
                connections = Array.Empty<object?>()
            };
        }

        // Legacy servers from settings
        var legacyServers = (settings.Servers ?? []).Select(s => new {
            type = "legacy",
            name = SanitizePipeField(s.Name),
            host = SanitizePipeField(s.Host),
            port = s.Port,
            user = SanitizePipeField(s.User),
            description = SanitizePipeField(s.Description ?? ""),
            projects = s.Projects,
        }).ToArray();

        // New SSH connections — pure C#, no UI thread needed
        object? connections = null;
        // This flag separates "lookup failed" from "no connections configured"; both send an empty
        // connections array.
        bool connectionsUnavailable = false;
        try {
            // When no SSH client is set, connections stays null and the flag stays false, so the
            // client sees an empty list with nothing marked unavailable.
            var sshClient = _sshClient;
            if (sshClient != null) {
                var conns = await sshClient.GetConnectionsAsync();
                var keys  = await sshClient.GetKeysAsync();
                // DistinctBy runs before ToDictionary because a repeated key Id would make
                // ToDictionary throw; the first key seen for each Id supplies the name.
                var keyNames = keys
                    .DistinctBy(k => k.Id)
                    .ToDictionary(k => k.Id, k => k.Name);

                // authMethod is the enum name in lower case, e.g. Key becomes "key". sshKeyName is
                // filled only for key authentication with a non-empty key id that matches a known
                // key; a password connection, or a key id missing from the list, gives null.
                connections = conns.Select(c => new {
                    type = "connection",
                    name = SanitizePipeField(c.Name),
                    host = SanitizePipeField(c.Host),
                    port = c.Port,
                    username = SanitizePipeField(c.Username),
                    authMethod = c.AuthMethod.ToString().ToLowerInvariant(),
                    sshKeyName = c.AuthMethod == SshAuthMethod.Key
                        && !string.IsNullOrEmpty(c.SshKeyId)
                        && keyNames.TryGetValue(c.SshKeyId, out var kn)
                            ? SanitizePipeField(kn)
                            : (string?)null,
                    needsCredentialSetup = c.NeedsCredentialSetup,
                }).ToArray();
            }
        } catch (TimeoutException) {
            // A timeout is logged apart from other failures; in both cases the legacy servers are
            // still returned.
            connectionsUnavailable = true;
            CoreDiagnostics.Log("PIPE_SSH", "UI thread timeout — connections unavailable");
        } catch (Exception ex) {
            // Any other failure is logged with its message only; the flag is set so that clients
            // can tell the list is incomplete.
            connectionsUnavailable = true;
            CoreDiagnostics.Log("PIPE_SSH", $"Failed to get SSH connections: {ex.Message}");
        }

        // A null connections value, from a missing client or a caught failure, is sent as an empty
        // array.
        return new {
            sshKeyPath = settings.SshKeyPath,
            legacyServers,
            connections = connections ?? Array.Empty<object?>(),
            connectionsUnavailable,
        };
    }

    // ── devkb.* handlers ─────────────────────────────────────────────────────

    // ── schedule.* handlers ──────────────────────────────────────────────────

    private async Task<object?> HandleScheduleCreate(JsonElement p) {
        // The service is checked first, so a missing service is reported before any input error.
        var svc = _scheduleService ?? throw new InvalidOperationException("ScheduleService not available");
        var chatId = GetString(p, "chatId") ?? throw new ArgumentException("chatId is required");
        // chatId must match the shared ChatIdPattern before any other field is read.
        if (!QuaraLia.Core.Infrastructure.Validation.ChatIdPattern.IsMatch(chatId))
            throw new ArgumentException("Invalid chatId format");

        var prompt = GetString(p, "prompt"); // nullable — scripts can have no prompt

        var modeStr = GetString(p, "mode") ?? throw new ArgumentException("mode is required");
        // Parsing ignores case, so "ONESHOT" and "oneShot" both parse.
        if (!Enum.TryParse(modeStr, true, out ScheduleMode mode))
            throw new ArgumentException($"Invalid mode '{modeStr}'. Must be 'oneShot' or 'recurring'");

        // Both values stay null when they are absent; a fraction such as 1.5 or a number beyond
        // Int32 range also gives null. The meaning of each null for each mode is left to
        // CreateAsync.
        var delaySeconds = GetNullableInt(p, "delaySeconds");
        var intervalSeconds = GetNullableInt(p, "intervalSeconds");

        // Target (SubChat | NewChat | ChatId)
        var targetStr = GetString(p, "target") ?? throw new ArgumentException("target is required");
        // The target parses the same way, ignoring case.
        if (!Enum.TryParse<ScheduleTarget>(targetStr, true, out var schedTarget))
            throw new ArgumentException($"Invalid target '{targetStr}'. Must be 'subchat', 'newChat', or 'chatId'");
        // targetChatId is optional, and its format is checked only when it is non-empty. It is not
        // cross-checked against the chosen target here.
        var targetChatId = GetString(p, "targetChatId");
        // Validate targetChatId format for chatId target
        if (!string.IsNullOrEmpty(targetChatId) && !QuaraLia.Core.Infrastructure.Validation.ChatIdPattern.IsMatch(targetChatId))
            throw new ArgumentException("Invalid targetChatId format");

        // allowWriteTools defaults to true when absent. A present value must be a JSON boolean:
        // the string "false" or null is rejected rather than being read as false.
        var allowWriteTools = true;
        if (p.TryGetProperty("allowWriteTools", out var writeToolsProp)) {
            if (writeToolsProp.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new ArgumentException("allowWriteTools must be true or false");
            allowWriteTools = writeToolsProp.ValueKind == JsonValueKind.True;
        }
        var notes = GetString(p, "notes");

        // Optional script + alias params
        var alias = GetString(p, "alias");
        // kind defaults to Prompt, and the parsed value replaces the default only when the "kind"
        // field is present.
        var kindStr = GetString(p, "kind");
        var kind = ScheduleKind.Prompt;
        if (kindStr is not null && !Enum.TryParse(kindStr, true, out kind))
            throw new ArgumentException($"Invalid kind '{kindStr}'. Must be 'prompt' or 'script'");
        var command = GetString(p, "command");
        var commandWorkingDirectory = GetString(p, "commandWorkingDirectory");
        var commandTimeoutSeconds = GetNullableInt(p, "commandTimeoutSeconds");
        var onCompletionConditionStr = GetString(p, "onCompletionCondition");
        // The completion condition defaults to Never and the completion target to SubChat when
        // their fields are absent; both parse ignoring case.
        var onCompletionCondition = CompletionCondition.Never;
        if (onCompletionConditionStr is not null &&
            !Enum.TryParse(onCompletionConditionStr, true, out onCompletionCondition))
            throw new ArgumentException($"Invalid onCompletionCondition '{onCompletionConditionStr}'. Must be 'never', 'always', 'onNonZero', or 'onStdoutMatch'");
        var stdoutMatchPattern = GetString(p, "stdoutMatchPattern");
        var onCompletionPrompt = GetString(p, "onCompletionPrompt");
        var onCompletionTargetStr = GetString(p, "onCompletionTarget");
        var onCompletionTarget = ScheduleTarget.SubChat;
        if (onCompletionTargetStr is not null &&
            !Enum.TryParse(onCompletionTargetStr, true, out onCompletionTarget))
            throw new ArgumentException($"Invalid onCompletionTarget '{onCompletionTargetStr}'. Must be 'subchat', 'newChat', or 'chatId'");
        // Script-specific defaults
        if (kind == ScheduleKind.Script && prompt == null)
            prompt = ""; // scripts can have empty prompt

        // The arguments are positional, so their order must match CreateAsync's parameter list
        // exactly.
        var entry = await svc.CreateAsync(chatId, prompt!, mode, delaySeconds, intervalSeconds,
            schedTarget, targetChatId, allowWriteTools, notes,
            kind, command, commandWorkingDirectory, commandTimeoutSeconds,
            onCompletionCondition, stdoutMatchPattern, onCompletionPrompt, onCompletionTarget, alias);

        var finalEntry = entry;

        // The chat notice is best effort. When the dispatcher is unavailable, the schedule is
        // still created and returned, just with no notice.
        var dispatcher = _uiDispatcher;
        if (dispatcher != null && dispatcher.IsAvailable) {
            await dispatcher.InvokeAsync(() => {
                // A null session lookup or an unknown chat also skips the notice without any
                // error.
                var session = _sessionLookup?.Invoke(chatId);
                if (session != null) {
                    // The notice shows local time as "HH:mm:ss dd.MM", e.g. 14:05:09 03.07, while
                    // the response below keeps the round-trip "o" form.
                    var fireTime = finalEntry.NextFireAt.ToLocalTime().ToString("HH:mm:ss dd.MM");
                    // Ids longer than 8 characters are cut to their first 8 for display; shorter
                    // ids are shown whole.
                    var shortId = finalEntry.Id.Length > 8 ? finalEntry.Id[..8] : finalEntry.Id;
                    session.AppendSystemNotification($"🕒 Scheduled: fire at {fireTime} | id: {shortId}");
                }
            });
        }

        return new {
            id = finalEntry.Id,
            nextFireAt = finalEntry.NextFireAt.ToString("o"),
            target = finalEntry.Target.ToString(),
            mode = finalEntry.Mode.ToString(),
            kind = finalEntry.Kind.ToString(),
            alias = finalEntry.Alias,
        };
    }

    /// <summary>
    /// createdByChatId is passed through as given, and is null when absent. The Select is lazy, so
    /// the entries are projected when the result is serialized.
    /// </summary>
    private Task<object?> HandleScheduleList(JsonElement p) {
        var svc = _scheduleService ?? throw new InvalidOperationException("ScheduleService not available");
        var createdByChatId = GetString(p, "createdByChatId");
        // command is cut to 100 characters and lastStdoutPreview to 500, to keep list responses
        // small; a null lastFireAt stays null.
        var entries = svc.List(createdByChatId).Select(e => new {
            id = e.Id,
            createdByChatId = e.CreatedByChatId,
            mode = e.Mode.ToString(),
            kind = e.Kind.ToString(),
            target = e.Target.ToString(),
            nextFireAt = e.NextFireAt.ToString("o"),
            status = e.Status.ToString(),
            firesTotal = e.FiresTotal,
            firesSkipped = e.FiresSkipped,
            lastFireAt = e.LastFireAt.HasValue ? e.LastFireAt.Value.ToString("o") : null,
            boundChatId = e.BoundChatId,
            notes = e.Notes,
            alias = e.Alias,
            command = e.Command is { Length: > 100 } cmd ? cmd[..100] : e.Command,
            lastScriptExitCode = e.LastScriptExitCode,
            lastStdoutPreview = e.LastStdoutPreview is { Length: > 500 } preview ? preview[..500] : e.LastStdoutPreview,
            onCompletionCondition = e.OnCompletionCondition.ToString(),
        });
        return Task.FromResult<object?>(new {
            entries
        });
    }

    /// <summary>
    /// Cancel is called without a null check on its result. The "cancelled" status is a fixed
    /// string, not read back from the entry.
    /// </summary>
    private Task<object?> HandleScheduleCancel(JsonElement p) {
        var svc = _scheduleService ?? throw new InvalidOperationException("ScheduleService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var entry = svc.Cancel(id);
        return Task.FromResult<object?>(new {
            id = entry.Id,
            status = "cancelled"
        });
    }

    // ── alias handlers ───────────────────────────────────────────────────────

    private Task<object?> HandleAliasAssign(JsonElement p) {
        // Every alias handler requires the alias registry and throws when it is absent.
        var reg = _aliasRegistry ?? throw new InvalidOperationException("AliasRegistryService not available");
        var alias = GetString(p, "alias") ?? throw new ArgumentException("alias is required");
        var kindStr = GetString(p, "kind") ?? throw new ArgumentException("kind is required");
        // The kind parses ignoring case and has no default; it is required here.
        if (!Enum.TryParse<AliasKind>(kindStr, true, out var kind))
            throw new ArgumentException($"Invalid kind '{kindStr}'. Must be 'schedule', 'chat', or 'subchat'");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        // id must be present as a string and must not be only whitespace, so "   " is rejected.
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("id cannot be empty");
        reg.Assign(alias, kind, id);
        // The alias is echoed in lower case, while Assign receives the alias as the caller sent
        // it.
        return Task.FromResult<object?>(new { alias = alias.ToLowerInvariant(), kind = kind.ToString(), id });
    }

    /// <summary>
    /// An unknown alias is returned as a "not-found" status rather than as an exception.
    /// </summary>
    private Task<object?> HandleAliasResolve(JsonElement p) {
        var reg = _aliasRegistry ?? throw new InvalidOperationException("AliasRegistryService not available");
        var alias = GetString(p, "alias") ?? throw new ArgumentException("alias is required");
        var record = reg.Resolve(alias);
        if (record is null)
            return Task.FromResult<object?>(new { status = "not-found" });
        return Task.FromResult<object?>(new {
            alias = record.Alias,
            kind = record.Kind.ToString(),
            id = record.Id,
            createdAt = record.CreatedAt.ToString("o"),
        });
    }

    /// <summary>
    /// kindFilter stays null when "kind" is absent, and List receives that null. A present but
    /// unknown kind throws.
    /// </summary>
    private Task<object?> HandleAliasList(JsonElement p) {
        var reg = _aliasRegistry ?? throw new InvalidOperationException("AliasRegistryService not available");
        AliasKind? kindFilter = null;
        var kindStr = GetString(p, "kind");
        if (kindStr is not null) {
            if (!Enum.TryParse<AliasKind>(kindStr, true, out var parsed))
                throw new ArgumentException($"Invalid kind '{kindStr}'. Must be 'schedule', 'chat', or 'subchat'");
            kindFilter = parsed;
        }
        // The projection is lazy and runs when the response is serialized.
        return Task.FromResult<object?>(new {
            aliases = reg.List(kindFilter).Select(r => new {
                alias = r.Alias,
                kind = r.Kind.ToString(),
                id = r.Id,
                createdAt = r.CreatedAt.ToString("o"),
            }),
        });
    }

    /// <summary>
    /// removed is the registry's boolean result, returned unchanged.
    /// </summary>
    private Task<object?> HandleAliasRemove(JsonElement p) {
        var reg = _aliasRegistry ?? throw new InvalidOperationException("AliasRegistryService not available");
        var alias = GetString(p, "alias") ?? throw new ArgumentException("alias is required");
        var removed = reg.Remove(alias);
        return Task.FromResult<object?>(new { removed });
    }

    // ── chat discovery handlers ──────────────────────────────────────────────

    private Task<object?> HandleChatFind(JsonElement p) {
        // The alias is turned into a chat id in one of two ways: a Chat alias gives its id
        // directly, and a Schedule alias gives the bound chat of that schedule.
        var reg = _aliasRegistry ?? throw new InvalidOperationException("AliasRegistryService not available");
        var alias = GetString(p, "alias") ?? throw new ArgumentException("alias is required");
        var record = reg.Resolve(alias);
        if (record is null) return Task.FromResult<object?>(new { status = "not-found" });

        if (record.Kind == AliasKind.Chat)
            return Task.FromResult<object?>(new { chatId = record.Id });

        if (record.Kind == AliasKind.Schedule) {
            var svc = _scheduleService;
            if (svc is null) return Task.FromResult<object?>(new { status = "service-unavailable" });
            // The schedule is found by a linear scan over the unfiltered list, comparing ids
            // exactly.
            var entry = svc.List(null).FirstOrDefault(e => e.Id == record.Id);
            if (entry is null) return Task.FromResult<object?>(new { status = "schedule-not-found" });
            // For NewChat schedule, BoundChatId is set after first fire
            if (!string.IsNullOrEmpty(entry.BoundChatId))
                return Task.FromResult<object?>(new { chatId = entry.BoundChatId });
            // A schedule that exists but has no bound chat yet gives "not-yet-bound" rather than
            // an error.
            return Task.FromResult<object?>(new { status = "not-yet-bound" });
        }

        // Any other kind, such as SubChat, gives "wrong-kind" along with the actual kind.
        return Task.FromResult<object?>(new { status = "wrong-kind", kind = record.Kind.ToString() });
    }

    /// <summary>
    /// This mirrors HandleChatFind for sub-chats: a SubChat alias's id is returned as messageId,
    /// and any other kind gives "wrong-kind".
    /// </summary>
    private Task<object?> HandleSubChatFind(JsonElement p) {
        var reg = _aliasRegistry ?? throw new InvalidOperationException("AliasRegistryService not available");
        var alias = GetString(p, "alias") ?? throw new ArgumentException("alias is required");
        var record = reg.Resolve(alias);
        if (record is not null && record.Kind == AliasKind.SubChat)
            return Task.FromResult<object?>(new { messageId = record.Id });
        if (record is not null)
            return Task.FromResult<object?>(new { status = "wrong-kind", kind = record.Kind.ToString() });
        return Task.FromResult<object?>(new { status = "not-found" });
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    /// <summary>Resolve the ChatSession for a params object using chatId.</summary>
    private IChatSession ResolveSession(JsonElement p) {
        // A missing or non-string chatId becomes null, which the overload below rejects.
        var chatId = GetString(p, "chatId");
        return ResolveSession(chatId);
    }

    /// <summary>Resolve the ChatSession for a given chatId (required, no fallback).</summary>
    private IChatSession ResolveSession(string? chatId) {
        // The checks run in order, so an empty id is reported before a missing lookup, and a bad
        // format before a lookup call. Only a well-formed id reaches the lookup delegate.
        if (string.IsNullOrEmpty(chatId))
            throw new ArgumentException("chatId is required — cannot resolve session without it");

        var lookup = _sessionLookup;
        if (lookup is null)
            throw new InvalidOperationException("Session lookup not configured — cannot resolve chatId");

        if (!QuaraLia.Core.Infrastructure.Validation.ChatIdPattern.IsMatch(chatId))
            throw new ArgumentException($"Invalid chatId format: '{chatId}'");

        var session = lookup(chatId);
        // A lookup that returns null is reported as "not found" with the chatId in the message.
        return session ?? throw new InvalidOperationException($"Chat session '{chatId}' not found");
    }

    /// <summary>
    /// Sanitize values sent over the pipe.
    /// Delegates to shared <see cref="QuaraLia.Core.Infrastructure.PreambleSanitizer"/>.
    /// </summary>
    private static string SanitizePipeField(string value) =>
        QuaraLia.Core.Infrastructure.PreambleSanitizer.SanitizeStrict(value);

    /// <summary>
    /// A null or undefined params element gives null for every field. A present property that is
    /// not a string is treated the same as an absent one.
    /// </summary>
    private static string? GetString(JsonElement p, string name) {
        if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        return p.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }

    /// <summary>
    /// Only numbers that fit in Int32 give a value; a fraction or an out-of-range number gives
    /// null.
    /// </summary>
    private static int? GetNullableInt(JsonElement p, string name) {
        if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        return p.TryGetProperty(name, out var prop) && prop.TryGetInt32(out var val)
            ? val
            : null;
    }

    /// <summary>
    /// GetInt reads like GetNullableInt but falls back to defaultValue, 0 unless given, where
    /// GetNullableInt gives null.
    /// </summary>
    private static int GetInt(JsonElement p, string name, int defaultValue = 0) {
        if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return defaultValue;
        return p.TryGetProperty(name, out var prop) && prop.TryGetInt32(out var val)
            ? val
            : defaultValue;
    }

    /// <summary>
    /// The params are ignored; the notifier's pending items are returned as they are.
    /// </summary>
    private Task<object?> HandleNotificationsPendingList(JsonElement _) {
        var notifier = _teamNotifier ?? throw new InvalidOperationException("TeamCompletionNotifierService not available");
        return Task.FromResult<object?>(notifier.GetPendingItems());
    }

}

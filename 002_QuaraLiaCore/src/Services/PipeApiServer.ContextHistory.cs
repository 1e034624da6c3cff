using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Named Pipe API server for MCP integration.
/// Exposes a JSON-RPC interface so external tools can control a running QuaraLia node.
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    internal async Task<object> HandleSettingsSet(JsonElement p)
    {
        var settings = _settings
            ?? throw new InvalidOperationException("Settings not available");
        var svc = _settingsService
            ?? throw new InvalidOperationException("SettingsService not available");

        var key = GetString(p, "key")
            ?? throw new ArgumentException("key is required");

        // TryGetProperty throws on an undefined or null element, so those cases are rejected
        // before it is called.
        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null || !p.TryGetProperty("value", out var valueEl))
        {
            throw new ArgumentException("value is required");
        }

        // The UI dispatcher is required outside daemon mode.
        var dispatcher = _uiDispatcher;
        // Daemon mode is recognised by a wired working-directory lookup, and in that mode no
        // dispatcher is needed.
        var isDaemon = _daemonWorkingDirectoryLookup != null;
        if (!isDaemon && (dispatcher == null || !dispatcher.IsAvailable))
        {
            throw new InvalidOperationException("Application dispatcher not available");
        }

        // ReviewerEnabled/TesterEnabled are per-tab toggles living on the active chat session,
        // not AppSettings flags.
        if (key is "ReviewerEnabled" or "TesterEnabled")
        {
            // The value's type is checked before the daemon check, so a wrongly typed value is
            // reported as such even on a daemon host.
            if (valueEl.ValueKind != JsonValueKind.True && valueEl.ValueKind != JsonValueKind.False)
            {
                throw new ArgumentException($"Setting '{key}' requires a JSON boolean value (true/false), got {valueEl.ValueKind}");
            }
            var toggle = valueEl.ValueKind == JsonValueKind.True;
            // Daemon mode has no chat tab to attach the toggle to.
            if (isDaemon)
            {
                throw new InvalidOperationException(
                    $"Setting '{key}' is a per-tab toggle that lives on the active chat tab and cannot be set on this host, which has no chat tab. "
                    + "It is settable only in the desktop app with an active chat tab.");
            }
            // Apply on the UI thread to the tab host's active chat session.
            await dispatcher!.InvokeAsync(() =>
            {
                var host = _tabHostProvider?.Invoke();
                var s = host?.ActiveChatSession
                    ?? throw new InvalidOperationException("No active chat session");
                if (key == "ReviewerEnabled")
                {
                    s.UseReviewer = toggle;
                }
                else
                {
                    // Turning the tester on requires the reviewer to be on already.
                    if (toggle && !s.UseReviewer)
                        throw new ArgumentException("TesterEnabled requires ReviewerEnabled to be true");
                    s.UseTester = toggle;
                }
            });
            return new { key, changed = true };
        }

        // Registry-driven dispatch: every settable setting has a descriptor with a setter
        // and an optional validator.
        if (!SettingsRegistry.ByKey.TryGetValue(key, out var descriptor))
        {
            throw new ArgumentException($"Unknown setting key: {key}. Use settings.list to enumerate available settings.");
        }

        // A descriptor needs both Settable and a Setter; if either is missing, the request is
        // rejected with DenySetMessage.
        if (!descriptor.Settable || descriptor.Setter == null)
        {
            throw new ArgumentException(DenySetMessage(key, descriptor));
        }

        // Coerce raw JSON value into the property's CLR type.
        var value = CoerceSetValue(key, descriptor, valueEl);

        // Validate before mutating so callers get a clean rejection.
        var validationError = descriptor.Validator?.Invoke(value);
        // The validator returns null when the value is accepted and an error message otherwise.
        // Nothing has been mutated at this point.
        if (validationError != null)
        {
            throw new ArgumentException(validationError);
        }

        if (isDaemon)
        {
            // Daemon: no UI dispatcher, apply the setter and persist directly.
            descriptor.Setter(settings, value);
            // In daemon mode the setter and Save run on the calling thread.
            svc.Save(settings);
        }
        else
        {
            // Desktop app: setter and Save both run on the UI thread.
            await dispatcher!.InvokeAsync(() =>
            {
                // Setter and Save run in one dispatch, so the saved settings include this change.
                descriptor.Setter(settings, value);
                svc.Save(settings);
            });
        }

        return new { key, changed = true };
    }

    /// <summary>
    /// Descriptive reject message for settings that cannot be set via settings.set.
    /// Each message names where the setting can be changed instead.
    /// </summary>
    private static string DenySetMessage(string key, SettingDescriptor descriptor)
    {
        // The three named keys get fixed messages. Any other key uses the descriptor's DenyReason,
        // or "not settable" when that is null.
        return key switch
        {
            "WorkingDirectory" =>
                "WorkingDirectory cannot be changed via settings.set — it only affects the default startup directory, not the active tab. Use settings.get to read the current value.",
            "CloudSyncEnabled" =>
                "CloudSyncEnabled can only be changed via the Settings UI",
            "RemoteAccessEnabled" =>
                "RemoteAccessEnabled can only be changed via the Settings UI",
            _ =>
                $"Setting '{key}' cannot be changed via settings.set ({descriptor.DenyReason ?? "not settable"}). "
                + "Use settings.list to see the full settings surface.",
        };
    }

    /// <summary>
    /// JSON-to-CLR coercion for settings.set, dispatched by ClrTypeName. Enum coercion runs a
    /// case-insensitive lookup against the enum's declared member names so
    /// "Standalone" / "standalone" parse to the same member.
    /// Type mismatches throw ArgumentException with the expected type — no silent
    /// coercion (e.g. "1" is never accepted as a number).
    /// </summary>
    private static object CoerceSetValue(string key, SettingDescriptor descriptor, JsonElement raw)
    {
        switch (descriptor.ClrTypeName)
        {
            case "bool":
                if (raw.ValueKind != JsonValueKind.True && raw.ValueKind != JsonValueKind.False)
                {
                    throw new ArgumentException($"Setting '{key}' requires a JSON boolean value (true/false), got {raw.ValueKind}");
                }
                return raw.ValueKind == JsonValueKind.True;

            case "int":
                // TryGetInt32 rejects fractional numbers such as 1.5 and values outside the int
                // range. The message still reports Number as the kind.
                if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetInt32(out var intVal))
                {
                    throw new ArgumentException($"Setting '{key}' requires a JSON integer value, got {raw.ValueKind}");
                }
                return intVal;

            case "double":
                // Integral JSON numbers are accepted here as well, since only the JSON kind is
                // checked.
                if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetDouble(out var dblVal))
                {
                    throw new ArgumentException($"Setting '{key}' requires a JSON number value, got {raw.ValueKind}");
                }
                return dblVal;

            case "string":
                if (raw.ValueKind != JsonValueKind.String)
                {
                    throw new ArgumentException($"Setting '{key}' requires a JSON string value, got {raw.ValueKind}");
                }
                return raw.GetString()!;

            case "enum":
                if (raw.ValueKind != JsonValueKind.String)
                {
                    throw new ArgumentException($"Setting '{key}' requires a JSON string value, got {raw.ValueKind}");
                }
                var enumStr = raw.GetString()!;
                // Resolve the enum from the AppSettings property type via reflection.
                var propType = typeof(AppSettings).GetProperty(key)?.PropertyType;
                // The setting key has to match an AppSettings property name. A nullable enum
                // property is unwrapped to its enum type.
                var enumType = propType != null
                    ? Nullable.GetUnderlyingType(propType) ?? propType
                    : null;
                if (enumType == null || !enumType.IsEnum)
                {
                    throw new ArgumentException($"Setting '{key}' is not a recognized enum setting");
                }
                // Case-insensitive match against declared enum members.
                foreach (var name in Enum.GetNames(enumType))
                {
                    if (string.Equals(name, enumStr, StringComparison.OrdinalIgnoreCase))
                    {
                        // Parsing the declared name rather than the input makes the result a boxed
                        // member of enumType whatever casing the caller used.
                        return Enum.Parse(enumType, name);
                    }
                }
                // Build the candidate list for the error message.
                var candidates = string.Join(", ", Enum.GetNames(enumType));
                throw new ArgumentException($"Setting '{key}' must be one of: {candidates}");

            default:
                throw new ArgumentException($"Setting '{key}' has type '{descriptor.ClrTypeName}' and cannot be set via settings.set");
        }
    }

    /// <summary>
    /// context.archive: archive chat messages on the targeted chat's live session (by chatId or current).
    /// Runs through RunContextWriteAsync so it also works in daemon mode.
    /// </summary>
    internal async Task<object> HandleContextArchive(JsonElement p)
    {
        return await RunContextWriteAsync(p, s => ContextWriteCore.Archive(s, p));
    }

    /// <summary>
    /// context.reset — whole-chat context reset: archives every visible message and clears the
    /// running summary. Destructive but recoverable via history.read; confirm-gated so it never
    /// fires on a stray call. Requires the UI dispatcher.
    /// </summary>
    internal async Task<object> HandleContextReset(JsonElement p)
    {
        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
        {
            throw new InvalidOperationException("Application dispatcher not available");
        }
        // Only the JSON literal true confirms; the string "true" or 1 is rejected.
        if (p.ValueKind != JsonValueKind.Object
            || !p.TryGetProperty("confirm", out var confirmEl)
            || confirmEl.ValueKind != JsonValueKind.True)
        {
            throw new ArgumentException(
                "context.reset requires {\"confirm\": true} — it archives the whole visible transcript (still recoverable via history.read) and clears the running summary.");
        }
        // Fetch the target session (by chatId or current) on the UI thread.
        var targetSession = await ui.InvokeAsync(() => ResolveSession(p));
        // Mutate the session on the UI thread as well.
        return await ui.InvokeAsync(() =>
        {
            targetSession.ResetVisibleContext();
            // archivedCount counts every archived message in the session after the reset,
            // including messages archived earlier. summaryCleared is true whenever the summary is
            // empty afterwards.
            var archived = targetSession.Messages.Count(m => m.IsArchived);
            var usageReset = string.IsNullOrEmpty(targetSession.RunningContextSummary);
            return (object)new
            {
                archivedCount = archived,
                summaryCleared = usageReset,
                lastSummarizedIndex = targetSession.LastSummarizedIndex,
                chatId = targetSession.CurrentChatId,
            };
        });
    }

    /// <summary>
    /// context.read: reads recent visible messages of the targeted chat's session.
    /// </summary>
    internal async Task<object> HandleContextRead(JsonElement p)
    {
        return ContextReadCore.Read(await ResolveContextReadSessionAsync(p), p);
    }


    /// <summary>
    /// context.updateSummary — write the running summary of the targeted chat's live session.
    /// Runs through RunContextWriteAsync so it also works in daemon mode.
    /// </summary>
    internal async Task<object> HandleContextUpdateSummary(JsonElement p)
    {
        return await RunContextWriteAsync(p, s => ContextWriteCore.UpdateSummary(s, p));
    }

    /// <summary>
    /// Run a context WRITE body against the chat's LIVE session.
    /// Desktop (UI dispatcher present): dispatch to the UI thread, resolve the targeted session
    /// (by chatId or current) there via ResolveSession and run the write body on it.
    /// Daemon (no UI dispatcher): the chat's LIVE session is resolved by the wired per-chat write
    /// runner, which runs the body for that chatId; fails when no live session is loaded for it.
    /// </summary>
    private async Task<object> RunContextWriteAsync(JsonElement p, Func<IContextWriteSession, object> body)
    {
        var ui = _uiDispatcher;
        if (ui != null && ui.IsAvailable)
        {
            // On this path chatId is optional because ResolveSession can fall back to the current
            // chat. The body runs on the UI thread through the write adapter.
            return await ui.InvokeAsync<object>(() =>
                body(new ChatSessionWriteAdapter(ResolveSession(p))));
        }

        // Daemon mode: resolve the session BY chatId, never a global active session.
        var runner = _contextWriteSessionRunner;
        // This path is reached when no dispatcher is available, and a daemon write needs an
        // explicit, well-formed chatId.
        if (runner != null)
        {
            var chatId = GetString(p, "chatId");
            if (string.IsNullOrEmpty(chatId))
            {
                throw new ArgumentException("chatId is required — cannot resolve session without it");
            }
            if (!Validation.ChatIdPattern.IsMatch(chatId))
            {
                throw new ArgumentException($"Invalid chatId format: '{chatId}'");
            }
            // A null result from the runner means no live session is loaded for that chat.
            return runner(chatId, body)
                ?? throw new InvalidOperationException(
                    $"No live session for chat '{chatId}' on this node — context writes (context.updateSummary/archive) require a live session; open or resume the chat first.");
        }

        throw new InvalidOperationException("Application dispatcher not available");
    }

    /// <summary>
    /// context.getState: reports the context state of the targeted chat's session.
    /// </summary>
    internal async Task<object> HandleContextGetState(JsonElement p)
    {
        return ContextReadCore.GetState(await ResolveContextReadSessionAsync(p), p);
    }

    /// <summary>
    /// context.search — keyword search over the targeted chat's session (chatId or current).
    /// </summary>
    internal async Task<object> HandleContextSearch(JsonElement p)
    {
        return ContextReadCore.Search(await ResolveContextReadSessionAsync(p), p);
    }

    /// <summary>
    /// Resolve the session context.read/getState/search act on PER-CHAT.
    /// Desktop (UI dispatcher present): resolve inside the tab host on the UI thread via
    /// <see cref="ResolveSession"/> and capture a read-only snapshot. Daemon (no UI dispatcher):
    /// resolve the live session for the requested chatId via the wired per-chat lookup, and FAIL with
    /// a clear error when no live session is loaded for that chatId — the daemon does not fall back to
    /// a global "active" session.
    /// </summary>
    private async Task<IContextReadSession> ResolveContextReadSessionAsync(JsonElement p)
    {
        var ui = _uiDispatcher;
        if (ui != null && ui.IsAvailable)
        {
            // The snapshot is captured on the UI thread so ContextReadCore can read it after the
            // dispatch returns.
            return await ui.InvokeAsync(() =>
                ContextSessionSnapshot.Capture(ResolveSession(p)));
        }

        // Daemon mode (no UI dispatcher). Resolve the session BY chatId — NEVER a global
        // active session. A null/empty chatId is rejected (no per-chat key to resolve against);
        // an unresolvable chatId is rejected with a clear error rather than silently falling back.
        var lookup = _contextReadSessionLookup;
        if (lookup != null)
        {
            var chatId = GetString(p, "chatId");
            if (string.IsNullOrEmpty(chatId))
            {
                throw new ArgumentException("chatId is required — cannot resolve session without it");
            }
            if (!Validation.ChatIdPattern.IsMatch(chatId))
            {
                throw new ArgumentException($"Invalid chatId format: '{chatId}'");
            }
            var session = lookup(chatId);
            if (session != null) return session;
            throw new InvalidOperationException(
                $"No live session for chat '{chatId}' on this node — context reads (context.read/getState/search) require a live session; open or resume the chat first.");
        }

        // No UI dispatcher AND no daemon lookup wired.
        throw new InvalidOperationException("Application dispatcher not available");
    }

    /// <summary>
    /// MCP history.read — paginates persisted chat history from disk.
    /// Enables context zoom-in on archived content without bloating active session context.
    /// No UI thread dispatch — reads persisted data directly from disk (safe for any thread).
    /// </summary>
    internal async Task<object> HandleHistoryRead(JsonElement p)
    {
        var chatId = GetString(p, "chatId")
            ?? throw new ArgumentException("chatId (string) is required");
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            throw new ArgumentException("Invalid chatId format");

        var chatHistory = _chatHistory
            ?? throw new InvalidOperationException("ChatHistoryService not available");

        var offset = GetInt(p, "offset", 0);
        if (offset < 0) offset = 0;

        // count is clamped to 1..10 and a negative offset becomes 0, so a page never exceeds ten
        // messages.
        var count = GetInt(p, "count", 5);
        // Clamp count to 1..10
        if (count < 1) count = 1;
        if (count > 10) count = 10;

        // fromEnd is true unless the property is the JSON literal false. A missing property, the
        // string "false" or 0 all page from the end.
        var fromEnd = !p.TryGetProperty("fromEnd", out var f) || f.ValueKind != JsonValueKind.False;

        // Fast path — tail-load avoids deserializing the whole chat file. Only valid
        // when (a) fromEnd is true (we want the last N), and (b) the tail window covers the page
        // (offset+count within the filtered tail). Both conditions keep page-index semantics correct
        // for OLDER pages, which must walk the full filtered list.
        const int TailLimit = 200;
        if (fromEnd)
        {
            var (allTail, tailTotal) = await Task.Run(() => chatHistory.LoadTailWithTotal(chatId, TailLimit));
            var tailLength = allTail.Count;
            // Build filtered list with original indices, same as the full-history branch below.
            var filtered = new List<(int originalIdx, ChatMessage msg)>(tailLength);
            for (var i = 0; i < tailLength; i++)
            {
                var msg = allTail[i];
                if (msg.Role is MessageRole.User or MessageRole.Assistant)
                {
                    filtered.Add((i, msg));
                }
            }
            // Page 0 is anchored at the END of the chat (fromEnd=true). If the tail window covers
            // the page, the slice is served from the tail.
            if (tailLength > 0 && offset + count <= filtered.Count)
            {
                var hi = filtered.Count - offset;
                var lo = hi - count;
                var tailSlice = filtered.GetRange(lo, hi - lo);
                // Tail indices are relative to the loaded window, so each one is shifted by the
                // number of messages before that window. With 350 messages on disk and a
                // 200-message tail, tail entry 5 is reported as absolute index 155. Text is cut to
                // 10000 characters with a marker appended, while charCount keeps the full length.
                var tailArr = tailSlice.Select(x => new
                {
                    index = (int)(tailTotal - tailLength + x.originalIdx),
                    role = x.msg.Role.ToString().ToLowerInvariant(),
                    text = (x.msg.Text?.Length ?? 0) > 10000
                        ? x.msg.Text![..10000] + "...[truncated]"
                        : x.msg.Text,
                    timestamp = x.msg.Timestamp.ToString("o"),
                    charCount = x.msg.Text?.Length ?? 0
                }).ToArray();
                // When the tail is shorter than the chat, the filtered total for the whole chat is
                // unknown. In that case totalMessages is -1 and tailFallback is true, and
                // totalOnDisk still gives the full raw count.
                return new
                {
                    chatId,
                    totalMessages = tailLength != tailTotal ? -1 : filtered.Count,
                    totalOnDisk = (int)tailTotal,
                    tailFallback = tailLength != tailTotal, // tail does not hold the whole chat
                    returned = tailArr.Length,
                    offset,
                    fromEnd,
                    messages = tailArr
                };
            }
            // Fall through to the full-history path — the requested page reaches beyond the tail.
        }

        // History reads are disk-only; load on the thread pool without UI dispatch.
        var entry = await Task.Run(() => chatHistory.Load(chatId));
        // This is reached only when the tail path did not serve the page.
        if (entry == null)
            throw new ArgumentException($"Chat '{chatId}' not found on disk");

        // Filter to User + Assistant messages regardless of IsError — history.read is a
        // raw transcript view, not a success-filtered view.
        var filtered2 = new List<(int originalIdx, ChatMessage msg)>();
        for (int i = 0; i < entry.Messages.Count; i++)
        {
            var msg = entry.Messages[i];
            if (msg.Role is MessageRole.User or MessageRole.Assistant)
            {
                filtered2.Add((i, msg));
            }
        }

        List<(int originalIdx, ChatMessage msg)> pageSlice;
        if (fromEnd)
        {
            // Pages count back from the newest message. Example: with 12 filtered messages, offset
            // 0 and count 5 take 7..11, and offset 10 takes only 0..1. An offset past the start
            // yields an empty page rather than an error.
            var hi = Math.Max(0, filtered2.Count - offset);
            var lo = Math.Max(0, hi - count);
            pageSlice = hi > lo ? filtered2.GetRange(lo, hi - lo) : new();
        }
        else
        {
            // Forward paging starts from the oldest message, and an offset past the end yields an
            // empty page.
            var lo = Math.Min(offset, filtered2.Count);
            var hi = Math.Min(lo + count, filtered2.Count);
            pageSlice = hi > lo ? filtered2.GetRange(lo, hi - lo) : new();
        }

        var slice = pageSlice.Select(x => new
        {
            index = x.originalIdx,
            role = x.msg.Role.ToString().ToLowerInvariant(),
            text = (x.msg.Text?.Length ?? 0) > 10000
                ? x.msg.Text![..10000] + "...[truncated]"
                : x.msg.Text,
            timestamp = x.msg.Timestamp.ToString("o"),
            charCount = x.msg.Text?.Length ?? 0
        }).ToArray();

        return new
        {
            chatId,
            totalMessages = filtered2.Count,
            totalOnDisk = entry.Messages.Count,
            tailFallback = false,
            returned = slice.Length,
            offset,
            fromEnd,
            messages = slice
        };
    }

    /// <summary>
    /// List closed sub-chats from disk.
    /// NO UI thread dispatch — sub-chats live in a separate directory from
    /// main chat history; reads are safe on any thread.
    /// </summary>
    private async Task<object> HandleSubChatListClosed(JsonElement p)
    {
        var svc = _subChatHistory
            ?? throw new InvalidOperationException("SubChatHistoryService not available");

        var parentChatId = GetString(p, "parentChatId");
        var projectPath = GetString(p, "projectPath");
        var limit = GetInt(p, "limit", 50);
        // Out-of-range limits are clamped rather than rejected, so 0 becomes 1 and 500 becomes
        // 200. Null filters are passed through unchanged.
        limit = Math.Clamp(limit, 1, 200);

        // Both parentChatId and projectPath are optional filters; either or neither fine.
        var summaries = await Task.Run(() =>
            svc.ListClosed(parentChatId, projectPath, limit));

        // closedAt is converted to UTC before being formatted in round-trip form.
        var shaped = summaries.Select(s => new
        {
            sessionId = s.SessionId,
            title = s.Title,
            type = s.Type,
            parentChatId = s.ParentChatId,
            closedAt = s.ClosedAt.ToUniversalTime().ToString("o"),
            status = s.Status,
            messageCount = s.MessageCount
        }).ToArray();

        return new { count = shaped.Length, summaries = shaped };
    }

    /// <summary>
    /// Page into a closed sub-chat's persisted history.
    /// Mirrors the main chat history.read shape (offset+count, fromEnd) so
    /// MCP tool consumers can use the same paging protocol for both main and sub chats.
    /// NO UI thread dispatch — reads persisted data directly from disk.
    /// </summary>
    private async Task<object> HandleSubChatReadHistory(JsonElement p)
    {
        var sessionId = GetString(p, "sessionId")
            ?? throw new ArgumentException("sessionId (string) is required");
        // Session ids are checked against the same pattern as chat ids.
        if (!Validation.ChatIdPattern.IsMatch(sessionId))
            throw new ArgumentException("Invalid sessionId format");

        var svc = _subChatHistory
            ?? throw new InvalidOperationException("SubChatHistoryService not available");

        var offset = GetInt(p, "offset", 0);
        if (offset < 0) offset = 0;

        var count = GetInt(p, "count", 5);
        if (count < 1) count = 1;
        if (count > 10) count = 10;

        var fromEnd = !p.TryGetProperty("fromEnd", out var f) || f.ValueKind != JsonValueKind.False;

        // Sub-chats have no tail fast path, so the whole session is loaded for every page. Results
        // carry no totalOnDisk or tailFallback.
        var entry = await Task.Run(() => svc.Load(sessionId));
        if (entry == null)
            throw new ArgumentException($"Sub-chat '{sessionId}' not found on disk");

        // Same filter as main history: expose user+assistant messages only.
        var filtered = new List<(int originalIdx, ChatMessage msg)>();
        for (int i = 0; i < entry.Messages.Count; i++)
        {
            var msg = entry.Messages[i];
            if (msg.Role is MessageRole.User or MessageRole.Assistant)
                filtered.Add((i, msg));
        }

        List<(int originalIdx, ChatMessage msg)> pageSlice;
        if (fromEnd)
        {
            var hi = Math.Max(0, filtered.Count - offset);
            var lo = Math.Max(0, hi - count);
            pageSlice = hi > lo ? filtered.GetRange(lo, hi - lo) : new();
        }
        else
        {
            var lo = Math.Min(offset, filtered.Count);
            var hi = Math.Min(lo + count, filtered.Count);
            pageSlice = hi > lo ? filtered.GetRange(lo, hi - lo) : new();
        }

        var slice = pageSlice.Select(x => new
        {
            index = x.originalIdx,
            role = x.msg.Role.ToString().ToLowerInvariant(),
            text = (x.msg.Text?.Length ?? 0) > 10000
                ? x.msg.Text![..10000] + "...[truncated]"
                : x.msg.Text,
            timestamp = x.msg.Timestamp.ToString("o"),
            charCount = x.msg.Text?.Length ?? 0
        }).ToArray();

        return new
        {
            sessionId,
            totalMessages = filtered.Count,
            returned = slice.Length,
            offset,
            fromEnd,
            messages = slice
        };
    }

    /// <summary>
    /// history.search — keyword search across a chat's persisted history. Returns up to maxResults
    /// matches with surrounding context window. No UI thread dispatch — reads
    /// persisted data directly from disk.
    ///
    /// Parameters:
    ///   chatId (string, required): chat to search.
    ///   query (string, required, up to 500 chars): keyword(s), space-separated.
    ///                                  All keywords must appear (AND/contains semantics).
    ///   maxResults (int, optional, default 5, capped 20).
    ///   contextChars (int, optional, default 500, clamped 100..2000): chars of
    ///                                  surrounding context per match.
    /// </summary>
    internal async Task<object> HandleHistorySearch(JsonElement p)
    {
        var chatId = GetString(p, "chatId")
            ?? throw new ArgumentException("chatId (string) is required");
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            throw new ArgumentException("Invalid chatId format");

        var chatHistory = _chatHistory
            ?? throw new InvalidOperationException("ChatHistoryService not available");

        var query = GetString(p, "query")
            ?? throw new ArgumentException("query (string) is required");
        if (query.Length > 500)
            throw new ArgumentException("query exceeds 500 chars");

        var maxResults = GetInt(p, "maxResults", 5);
        if (maxResults < 1) maxResults = 1;
        if (maxResults > FeedbackReportDailyCap) maxResults = FeedbackReportDailyCap;

        var contextChars = GetInt(p, "contextChars", 500);
        if (contextChars < 100) contextChars = 100;
        if (contextChars > 2000) contextChars = 2000;

        // Search only the tail window (last 200 messages), loaded from disk on the thread pool.
        var (messages, totalOnDisk) = await Task.Run(() => chatHistory.LoadTailWithTotal(chatId, 200));
        // An empty tail can mean a missing file or a chat with no messages. Exists is consulted
        // only in that case, so an existing empty chat returns zero matches instead of an error.
        if (messages.Count == 0 && !chatHistory.Exists(chatId))
            throw new ArgumentException($"Chat '{chatId}' not found on disk");

        var searchCount = messages.Count;

        // Terms are split on plain spaces only and matched as case-insensitive substrings. Every
        // term must occur in a message for it to match.
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0)
            throw new ArgumentException("query must contain at least one non-whitespace keyword");

        var matches = new List<object>();
        // Messages are scanned oldest first within the tail and the loop stops at maxResults, so
        // the earliest matches in the window are returned. System and Tool messages and messages
        // without text are skipped; every other role is searched.
        for (int i = 0; i < searchCount; i++)
        {
            if (matches.Count >= maxResults) break;
            var msg = messages[i];
            if (msg.Role is MessageRole.System or MessageRole.Tool) continue;
            var text = msg.Text;
            if (string.IsNullOrEmpty(text)) continue;
            var allFound = true;
            var firstAt = -1;
            var firstLen = 0;
            foreach (var term in terms)
            {
                var pos = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                if (pos < 0) { allFound = false; break; }
                // firstAt keeps the earliest position of any term and firstLen the length of that
                // term. The context window therefore centres on whichever keyword occurs first in
                // the text, not the first one in the query.
                if (firstAt < 0 || pos < firstAt)
                {
                    firstAt = pos;
                    firstLen = term.Length;
                }
            }
            if (!allFound || firstAt < 0) continue;

            // Example: contextChars 500, firstAt 1000 and a 4-character term give the slice
            // 750..1254, with "..." added on each side that was cut.
            var half = contextChars / 2;
            var lo = Math.Max(0, firstAt - half);
            var hi = Math.Min(text.Length, firstAt + firstLen + half);
            // The cut points move outward so a surrogate pair is never split. hi is clamped again
            // afterwards because stepping outward can pass the end.
            if (lo > 0 && char.IsLowSurrogate(text[lo])) lo--;
            if (hi < text.Length && char.IsHighSurrogate(text[hi - 1])) hi++;
            if (hi > text.Length) hi = text.Length;
            var contextSlice = text[lo..hi];
            var section = contextSlice;
            if (lo > 0) section = "..." + section;
            if (hi < text.Length) section = section + "...";

            // The tail position is converted to an absolute chat index the same way as in
            // history.read, as totalOnDisk - searchCount + i.
            matches.Add(new
            {
                index = (int)(totalOnDisk - searchCount + i), // absolute chat index
                role = msg.Role.ToString().ToLowerInvariant(),
                matchOffset = firstAt,
                text = section,
                charCount = text.Length,
                timestamp = msg.Timestamp.ToString("o"),
            });
        }

        return new
        {
            chatId,
            query,
            matchCount = matches.Count,
            searchedMessages = searchCount,
            totalOnDisk = (int)totalOnDisk,
            tailFallback = searchCount < totalOnDisk,
            results = matches,
        };
    }

    private static bool PathKeyEquals(string a, string b)
        => a != null && b != null && PathHelper.CanonicalPathKeySafe(a) == PathHelper.CanonicalPathKeySafe(b);

    /// <summary>
    /// Precedence runs as follows: any Running state wins, then pausing or paused states, then
    /// WaitingForWork, otherwise the first orchestrator's state. Several distinct pause states
    /// collapse to HardPaused, so SoftPaused with HardPaused reports HardPaused. An empty list
    /// reports "NotAvailable".
    /// </summary>
    private static string AggregateOrchestratorState(List<TeamOrchestratorService> orchestrators)
    {
        if (orchestrators.Count == 0)
            return "NotAvailable";
        var states = orchestrators.Select(o => o.State).ToList();
        if (states.Any(s => s == OrchestratorState.Running))
            return OrchestratorState.Running.ToString();
        var nonIdlePaused = states
            .Where(s => s is OrchestratorState.SoftPaused or OrchestratorState.HardPaused)
            .Distinct()
            .ToList();
        if (nonIdlePaused.Count > 0)
            return nonIdlePaused.Count == 1 ? nonIdlePaused[0].ToString() : OrchestratorState.HardPaused.ToString();
        if (states.Any(s => s == OrchestratorState.WaitingForWork))
            return OrchestratorState.WaitingForWork.ToString();
        return states[0].ToString();
    }
}

/*
 * Serves pipe-API requests that read, search and move the summary boundary of the live chat
 * session, page and search saved chat and sub-chat histories, and control team orchestrators.
 * Live-session handlers touch session.Messages only inside _uiDispatcher.InvokeAsync calls and
 * copy what they need there. Saved histories are loaded with Task.Run and filtered afterwards.
 * "UA" indices count only User and Assistant messages, while full indices count every message, and
 * ResolveFullIndex converts a UA index to a full one. Orchestrator handlers go through
 * InvokeOrchestratorResolved, which picks one orchestrator by projectPath and runs the action on
 * the UI thread.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Context tools for the live session, chat and sub-chat history tools, and
/// orchestrator control tools — start, stop, pause, and resume the TeamOrchestratorService.
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    // ── Mid-Task Context Tools (invariants: server thread → UI thread via _uiDispatcher.InvokeAsync) ──

    private async Task<object> HandleContextRead(JsonElement p)
    {
        // The field is copied to a local so the availability check and every later InvokeAsync
        // call use the same dispatcher instance.
        var ui = _uiDispatcher;
        if (ui is null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        var session = await ui.InvokeAsync(() => ResolveSession(p));
        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null)
            throw new ArgumentException("params required: {\"index\": N}");
        var capturedP = p;
        // ResolveFullIndex walks Messages, so it runs through the dispatcher. It gives uaIndex
        // precedence over index.
        var idx = await ui.InvokeAsync(() => ResolveFullIndex(capturedP, session.Messages));
        var capturedSession = session;
        // A third dispatcher call reads Messages again and bounds-checks idx there, because a
        // plain 'index' comes back from ResolveFullIndex unchecked. A negative or too-large index
        // returns found=false instead of throwing.
        return await ui.InvokeAsync(() =>
        {
            var messages = capturedSession.Messages;
            if (messages is null || idx < 0 || idx >= messages.Count)
                return (object)new { found = false, text = (string?)null, role = (string?)null, isArchived = false, truncated = false };
            var m = messages[idx];
            var text = m.Text;
            var truncated = false;
            // Long text is cut to its first 50,000 chars, so a 60,000-char message returns 50,000
            // chars with truncated=true. Null text passes through as null with found=true.
            if (text is not null && text.Length > 50_000)
            {
                text = text[..50_000];
                truncated = true;
            }
            return (object)new { found = true, text, role = m.Role.ToString(), isArchived = m.IsArchived, truncated };
        });
    }

    /// <summary>
    /// Replaces the running context summary and moves its boundary, given as a UA index, then saves
    /// the history with force. Every argument is checked before anything changes: summary present
    /// and at most 10,000 chars, and lastSummarizedIndex an integer in 0..uaCount-1. When a
    /// boundary is already set, the new index must also be strictly above it.
    /// </summary>
    private async Task<object> HandleContextUpdateSummary(JsonElement p)
    {
        var ui = _uiDispatcher;
        if (ui is null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        var session = await ui.InvokeAsync(() => ResolveSession(p));
        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null)
            throw new ArgumentException("params required: {\"summary\": \"...\", \"lastSummarizedIndex\": N}");

        var summary = GetString(p, "summary")
            ?? throw new ArgumentException("summary (string) is required");
        if (summary.Length > 10_000)
            throw new ArgumentException("summary exceeds 10,000 chars limit");
        // A missing property and a fractional number such as 3.5 both fail here and produce the
        // same error.
        if (!p.TryGetProperty("lastSummarizedIndex", out var lastIdxProp) || !lastIdxProp.TryGetInt32(out var lastIdx))
            throw new ArgumentException("lastSummarizedIndex (integer) is required");

        // Run under dispatcher for thread safety — Messages is an ObservableCollection
        // that must not be accessed off the UI thread.
        return await ui.InvokeAsync(() =>
        {
            // Bounds-check lastSummarizedIndex against current UA count.
            // Validation BEFORE mutation so rejected calls don't alter state.
            var uaCount = session.Messages.Count(m =>
                m.Role is MessageRole.User or MessageRole.Assistant);

            if (uaCount == 0)
                throw new ArgumentException("no messages to summarize");

            // Example: with 8 UA messages the accepted range is 0..7, and 8 is rejected with "out
            // of range (0..7)".
            if (lastIdx < 0 || lastIdx >= uaCount)
                throw new ArgumentException($"lastSummarizedIndex {lastIdx} out of range (0..{uaCount - 1})");

            // Enforce forward-only advancement — cannot go backward or repeat.
            var currentIdx = session.LastSummarizedIndex;
            // A negative current boundary skips this check, so any in-range index is accepted.
            // With current 3, only 4 or higher passes, and 3 itself is rejected as a repeat.
            if (currentIdx >= 0 && lastIdx <= currentIdx)
                throw new ArgumentException($"lastSummarizedIndex {lastIdx} must be greater than current {currentIdx}; cannot go backward or repeat");

            // Log the message at the boundary for debugging
            var uaMessages = session.Messages.Where(m =>
                m.Role is MessageRole.User or MessageRole.Assistant).ToList();
            if (lastIdx < uaMessages.Count)
            {
                var msg = uaMessages[lastIdx];
                // Null text is logged with length 0.
                CoreDiagnostics.Log("Summarization", $"updateSummary: UA[{lastIdx}] role={msg.Role}, len={msg.Text?.Length ?? 0}");
            }

            // The summary and boundary are updated before the save, so the saved history holds the
            // new values.
            session.UpdateRunningContextSummary(summary, lastIdx);
            session.SaveChatHistory(force: true);

            // messagesAfterBoundary counts the UA messages past the new boundary, so uaCount 8
            // with newBoundary 5 gives 8-5-1 = 2. previousBoundary is the value read before the
            // update.
            return new
            {
                success = true,
                boundaryUpdated = true,
                previousBoundary = currentIdx,
                newBoundary = lastIdx,
                uaCount = uaCount,
                messagesAfterBoundary = uaCount - lastIdx - 1
            };
        });
    }

    /// <summary>
    /// Returns the session's running context summary and boundary index.
    /// </summary>
    private async Task<object> HandleContextGetState(JsonElement p)
    {
        var ui = _uiDispatcher;
        if (ui is null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        var session = await ui.InvokeAsync(() => ResolveSession(p));

        // TryGetProperty throws on a non-object element, so ValueKind is checked first. Only a
        // JSON true literal enables the map; a string "true", 1, or missing params leave it off.
        var includeIndexMap = p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("includeIndexMap", out var iimProp)
            && iimProp.ValueKind == JsonValueKind.True;

        return await ui.InvokeAsync(() =>
        {
            var result = new Dictionary<string, object?>
            {
                ["summary"] = session.RunningContextSummary,
                ["lastSummarizedIndex"] = session.LastSummarizedIndex
            };

            if (includeIndexMap)
            {
                // Entries are in collection order, so each uaIndex here is the same number
                // ResolveFullIndex accepts as uaIndex and the summary update accepts as
                // lastSummarizedIndex.
                var uaMessages = session.Messages
                    .Where(m => m.Role is MessageRole.User or MessageRole.Assistant)
                    .ToList();
                result["indexMap"] = uaMessages.Select((m, i) => new
                {
                    uaIndex = i,
                    role = m.Role.ToString().ToLowerInvariant(),
                    isArchived = m.IsArchived,
                    timestamp = m.Timestamp.ToString("o")
                }).ToArray();
            }

            return (object)result;
        });
    }

    /// <summary>
    /// Resolves a message index from a JSON item that may contain either 'index' (full message index)
    /// or 'uaIndex' (UA-only message index). When uaIndex is provided, walks the ObservableCollection
    /// to find the corresponding full message index.
    /// </summary>
    /// <remarks>
    /// Must be called on the UI thread — <c>session.Messages</c> is an ObservableCollection
    /// bound to UI, and iteration is not safe off the UI thread.
    /// </remarks>
    private int ResolveFullIndex(JsonElement item, IReadOnlyList<IMessage> messages)
    {
        // With no dispatcher configured the guard is skipped, and the walk runs on whatever thread
        // calls it.
        if (_uiDispatcher is not null && !_uiDispatcher.CheckAccess())
            throw new InvalidOperationException(
                "ResolveFullIndex must run on UI thread — Messages is an ObservableCollection bound to UI");

        // Prefer uaIndex if present
        if (item.TryGetProperty("uaIndex", out var uaProp) && uaProp.TryGetInt32(out var uaIdx))
        {
            // Walk the ObservableCollection to find the uaIdx-th User/Assistant message
            int uaCounter = 0;
            // Example: for [System, User, Tool, Assistant, User], uaIndex 2 skips the User at 1
            // and the Assistant at 3, then returns 4 for the second User. A negative uaIndex never
            // matches and falls through to the throw.
            for (int j = 0; j < messages.Count; j++)
            {
                var msg = messages[j];
                if (msg.Role is MessageRole.User or MessageRole.Assistant)
                {
                    if (uaCounter == uaIdx)
                        return j;
                    uaCounter++;
                }
            }
            // The loop has counted every UA message by this point, so with three of them a uaIndex
            // of 5 reports "only 3".
            throw new ArgumentException($"uaIndex {uaIdx} out of range — only {uaCounter} user/assistant messages exist");
        }

        // Fall back to full index
        if (item.TryGetProperty("index", out var idxProp) && idxProp.TryGetInt32(out var idx))
        {
            // The full index is returned without a bounds check; HandleContextRead checks it
            // against Messages itself.
            return idx;
        }

        throw new ArgumentException("Each entry must have an integer 'index' or 'uaIndex'");
    }

    /// <summary>
    /// Runs a keyword search over the live session. A single dispatcher call copies the non-empty,
    /// non-System, non-Tool messages into (full index, role, text, archived) tuples. Matching then
    /// runs on those copies, off the UI thread. Hits come back in message order, each with a
    /// snippet around the earliest matching term.
    /// </summary>
    private async Task<object> HandleContextSearch(JsonElement p)
    {
        var ui = _uiDispatcher;
        if (ui is null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // Resolve session on UI thread — avoids cross-thread iteration of Messages.
        IChatSession session = await ui.InvokeAsync(() => ResolveSession(p));

        var query = GetString(p, "query")
            ?? throw new ArgumentException("query (string) is required");
        if (query.Length > 500)
            throw new ArgumentException("query exceeds 500 chars");

        // Out-of-range values are clamped, not rejected: maxResults 50 becomes 20 and 0 becomes 1,
        // contextChars 50 becomes 100 and 5000 becomes 2000.
        var maxResults = GetInt(p, "maxResults", 5);
        if (maxResults < 1) maxResults = 1;
        if (maxResults > 20) maxResults = 20;
        var contextChars = GetInt(p, "contextChars", 500);
        if (contextChars < 100) contextChars = 100;
        if (contextChars > 2000) contextChars = 2000;

        // Snapshot messages on UI thread
        var messageCopies = await ui.InvokeAsync(() =>
        {
            var messages = session.Messages;
            var result = new List<(int Index, string Role, string Text, bool IsArchived)>(messages.Count);
            for (int i = 0; i < messages.Count; i++)
            {
                var m = messages[i];
                // Skipped messages leave gaps, but i stays the full-collection index that is
                // reported as messageIndex.
                if (m.Role is MessageRole.System or MessageRole.Tool) continue;
                var text = m.Text;
                if (!string.IsNullOrEmpty(text))
                {
                    result.Add((i, m.Role.ToString(), text, m.IsArchived));
                }
            }
            return result;
        });

        // Search runs off the UI thread — operates on captured copies only
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var results = new List<object>();

        // Scanning stops once maxResults hits are collected, so totalMatches never exceeds
        // maxResults and later matches are not counted.
        foreach (var (i, role, text, isArchived) in messageCopies)
        {
            if (results.Count >= maxResults) break;

            // AND match: all terms must be present
            bool allMatch = true;
            int firstPos = -1;
            // Each term is matched case-insensitively with ordinal comparison, and firstPos ends
            // as the smallest position among all terms. With an empty or all-space query the loop
            // does nothing, firstPos stays -1 and every message is skipped below.
            foreach (var term in terms)
            {
                var pos = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                if (pos < 0) { allMatch = false; break; }
                if (firstPos < 0 || pos < firstPos) firstPos = pos;
            }

            if (!allMatch || firstPos < 0) continue;

            // Extract snippet around the first matched term
            var matchLen = terms[0].Length;
            // The window spans contextChars/2 before the earliest match and, after it, the first
            // query term's length plus contextChars/2. Example: contextChars 500, firstPos 1000
            // and a 4-char first term give 750..1254 within a 2000-char text.
            var startPos = Math.Max(0, firstPos - contextChars / 2);
            var endPos = Math.Min(text.Length, firstPos + matchLen + contextChars / 2);
            // Clamp to valid surrogate boundaries — do not split surrogate pairs
            if (startPos > 0 && char.IsLowSurrogate(text[startPos]))
                startPos--;
            // If startPos lands on a low surrogate, it steps back one to include the high half. If
            // the last included char is a high surrogate, endPos grows by one to take the low
            // half, and the Min below keeps it within the text.
            if (endPos < text.Length && char.IsHighSurrogate(text[endPos - 1]))
                endPos++;
            endPos = Math.Min(endPos, text.Length);
            var snippet = text[startPos..endPos];
            // In the example above both ends are trimmed, so the snippet is "..." + 504 chars +
            // "...".
            if (startPos > 0) snippet = "..." + snippet;
            if (endPos < text.Length) snippet += "...";

            // position is the offset within the whole message text, not within the snippet.
            // messageLength lets the caller see how much was left out.
            results.Add(new
            {
                messageIndex = i,
                role,
                position = firstPos,
                snippet,
                isArchived,
                messageLength = text.Length
            });
        }

        return new
        {
            query,
            totalMatches = results.Count,
            results
        };
    }

    // ── Mid-Task Chat History Tools ──

    private async Task<object> HandleHistoryRead(JsonElement p)
    {
        // chatId must match the shared pattern before it is passed to Load. The service check
        // comes after the argument checks.
        var chatId = GetString(p, "chatId") ?? throw new ArgumentException("chatId (string) is required");
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            throw new ArgumentException($"Invalid chatId format");
        var chatHistory = _chatHistory ?? throw new InvalidOperationException("ChatHistoryService not available");

        // Negative offset becomes 0, and count is forced into 1..10. fromEnd defaults to true, and
        // only a JSON false literal turns it off.
        var offset = GetInt(p, "offset", 0);
        if (offset < 0) offset = 0;
        var count = GetInt(p, "count", 5);
        if (count < 1) count = 1;
        if (count > 10) count = 10;
        var fromEnd = true;
        if (p.TryGetProperty("fromEnd", out var fromEndProp) && fromEndProp.ValueKind == JsonValueKind.False)
            fromEnd = false;

        // Load chat off UI thread to avoid blocking on disk I/O
        var entry = await Task.Run(() => chatHistory.Load(chatId));
        // A chat that fails to load is reported as an argument error rather than an empty page.
        if (entry == null)
            throw new ArgumentException($"Chat '{chatId}' not found on disk");

        // Filter to user/assistant messages
        var uaMessages = new List<(int Index, ChatMessage Msg)>();
        // Each kept message is paired with its index in the full stored list, and that index is
        // what the reply returns. offset and count work in UA positions.
        for (int i = 0; i < entry.Messages.Count; i++)
        {
            var m = entry.Messages[i];
            if (m.Role is MessageRole.User or MessageRole.Assistant)
                uaMessages.Add((i, m));
        }

        List<(int Index, ChatMessage Msg)> pageMessages;
        if (fromEnd)
        {
            // offset=0 → the latest `count` messages; offset=N skips the N latest.
            // Returned in chronological order (oldest → newest) for the caller.
            var end = Math.Max(0, uaMessages.Count - offset);
            var start = Math.Max(0, end - count);
            pageMessages = end > start ? uaMessages.GetRange(start, end - start) : new();
        }
        else
        {
            // Forward paging starts at the oldest message. offset 10 with count 5 over 12 messages
            // gives start 10 and len 2. An offset past the end gives len 0 and an empty page.
            var start = Math.Min(offset, uaMessages.Count);
            var len = Math.Min(count, uaMessages.Count - start);
            pageMessages = len > 0 ? uaMessages.GetRange(start, len) : new();
        }

        // Text over 10,000 chars is cut and suffixed with "...[truncated]", while messageLength
        // keeps the uncut length. Null text stays null with length 0.
        var paged = pageMessages.Select(x => new
        {
            index = x.Index,
            role = x.Msg.Role.ToString().ToLowerInvariant(),
            // Pre-truncate at 10K chars to keep very large entries out of the response.
            text = (x.Msg.Text?.Length ?? 0) > 10_000 ? x.Msg.Text![..10_000] + "...[truncated]" : x.Msg.Text,
            timestamp = x.Msg.Timestamp.ToString("o"),
            messageLength = x.Msg.Text?.Length ?? 0
        }).ToArray();

        // offset echoes the clamped value, and count is the number actually returned, which can be
        // below the request near either end.
        return new
        {
            chatId = chatId,
            totalMessages = uaMessages.Count,
            count = paged.Length,
            offset = offset,
            fromEnd = fromEnd,
            messages = paged
        };
    }

    /// <summary>
    /// Lists closed sub-chat sessions by passing parentChatId and projectPath, either possibly
    /// null, to ListClosed on a pool thread. limit defaults to MaxContextEntries and is clamped to
    /// 1..200, so 0 becomes 1 and 500 becomes 200.
    /// </summary>
    private async Task<object> HandleSubChatListClosed(JsonElement p)
    {
        var svc = _subChatHistory ?? throw new InvalidOperationException("SubChatHistoryService not available");
        var parentChatId = GetString(p, "parentChatId");
        var projectPath = GetString(p, "projectPath");
        var limit = GetInt(p, "limit", MaxContextEntries);
        limit = Math.Clamp(limit, 1, 200);

        var results = await Task.Run(() => svc.ListClosed(parentChatId, projectPath, limit));

        // closedAt is converted to UTC before round-trip "o" formatting, so every entry is
        // reported in the same time base.
        var items = results.Select(s => new
        {
            sessionId = s.SessionId,
            title = s.Title,
            type = s.Type,
            parentChatId = s.ParentChatId,
            closedAt = s.ClosedAt.ToUniversalTime().ToString("o"),
            status = s.Status,
            messageCount = s.MessageCount
        }).ToArray();

        return new
        {
            count = items.Length,
            sessions = items
        };
    }

    /// <summary>
    /// Pages a sub-chat loaded by sessionId, using the same clamping, UA filtering and window
    /// arithmetic as HandleHistoryRead. sessionId must match the same ChatIdPattern used for chat
    /// IDs, and the returned indices are positions in the stored sub-chat message list.
    /// </summary>
    private async Task<object> HandleSubChatReadHistory(JsonElement p)
    {
        var sessionId = GetString(p, "sessionId") ?? throw new ArgumentException("sessionId (string) is required");
        if (!Validation.ChatIdPattern.IsMatch(sessionId))
            throw new ArgumentException($"Invalid sessionId format");
        var svc = _subChatHistory ?? throw new InvalidOperationException("SubChatHistoryService not available");

        var offset = GetInt(p, "offset", 0);
        if (offset < 0) offset = 0;
        var count = GetInt(p, "count", 5);
        if (count < 1) count = 1;
        if (count > 10) count = 10;
        var fromEnd = true;
        if (p.TryGetProperty("fromEnd", out var fromEndProp) && fromEndProp.ValueKind == JsonValueKind.False)
            fromEnd = false;

        // The load runs through Task.Run, so the calling thread does not wait on it directly.
        var entry = await Task.Run(() => svc.Load(sessionId));
        if (entry == null)
            throw new ArgumentException($"Sub-chat '{sessionId}' not found on disk");

        var uaMessages = new List<(int Index, ChatMessage Msg)>();
        for (int i = 0; i < entry.Messages.Count; i++)
        {
            var m = entry.Messages[i];
            if (m.Role is MessageRole.User or MessageRole.Assistant)
                uaMessages.Add((i, m));
        }

        List<(int Index, ChatMessage Msg)> pageMessages;
        if (fromEnd)
        {
            // With 12 UA messages, offset 0 and count 5 return positions 7..11, oldest first.
            var end = Math.Max(0, uaMessages.Count - offset);
            var start = Math.Max(0, end - count);
            pageMessages = end > start ? uaMessages.GetRange(start, end - start) : new();
        }
        else
        {
            var start = Math.Min(offset, uaMessages.Count);
            var len = Math.Min(count, uaMessages.Count - start);
            pageMessages = len > 0 ? uaMessages.GetRange(start, len) : new();
        }

        // Long texts get the same 10,000-char cut and "...[truncated]" suffix as chat history.
        var paged = pageMessages.Select(x => new
        {
            index = x.Index,
            role = x.Msg.Role.ToString().ToLowerInvariant(),
            text = (x.Msg.Text?.Length ?? 0) > 10_000 ? x.Msg.Text![..10_000] + "...[truncated]" : x.Msg.Text,
            timestamp = x.Msg.Timestamp.ToString("o"),
            messageLength = x.Msg.Text?.Length ?? 0
        }).ToArray();

        return new
        {
            sessionId,
            totalMessages = uaMessages.Count,
            count = paged.Length,
            offset,
            fromEnd,
            messages = paged
        };
    }

    /// <summary>
    /// Runs a keyword search over a stored chat loaded from disk. Unlike the live search, it
    /// rejects a query with no terms, reports lowercase roles and timestamps, and sizes the snippet
    /// by the term found earliest rather than by the query's first term.
    /// </summary>
    private async Task<object> HandleHistorySearch(JsonElement p)
    {
        var chatId = GetString(p, "chatId") ?? throw new ArgumentException("chatId (string) is required");
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            throw new ArgumentException($"Invalid chatId format");
        var chatHistory = _chatHistory ?? throw new InvalidOperationException("ChatHistoryService not available");

        var query = GetString(p, "query") ?? throw new ArgumentException("query (string) is required");
        if (query.Length > 500)
            throw new ArgumentException("query exceeds 500 chars");

        var maxResults = GetInt(p, "maxResults", 5);
        if (maxResults < 1) maxResults = 1;
        if (maxResults > 20) maxResults = 20;
        var contextChars = GetInt(p, "contextChars", 500);
        if (contextChars < 100) contextChars = 100;
        if (contextChars > 2000) contextChars = 2000;

        // Load chat off UI thread
        var entry = await Task.Run(() => chatHistory.Load(chatId));
        if (entry == null)
            throw new ArgumentException($"Chat '{chatId}' not found on disk");

        // Example: "  foo  bar " splits into ["foo", "bar"], while a query of only spaces yields
        // no terms and is rejected.
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0)
            throw new ArgumentException("query must contain at least one non-whitespace keyword");
        var results = new List<object>();

        // messageIndex is the index in the full stored list, so it counts the System and Tool
        // messages that the loop skips.
        for (int index = 0; index < entry.Messages.Count; index++)
        {
            if (results.Count >= maxResults) break;

            var msg = entry.Messages[index];
            if (msg.Role is MessageRole.System or MessageRole.Tool) continue;
            var text = msg.Text;
            if (string.IsNullOrEmpty(text)) continue;

            bool allMatch = true;
            int firstPos = -1;
            int matchLen = 0;
            foreach (var term in terms)
            {
                var pos = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                if (pos < 0) { allMatch = false; break; }
                // matchLen follows whichever term sits earliest. On a tie the term listed earlier
                // in the query keeps it, because only a strictly smaller position replaces it.
                if (firstPos < 0 || pos < firstPos)
                {
                    firstPos = pos;
                    matchLen = term.Length;
                }
            }

            if (!allMatch || firstPos < 0) continue;

            // Example: contextChars 100, firstPos 10 and matchLen 3 give start 0 and end 63, so
            // only a trailing "..." can be added.
            var startPos = Math.Max(0, firstPos - contextChars / 2);
            var endPos = Math.Min(text.Length, firstPos + matchLen + contextChars / 2);
            if (startPos > 0 && char.IsLowSurrogate(text[startPos]))
                startPos--;
            if (endPos < text.Length && char.IsHighSurrogate(text[endPos - 1]))
                endPos++;
            endPos = Math.Min(endPos, text.Length);
            var snippet = text[startPos..endPos];
            if (startPos > 0) snippet = "..." + snippet;
            if (endPos < text.Length) snippet += "...";

            results.Add(new
            {
                messageIndex = index,
                role = msg.Role.ToString().ToLowerInvariant(),
                position = firstPos,
                snippet,
                messageLength = text.Length,
                timestamp = msg.Timestamp.ToString("o")
            });
        }

        return new
        {
            chatId,
            query,
            totalMatches = results.Count,
            results
        };
    }

    // ══════════════════════════════════════════════════════════════════════
    //  ORCHESTRATOR CONTROL TOOLS
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Aggregate state across a set of orchestrators: Running if ANY is Running,
    /// else the paused state if ANY is paused (HardPaused when they differ),
    /// else WaitingForWork if ANY is waiting, else the first orchestrator's state.
    /// Pure helper — no side effects.
    /// </summary>
    private static string AggregateOrchestratorState(List<TeamOrchestratorService> orchestrators)
    {
        // An empty list yields the literal "NotAvailable" instead of an enum name.
        if (orchestrators.Count == 0) return "NotAvailable";
        var states = orchestrators.Select(o => o.State).ToList();
        if (states.Any(s => s == OrchestratorState.Running))
            return OrchestratorState.Running.ToString();
        // Example: [WaitingForWork, SoftPaused] gives "SoftPaused", [SoftPaused, SoftPaused]
        // collapses to one entry and also gives "SoftPaused", and [SoftPaused, PausedForLimit]
        // gives "HardPaused".
        var paused = states
            .Where(s => s is OrchestratorState.SoftPaused or OrchestratorState.HardPaused || s == OrchestratorState.PausedForLimit)
            .Distinct().ToList();
        if (paused.Count > 0)
            return paused.Count == 1 ? paused[0].ToString() : OrchestratorState.HardPaused.ToString();
        if (states.Any(s => s == OrchestratorState.WaitingForWork))
            return OrchestratorState.WaitingForWork.ToString();
        // When no entry is Running, paused or waiting, the first list entry decides the result.
        return states[0].ToString();
    }

    /// <summary>
    /// Path-safe orchestrator resolution on the UI thread.
    /// Orchestrators carry ConfiguredWorkingDirectory. The request's <c>projectPath</c> param
    /// selects the target; if omitted and exactly one orchestrator exists, that
    /// one is used. Fail-closed when 0 or >1 match.
    /// Captures <c>projectPath</c> + a snapshot of orchestrators on the I/O thread.
    /// </summary>
    private async Task<object> InvokeOrchestratorResolved(
        JsonElement p, Func<TeamOrchestratorService, object> action)
    {
        var ui = _uiDispatcher;
        if (ui is null || !ui.IsAvailable)
            throw new InvalidOperationException("UI dispatcher not available");

        var projectPath = GetString(p, "projectPath");
        var orchestrators = SnapshotOrchestrators();
        return await ui.InvokeAsync(() =>
        {
            if (orchestrators.Count == 0)
                throw new InvalidOperationException("Orchestrator not available");

            TeamOrchestratorService target;
            // A non-empty projectPath is used even when only one orchestrator exists, and a
            // mismatch throws with the configured paths listed. If several paths compare equal,
            // the first in the snapshot wins.
            if (!string.IsNullOrEmpty(projectPath))
            {
                target = orchestrators.FirstOrDefault(o => PathKeyEquals(o.ConfiguredWorkingDirectory, projectPath))
                    ?? throw new InvalidOperationException(
                        $"No orchestrator for projectPath '{projectPath}'; available: {AvailablePaths(orchestrators)}");
            }
            else if (orchestrators.Count == 1)
            {
                target = orchestrators[0];
            }
            else
            {
                // With no projectPath and two or more orchestrators, no action runs.
                throw new InvalidOperationException(
                    $"projectPath required; available: {AvailablePaths(orchestrators)}");
            }
            // The action runs inside the same dispatcher call as the lookup, and its return value
            // becomes the reply.
            return action(target);
        });
    }

    /// <summary>
    /// Two null-or-empty paths compare equal, and an empty one never equals a non-empty one; other
    /// pairs go to PathHelper.PathEqualsSafe. Because the caller passes a non-empty projectPath, an
    /// orchestrator with no configured directory never matches.
    /// </summary>
    private static bool PathKeyEquals(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) return true;
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return PathHelper.PathEqualsSafe(a, b);
    }

    private static string AvailablePaths(List<TeamOrchestratorService> orchestrators)
        => string.Join(", ", orchestrators.Select(o => o.ConfiguredWorkingDirectory ?? "<none>"));

    /// <summary>
    /// Starts the selected orchestrator and reports its State as read right after Start returns.
    /// </summary>
    internal Task<object> HandleOrchestratorStart(JsonElement p) =>
        InvokeOrchestratorResolved(p, orch =>
        {
            orch.Start();
            return new { ok = true, state = orch.State.ToString() };
        });

    /// <summary>
    /// Stops the selected orchestrator and reports its State as read right after Stop returns.
    /// </summary>
    internal Task<object> HandleOrchestratorStop(JsonElement p) =>
        InvokeOrchestratorResolved(p, orch =>
        {
            orch.Stop();
            return new { ok = true, state = orch.State.ToString() };
        });

    /// <summary>
    /// Reports IsSoftPauseRequested alongside the State read right after SoftPause returns.
    /// </summary>
    private Task<object> HandleOrchestratorSoftPause(JsonElement p) =>
        InvokeOrchestratorResolved(p, orch =>
        {
            orch.SoftPause();
            return new { ok = true, state = orch.State.ToString(), softPauseRequested = orch.IsSoftPauseRequested };
        });

    /// <summary>
    /// Hard-pauses the selected orchestrator and reports its State as read afterwards.
    /// </summary>
    private Task<object> HandleOrchestratorHardPause(JsonElement p) =>
        InvokeOrchestratorResolved(p, orch =>
        {
            orch.HardPause();
            return new { ok = true, state = orch.State.ToString() };
        });

    /// <summary>
    /// Resumes the selected orchestrator and reports its State as read afterwards.
    /// </summary>
    private Task<object> HandleOrchestratorResume(JsonElement p) =>
        InvokeOrchestratorResolved(p, orch =>
        {
            orch.Resume();
            return new { ok = true, state = orch.State.ToString() };
        });
}

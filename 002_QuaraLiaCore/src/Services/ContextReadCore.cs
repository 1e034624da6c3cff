/*
 * Answers the read-side context commands against a session's message list: Read returns one
 * message's text, GetState sums up counts and running-summary status, and Search finds messages
 * that contain every query term. A message can be addressed by a full index into the list or by a
 * uaIndex that counts only User and Assistant messages. ResolveFullIndex converts a uaIndex to a
 * full index, and Search reports uaIndex values that can be passed back to Read. Parameters come
 * from a JsonElement and are read through small helpers that return null or a default when a
 * property is missing or has the wrong kind.
 */
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure handlers for context.* read-side domains (read, getState, search).
/// No I/O or UI dependencies — delegates to the session for data access.
/// </summary>
public static class ContextReadCore
{
    /// <summary>
    /// Read cuts message text to this many UTF-16 chars and sets truncated to true when it does.
    /// </summary>
    private const int MaxReadChars = 50000;

    public static object Read(IContextReadSession session, JsonElement p)
    {
        // Missing params throw here; anything else goes to index resolution, which throws
        // ArgumentException when neither an integer 'index' nor an integer 'uaIndex' is present.
        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null)
            throw new ArgumentException("params required: {\"index\": N}");

        // Resolves either 'uaIndex' (user/assistant-only) or 'index' (full Messages[]).
        // All context.* commands use the resolved full index internally for the actual data access.
        var messages = session.ContextMessages;
        var index = ResolveFullIndex(p, messages);

        // ResolveFullIndex does not range-check a full 'index', so an out-of-range value (e.g. 12
        // with 10 messages) ends up here and returns status false with null text and role instead
        // of throwing.
        if (messages == null || index < 0 || index >= messages.Count)
            return new
            {
                status = false,
                text = (string?)null,
                role = (string?)null,
                archived = false,
                truncated = false
            };

        var msg = messages[index];
        string? text = msg.Text;
        bool truncated = false;

        // Example: a 60000-char message returns its first 50000 chars with truncated true; a null
        // text is passed through as null.
        if (text != null && text.Length > MaxReadChars)
        {
            text = text.Substring(0, MaxReadChars);
            truncated = true;
        }

        return new
        {
            status = true,
            text,
            role = msg.Role.ToString(),
            archived = msg.IsArchived,
            truncated
        };
    }

    public static object GetState(IContextReadSession session, JsonElement p)
    {
        // Only a JSON true turns the map on; false, the string "true" or non-object params leave
        // it off.
        bool includeIndexMap = p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("includeIndexMap", out var im)
            && im.ValueKind == JsonValueKind.True;

        var messages = session.ContextMessages;
        int totalUa = 0;
        int archivedCount = 0;
        // The list stays null when it is not requested, so the response's indexMap is null rather
        // than an empty array.
        var indexMap = includeIndexMap ? new List<int>() : null;

        for (int i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            if (m.IsArchived) archivedCount++;
            if (m.Role == MessageRole.User || m.Role == MessageRole.Assistant)
            {
                // indexMap[k] is the full index of the k-th User/Assistant message, which reverses
                // ResolveFullIndex's uaIndex lookup; archived messages are counted here as well.
                indexMap?.Add(i);
                totalUa++;
            }
        }

        // LastSummarizedIndex is a uaIndex, or negative when nothing is summarized. For example,
        // 10 UA messages with lastSum 6 give unsummarizedCount 3, and lastSum -1 gives 10.
        int lastSum = session.LastSummarizedIndex;
        string indexMapFormat = "user_assistant_only";
        string indexMapNote = "All context.* commands accept both 'index' (full Messages[]) and 'uaIndex' (user/assistant-only). " +
            "context.updateSummary uses UA-only indices for lastSummarizedIndex. " +
            "Pass includeIndexMap:true to get the full mapping.";

        // summaryUsagePercent measures the summary against 10000 chars and clamps to 0..100, e.g.
        // 2500 chars gives 25; summaryPreview keeps the first 200 chars plus "..." and is then
        // sanitized.
        return new
        {
            indexMapFormat,
            indexMapNote,
            hasSummary = !string.IsNullOrEmpty(session.RunningContextSummary),
            lastSummarizedIndex = lastSum,
            totalUaMessages = totalUa,
            totalRawMessages = messages.Count,
            unsummarizedCount = lastSum >= 0 ? totalUa - lastSum - 1 : totalUa,
            archivedCount,
            indexMap = indexMap?.ToArray(),
            runningSummaryChars = session.RunningContextSummary?.Length ?? 0,
            summaryUsagePercent = session.RunningContextSummary != null
                ? Math.Clamp((int)Math.Round(100.0 * session.RunningContextSummary.Length / 10000.0), 0, 100)
                : 0,
            summaryPreview = session.RunningContextSummary is { } s
                ? PromptStructureSanitizer.Sanitize(s.Length > 200 ? s.Substring(0, 200) + "..." : s)
                : null,
            chatId = session.CurrentChatId
        };
    }

    public static object Search(IContextReadSession session, JsonElement p)
    {
        // A query that is absent or is not a JSON string is reported as required.
        var query = GetString(p, "query") ?? throw new ArgumentException("query (string) is required");
        if (query.Length > 500) throw new ArgumentException("query exceeds 500 chars");

        // Non-integer values fall back to the defaults. The limits are then clamped: maxResults to
        // 1..20 and contextChars to 100..2000.
        int maxResults = GetInt(p, "maxResults", 5);
        if (maxResults < 1) maxResults = 1;
        if (maxResults > 20) maxResults = 20;

        int contextChars = GetInt(p, "contextChars", 500);
        if (contextChars < 100) contextChars = 100;
        if (contextChars > 2000) contextChars = 2000;

        var messages = session.ContextMessages;

        var candidates = new List<(int uaIndex, string role, string text, bool isArchived)>(messages.Count);
        int uaIndex = -1;
        for (int i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            // Only User and Assistant messages are searched, and each is reported by its index among
            // them (the uaIndex context.read takes). Empty texts are never searched. Archived
            // messages are searched and flagged.
            if (m.Role is not (MessageRole.User or MessageRole.Assistant)) continue;
            uaIndex++;
            var text = m.Text;
            if (string.IsNullOrEmpty(text)) continue;
            candidates.Add((uaIndex, m.Role.ToString(), text, m.IsArchived));
        }

        // The query is split only on plain spaces, so tabs and newlines stay inside a term. A
        // query made only of spaces yields no terms, and no candidate matches because
        // firstMatchPos stays -1.
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var results = new List<object>();

        foreach (var c in candidates)
        {
            // Candidates are visited in conversation order and the loop stops at maxResults, so
            // the results are the earliest matches rather than a ranking.
            if (results.Count >= maxResults) break;

            bool allFound = true;
            int firstMatchPos = -1;
            foreach (var term in terms)
            {
                // Every term must appear somewhere in the text, ignoring case and in any order.
                // firstMatchPos ends up as the earliest position of any term.
                int pos = c.text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                if (pos < 0) { allFound = false; break; }
                if (firstMatchPos < 0 || pos < firstMatchPos) firstMatchPos = pos;
            }
            if (!allFound || firstMatchPos < 0) continue;

            // The window is centred on the first match, using the first term's length. Example:
            // contextChars 500, firstMatchPos 1000 and a 5-char first term give start 750 and end
            // 1255.
            int matchLen = terms[0].Length;
            int start = Math.Max(0, firstMatchPos - contextChars / 2);
            int end = Math.Min(c.text.Length, firstMatchPos + matchLen + contextChars / 2);

            // Start moves back over a low surrogate and end moves forward past a high surrogate,
            // so the snippet never splits a surrogate pair; the second Min keeps end inside the
            // text.
            if (start > 0 && char.IsLowSurrogate(c.text[start]))
                start--;
            if (end < c.text.Length && char.IsHighSurrogate(c.text[end - 1]))
                end++;
            end = Math.Min(end, c.text.Length);

            string snippet = c.text[start..end];
            // An ellipsis is added only on a side where text was cut off.
            if (start > 0) snippet = "..." + snippet;
            if (end < c.text.Length) snippet = snippet + "...";

            // matchPos is a char offset into the full message text, not into the snippet.
            results.Add(new
            {
                uaIndex = c.uaIndex,
                role = c.role,
                matchPos = firstMatchPos,
                context = snippet,
                archived = c.isArchived,
                textLength = c.text.Length
            });
        }

        return new
        {
            query,
            matches = results.Count,
            results
        };
    }

    // ------------------------------------------------------------------
    // Index resolution helpers
    // ------------------------------------------------------------------

    public static int ResolveFullIndex(JsonElement item, IReadOnlyList<IContextMessage> messages)
    {
        // uaIndex wins when both properties are present, and a non-integer uaIndex falls through
        // to 'index'. Example: roles [System, User, Tool, Assistant] with uaIndex 1 resolve to
        // full index 3. A negative or too-large uaIndex never matches and throws with the number
        // of UA messages.
        if (item.TryGetProperty("uaIndex", out var uaElem) && uaElem.TryGetInt32(out var uaIdx))
        {
            int uaCounter = 0;
            for (int i = 0; i < messages.Count; i++)
            {
                if (messages[i].Role != MessageRole.User && messages[i].Role != MessageRole.Assistant)
                    continue;
                if (uaCounter == uaIdx)
                    return i;
                uaCounter++;
            }
            throw new ArgumentException(
                $"uaIndex {uaIdx} out of range — only {uaCounter} user/assistant messages exist");
        }

        // A full index is returned without a range check; Read and ContextWriteCore.Archive check
        // it against the list afterwards.
        if (item.TryGetProperty("index", out var idxElem) && idxElem.TryGetInt32(out var fullIdx))
            return fullIdx;

        throw new ArgumentException(
            "Each entry must have an integer 'index' or 'uaIndex'");
    }

    // ------------------------------------------------------------------
    // JsonElement helpers
    // ------------------------------------------------------------------

    private static string? GetString(JsonElement p, string name)
    {
        // Null or missing params and non-string values all come back as null, which callers treat
        // as absent.
        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null) return null;
        if (!p.TryGetProperty(name, out var e)) return null;
        return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }

    private static int GetInt(JsonElement p, string name, int defaultValue = 0)
    {
        // Values that are not 32-bit integers, such as 2.5 or "5", return the default instead of
        // throwing.
        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null) return defaultValue;
        if (!p.TryGetProperty(name, out var e)) return defaultValue;
        return e.TryGetInt32(out var v) ? v : defaultValue;
    }
}

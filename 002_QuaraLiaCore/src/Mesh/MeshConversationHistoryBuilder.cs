using System.Text;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

public static class MeshConversationHistoryBuilder
{
    /// <summary>
    /// The budget is counted in string.Length units per block. Header, notice and stats lines are
    /// outside it. On the summary path only the unsummarized entries count, not the summary text.
    /// </summary>
    private const int MaxHistoryChars = 80_000;

    /// <summary>
    /// Builds a preamble containing all prior conversation messages for session restart replay.
    /// </summary>
    /// <param name="excludeLastUserMessage">
    /// When true, excludes the final user message from the preamble.
    /// Use when the last user message will be sent as the turn argument separately.
    /// </param>
    public static string? Build(IReadOnlyList<ChatMessage> messages, bool excludeLastUserMessage = false)
    {
        // A lastSummarizedIndex of -1 turns off the summary path, so this overload always does a
        // full replay.
        return Build(messages, null, -1, excludeLastUserMessage);
    }

    /// <summary>
    /// Builds a preamble using a running context summary when available.
    /// If <paramref name="runningContextSummary"/> exists and covers earlier messages,
    /// emits summary + unsummarized messages; otherwise falls back to full replay.
    /// </summary>
    public static string? Build(
        IReadOnlyList<ChatMessage> messages,
        string? runningContextSummary,
        int lastSummarizedIndex,
        bool excludeLastUserMessage = false)
    {
        // Detached-summary path: no messages but a "distilled expertise" summary should
        // survive the restart instead of being discarded. Return it wrapped in the same
        // <conversation-context> envelope the normal summary block uses so agents see
        // a consistent context shape.
        if (ChatHistoryEntry.IsDetachedSummary(runningContextSummary, lastSummarizedIndex)
            && (messages == null || !HasAnyConversationHistory(messages)))
        {
            // The detached summary wins only when there is no non-system message. With real
            // history, the normal paths below are used.
            return BuildDetachedSummaryBlock(runningContextSummary!);
        }

        // A history made only of System/SystemTrigger messages produces no preamble. A history
        // with only archived messages passes this check but can still return null further down.
        if (messages == null || !HasAnyConversationHistory(messages))
            return null;

        // Try summary-based approach first
        if (!string.IsNullOrEmpty(runningContextSummary) && lastSummarizedIndex >= 0)
        {
            // This returns null when the summary already reaches the end boundary. The full replay
            // below then runs, even though a summary exists.
            var summaryPreamble = BuildSummaryBlock(messages, runningContextSummary, lastSummarizedIndex, excludeLastUserMessage);
            if (summaryPreamble != null)
                return summaryPreamble;
            // BuildSummaryBlock returned null (e.g. no unsummarized messages) — fall through to legacy
        }

        var legacyEntryCount = 0;
        var sb = new StringBuilder();
        var archivedCount = 0;
        var truncated = false;

        // This scans the whole list, including a last user message that is later excluded.
        var hasArchived = HasArchivedMessages(messages);

        sb.AppendLine(hasArchived
            ? "Below is the conversation history for this session. Some earlier messages have been archived to reduce context size."
            : "Below is the conversation history for this session, replayed because the CLI session was restarted.");
        sb.AppendLine("IMPORTANT: The CLI session was restarted to apply context changes. You have lost tool permissions, MCP server connections, and file snapshots from the previous session. Re-read any files you need before editing them.");
        sb.AppendLine("Use iml-api context.archive/context.read to manage context as conversation grows.");
        sb.AppendLine("Use iml-api context.archive with {\"restore\": true, \"indices\": [...]} to unarchive.");
        sb.AppendLine();

        // Determine the end boundary (exclude the final user message if requested)
        var endExclusive = messages.Count;
        // Only a trailing User message is dropped. If the last message has any other role, nothing
        // is excluded.
        if (excludeLastUserMessage && endExclusive > 0 && messages[endExclusive - 1].Role == MessageRole.User)
        {
            endExclusive--;
        }

        // Walk backwards over the non-archived, non-system messages.
        // When we hit the char limit, we stop at the full boundary so the preamble
        // never contains a partial entry. `firstIncludedIdx` tracks the earliest index
        // that actually shipped — everything before it is counted as omitted.
        var included = new List<string>();
        var totalChars = 0;
        var firstIncludedIdx = endExclusive; // "nothing included yet"
        // The walk goes newest-first, so truncation drops the oldest messages. It stops at the
        // first entry that doesn't fit, so older, smaller entries are never slotted in after a
        // gap.
        for (var i = endExclusive - 1; i >= 0; i--)
        {
            var m = messages[i];
            if (m.IsArchived)
            {
                // Only archived messages visited before the walk stops are counted here.
                archivedCount++;
                continue;
            }

            var role = m.Role;
            if (role == MessageRole.System || role == MessageRole.SystemTrigger)
            {
                continue;
            }

            var contentText = m.Text;
            var toolLine = BuildToolTraceLine(m);
            if (string.IsNullOrEmpty(contentText) && string.IsNullOrEmpty(toolLine))
                continue;
            var sanitizedText = PromptStructureSanitizer.Sanitize(contentText ?? "");

            // [i] is the position in the full list, including system and archived messages. The
            // summary block numbers entries differently.
            var entry = $"[{i}] {m.Role}: {sanitizedText}";
            if (!string.IsNullOrEmpty(toolLine))
                entry += "\n" + PromptStructureSanitizer.Sanitize(toolLine);
            if (totalChars + entry.Length > MaxHistoryChars)
            {
                truncated = true;
                break;
            }

            included.Add(entry);
            totalChars += entry.Length;
            legacyEntryCount++;
            firstIncludedIdx = i;
        }

        // This is also null when the newest eligible entry alone exceeds MaxHistoryChars, because
        // no partial entry is ever emitted.
        if (legacyEntryCount == 0)
            return null;

        if (truncated)
        {
            // Count the non-archived, non-system messages before the first included one
            var omittedCount = 0;
            // This count includes messages with no text and no tool trace, which the walk above
            // skips.
            for (var i = 0; i < firstIncludedIdx; i++)
            {
                var m = messages[i];
                if (m.IsArchived)
                {
                    continue;
                }
                var role = m.Role;
                if (role == MessageRole.System || role == MessageRole.SystemTrigger)
                {
                    continue;
                }
                omittedCount++;
            }
            sb.AppendLine($"[... {omittedCount} older messages omitted — use iml-api context.read to access]");
        }

        // Restores chronological order after the backwards walk.
        included.Reverse();
        foreach (var entry in included)
            sb.AppendLine(entry);

        sb.AppendLine();
        var statsLine = $"Context stats: {legacyEntryCount} messages included, {archivedCount} archived (excluded).";
        if (truncated)
            statsLine += " History was truncated due to size limits.";
        sb.AppendLine(statsLine);

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Produces the detached-summary preamble emitted when the history has been cut
    /// but the running context summary is still live (cross-session expertise carry).
    /// Keeps the <conversation-context> envelope for consistent agent-side parsing,
    /// and labels the section so the agent understands there are no prior messages
    /// to re-read — this IS the full context.
    /// </summary>
    private static string BuildDetachedSummaryBlock(string runningContextSummary)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## Carried-Over Expertise");
        sb.AppendLine("This is distilled expertise carried over from a previous chat. There is no message history in this chat — the summary below is the full context.");
        sb.AppendLine(PromptStructureSanitizer.Sanitize(runningContextSummary));
        return "<conversation-context>\n" + sb.ToString().TrimEnd() + "\n</conversation-context>";
    }

    /// <summary>
    /// Builds a preamble from a running context summary + unsummarized messages.
    /// Returns null if there are no unsummarized messages to include.
    /// </summary>
    private static string? BuildSummaryBlock(
        IReadOnlyList<ChatMessage> messages,
        string runningContextSummary,
        int lastSummarizedIndex,
        bool excludeLastUserMessage)
    {
        // Build an index of user/assistant messages with their index among those messages
        var indexed = new List<(int Idx, ChatMessage Msg)>();
        // These positions count only User/Assistant messages. lastSummarizedIndex is read in this
        // numbering. Example: [System, User, Assistant] gives the User 0 and the Assistant 1.
        var userAssistantIndex = 0;
        foreach (var m in messages)
        {
            if (m.Role is MessageRole.User or MessageRole.Assistant)
            {
                indexed.Add((userAssistantIndex, m));
                userAssistantIndex++;
            }
        }

        var total = indexed.Count;

        // Determine end boundary (exclude the final user message if requested)
        var endExclusive = total;
        // This tests the last user/assistant message, so trailing system messages do not stop the
        // exclusion.
        if (excludeLastUserMessage && endExclusive > 0 && indexed[endExclusive - 1].Msg.Role == MessageRole.User)
        {
            endExclusive--;
        }

        // If the summary already covers all messages up to the boundary, no unsummarized messages remain
        if (lastSummarizedIndex >= endExclusive)
            return null;

        var sb = new StringBuilder();
        sb.AppendLine("## Running Context Summary");
        sb.AppendLine($"(covers messages 0..{lastSummarizedIndex})");
        sb.AppendLine(PromptStructureSanitizer.Sanitize(runningContextSummary));

        // Unsummarized messages: indices from lastSummarizedIndex+1 to endExclusive-1
        var unsummarizedStart = lastSummarizedIndex + 1;
        // False when lastSummarizedIndex equals endExclusive - 1. The block then carries only the
        // summary.
        if (unsummarizedStart < endExclusive)
        {
            sb.AppendLine();
            sb.AppendLine("## Unsummarized Recent Messages");
            sb.AppendLine($"(messages {unsummarizedStart}..{endExclusive - 1} — not yet in summary)");

            // Walk backwards from endExclusive-1 to unsummarizedStart, respecting char budget.
            // Entries are never cut in half: the first one that doesn't fit stops the walk.
            var entries = new List<string>();
            var totalChars = 0;
            // Archived and empty messages are skipped but keep their index, so the printed range
            // can contain gaps.
            for (var idx = endExclusive - 1; idx >= unsummarizedStart; idx--)
            {
                var (_, m) = indexed[idx];
                if (m.IsArchived)
                    continue;

                var contentText = m.Text;
                var toolLine = BuildToolTraceLine(m);
                if (string.IsNullOrEmpty(contentText) && string.IsNullOrEmpty(toolLine))
                    continue;

                var sanitizedText = PromptStructureSanitizer.Sanitize(contentText ?? "");
                var entry = $"[{idx}] {m.Role}: {sanitizedText}";
                if (!string.IsNullOrEmpty(toolLine))
                    entry += "\n" + PromptStructureSanitizer.Sanitize(toolLine);

                if (totalChars + entry.Length > MaxHistoryChars)
                {
                    // Count all lost messages (from unsummarizedStart through idx inclusive)
                    var truncatedCount = 1; // current idx failed the check
                    // Example: start 5, failing idx 9, and idx 7 archived. That gives 1 + (8, 6,
                    // 5) = 4 truncated messages.
                    for (var j = idx - 1; j >= unsummarizedStart; j--)
                    {
                        var (_, mm) = indexed[j];
                        if (mm.IsArchived) continue;
                        var ct = mm.Text;
                        var tl = BuildToolTraceLine(mm);
                        if (!string.IsNullOrEmpty(ct) || !string.IsNullOrEmpty(tl))
                            truncatedCount++;
                    }
                    sb.AppendLine($"[... {truncatedCount} older unsummarized messages truncated]");
                    break;
                }

                entries.Add(entry);
                totalChars += entry.Length;
            }

            entries.Reverse();
            foreach (var e in entries)
                sb.AppendLine(e);
        }

        return "<conversation-context>\n" + sb.ToString().TrimEnd() + "\n</conversation-context>";
    }


    /// <summary>
    /// Only assistant messages with at least one tool output get a trace. Input is capped at 200
    /// characters and output at 500, each followed by "…". Whitespace-only input shows as {}.
    /// </summary>
    private static string? BuildToolTraceLine(ChatMessage m)
    {
        if (m.Role != MessageRole.Assistant || m.ToolUses.Count == 0) return null;
        var parts = new List<string>();
        foreach (var tool in m.ToolUses)
        {
            // Tool rows without any output are not shipped to the CLI.
            if (string.IsNullOrEmpty(tool.Output)) continue;
            var inputBrief = string.IsNullOrWhiteSpace(tool.Input) ? "{}" : tool.Input;
            if (inputBrief.Length > 200) inputBrief = inputBrief[..200] + "…";
            var outBrief = tool.Output ?? "";
            if (outBrief.Length > 500) outBrief = outBrief[..500] + "…";
            parts.Add($"  - {tool.ToolName}({inputBrief}) → {outBrief}");
        }
        if (parts.Count == 0) return null;
        return "[tool trace]\n" + string.Join("\n", parts);
    }

    /// <summary>
    /// Archived messages count as history here.
    /// </summary>
    private static bool HasAnyConversationHistory(IReadOnlyList<ChatMessage> messages)
    {
        foreach (var m in messages)
        {
            if (m.Role is not (MessageRole.System or MessageRole.SystemTrigger))
                return true;
        }
        return false;
    }

    private static bool HasArchivedMessages(IReadOnlyList<ChatMessage> messages)
    {
        foreach (var m in messages)
        {
            if (m.IsArchived)
                return true;
        }
        return false;
    }
}

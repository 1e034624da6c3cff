using System.Text.RegularExpressions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.ViewModels;

namespace QuaraLia.Services;

/// <summary>
/// Captures a closing sub-chat as a SubChatHistoryEntry and persists it (RI-23),
/// as a full transcript of the sub-chat's messages.
/// </summary>
internal static class SubChatTranscriptBuilder
{
    /// <summary>
    /// Build the history entry for a closing sub-chat. Returns null when the
    /// chat produced nothing worth keeping (no messages, no escalation) — an
    /// empty husk is not worth a coach memory row.
    /// </summary>
    internal static SubChatHistoryEntry? BuildEntry(
        SubChatItemViewModel item,
        IReadOnlyList<MessageViewModel>? messages,
        string? workingDirectory)
    {
        // Null only when there are no messages and no escalation text. An escalation alone is
        // enough to keep an entry.
        if ((messages is null || messages.Count == 0) && string.IsNullOrEmpty(item.EscalationMessage))
            return null;

        // ParentChatId falls back to CreatedByChatId, and ProjectPath falls back to the project
        // name when no working directory is given. An unset EndTime is recorded as the current UTC
        // time.
        return new SubChatHistoryEntry
        {
            SessionId = item.Id,
            ParentChatId = item.ParentChatId ?? item.CreatedByChatId,
            Type = item.Type.ToString(),
            Title = item.Title,
            ProjectPath = !string.IsNullOrEmpty(workingDirectory) ? workingDirectory : item.ProjectName,
            Status = MapStatus(item),
            CreatedAt = item.StartTime,
            ClosedAt = item.EndTime ?? DateTime.UtcNow,
            EscalationMessage = item.EscalationMessage,
            // MessageViewModel → ChatMessage is View-side (it touches WPF
            // Visibility). QuaraLia Core must not depend on it, so the
            // conversion happens here.
            Messages = messages?.Select(ChatSessionViewModel.ToChatMessage).ToList() ?? new()
        };
    }

    /// <summary>
    /// NeedsEscalation takes precedence over Status. A chat closed while still running is recorded
    /// as "stopped".
    /// </summary>
    internal static string MapStatus(SubChatItemViewModel item)
    {
        if (item.NeedsEscalation)
            return "escalated";
        return item.Status switch
        {
            SubChatItemStatus.Completed => "completed",
            SubChatItemStatus.Failed => "failed",
            SubChatItemStatus.Stopped => "stopped",
            SubChatItemStatus.Running => "stopped",
            _ => "stopped"
        };
    }

    /// <summary>
    /// The last thing the sub-chat said — the only part of its words that ever
    /// reaches the parent as a tool result. Prefers the last non-empty
    /// assistant message, then the escalation text, then a placeholder.
    /// </summary>
    internal static string ExtractTail(
        SubChatItemViewModel item,
        IReadOnlyList<MessageViewModel>? messages,
        int maxLength = 200)
    {
        // Scans from the newest message backwards, taking the first assistant message with visible
        // text.
        string? text = null;
        if (messages is not null)
        {
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                var m = messages[i];
                if (m is not null
                    && m.Role == MessageRole.Assistant
                    && !string.IsNullOrWhiteSpace(m.RawText))
                {
                    text = m.RawText;
                    break;
                }
            }
        }

        // Escalation text is used only when the item still needs escalation.
        if (string.IsNullOrWhiteSpace(text) && item.NeedsEscalation)
            text = item.EscalationMessage;

        if (string.IsNullOrWhiteSpace(text))
            return "(no output)";

        // Whitespace runs collapse to one space, so "a\n\n  b" becomes "a b".
        text = Regex.Replace(text.Trim(), @"\s+", " ");
        // Keeps the end, not the start. A 500-character text with maxLength 200 becomes "…" plus
        // its last 200 characters.
        return text.Length > maxLength ? "…" + text[^maxLength..] : text;
    }

    internal static void Persist(
        SubChatHistoryService history,
        SubChatItemViewModel item,
        IReadOnlyList<MessageViewModel>? messages,
        string? workingDirectory)
    {
        // Never throws. A failed build or save is only logged, so closing the chat is not
        // interrupted.
        try
        {
            var entry = BuildEntry(item, messages, workingDirectory);
            if (entry is null)
                return;
            history.Save(entry);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("SUBCHAT_HISTORY", $"Failed to persist {item.Id}: {ex.Message}");
        }
    }
}

using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaraLia.Services
{
    /// <summary>
    /// Builds a <see cref="SubChatHistoryEntry"/> from a sub-chat VM and persists it to the
    /// history file.
    /// </summary>
    internal static class SubChatTranscriptBuilder
    {
        /// <summary>
        /// Construct a snapshot from the sub-chat VM plus the streaming message list it was
        /// driving. Returns null when the sub-chat has neither messages nor an escalation note —
        /// the caller can treat that as "nothing to record".
        /// </summary>
        internal static SubChatHistoryEntry? BuildEntry(
            SubChatItemViewModel item,
            IReadOnlyList<MessageViewModel>? messages,
            string? workingDirectory)
        {
            // A sub-chat that has an escalation note but no messages is still recorded, with an
            // empty message list.
            if ((messages == null || messages.Count == 0) && string.IsNullOrEmpty(item.EscalationMessage))
                return null;

            // ParentChatId falls back to the creator chat, and ProjectPath falls back to the
            // project name when no working directory is given.
            var entry = new SubChatHistoryEntry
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
                Messages = messages?.Select(ChatSessionViewModel.ToChatMessage).ToList() ?? new(),
            };
            return entry;
        }

        /// <summary>Map the runtime sub-chat status into the persisted status vocabulary
        /// ('completed' and 'failed' are distinct; anything else is recorded as 'stopped').</summary>
        internal static string MapStatus(SubChatItemViewModel item)
        {
            // Escalation overrides every runtime status, so even a completed sub-chat that needs
            // escalation is saved as escalated.
            if (item.NeedsEscalation)
                return "escalated";

            // Running maps to stopped because a record is only written once the sub-chat is
            // closed, so an unfinished run counts as stopped.
            return item.Status switch
            {
                SubChatItemStatus.Completed => "completed",
                SubChatItemStatus.Failed => "failed",
                SubChatItemStatus.Stopped => "stopped",
                SubChatItemStatus.Running => "stopped",
                _ => "stopped",
            };
        }

        /// <summary>
        /// Short, single-line preview of the last assistant message (last-N chars,
        /// whitespace-collapsed).
        /// </summary>
        internal static string ExtractTail(SubChatItemViewModel item, IReadOnlyList<MessageViewModel>? messages, int maxLength = 200)
        {
            string? raw = null;
            if (messages != null)
            {
                // Walk from the end; pick the most recent non-empty assistant message.
                // Tools-only assistant rows have empty RawText and would otherwise mask
                // the real answer.
                for (int i = messages.Count - 1; i >= 0; i--)
                {
                    var msg = messages[i];
                    if (msg == null) continue;
                    if (msg.Role != MessageRole.Assistant) continue;
                    if (string.IsNullOrWhiteSpace(msg.RawText)) continue;
                    raw = msg.RawText;
                    break;
                }
            }

            // An escalated sub-chat that produced no assistant text still gets a preview from its
            // escalation note.
            if (string.IsNullOrWhiteSpace(raw) && item.NeedsEscalation)
                raw = item.EscalationMessage;

            if (string.IsNullOrWhiteSpace(raw))
                return "(no output)";

            // Trim and collapse runs of whitespace so the preview reads as a single line.
            var collapsed = Regex.Replace(raw.Trim(), @"\s+", " ");
            if (collapsed.Length <= maxLength) return collapsed;
            // Keeps the end of the text because the last part of an answer usually holds the
            // conclusion; with maxLength 200 a 500-character answer becomes an ellipsis plus its
            // final 200 characters.
            return "…" + collapsed[^maxLength..];
        }

        /// <summary>
        /// Apply the build + save sequence used by every persist trigger. Any caller can
        /// pass an already-snapshotted <paramref name="messages"/> list (which is what
        /// we want when the live observable might be mid-update on another thread).
        /// </summary>
        internal static void Persist(
            SubChatHistoryService history,
            SubChatItemViewModel item,
            IReadOnlyList<MessageViewModel>? messages,
            string? workingDirectory)
        {
            // Failures during build or save are logged and swallowed, so a persist trigger never
            // throws to its caller.
            try
            {
                var entry = BuildEntry(item, messages, workingDirectory);
                // Null means nothing to record, so no empty history entry is written.
                if (entry == null) return;
                history.Save(entry);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log(
                    "SUBCHAT_HISTORY",
                    $"Failed to persist {item.Id}: {ex.Message}");
            }
        }
    }
}

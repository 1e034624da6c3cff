using System;
using QuaraLia.Core.Models;

namespace QuaraLia.Services
{
    /// <summary>
    /// Raises the sub-chat escalation notice toward the owning parent chat's inbox.
    /// The ONE place that decides how an escalation reaches the parent, so the delegate and the
    /// other monitoring paths cannot diverge. <c>respondable</c> false delivers a notice whose
    /// room cannot be answered.
    /// </summary>
    internal static class SubChatEscalationNotice
    {
        /// <returns>true when the notifier was available and the notice was handed off; false when
        /// there was nothing to deliver or delivery failed. Either way this never throws.</returns>
        internal static bool Raise(
            SubChatCompletionNotifierService? notifier,
            bool sessionAlive,
            string? ownerChatId,
            string? subChatId,
            string? message,
            string? projectPath,
            string producer,
            bool respondable = true)
        {
            // Never throws. A missing notifier or a failed delivery is logged and reported as
            // false, so teardown callers keep going.
            if (notifier == null)
            {
                Log($"{producer}: SubChatNotifier not wired, escalation notice for sub-chat {subChatId} not delivered");
                return false;
            }
            try
            {
                // A blank owner id is passed as null. A blank message gets a placeholder reason,
                // while the raw text, or "", is passed as well.
                var ownerKey = string.IsNullOrWhiteSpace(ownerChatId) ? null : ownerChatId;
                var reason = string.IsNullOrWhiteSpace(message) ? "(no detail provided)" : message;
                notifier.NotifyEscalation(ownerKey, subChatId, reason, null, projectPath,
                    message ?? "", respondable, sessionAlive);
                // On success only dead-session notices are logged.
                if (!sessionAlive)
                    Log($"{producer}: escalation notice for sub-chat {subChatId} raised as UNANSWERABLE, session already gone");
                return true;
            }
            catch (Exception ex)
            {
                Log($"{producer}: failed to deliver escalation notice for sub-chat {subChatId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>Drops every queued escalation notice, and every one still held in memory, of a
        /// sub-chat that can no longer answer.</summary>
        internal static int DropQueued(
            SubChatCompletionNotifierService? notifier,
            string subChatId,
            string producer)
        {
            try
            {
                // A null notifier or an empty id drops nothing and returns 0. Any exception also
                // yields 0.
                if (notifier == null || string.IsNullOrEmpty(subChatId)) return 0;
                // Sums the pending inbox entries and the delivered in-memory notices that match by
                // EscalationSessionId. Null entries are skipped.
                var removed = notifier.DropPendingForSubChat(subChatId)
                            + notifier.DropDeliveredInMemory(subChatId, c => c?.EscalationSessionId == subChatId);
                if (removed > 0)
                    Log($"{producer}: dropped {removed} queued escalation notice(s) for dead sub-chat {subChatId}");
                return removed;
            }
            catch (Exception ex)
            {
                Log($"{producer}: failed to drop queued escalation notice for {subChatId}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>User answered this sub-chat's open question: drop that EXACT escalation request
        /// from the inbox + the chat's in-memory lists. Matches this sub-chat's escalation only —
        /// never another sub-chat's notice or an unrelated completion.</summary>
        internal static int DropAnswered(
            SubChatCompletionNotifierService? notifier,
            string subChatId,
            string question,
            string producer)
        {
            try
            {
                if (notifier == null || string.IsNullOrEmpty(subChatId)) return 0;
                // The id comes from both the sub-chat id and the question text, so another
                // question from the same sub-chat stays in place.
                var questionId = InboxCorrelation.MakeQuestionId(subChatId, question);
                // Pending entries are searched across every chat, not only the owner.
                var removed = notifier.RemovePendingAnyChat(
                                  c => c != null && c.EscalationSessionId == subChatId &&
                                       c.QuestionId == questionId)
                            + notifier.DropDeliveredInMemory(
                                  subChatId, c => c != null && c.EscalationSessionId == subChatId &&
                                                  c.QuestionId == questionId);
                if (removed > 0)
                    Log($"{producer}: dropped {removed} queued escalation notice(s) for answered sub-chat {subChatId}");
                return removed;
            }
            catch (Exception ex)
            {
                Log($"{producer}: failed to drop answered escalation notice for {subChatId}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Logging failures are swallowed.
        /// </summary>
        private static void Log(string message)
        {
            try { DiagnosticLogger.Log("SUBCHAT_ESCALATION", message); }
            catch { /* diagnostics must never break the escalation path */ }
        }
    }
}

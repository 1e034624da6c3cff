/*
 * For each given chat session, cancels the open review, then stops every running sub-chat after
 * posting one shared notice built from the operation kind into its message list.
 */
using QuaraLia.ViewModels;

namespace QuaraLia.Services;

/// <summary>
/// Unified shutdown of live sub-chat work and open review for account ops.
/// </summary>
public static class AccountOperationSessionStopper
{
    public static void StopLiveWork(IEnumerable<ChatSessionViewModel> sessions, AccountOperationKind kind)
    {
        var notice = AccountOperationSubChatNotice.Format(kind);
        foreach (var session in sessions)
        {
            session.CancelReview(settleUserPending: false);

            foreach (var sub in session.SubChatItems.Where(s => s.IsRunning))
            {
                var sub2 = sub.ActiveSession;
                // A running sub-chat with no active session is skipped, so it gets no notice and
                // is neither interrupted nor stopped.
                if (sub2 is null)
                    continue;
                sub2.Messages.Add(new MessageViewModel(Core.Models.MessageRole.System, notice));
                sub.Interrupt(notice);
                sub2.Stop();
            }
        }
    }
}

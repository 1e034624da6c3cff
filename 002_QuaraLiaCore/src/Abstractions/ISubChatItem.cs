/*
 * Gives UI and core code a read-only view of one sub-chat item. It covers identity, type, status
 * with display strings, timing, output preview, escalation state, the owning chat keys and its
 * session's messages. A few methods act on the item: they clear or answer an escalation, send text
 * into its session, or stop that session.
 */
namespace QuaraLia.Core.Abstractions
{

public interface ISubChatItem
{
    string Id { get; }

    string Title { get; }

    QuaraLia.Core.Models.SubChatItemType Type { get; }

    DateTime StartTime { get; }

    string ProjectName { get; }

    QuaraLia.Core.Models.SubChatItemStatus Status { get; }

    string StatusIcon { get; }

    bool IsRunning { get; }

    string ElapsedText { get; }

    string OutputPreview { get; }

    string ReviewRoundText { get; }

    string Description { get; }

    bool NeedsEscalation { get; }

    string EscalationMessage { get; }

    /// <summary>Running or awaiting the user's response.</summary>
    bool IsActive { get; }

    string? CreatedByChatId { get; }

    string? ParentChatKey { get; }

    bool IsSessionActive { get; }

    bool IsReviewFixSession { get; }

    int SessionMessageCount { get; }

    /// <summary>
    /// Messages of the session, or of the review session for review-fix items.
    /// </summary>
    IReadOnlyList<IMessage> SessionOrReviewMessages { get; }

    void ClearEscalation();

    bool RequestEscalationResponse(string userResponse);

    void SendMessageToSession(string text);

    void StopSession();
}
}

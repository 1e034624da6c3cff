namespace QuaraLia;

/// <summary>
/// Pure decision logic for the "Send Later" affordance — unit-testable
/// without instantiating a window.
///
/// Gating decisions:
///  • a schedule is present
///  • trimmed text non-empty (nothing means nothing to schedule)
///  • no attached files and no non-text blocks
///  • a chat already exists (the deferral targets its chat id)
///  • the main chat, not a subchat
/// </summary>
internal static class SendLaterGate
{
    public const string NonTextContentReason =
        "Quotes, attachments and pasted images can't be scheduled — send now or remove them";
    public const string NoChatReason =
        "Send a message first to start this chat, then you can schedule a follow-up";
    public const string SubChatReason =
        "Scheduling works in the main chat only — switch back to it to send later";

    /// <summary>
    /// All six conditions must hold. DisabledReason has no schedule parameter, so a missing
    /// schedule disables the button without any tooltip text.
    /// </summary>
    public static bool CanSendLater(
        bool schedulePresent,
        string inputText,
        bool hasAttachments,
        bool hasNonTextBlocks,
        bool hasChatId,
        bool mainChatSelected) =>
        schedulePresent && mainChatSelected && !string.IsNullOrWhiteSpace(inputText)
        && !hasAttachments && !hasNonTextBlocks && hasChatId;

    /// <summary>Why Send Later is greyed out (for the tooltip), or "" when
    /// there is nothing to say about it.</summary>
    public static string DisabledReason(
        string inputText,
        bool hasAttachments,
        bool hasNonTextBlocks,
        bool hasChatId,
        bool mainChatSelected)
    {
        // Empty or whitespace text gets no tooltip at all. The checks run in a fixed order and
        // only the first failure is reported, so a subchat message with an attachment shows
        // SubChatReason.
        if (string.IsNullOrWhiteSpace(inputText)) return "";
        if (!mainChatSelected) return SubChatReason;
        if (hasAttachments || hasNonTextBlocks) return NonTextContentReason;
        if (!hasChatId) return NoChatReason;
        return "";
    }
}

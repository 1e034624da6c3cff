namespace QuaraLia.Core.Services;

/// <summary>
/// The chat-sync state file: what each chat looked like when it was last synced, and the
/// tombstones of chats deleted here.
/// </summary>
public sealed class ChatSyncStateMap
{
    public Dictionary<string, ChatSyncEntryState> Chats { get; set; } = new();
    public Dictionary<string, ChatDeletionTombstone> Deleted { get; set; } = new();
}

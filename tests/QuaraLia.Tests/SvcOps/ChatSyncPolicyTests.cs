using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcOps;

public sealed class ChatSyncPolicyTests
{
    private static ChatSyncStateMap State(params (string Id, string Hash, long Version, string? Owner)[] pinned)
    {
        var state = new ChatSyncStateMap();
        foreach (var p in pinned)
            state.Chats[p.Id] = new ChatSyncEntryState { LastSyncedContentHash = p.Hash, LastSyncedVersion = p.Version, OwnerMachine = p.Owner };
        return state;
    }

    private static Dictionary<string, ChatSyncListItem> Cloud(params (string Id, string Hash, long Version, string Owner)[] items)
        => items.ToDictionary(i => i.Id, i => new ChatSyncListItem { ChatId = i.Id, ContentHash = i.Hash, Version = i.Version, OwnerMachine = i.Owner });

    private static LocalChatInfo Local(string id, string hash) => new(id, hash, DateTime.UtcNow);

    [Fact]
    public void EachSideThatChangedAloneWinsAndBothChangedIsAConflict()
    {
        var state = State(("push", "h1", 3, "pc-a"), ("pull", "h1", 3, "pc-a"), ("both", "h1", 3, null), ("same", "old", 1, "pc-a"), ("quiet", "h1", 3, "pc-a"));
        var local = new[] { Local("push", "h2"), Local("pull", "h1"), Local("both", "h2"), Local("same", "x"), Local("quiet", "h1"), Local("fresh", "n1") };
        var cloud = Cloud(("push", "h1", 3, "pc-a"), ("pull", "h9", 4, "pc-b"), ("both", "h9", 4, "pc-b"), ("same", "x", 9, "pc-b"), ("quiet", "h1", 3, "pc-a"), ("remote", "r1", 1, "pc-c"));

        var decisions = ChatSyncEngine.ReconcileChats(local, cloud, state, "this-pc").ToDictionary(d => d.ChatId);

        Assert.Equal(new ChatSyncDecision("push", ChatSyncAction.Push, "pc-a"), decisions["push"]);
        Assert.Equal(new ChatSyncDecision("pull", ChatSyncAction.Pull, "pc-b"), decisions["pull"]);
        Assert.Equal(new ChatSyncDecision("both", ChatSyncAction.Conflict, "this-pc", ConflictNotice: true), decisions["both"]);
        Assert.Equal(ChatSyncAction.Skip, decisions["same"].Action);
        Assert.Equal(ChatSyncAction.Skip, decisions["quiet"].Action);
        Assert.Equal(new ChatSyncDecision("fresh", ChatSyncAction.Push, "this-pc"), decisions["fresh"]);
        Assert.Equal(new ChatSyncDecision("remote", ChatSyncAction.Pull, "pc-c"), decisions["remote"]);
    }

    [Theory]
    [InlineData(7, false)]
    [InlineData(8, true)]
    public void ATombstoneHoldsBackTheCloudCopyUntilTheCloudIsNewer(long cloudVersion, bool pulled)
    {
        var state = State(("gone", "h", 7, "pc-a"));
        ChatSyncEngine.RecordDeletionTombstone(state, "gone");
        Assert.False(state.Chats.ContainsKey("gone"));
        Assert.Equal(7, state.Deleted["gone"].DeletedAtVersion);
        state.Deleted["orphan"] = new ChatDeletionTombstone { DeletedAtVersion = 1 };

        var decisions = ChatSyncEngine.ReconcileChats(Array.Empty<LocalChatInfo>(), Cloud(("gone", "h2", cloudVersion, "pc-b")), state, "this-pc");

        Assert.Equal(pulled, decisions.Any(d => d.ChatId == "gone" && d.Action == ChatSyncAction.Pull));
        Assert.Equal(!pulled, state.Deleted.ContainsKey("gone"));
        Assert.False(state.Deleted.ContainsKey("orphan"));
    }

    [Fact]
    public void SyncStateRoundTripsAndAMissingOrCorruptFileIsEmpty()
    {
        var path = Path.Combine(Path.GetTempPath(), "ql-sync-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            Assert.Empty(ChatSyncEngine.LoadChatSyncStateFrom(path).Chats);
            var state = State(("c1", "h", 4, "pc-a"));
            ChatSyncEngine.RecordDeletionTombstone(state, "c1");
            state.Chats["c2"] = new ChatSyncEntryState { LastSyncedVersion = 2, LastWriterMachine = "pc-b", SyncBodyStamp = "s" };
            ChatSyncEngine.SaveChatSyncStateTo(path, state);

            var back = ChatSyncEngine.LoadChatSyncStateFrom(path);
            Assert.Equal((2L, "pc-b", "s"), (back.Chats["c2"].LastSyncedVersion, back.Chats["c2"].LastWriterMachine, back.Chats["c2"].SyncBodyStamp));
            Assert.Equal(("pc-a", 4L), (back.Deleted["c1"].OwnerMachine, back.Deleted["c1"].DeletedAtVersion));

            File.WriteAllText(path, "{ nope");
            Assert.Empty(ChatSyncEngine.LoadChatSyncStateFrom(path).Deleted);
        }
        finally { File.Delete(path); }
    }
}

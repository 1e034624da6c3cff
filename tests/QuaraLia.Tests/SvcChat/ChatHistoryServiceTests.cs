using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcChat;

public class ChatHistoryServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("svcchat-history-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static ChatMessage Msg(MessageRole role, string text) => new() { Role = role, Text = text };

    [Fact]
    public void SaveThenLoad_RoundTripsAndNumbersMessages()
    {
        var store = new ChatHistoryService(null, _dir);
        store.Save(new ChatHistoryEntry
        {
            Id = "chat-1", Title = "First", ProjectPath = "/p",
            Messages = { Msg(MessageRole.User, "hi"), Msg(MessageRole.Assistant, "hello") },
        });

        var (entry, status) = store.LoadWithStatus("chat-1");

        Assert.Equal(ChatLoadStatus.Ok, status);
        Assert.Equal(("First", "/p", 2L), (entry!.Title, entry.ProjectPath, entry.LastAssignedSeq));
        Assert.Equal(new long[] { 1, 2 }, entry.Messages.Select(m => m.Seq));
        Assert.Equal("hello", entry.Messages[1].Text);
        Assert.NotEqual(default, entry.UpdatedAt);
        var summary = Assert.Single(store.ListAll());
        Assert.Equal(("chat-1", 2), (summary.Id, summary.MessageCount));
    }

    [Fact]
    public void LaterSave_KeepsSeqsAndServesOnlyNewerMessages()
    {
        var store = new ChatHistoryService(null, _dir);
        var entry = new ChatHistoryEntry { Id = "c2", Messages = { Msg(MessageRole.User, "a"), Msg(MessageRole.Assistant, "b") } };
        store.Save(entry);
        entry.Messages.Add(Msg(MessageRole.User, "c"));
        store.Save(entry);

        Assert.Equal(3, store.GetMaxSeq("c2"));
        Assert.Equal(new[] { "c" }, store.GetMessagesSince("c2", 2).Select(m => m.Text));
        var (tail, total) = store.LoadTailWithTotal("c2", 2);
        Assert.Equal(new[] { "b", "c" }, tail.Select(m => m.Text));
        Assert.Equal(3L, total);
    }

    [Fact]
    public void ProtectedStore_WritesCipherAndReadsItBack()
    {
        var store = new ChatHistoryService(new XorProtector(), _dir);
        store.Save(new ChatHistoryEntry { Id = "secret", Messages = { Msg(MessageRole.User, "plain words") } });

        Assert.DoesNotContain("plain words", File.ReadAllText(Path.Combine(_dir, "secret.dat")));
        Assert.Equal("plain words", store.Load("secret")!.Messages[0].Text);
    }

    [Theory]
    [InlineData("absent", null, ChatLoadStatus.Absent)]
    [InlineData("broken", "{ not json", ChatLoadStatus.Damaged)]
    [InlineData("../escape", null, ChatLoadStatus.Absent)]
    public void UnreadableChats_ReportTheirStatus(string id, string? content, ChatLoadStatus expected)
    {
        if (content != null) File.WriteAllText(Path.Combine(_dir, id + ".dat"), content);
        var store = new ChatHistoryService(null, _dir);

        var (entry, status) = store.LoadWithStatus(id);

        Assert.Null(entry);
        Assert.Equal(expected, status);
    }

    [Fact]
    public void SyncStampChangesWhenTheChatIsWritten()
    {
        var store = new ChatHistoryService(null, _dir);
        var entry = new ChatHistoryEntry { Id = "s", Messages = { Msg(MessageRole.User, "x") } };
        store.Save(entry);
        var before = store.TryGetSyncStamp("s");
        entry.Messages.Add(Msg(MessageRole.Assistant, "longer answer"));
        store.Save(entry);

        Assert.NotNull(before);
        Assert.NotEqual(before, store.TryGetSyncStamp("s"));
        Assert.Equal(ChatHistoryService.SerializeForSync(store.Load("s")!).ContentHash,
            ChatHistoryService.SerializeForSync(store.Load("s")!).ContentHash);
    }

    private sealed class XorProtector : QuaraLia.Core.Mesh.ILocalSecretProtector
    {
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] cipher) => Protect(cipher);
    }
}

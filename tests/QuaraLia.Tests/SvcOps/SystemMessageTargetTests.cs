using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcOps;

public sealed class SystemMessageTargetTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-target-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void ANoticeWhoseCreatorChatIsGoneGoesToItsProjectsGeneralChat()
    {
        // As the desktop builds it: the general chats and the history's existence probe.
        var history = new ChatHistoryService(null, _dir);
        var resolver = new SystemMessageTargetResolver(new GeneralChatService(history), history.Exists, () => null);

        var project = Path.Combine(_dir, "proj");
        var resolved = resolver.Resolve("deleted-chat", project);

        Assert.Equal((GeneralChatService.GeneralChatId(project), "project-general"), (resolved.ChatId, resolved.Reason));
        Assert.True(history.Exists(resolved.ChatId));
    }
}

using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcTeam;

public sealed class InboxCoordinatorTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-inbox-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void ReadGate_OverTheBacklogAsTheDesktopJoinsIt_HidesTheInboundOfADoneFeatureOnly()
    {
        using var backlog = new BacklogService(Path.Combine(_dir, "team"));
        var done = backlog.AddFeature("/work/proj", "ship it", "chat-1");
        var open = backlog.AddFeature("/work/proj", "keep going", "chat-1");
        backlog.MarkFeatureStatus(done.Id, FeatureStatus.Done);
        backlog.MarkFeatureStatus(open.Id, FeatureStatus.InProgress);
        var notifier = new TeamCompletionNotifierService(backlog, new ImmediateUiDispatcher()) { PersistPathOverride = Path.Combine(_dir, "pending.json") };
        notifier.EnqueuePending("chat-1", "question on the done one", DateTime.UtcNow, new InboxCorrelation(InboxSourceKind.TeamQuestion, done.Id, null));
        notifier.EnqueuePending("chat-1", "question on the open one", DateTime.UtcNow, new InboxCorrelation(InboxSourceKind.TeamQuestion, open.Id, null));
        notifier.EnqueuePending("chat-1", "plain chat note", DateTime.UtcNow);

        // As MainWindow builds the coordinator.
        var inbox = new InboxCoordinator(notifier);
        inbox.SetBacklogStatusSnapshot(() => backlog.GetFeatures().ToDictionary(f => f.Id, f => f.Status));

        Assert.Equal(["question on the open one", "plain chat note"], inbox.ListAllPending().Select(i => i.Text).ToArray());
    }
}

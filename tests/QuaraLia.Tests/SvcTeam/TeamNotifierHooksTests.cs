using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.SvcTeam;

// The team notifier's hooks as App.Services / MainWindow hand them in: the revive launcher over the chat
// history's exists check, the usage-limit hold gate, and the inbox coordinator's suppression.
public class TeamNotifierHooksTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-notifier-hooks-" + Guid.NewGuid().ToString("N"));
    private readonly BacklogService _backlog;
    private readonly TeamCompletionNotifierService _notifier;

    public TeamNotifierHooksTests()
    {
        _backlog = new BacklogService(Path.Combine(_dir, "team"));
        _notifier = new TeamCompletionNotifierService(_backlog, new ImmediateUiDispatcher()) { PersistPathOverride = Path.Combine(_dir, "pending.json") };
    }

    public void Dispose()
    {
        _notifier.Dispose();
        _backlog.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    private sealed class Target : IChatNotificationTarget
    {
        public List<string> Got { get; } = new();
        public bool IsDisposed => false;
        public string? CurrentChatId => "c1";
        public void AppendSystemNotification(string text, InboxCorrelation? correlation = null, MessageAuthorKind? authorKind = null, string? authorName = null) => Got.Add(text);
        public Task TriggerSystemMessageAsync(string text, bool rethrowOnFailure = false, InboxCorrelation? correlation = null, string? notificationId = null,
            string? projectPath = null, MessageAuthorKind? authorKind = null, string? authorName = null) { Got.Add(text); return Task.CompletedTask; }
    }

    private sealed class RestoringHost(IChatNotificationTarget restored) : IChatReviveHost
    {
        public IChatNotificationTarget? FindOpenSession(string chatId) => null;
        public IChatNotificationTarget? RestoreInBackground(string projectPath, string chatId) => restored;
        public void SurfaceArrival() { }
    }

    [Fact]
    public void A_closed_chat_with_history_is_revived_for_the_notice_and_one_without_history_keeps_it_queued()
    {
        var history = new ChatHistoryService(historyDir: Path.Combine(_dir, "chats"));
        history.Save(new ChatHistoryEntry { Id = "c1", Title = "t" });
        var revived = new Target();
        var host = new RestoringHost(revived);
        _notifier.SetSessionLookup(_ => null);
        _notifier.SetChatReviveLauncher((chatId, path) => ChatReviveLauncher.ReviveChatAsync(host, chatId, path));
        _notifier.SetChatExistsProbe(history.Exists);

        _notifier.NotifyChat("c1", "task done");
        _notifier.NotifyChat("c2", "other done");

        Assert.Equal(new[] { "task done" }, revived.Got);
        Assert.Equal("c2", Assert.Single(_notifier.GetPendingSnapshotForTest()).ChatId);
    }

    [Fact]
    public void A_turn_starting_notice_is_held_while_the_limit_gate_is_closed_and_delivered_by_the_flush_once_it_opens()
    {
        var open = new Target();
        var limited = true;
        _notifier.SetSessionLookup(id => id == "c1" ? open : null);
        _notifier.SetLimitHoldGate(() => limited);

        _notifier.NotifyChat("c1", "task done", triggersClaudeTurn: true);
        _notifier.FlushLimitHeld();
        Assert.Empty(open.Got);
        Assert.True(Assert.Single(_notifier.GetPendingSnapshotForTest()).LimitHeld);

        limited = false;
        _notifier.FlushLimitHeld();
        Assert.Equal(new[] { "task done" }, open.Got);
        Assert.Empty(_notifier.GetPendingSnapshotForTest());
    }

    [Fact]
    public void A_cancelled_feature_clears_its_queued_inbox_items_through_the_inbox_coordinator()
    {
        var feature = _backlog.AddFeature("/p", "idea", "c1");
        var inbox = new InboxCoordinator(_notifier);
        _notifier.SetInboxSuppressor(inbox.SuppressAnswered);
        _notifier.EnqueuePending("c1", "needs input", DateTime.UtcNow, new InboxCorrelation(InboxSourceKind.TeamQuestion, feature.Id, null, "q1"));
        _notifier.EnqueuePending("c1", "unrelated", DateTime.UtcNow, new InboxCorrelation(InboxSourceKind.TeamQuestion, "other", null, "q2"));
        _notifier.Load();

        _backlog.MarkFeatureStatus(feature.Id, FeatureStatus.Cancelled);

        Assert.Equal("unrelated", Assert.Single(_notifier.GetPendingSnapshotForTest()).Text);
    }
}

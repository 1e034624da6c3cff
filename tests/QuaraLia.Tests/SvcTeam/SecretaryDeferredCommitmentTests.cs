using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcTeam;

/// <summary>The secretary with its deferred-commitment monitor, joined as the desktop's services join
/// them (backlog and todo probes, the team notifier's pending queue, the secretary-todo fallback).</summary>
public sealed class SecretaryDeferredCommitmentTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ql-deferred-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Sub(string name) => Path.Combine(_dir, name);

    [Fact]
    public async Task A_commitment_whose_backlog_item_is_done_reaches_its_chat_on_the_next_pass()
    {
        using var backlog = new BacklogService(Sub("team"));
        var feature = backlog.AddFeature(_dir, "Export to CSV", null);
        var history = new ChatHistoryService(historyDir: Sub("history"));
        history.Save(new ChatHistoryEntry { Id = "chat-1", ProjectPath = _dir });
        var journal = new SecretaryJournalService(Sub("secretary"));
        journal.AddFinding(new SecretaryFinding
        {
            ChatId = "chat-1", Type = SecretaryDebtType.DeferredCommitment, DebtText = "Send the CSV sample once export ships",
            PreconditionKind = SecretaryPreconditionKind.BacklogDone, PreconditionRef = feature.Id,
            CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddDays(30),
        });
        var notifier = new TeamCompletionNotifierService(backlog, new ImmediateUiDispatcher()) { PersistPathOverride = Sub("pending.json") };
        var todos = new TodoStorageService(Sub("todos"));
        using var secretary = new SecretaryService(history, new SecretaryCursorStore(Sub("cursors")), journal);
        secretary.SetDeferredCommitmentMonitor(new DeferredCommitmentMonitor(journal,
            DeferredCommitmentMonitor.BacklogDoneCheck(backlog), DeferredCommitmentMonitor.TodoClosedOrAbsentCheck(todos),
            history.Exists, chatId => history.Load(chatId)?.ProjectPath,
            (chatId, text, nowUtc, id, triggerTurn, projectPath) => notifier.EnqueuePendingIfAbsent(chatId, text, nowUtc, id, triggerTurn, projectPath),
            DeferredCommitmentMonitor.SecretaryTodoFallback(new ProjectTodoReader(todos), chatId => history.Load(chatId)?.ProjectPath)));

        await secretary.ProcessTurnAsync("chat-1");
        Assert.Empty(notifier.ListPending("chat-1"));

        backlog.MarkFeatureStatus(feature.Id, FeatureStatus.Done);
        await secretary.ProcessTurnAsync("chat-1");

        Assert.Contains("Send the CSV sample once export ships", Assert.Single(notifier.ListPending("chat-1")).Text);
        Assert.NotNull(Assert.Single(journal.List("chat-1")).DeliveredAt);
    }
}

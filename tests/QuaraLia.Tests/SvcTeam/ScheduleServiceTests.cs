using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcTeam;

public sealed class ScheduleServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-sched-" + Guid.NewGuid().ToString("N"));
    private DateTime _now = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    private ScheduleService Open() => new(Path.Combine(_dir, "schedules.json"), () => _now);

    /// <summary>Records each fire; the test decides how the fire ends.</summary>
    private sealed class RecordingHandler : IScheduleFireHandler
    {
        public readonly List<(string Id, int Generation, string Via)> Fires = new();
        public Task FireSubChatAsync(ScheduleEntry e, int g, string? p = null) { lock (Fires) Fires.Add((e.Id, g, "subchat")); return Task.CompletedTask; }
        public Task FireNewChatAsync(ScheduleEntry e, int g, string? p = null) { lock (Fires) Fires.Add((e.Id, g, "newchat")); return Task.CompletedTask; }
        public Task FireChatIdAsync(ScheduleEntry e, int g, string? p = null) { lock (Fires) Fires.Add((e.Id, g, "chat")); return Task.CompletedTask; }
        public Task<(string? ParentChatId, string? Cwd)> ResolveSessionContextAsync(string? chatId) =>
            Task.FromResult<(string?, string?)>((chatId, "/work/proj"));
    }

    private static void WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(10);
    }

    [Fact]
    public async Task RecurringSchedule_FiresWhenDueAndIsReArmedByItsCompletion()
    {
        using var svc = Open();
        var handler = new RecordingHandler();
        svc.Start(handler);
        var entry = await svc.CreateAsync("chat-1", "check the build", ScheduleMode.Recurring, 60, 300,
            ScheduleTarget.ChatId, "chat-2", true, null);
        Assert.Equal("/work/proj", entry.WorkingDirectory);

        svc.Tick();
        Assert.Empty(handler.Fires); // not due yet
        _now = _now.AddSeconds(61);
        svc.Tick();
        WaitFor(() => handler.Fires.Count > 0);
        var fire = Assert.Single(handler.Fires);
        Assert.Equal("chat", fire.Via);

        var running = svc.List().Single();
        svc.CompleteFire(running, fire.Generation - 1, repeated: true); // a stale fire changes nothing
        Assert.Equal(ScheduleStatus.Running, svc.List().Single().Status);
        svc.CompleteFire(running, fire.Generation, repeated: true);

        using var reopened = Open();
        var armed = reopened.List().Single();
        Assert.Equal(ScheduleStatus.Scheduled, armed.Status);
        Assert.Equal(_now.AddSeconds(300), armed.NextFireAt);
        Assert.Equal(1, armed.FiresTotal);
    }

    [Fact]
    public async Task AlarmEdit_DisarmsWhileEditingAndRestoresTheArmedState()
    {
        using var svc = Open();
        var entry = await svc.CreateAsync("chat-1", "stand-up", ScheduleMode.OneShot, 3600, null,
            ScheduleTarget.SubChat, null, true, null);

        var edit = AlarmEditSession.Begin(svc, entry.Id);
        Assert.Equal(ScheduleStatus.Disabled, svc.List().Single().Status);
        var saved = edit.Save(new SchedulePatch(Prompt: "stand-up, 10 min", Enabled: false));

        Assert.Equal(ScheduleStatus.Scheduled, saved.Status);
        Assert.Equal("stand-up, 10 min", saved.Prompt);

        svc.Update(entry.Id, new SchedulePatch(Enabled: false));
        AlarmEditSession.Begin(svc, entry.Id).CancelEdit();
        Assert.Equal(ScheduleStatus.Disabled, svc.List().Single().Status);
    }

    private sealed class NoUi : IUiDispatcher
    {
        public void Post(Action action) => action();
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
        public Task<T> InvokeAsync<T>(Func<T> func) => Task.FromResult(func());
        public void Invoke(Action action) => action();
        public T Invoke<T>(Func<T> func) => func();
        public bool TryInvoke(Action action, TimeSpan timeout) { action(); return true; }
        public bool CheckAccess() => true;
        public bool IsAvailable => false;
    }

    [Fact]
    public async Task DaemonFire_QueuesThePromptForTheTargetChatOnceAndCompletesTheOneShot()
    {
        using var backlog = new BacklogService(Path.Combine(_dir, "team"));
        var notifier = new TeamCompletionNotifierService(backlog, new NoUi())
        {
            PersistPathOverride = Path.Combine(_dir, "pending.json"),
        };
        using var svc = Open();
        svc.Start(new DaemonScheduleFireHandler(svc, notifier));
        var entry = await svc.CreateAsync("chat-1", "run the nightly report", ScheduleMode.OneShot, 0, null,
            ScheduleTarget.ChatId, "chat-2", true, null);

        svc.Tick();
        WaitFor(() => svc.List().Single().Status == ScheduleStatus.Completed);

        Assert.Equal(ScheduleStatus.Completed, svc.List().Single().Status);
        var pending = Assert.Single(notifier.ListPending("chat-2"));
        Assert.Equal("run the nightly report", pending.Text);
        Assert.True(pending.TriggersTurn);
        Assert.Empty(notifier.ListPending("chat-1"));
    }

    [Fact]
    public async Task DaemonFire_QueuesARecurringPromptAndArmsTheNextInterval()
    {
        using var backlog = new BacklogService(Path.Combine(_dir, "team"));
        var notifier = new TeamCompletionNotifierService(backlog, new NoUi())
        {
            PersistPathOverride = Path.Combine(_dir, "pending.json"),
        };
        using var svc = Open();
        svc.Start(new DaemonScheduleFireHandler(svc, notifier));
        await svc.CreateAsync("chat-1", "check the build", ScheduleMode.Recurring, 0, 300,
            ScheduleTarget.ChatId, "chat-2", true, null);

        svc.Tick();
        WaitFor(() => svc.List().Single().Status != ScheduleStatus.Running);

        var armed = svc.List().Single();
        Assert.Equal(ScheduleStatus.Scheduled, armed.Status);
        Assert.Equal(_now.AddSeconds(300), armed.NextFireAt);
        Assert.Single(notifier.ListPending("chat-2"));
    }
}

using QuaraLia.Core.Abstractions;
using QuaraLia.Headless;
using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopLogic;

/// <summary>The sync coordinator App.Services builds for the tab host: chat activity debounced into one push.</summary>
public class SyncTriggerCoordinatorTests
{
    private readonly ManualPeriodicTimerFactory _timers = new();
    private ManualPeriodicTimer Timer => _timers.Created[^1];
    private readonly List<string> _calls = [];

    private SyncTriggerCoordinator Build(Func<string, Task>? fullReconcile = null) => new(_timers,
        id => { _calls.Add("push " + id); return Task.CompletedTask; },
        fullReconcile ?? (r => { _calls.Add("full " + r); return Task.CompletedTask; }),
        () => { _calls.Add("presence"); return Task.CompletedTask; });

    [Fact]
    public void Activity_in_one_window_pushes_the_last_chat_once_then_presence()
    {
        using var sync = Build();

        sync.NotifyActiveChatActivity("a");
        sync.NotifyActiveChatActivity("b");
        Timer.Fire();
        Timer.Fire();

        Assert.Equal(TimeSpan.FromSeconds(4), Timer.Interval);
        Assert.Equal(new[] { "push b", "presence" }, _calls);
    }

    [Fact]
    public void A_failing_full_reconcile_skips_presence_and_does_not_reach_the_caller()
    {
        using var sync = Build(_ => Task.FromException(new HttpRequestException("offline")));

        sync.RequestFullReconcile("signed in");

        Assert.Empty(_calls);
    }

    [Fact]
    public void After_dispose_activity_is_ignored()
    {
        var sync = Build();
        sync.Dispose();

        sync.NotifyActiveChatActivity("a");
        sync.RequestFullReconcile("x");

        Assert.False(Timer.IsEnabled);
        Assert.Empty(_calls);
    }
}

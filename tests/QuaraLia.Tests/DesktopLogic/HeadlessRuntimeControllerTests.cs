using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// App.Application_Startup builds the controller over a HeadlessLifecycleManager, publishes each connection
// to the CLI backends and the tabs, and calls EnsureStartedAsync when the control plane is on.
public class HeadlessRuntimeControllerTests
{
    private sealed class Rig
    {
        public string Sessions = "[]";
        public string Idle = "true";
        public bool RejectToken;
        public int Supervisors;
        public readonly List<ISharedHeadlessConnection?> Published = new();
        public FakeHostTransport? Host;
        public HeadlessRuntimeController Controller;

        public Rig(bool hostUp = true)
        {
            var lifecycle = Lifecycles.Probe(hostUp);
            Controller = new HeadlessRuntimeController(lifecycle, new AppSettings(), _ => { }, Published.Add, () =>
            {
                Supervisors++;
                return new HeadlessControlPlaneSupervisor(lifecycle, _ => { }, () => (Host = new FakeHostTransport(Answer)).NewClient(),
                    (_, _) => Task.CompletedTask, 2, TimeSpan.Zero, TimeSpan.Zero);
            });
        }

        private string Answer(string method) => method switch
        {
            "machine.authenticate" => RejectToken ? "\"ok\":false" : "\"ok\":true",
            "session.list" => $"\"ok\":true,\"data\":{{\"sessions\":{Sessions}}}",
            "chat.isHostIdle" => $"\"ok\":true,\"data\":{{\"idle\":{Idle}}}",
            _ => "\"ok\":true",
        };
    }

    [Fact]
    public async Task Ensure_started_connects_and_publishes_the_connection_and_stop_withdraws_it()
    {
        var rig = new Rig();
        await using var c = rig.Controller;

        await c.EnsureStartedAsync();
        await c.EnsureStartedAsync(); // already serving: no second bring-up
        Assert.Equal(HeadlessRuntimeState.Connected, c.State);
        Assert.Equal(1, rig.Supervisors);
        Assert.Same(c.ActiveConnection, Assert.Single(rig.Published));

        await c.StopAsync();
        Assert.Equal(HeadlessRuntimeState.Stopped, c.State);
        Assert.Null(rig.Published[^1]);
        Assert.Equal(0, await c.CountInFlightAsync());
    }

    [Fact]
    public async Task A_failed_bring_up_publishes_nothing_and_the_next_ensure_tries_again()
    {
        var rig = new Rig(hostUp: false);
        await using var c = rig.Controller;

        await c.EnsureStartedAsync();
        await c.EnsureStartedAsync();

        Assert.Equal(HeadlessRuntimeState.Failed, c.State);
        Assert.Equal(2, rig.Supervisors);
        Assert.Empty(rig.Published);
        Assert.Null(await c.CountInFlightAsync()); // not connected and not stopped: unknown
    }

    [Theory]
    [InlineData("[{\"inFlight\":true},{\"inFlight\":false},{},{\"inFlight\":\"true\"},{\"inFlight\":true}]", 2)]
    [InlineData("{}", null)]
    public async Task In_flight_counts_only_sessions_whose_flag_is_json_true(string sessions, int? count)
    {
        var rig = new Rig { Sessions = sessions };
        await using var c = rig.Controller;
        await c.EnsureStartedAsync();

        Assert.Equal(count, await c.CountInFlightAsync());
    }

    [Fact]
    public async Task A_swap_waits_for_a_busy_host_and_a_failed_swap_still_relaunches_the_host()
    {
        var rig = new Rig { Idle = "false" };
        await using var c = rig.Controller;
        await c.EnsureStartedAsync();
        bool swapRan = false;

        Assert.Equal(SwapOutcome.Deferred, await c.SwapRestartAsync(() => { swapRan = true; return Task.FromResult(true); }));
        Assert.False(swapRan);

        rig.Idle = "true";
        Assert.Equal(SwapOutcome.Failed, await c.SwapRestartAsync(() => throw new IOException("file in use")));
        Assert.Equal(HeadlessRuntimeState.Connected, c.State);
        Assert.Equal(2, rig.Supervisors);
        Assert.Equal(SwapOutcome.Applied, await c.SwapRestartAsync(() => Task.FromResult(true)));
    }

    [Fact]
    public async Task The_watchdog_restart_runs_only_while_serving()
    {
        var rig = new Rig();
        await using var c = rig.Controller;
        int notices = 0;
        c.AutoRestarted += () => notices++;

        await c.AutoRestartAsync();
        Assert.Equal(0, rig.Supervisors);
        Assert.Null(c.LastAutoRestartAt);

        await c.EnsureStartedAsync();
        await c.AutoRestartAsync();
        Assert.Equal(1, notices);
        Assert.NotNull(c.LastAutoRestartAt);
        Assert.Equal(2, rig.Supervisors);
        Assert.Equal(HeadlessRuntimeState.Connected, c.State);
    }

    [Fact]
    public async Task When_the_supervisor_gives_up_after_a_drop_the_runtime_fails_and_withdraws_the_connection()
    {
        var rig = new Rig();
        await using var c = rig.Controller;
        await c.EnsureStartedAsync();
        var failed = new TaskCompletionSource();
        c.StateChanged += () => { if (c.State == HeadlessRuntimeState.Failed) failed.TrySetResult(); };

        rig.RejectToken = true;
        rig.Host!.Drop();
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Null(rig.Published[^1]);
    }
}

using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// HeadlessRuntimeController builds one supervisor per bring-up, awaits StartAsync and publishes it as
// the shared connection; the reason passed to onGiveUp becomes the tab's give-up banner.
public class HeadlessControlPlaneSupervisorTests
{
    private const string AuthOk = "\"ok\":true";

    private sealed class Run
    {
        public readonly List<string> GiveUps = new();
        public readonly List<TimeSpan> Waits = new();
        public int Dials;

        public HeadlessControlPlaneSupervisor Supervisor(HeadlessLifecycleManager lifecycle, Func<FakeHostTransport> host, int maxAttempts = 4)
            => new(lifecycle, GiveUps.Add, () => { Dials++; return host().NewClient(); },
                (d, _) => { Waits.Add(d); return Task.CompletedTask; },
                maxAttempts, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3));
    }

    [Fact]
    public async Task Start_dials_the_running_host_and_commands_go_over_that_connection()
    {
        var host = new FakeHostTransport(m => m == "session.list" ? AuthOk + ",\"data\":{\"sessions\":[]}" : AuthOk);
        var run = new Run();
        await using var s = run.Supervisor(Lifecycles.Probe(healthy: true), () => host);

        Assert.True(await s.StartAsync());
        Assert.True(s.IsConnected);
        var reply = await s.SendCommandAsync("session.list", null, CancellationToken.None);
        Assert.Equal(0, reply.GetProperty("data").GetProperty("sessions").GetArrayLength());
        Assert.Equal(new[] { "machine.authenticate", "session.list" }, host.Methods);
        Assert.Empty(run.GiveUps);
    }

    [Fact]
    public async Task A_missing_exe_or_a_rejected_token_gives_up_at_once_without_retrying()
    {
        var missing = new Run();
        await using var s1 = missing.Supervisor(Lifecycles.Probe(healthy: false), () => new FakeHostTransport(_ => AuthOk));
        Assert.False(await s1.StartAsync());
        Assert.Equal(new[] { "The headless host executable was not found." }, missing.GiveUps);
        Assert.Equal(0, missing.Dials);
        await Assert.ThrowsAsync<InvalidOperationException>(() => s1.SendCommandAsync("session.list", null, CancellationToken.None));

        var rejected = new Run();
        await using var s2 = rejected.Supervisor(Lifecycles.Probe(healthy: true),
            () => new FakeHostTransport(_ => "\"ok\":false,\"error\":{\"code\":\"BAD_TOKEN\"}"));
        Assert.False(await s2.StartAsync());
        Assert.Equal(new[] { "The headless host rejected the pairing token." }, rejected.GiveUps);
        Assert.Equal(1, rejected.Dials);
        Assert.Empty(rejected.Waits);
    }

    [Fact]
    public async Task A_host_that_keeps_refusing_is_retried_with_doubling_capped_waits_then_given_up()
    {
        var run = new Run();
        await using var s = run.Supervisor(Lifecycles.Probe(healthy: true),
            () => new FakeHostTransport(_ => "\"ok\":false,\"error\":{\"code\":\"RATE_LIMITED\"}"));

        Assert.False(await s.StartAsync());
        Assert.Equal(4, run.Dials);
        Assert.Equal(new[] { 1, 2, 3 }, run.Waits.Select(w => (int)w.TotalSeconds)); // none after the last attempt
        Assert.Equal(new[] { "The headless host did not become available after repeated attempts." }, run.GiveUps);
    }

    [Fact]
    public async Task A_dropped_connection_reads_as_lost_until_the_reconnect_loop_brings_it_back()
    {
        var first = new FakeHostTransport(_ => AuthOk);
        var hosts = new Queue<FakeHostTransport>(new[] { first, new FakeHostTransport(_ => AuthOk) });
        var run = new Run();
        await using var s = run.Supervisor(Lifecycles.Probe(healthy: true), hosts.Dequeue);
        var reconnected = new TaskCompletionSource();
        bool sawLost = false;
        s.OnDisconnected += _ => sawLost = !s.IsConnected;
        s.OnReconnected += () => reconnected.TrySetResult();
        Assert.True(await s.StartAsync());

        first.Drop();
        await reconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.True(sawLost);
        Assert.True(s.IsConnected);
        Assert.Equal(2, run.Dials);
    }
}

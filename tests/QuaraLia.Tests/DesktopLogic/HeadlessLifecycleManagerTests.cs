using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// The supervisor calls EnsureRunningAsync before every dial; the runtime controller's restart verbs
// call KillSpawnedHostAsync / ForceStopAllHostsAsync and its dispose calls Dispose(keepAlive).
public class HeadlessLifecycleManagerTests
{
    private static HeadlessLifecycleManager Manager(Func<bool> healthy, Func<string, IHeadlessProcess> spawn,
        Func<string, bool> exists, List<string> spawned, int budgetMs = 0)
        => new(() => { }, (_, _) => Task.FromResult(healthy()), p => { spawned.Add(p); return spawn(p); },
            exists, "/app", 47999, TimeSpan.FromMilliseconds(budgetMs), TimeSpan.FromMilliseconds(1));

    [Fact]
    public async Task Spawns_the_sibling_headless_exe_once_waits_for_health_and_kills_only_that_host()
    {
        var proc = new FakeProcess();
        var spawned = new List<string>();
        int probes = 0;
        using var m = Manager(() => ++probes >= 3, _ => proc, _ => true, spawned, budgetMs: 5000);

        Assert.Equal(EnsureOutcome.Spawned, await m.EnsureRunningAsync(CancellationToken.None));
        Assert.Equal(new[] { Path.Combine("/app", "headless", "quaralia-headless.exe") }, spawned);
        Assert.Equal(4242, m.ProcessId);
        Assert.True(await m.KillSpawnedHostAsync());
        Assert.Equal(1, proc.Kills);
        Assert.Null(m.ProcessId);
    }

    [Fact]
    public async Task A_healthy_host_it_did_not_spawn_is_never_spawned_over_nor_killed()
    {
        var spawned = new List<string>();
        using var m = Manager(() => true, _ => new FakeProcess(), _ => true, spawned);

        Assert.Equal(EnsureOutcome.AlreadyRunning, await m.EnsureRunningAsync(CancellationToken.None));
        Assert.Empty(spawned);
        Assert.False(await m.KillSpawnedHostAsync());
    }

    [Fact]
    public async Task With_no_candidate_on_disk_nothing_is_spawned_and_the_outcome_is_exe_missing()
    {
        var spawned = new List<string>();
        using var m = Manager(() => false, _ => new FakeProcess(), _ => false, spawned);

        Assert.Equal(EnsureOutcome.ExeMissing, await m.EnsureRunningAsync(CancellationToken.None));
        Assert.Empty(spawned);
    }

    [Fact]
    public async Task A_live_host_silent_past_the_budget_is_kept_and_waited_on_again_not_spawned_twice()
    {
        var spawned = new List<string>();
        using var m = Manager(() => false, _ => new FakeProcess(), _ => true, spawned, budgetMs: 20);

        Assert.Equal(EnsureOutcome.SpawnedNotReady, await m.EnsureRunningAsync(CancellationToken.None));
        Assert.Equal(EnsureOutcome.SpawnedNotReady, await m.EnsureRunningAsync(CancellationToken.None));
        Assert.Single(spawned);
        Assert.Equal(4242, m.ProcessId);
    }

    [Fact]
    public async Task A_spawned_host_that_dies_before_answering_fails_and_is_let_go()
    {
        using var m = Manager(() => false, _ => new FakeProcess { HasExited = true }, _ => true, new List<string>(), budgetMs: 5);

        Assert.Equal(EnsureOutcome.Failed, await m.EnsureRunningAsync(CancellationToken.None));
        Assert.Null(m.ProcessId);
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 0)]
    public async Task Dispose_kills_the_spawned_host_unless_kept_alive_and_the_manager_then_does_nothing(bool keepAlive, int kills)
    {
        var proc = new FakeProcess();
        int probes = 0;
        var m = Manager(() => probes++ > 0, _ => proc, _ => true, new List<string>(), budgetMs: 1000);
        Assert.Equal(EnsureOutcome.Spawned, await m.EnsureRunningAsync(CancellationToken.None));

        m.Dispose(keepAlive);

        Assert.Equal(kills, proc.Kills);
        Assert.False(await m.KillSpawnedHostAsync());
        Assert.Equal(EnsureOutcome.Failed, await m.EnsureRunningAsync(CancellationToken.None));
    }

    [Fact]
    public void Force_stop_counts_only_the_hosts_whose_kill_went_through()
    {
        var hosts = new[] { new FakeProcess(), new FakeProcess { ThrowOnKill = true }, new FakeProcess() };

        Assert.Equal(2, HeadlessLifecycleManager.ForceStopRunningHost(() => hosts));
        Assert.Equal(0, HeadlessLifecycleManager.ForceStopRunningHost(() => throw new IOException("no process list")));
    }

    [Theory]
    [InlineData(3, 10)]
    [InlineData(1000, 300)]
    public void The_warmup_budget_is_clamped_to_ten_to_three_hundred_seconds(int seconds, int clamped)
        => Assert.Equal(TimeSpan.FromSeconds(clamped), HeadlessLifecycleManager.ClampWarmupBudget(seconds));

    [Fact]
    public async Task Enroll_reports_a_missing_exe_and_a_throwing_runner_as_failures()
    {
        using var missing = Lifecycles.Probe(true, exeFound: false, enrollSpawn: (_, _, _) => Task.FromResult((true, "ok")));
        Assert.Equal((false, "headless executable not found"), await missing.RunEnrollCodeAsync("C0DE", CancellationToken.None));

        using var throwing = Lifecycles.Probe(true, exeFound: true, enrollSpawn: (_, _, _) => throw new IOException("boom"));
        Assert.Equal((false, "boom"), await throwing.RunEnrollCodeAsync("C0DE", CancellationToken.None));
    }
}

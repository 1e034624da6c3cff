using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopServices;

public class UiHangDetectionTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void A_missing_heartbeat_is_declared_once_escalated_every_nth_poll_and_recovered_on_the_next_ack()
    {
        var now = T0;
        var monitor = new UiHangMonitor(() => now, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), 2);

        now = T0.AddSeconds(29);
        Assert.Null(monitor.Poll());
        now = T0.AddSeconds(30);
        Assert.True(monitor.Poll()!.Value.IsInitial);
        now = T0.AddSeconds(35);
        Assert.Null(monitor.Poll());
        now = T0.AddSeconds(40);
        Assert.False(monitor.Poll()!.Value.IsInitial);

        now = T0.AddSeconds(42);
        var recovered = monitor.RecordHeartbeatAck();
        Assert.Equal(TimeSpan.FromSeconds(42), recovered!.Value.Duration);
        Assert.Null(monitor.RecordHeartbeatAck());
    }

    [Fact]
    public void Time_asleep_is_not_a_hang()
    {
        var now = T0;
        var monitor = new UiHangMonitor(() => now, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), 5);
        now = T0.AddHours(1);
        monitor.NotifyResumed();

        Assert.Null(monitor.Poll());
        Assert.Equal(now, monitor.LastResumeUtc);
    }

    [Fact]
    public void Non_pumping_window_goes_declared_interior_recovered()
    {
        var monitor = new NonPumpingStallMonitor(conversionThreshold: 2);

        Assert.Null(monitor.Poll(true, T0));
        Assert.Equal(NonPumpingPhase.Declared, monitor.Poll(false, T0)!.Value.Phase);
        Assert.Null(monitor.Poll(false, T0.AddSeconds(5)));
        Assert.Equal(NonPumpingPhase.Interior, monitor.Poll(false, T0.AddSeconds(10))!.Value.Phase);
        var recovered = monitor.Poll(true, T0.AddSeconds(12))!.Value;
        Assert.Equal((NonPumpingPhase.Recovered, TimeSpan.FromSeconds(12)), (recovered.Phase, recovered.Duration));
    }

    [Theory]
    [InlineData(false, 100, null, UiHangDumpDecision.Skipped)]
    [InlineData(true, 2048, null, UiHangDumpDecision.SkippedMemory)]
    [InlineData(true, 100, 60, UiHangDumpDecision.SkippedCooldown)]
    [InlineData(true, 100, 900, UiHangDumpDecision.Write)]
    [InlineData(true, 100, null, UiHangDumpDecision.Write)]
    public void Minidump_is_governed_by_switch_memory_ceiling_and_cooldown(bool enabled, long privateMb, int? secondsSinceLast,
        UiHangDumpDecision expected)
    {
        DateTime? last = secondsSinceLast is { } s ? T0.AddSeconds(-s) : null;

        Assert.Equal(expected, UiHangDumpPolicy.Decide(enabled, privateMb, 2048, last, T0, TimeSpan.FromSeconds(900)));
    }
}

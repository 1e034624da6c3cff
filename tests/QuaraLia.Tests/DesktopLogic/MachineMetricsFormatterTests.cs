using QuaraLia.Core.Mesh;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class MachineMetricsFormatterTests
{
    private const long GiB = 1024L * 1024 * 1024;

    [Fact]
    public void A_full_snapshot_renders_rounded_percent_binary_gibibytes_and_no_reason()
    {
        var view = MachineMetricsFormatter.Build(new MachineMetricsSnapshot
        {
            CpuPercent = 12.5,
            MemUsedBytes = 2 * GiB,
            MemTotalBytes = 8 * GiB,
            DiskFreeBytes = 3 * GiB / 2,
            DiskTotalBytes = 8 * GiB,
            UptimeSeconds = 90_061,
        });

        Assert.Equal(new MachineMetricsView("CPU: 13%", "RAM: 2.0 / 8.0 GiB", "Disk: 1.5 / 8.0 GiB free", "Uptime: 1d 1h", null), view);
    }

    [Fact]
    public void A_missing_half_dashes_the_figure_and_unavailable_families_join_into_the_reason()
    {
        var snapshot = new MachineMetricsSnapshot { MemTotalBytes = 8 * GiB, DiskFreeBytes = GiB, UptimeSeconds = -1 };
        snapshot.MarkUnavailable("mem");
        snapshot.MarkUnavailable("gpu");

        var view = MachineMetricsFormatter.Build(snapshot);

        Assert.Equal(new MachineMetricsView("CPU: —", "RAM: —", "Disk: —", "Uptime: —", "Memory unavailable; gpu unavailable"), view);
    }

    [Theory]
    [InlineData(7_260, "2h 1m")]
    [InlineData(3_599, "59m")]
    [InlineData(0, "0s")]
    public void Uptime_shows_the_two_largest_units_truncated(long seconds, string text) =>
        Assert.Equal(text, MachineMetricsFormatter.Uptime(seconds));
}

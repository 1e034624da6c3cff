using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class MachineUpdateStatusFormatterTests
{
    [Theory]
    [InlineData("1.2", "1.3", "Update available (1.2→1.3)")]
    [InlineData(" ", "1.3", "Update available (1.3)")]
    [InlineData("1.2", null, "Update available")]
    public void An_available_update_names_only_versions_the_peer_reported(string? current, string? available, string text) =>
        Assert.Equal(text, MachineUpdateStatusFormatter.Describe(MachineUpdateOutcome.UpdateAvailable, current, available));

    [Theory]
    [InlineData(MachineUpdateOutcome.UpToDate, "Up to date")]
    [InlineData(MachineUpdateOutcome.Updating, "Updating… node will restart")]
    [InlineData(MachineUpdateOutcome.NotSupported, "Update not supported on this node")]
    [InlineData(MachineUpdateOutcome.Failed, "Update status unknown")]
    public void Other_outcomes_get_their_fixed_line(MachineUpdateOutcome outcome, string text) =>
        Assert.Equal(text, MachineUpdateStatusFormatter.Describe(outcome, "1.2", "1.3"));

    [Fact]
    public void Error_codes_and_the_version_floor_chip()
    {
        Assert.StartsWith("This node predates remote update.", MachineUpdateStatusFormatter.MapUpdateErrorCode("METHOD_UNAVAILABLE"));
        Assert.Equal("Node offline", MachineUpdateStatusFormatter.MapUpdateErrorCode("MACHINE_OFFLINE"));
        Assert.Equal("Update not available", MachineUpdateStatusFormatter.MapUpdateErrorCode(null));

        Assert.Equal("Out of date", MachineUpdateStatusFormatter.DescribeVersionFloor("0.1.15+build"));
        Assert.Null(MachineUpdateStatusFormatter.DescribeVersionFloor(HostMachinePolicy.MinimumHostBundleVersion));
        Assert.Null(MachineUpdateStatusFormatter.DescribeVersionFloor(null));
    }

    [Fact]
    public void A_rollback_chip_reads_the_stored_event_and_never_invents_one()
    {
        Assert.Null(MachineUpdateStatusFormatter.DescribeRollback(null));

        var full = new NodeRollbackEvent
        {
            FromVersion = " 0.1.17 ", ToVersion = "0.1.16", Reason = " health check failed ",
            TimestampUtc = new DateTime(2026, 4, 30, 2, 15, 0, DateTimeKind.Unspecified),
        };
        Assert.Equal("Rolled back 0.1.17→0.1.16 on 2026-04-30 02:15 UTC — health check failed",
            MachineUpdateStatusFormatter.DescribeRollback(full));

        var bare = new NodeRollbackEvent { FromVersion = "", ToVersion = null, Reason = "  " };
        Assert.Equal("Rolled back from unknown", MachineUpdateStatusFormatter.DescribeRollback(bare));
    }
}

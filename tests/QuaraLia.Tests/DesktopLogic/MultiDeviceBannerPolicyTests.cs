using QuaraLia.Services;
using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class MultiDeviceBannerPolicyTests
{
    private static MachineInfo[] Machines(params string[] names) =>
        names.Select(n => new MachineInfo { MachineName = n }).ToArray();

    [Fact]
    public void The_banner_shows_only_when_another_machine_synced_and_s3_is_neither_set_nor_dismissed()
    {
        Assert.True(MultiDeviceBannerPolicy.ShouldShow("PC-1", Machines("pc-1", "Laptop"), false, false));
        Assert.False(MultiDeviceBannerPolicy.ShouldShow("PC-1", Machines("pc-1", ""), false, false));
        Assert.False(MultiDeviceBannerPolicy.ShouldShow("PC-1", Machines("Laptop"), true, false));
        Assert.False(MultiDeviceBannerPolicy.ShouldShow("PC-1", Machines("Laptop"), false, true));
    }
}

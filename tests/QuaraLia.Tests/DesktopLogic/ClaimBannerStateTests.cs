using QuaraLia.Core.Models;
using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// ChatSessionViewModel.ClaimBannerVisible/ClaimBannerText read IsVisible/FormatText of the chat's claim status.
public class ClaimBannerStateTests
{
    [Fact]
    public void Another_machines_claim_shows_its_name_and_age()
    {
        var status = new ChatClaimStatus { Holder = new ChatClaimHolder { MachineId = "m2", DisplayName = "Laptop", AgeSeconds = 125 } };

        Assert.True(ClaimBannerState.IsVisible(status));
        Assert.Equal("Laptop has this chat open — claimed 2m ago.", ClaimBannerState.FormatText(status));
    }

    [Fact]
    public void Own_claim_degraded_reads_and_no_status_show_nothing_but_other_open_machines_do()
    {
        var mine = new ChatClaimStatus { Holder = new ChatClaimHolder { MachineId = "me" }, HeldByMe = true };
        var degraded = new ChatClaimStatus { Holder = new ChatClaimHolder { MachineId = "m2" }, Degraded = true };

        Assert.Equal("", ClaimBannerState.FormatText(mine));
        Assert.Equal("", ClaimBannerState.FormatText(degraded));
        Assert.Equal("", ClaimBannerState.FormatText(null));
        mine.OtherOpenMachines = new[] { " ", "Desktop" };
        Assert.Equal("Desktop also has this chat open.", ClaimBannerState.FormatText(mine));
    }

    [Fact]
    public void A_holder_with_no_names_falls_back_to_the_machine_id_then_generic_wording()
    {
        var status = new ChatClaimStatus { Holder = new ChatClaimHolder { MachineId = "m2", DisplayName = " " } };
        Assert.StartsWith("m2 has this chat open", ClaimBannerState.FormatText(status));
        status.Holder.MachineId = "";
        Assert.StartsWith("Another machine has this chat open", ClaimBannerState.FormatText(status));
    }

    [Theory]
    [InlineData(4, "just now")]
    [InlineData(5, "5s ago")]
    [InlineData(3_599, "59m ago")]
    [InlineData(86_399, "23h ago")]
    [InlineData(86_400, "1d ago")]
    public void Age_is_truncated_to_its_largest_whole_unit(long seconds, string expected)
    {
        Assert.Equal(expected, ClaimBannerState.FormatAge(seconds));
    }
}

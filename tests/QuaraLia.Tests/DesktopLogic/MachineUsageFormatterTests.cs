using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class MachineUsageFormatterTests
{
    [Fact]
    public void Answered_usage_renders_session_weekly_daily_as_rounded_percentages()
    {
        var view = MachineUsageFormatter.Answered(12.5, 0, 99.4);

        Assert.Equal(new MachineUsageView("Usage: 13% / 0% / 99%", UsageState.Answered, null), view);
    }

    [Theory]
    [InlineData("UNKNOWN_METHOD", "not supported on this node")]
    [InlineData("MACHINE_OFFLINE", "node offline")]
    [InlineData(null, "unavailable")]
    public void Failure_codes_map_to_the_cards_reason(string? code, string reason) =>
        Assert.Equal(reason, MachineUsageFormatter.MapError(code!));
}

using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class HeadlessGiveUpNoticeTests
{
    [Theory]
    [InlineData(" \n\t", "Claude Code Manager is unavailable — chat is unaffected.")]
    [InlineData("  The headless host\r\n\texecutable was not found.  ", "Claude Code Manager: The headless host executable was not found. Chat is unaffected.")]
    public void The_supervisor_reason_is_collapsed_onto_one_line_or_left_out(string? detail, string text)
    {
        Assert.True(HeadlessGiveUpNotice.ShouldSurface(detail));
        Assert.Equal(text, HeadlessGiveUpNotice.ComposeBannerMessage(detail));
    }
}

using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class ReviewBannerRuleTests
{
    [Theory]
    [InlineData(true, true, false, "Code review is pausing (3/5). The round in flight")]
    [InlineData(true, true, true, "Code review is paused (3/5). It will not continue")]
    [InlineData(true, false, true, "Code review is finishing (3/5). The team is completing")]
    [InlineData(false, false, true, "Code review is still running (3/5). The team is fixing")]
    public void Pausing_beats_paused_beats_finishing_beats_running(bool finishing, bool paused, bool pauseHeld, string start)
    {
        Assert.StartsWith(start, ReviewBannerRule.BuildText(3, 5, finishing, paused, pauseHeld));
    }

    [Fact]
    public void Without_a_round_limit_the_text_has_no_round_counter_and_the_banner_arms_only_on_the_transcript()
    {
        Assert.StartsWith("Code review is paused. It will", ReviewBannerRule.BuildText(3, 0, paused: true));
        Assert.True(ReviewBannerRule.ShouldArm(true, true));
        Assert.False(ReviewBannerRule.ShouldArm(true, false));
    }
}

using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// SubChatItemViewModel.TabTitle passes its title, review round/max and state flags to Format;
// TabTooltip formats the bare title.
public class SubChatTabTitleTests
{
    [Fact]
    public void A_running_review_shows_its_round_in_the_tab_title()
    {
        Assert.Equal("Subchat - Team is reviewing the work (2/3)",
            SubChatTabTitle.Format("Fix tests", 2, 3, isReview: true, isRunning: true, needsEscalation: false));
    }

    [Theory]
    [InlineData(true, true, true, 2, 3, "Subchat - Fix tests")]
    [InlineData(false, true, true, 2, 3, "Subchat - Review paused (2/3)")]
    [InlineData(false, false, true, 2, 3, "Subchat - Team is finishing the current round (2/3)")]
    [InlineData(false, true, true, 0, 3, "Subchat - Fix tests")]
    [InlineData(false, true, true, 2, 0, "Subchat - Fix tests")]
    public void Escalation_beats_paused_beats_finishing_and_a_zero_round_shows_the_plain_title(
        bool escalation, bool paused, bool softStopped, int round, int max, string expected)
    {
        Assert.Equal(expected, SubChatTabTitle.Format("Fix tests", round, max, true, true, escalation, softStopped, paused));
    }

    [Theory]
    [InlineData("  ", "Subchat")]
    [InlineData("  Fix tests ", "Subchat - Fix tests")]
    [InlineData("Subchat - Fix tests", "Subchat - Fix tests")]
    [InlineData("sub-chat - Fix tests", "sub-chat - Fix tests")]
    [InlineData("SUBCHAT", "SUBCHAT")]
    public void The_prefix_is_added_once_to_a_trimmed_title_and_never_doubled(string title, string expected)
    {
        Assert.Equal(expected, SubChatTabTitle.Format(title));
    }
}

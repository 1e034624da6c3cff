using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// Nothing in the desktop calls Decide yet; the chip strip is meant to paint with its result.
public class SubChatChipFillDeciderTests
{
    [Theory]
    [InlineData(true, true, true, SubChatChipFill.Escalation)]
    [InlineData(false, true, true, SubChatChipFill.Reviewing)]
    [InlineData(false, true, false, SubChatChipFill.Default)]
    [InlineData(false, false, true, SubChatChipFill.Default)]
    public void Escalation_amber_beats_review_blue_which_needs_a_running_review(
        bool needsEscalation, bool isReview, bool isRunning, SubChatChipFill expected)
    {
        Assert.Equal(expected, SubChatChipFillDecider.Decide(needsEscalation, isReview, isRunning));
    }
}

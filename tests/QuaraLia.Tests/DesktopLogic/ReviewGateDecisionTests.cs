using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class ReviewGateDecisionTests
{
    [Theory]
    [InlineData(ReviewGateAction.Start, false)]
    [InlineData(ReviewGateAction.WaitPaused, true)]
    [InlineData(ReviewGateAction.WaitLimit, true)]
    public void Every_gate_action_but_start_waits(ReviewGateAction action, bool waits) =>
        Assert.Equal(waits, new ReviewGateDecision(action, "", null).ShouldWait);

    [Fact]
    public void A_paused_review_waits_for_its_resume_first_and_a_limited_one_until_the_reset()
    {
        var reset = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal(ReviewGateAction.WaitPaused, ReviewGateClassifier.Classify(true, true, reset).Action);
        var limited = ReviewGateClassifier.Classify(false, true, reset);
        Assert.Equal((ReviewGateAction.WaitLimit, reset), (limited.Action, limited.ResumeAt));
        Assert.Equal(ReviewGateDecision.Start(), ReviewGateClassifier.Classify(false, false, reset));
    }
}

using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogicA;

public class ReviewGateDecisionTests
{
    [Theory]
    [InlineData(ReviewGateAction.Start, false)]
    [InlineData(ReviewGateAction.WaitPaused, true)]
    [InlineData(ReviewGateAction.WaitLimit, true)]
    public void Every_gate_action_but_start_waits(ReviewGateAction action, bool waits) =>
        Assert.Equal(waits, new ReviewGateDecision(action, "", null).ShouldWait);
}

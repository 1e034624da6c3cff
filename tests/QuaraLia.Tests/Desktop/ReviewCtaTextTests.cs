using QuaraLia.ViewModels;

namespace QuaraLia.Tests.Desktop;

public class ReviewCtaTextTests
{
    [Theory]
    [InlineData(2, 5, false, false, false, true, "Code review in progress (2/5) — the work is not finished yet. You can keep writing to Claude.")]
    [InlineData(2, 0, false, false, false, true, "Code review in progress — the work is not finished yet. You can keep writing to Claude.")]
    [InlineData(2, 5, false, true, false, true, "Code review is finishing (2/5) — no further rounds will start. You can keep writing to Claude.")]
    [InlineData(2, 5, false, true, true, true, "Code review is paused (2/5) — it will not continue until you resume it.")]
    [InlineData(2, 5, false, false, true, false, "Code review is pausing (2/5) — the round in flight finishes first, then the review holds. The work is not finished yet.")]
    [InlineData(1, 3, true, false, false, true, "Code review in progress (1/3) — the work is not finished yet. You can keep writing to Claude. Press Escape to cancel.")]
    public void BuildReviewingText_PicksPausingPausedFinishingThenInProgress(int round, int max, bool orphaned,
        bool finishing, bool paused, bool pauseHeld, string expected)
        => Assert.Equal(expected, ReviewCtaText.BuildReviewingText(round, max, orphaned, finishing, paused, pauseHeld));

    [Theory]
    [InlineData("Orphaned", true, true)]
    [InlineData("WaitingForUser", true, true)]
    [InlineData("WaitingForUser", false, false)]
    [InlineData("Reviewing", true, false)]
    public void ShouldFold_OnlyWhileAReviewRunsBehindAWaitingOrOrphanedBar(string state, bool reviewing, bool expected)
        => Assert.Equal(expected, ReviewCtaText.ShouldFold(Enum.Parse<CtaState>(state), reviewing));

    [Theory]
    [InlineData(false, false, "Ready", true)]
    [InlineData(true, true, "Ready", true)]
    [InlineData(true, false, "Processing", true)]
    [InlineData(true, false, "Reviewing", true)]
    [InlineData(true, false, "WaitingForUser", false)]
    [InlineData(true, false, "Ready", false)]
    public void DeferredDelivery_WaitsForNoSessionATurnOrAReviewRound(bool sessionExists, bool processing, string cta, bool busy)
        => Assert.Equal(busy, DeferredDeliveryGate.IsChatBusy(sessionExists, processing, Enum.Parse<CtaState>(cta)));
}

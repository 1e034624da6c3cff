using QuaraLia.Core.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Tests.Desktop;

public class PhaseDisplayItemTests
{
    [Theory]
    [InlineData(2, 0, 22, "in review (3/22)")]
    [InlineData(4, 2, 3, "in review (3/3 · 5 total)")]
    [InlineData(3, 0, 3, "in review (3/3)")]
    [InlineData(5, 0, 3, "in review (6 rounds)")]
    [InlineData(2, 5, 3, "in review (3 rounds)")]
    public void InReviewRow_CountsTheRoundWithinThisRun(int completed, int baseline, int max, string expected)
    {
        var phase = new BacklogPhase { Id = "p1", Status = PhaseStatus.InReview, ReviewRoundsCompleted = completed, ReviewRoundsBaseline = baseline };
        Assert.Equal(expected, new PhaseDisplayItem(phase, "f1", max).StatusText);
    }

    [Fact]
    public void SessionFiles_MatchOnlyThisPhasesPrefix()
    {
        var files = PhaseDisplayItem.SelectPhaseSessionFiles(
            new[] { "/s/f1_a10_2.jsonl", "/s/f1_a1_2.jsonl", "/t/f1_a1_1.jsonl", "/s/f2_a1_1.jsonl" }, "f1", "a1");
        Assert.Equal(new[] { "/t/f1_a1_1.jsonl", "/s/f1_a1_2.jsonl" }, files);
    }
}

using QuaraLia.Core.Models;

namespace QuaraLia.Tests.CoreBase;

public class ModelRulesTests
{
    [Theory]
    [InlineData(1000, 1200, 0, 1000)]   // cached beyond the prompt is capped at the prompt
    [InlineData(1000, 300, 700, 300)]
    [InlineData(1000, null, 1000, 0)]
    public void OpenAiUsage_MapsFreshAndCachedInput(int prompt, int? cached, int input, int cacheRead)
    {
        var usage = new OpenAiUsage
        {
            PromptTokens = prompt,
            CompletionTokens = 50,
            PromptTokensDetails = cached is { } c ? new OpenAiPromptTokensDetails { CachedTokens = c } : null,
            CompletionTokensDetails = new OpenAiCompletionTokensDetails { ReasoningTokens = 20 },
        };

        var r = OpenAiUsageMapper.ToResultData(usage, "openai:m");

        Assert.Equal(input, r.InputTokens);
        Assert.Equal(cacheRead, r.CacheReadTokens);
        Assert.Equal(50, r.OutputTokens);
        Assert.Equal(20, r.ReasoningTokens);
        Assert.Equal("openai:m", r.Model);
    }

    [Theory]
    [InlineData(PhaseStatus.MaxReviewReached, 3, 3)]
    [InlineData(PhaseStatus.Done, 0, 1)]
    [InlineData(PhaseStatus.Escalated, 0, 1)]
    [InlineData(PhaseStatus.InReview, 2, 3)]
    [InlineData(PhaseStatus.Pending, 0, 0)]
    [InlineData(PhaseStatus.Failed, 0, 0)]
    public void BacklogPhase_CountsReviewerExecutions(PhaseStatus status, int rounds, int expected)
        => Assert.Equal(expected, BacklogPhase.ComputeReviewerExecutions(status, rounds));

    [Fact]
    public void FeatureOutcome_FailedPhaseOutranksReviewCap_AndEpicTakesWorstChild()
    {
        var capped = Feature(PhaseStatus.MaxReviewReached, PhaseStatus.Done);
        var failed = Feature(PhaseStatus.MaxReviewReached, PhaseStatus.Failed);
        var cancelled = Feature(PhaseStatus.Failed);
        cancelled.Status = FeatureStatus.Cancelled;

        Assert.Equal(FeatureOutcome.ReviewCapReached, FeatureOutcomeClassifier.Classify(capped));
        Assert.Equal(FeatureOutcome.PartiallyFailed, FeatureOutcomeClassifier.Classify(failed));
        Assert.Equal(FeatureOutcome.Cancelled, FeatureOutcomeClassifier.Classify(cancelled));
        Assert.Equal(FeatureOutcome.PartiallyFailed,
            FeatureOutcomeClassifier.ClassifyEpic(new BacklogFeature { IsEpic = true }, new[] { capped, failed, cancelled }));
    }

    [Fact]
    public void ActivityGrouping_MergesSpellingsOfOneProject_AndFiltersByAnySpelling()
    {
        var entries = new[]
        {
            Entry("/tmp/proj"), Entry(null), Entry("/TMP/Proj/"), Entry("/tmp/other"),
        };

        var all = ActivityGrouping.Group(entries, p => "label", projectFilter: null);
        var one = ActivityGrouping.Group(entries, p => "label", projectFilter: "/tmp/PROJ");

        Assert.Equal(new[] { "/tmp/proj", "", "/tmp/other" }, all.Projects.Select(g => g.ProjectPath));
        Assert.Equal(2, all.Projects[0].ActiveCount);
        Assert.Equal(4, all.TotalActive);
        Assert.Equal(2, one.TotalActive);
    }

    [Fact]
    public void FeatureTimings_StampsStartAndEnd_AndClearsThemOnGoingBack()
    {
        var t0 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        var f = new BacklogFeature { Status = FeatureStatus.InProgress };

        Assert.True(FeatureTimings.ApplyStatusTimestamps(f, t0));
        f.Status = FeatureStatus.Done;
        Assert.True(FeatureTimings.ApplyStatusTimestamps(f, t0.AddHours(1)));
        Assert.False(FeatureTimings.ApplyStatusTimestamps(f, t0.AddHours(2)));
        Assert.Equal((t0, t0.AddHours(1)), (f.StartedAt!.Value, f.CompletedAt!.Value));

        f.Status = FeatureStatus.Queued;
        Assert.True(FeatureTimings.ApplyStatusTimestamps(f, t0.AddHours(3)));
        Assert.Null(f.StartedAt);
        Assert.Null(f.CompletedAt);
    }

    [Fact]
    public void FeatureTimings_PhaseWorkCountsRunningPhasesUpToNow()
    {
        var t0 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        var phases = new[]
        {
            new BacklogPhase { StartedAt = t0, CompletedAt = t0.AddMinutes(10), Status = PhaseStatus.Done },
            new BacklogPhase { StartedAt = t0, Status = PhaseStatus.InReview },
            new BacklogPhase { StartedAt = t0, Status = PhaseStatus.Failed },
        };

        Assert.Equal(TimeSpan.FromMinutes(40), FeatureTimings.PhaseWork(phases, t0.AddMinutes(30)));
    }

    private static BacklogFeature Feature(params PhaseStatus[] phases) => new()
    {
        Status = FeatureStatus.Done,
        Phases = phases.Select(s => new BacklogPhase { Status = s }).ToList(),
    };

    private static ActivityEntry Entry(string? path) =>
        new(ProjectActivityKind.MainChat, "chat", null, path, null, null, null);
}

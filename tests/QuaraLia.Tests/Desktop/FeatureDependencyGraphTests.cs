using QuaraLia.Core.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Tests.Desktop;

public class FeatureDependencyGraphTests
{
    private static BacklogFeature F(string id, FeatureStatus status, string? parent = null, params string[] deps)
        => new() { Id = id, Title = id, Status = status, ParentId = parent, DependsOn = deps.ToList() };

    [Fact]
    public void PromotionGate_ReadsTheLeadersDepsAndLetsQueuedOnesPass()
    {
        var graph = new FeatureDependencyGraph(new[]
        {
            F("running", FeatureStatus.InProgress),
            F("queued", FeatureStatus.Queued),
            F("done", FeatureStatus.Done),
            F("leader", FeatureStatus.Queued, null, "running", "queued", "done", "gone"),
            F("child", FeatureStatus.Queued, "leader"),
            F("orphan", FeatureStatus.Queued, "missing-parent"),
        });

        Assert.Equal(new[] { "running" }, graph.PromotionBlockingDependencies("child"));
        Assert.Equal(new[] { "running" }, graph.PromotionBlockingDependencies("leader"));
        Assert.Empty(graph.PromotionBlockingDependencies("orphan"));
        Assert.Equal(new[] { "running", "queued" }, graph.UnsatisfiedDependencies("leader"));
        Assert.Empty(graph.UnsatisfiedDependencies("unknown"));
    }
}

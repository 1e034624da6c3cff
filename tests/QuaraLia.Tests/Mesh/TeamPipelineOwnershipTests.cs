using QuaraLia.Core.Mesh;

namespace QuaraLia.Tests.Mesh;

public sealed class TeamPipelineOwnershipTests : TempDirTest
{
    [Fact]
    public void TryAcquire_AllowsOneHolderUntilItReleases()
    {
        var path = Path.Combine(Dir, "team-pipeline.lock");

        Assert.True(TeamPipelineOwnership.TryAcquire(out var first, path));
        Assert.False(TeamPipelineOwnership.TryAcquire(out var second, path));
        Assert.Null(second);
        first!.Dispose();
        Assert.True(TeamPipelineOwnership.TryAcquire(out var third, path));
        third!.Dispose();
    }
}

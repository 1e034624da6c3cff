using QuaraLia.Core.Mesh;

namespace QuaraLia.Tests.Mesh;

public class TeamPipelineOwnershipTests
{
    [Fact]
    public void TryAcquire_AllowsOneHolderUntilItReleases()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("team-lock-").FullName, "team-pipeline.lock");

        Assert.True(TeamPipelineOwnership.TryAcquire(out var first, path));
        Assert.False(TeamPipelineOwnership.TryAcquire(out var second, path));
        Assert.Null(second);
        first!.Dispose();
        Assert.True(TeamPipelineOwnership.TryAcquire(out var third, path));
        third!.Dispose();
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}

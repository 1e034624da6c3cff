using QuaraLia.Core.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshSettingsServiceTests : TempDirTest
{
    private readonly MeshRouter _router = new();

    public MeshSettingsServiceTests() => new MeshSettingsService(Dir).Register(_router);

    [Fact]
    public async Task Update_IsSavedAndReadBackByGet()
    {
        var update = await Send(_router, "settings.update", new { key = "ReviewAutoRetries", value = 7 });
        var get = Data(await Send(_router, "settings.get"));

        Assert.True(update.Ok, update.Error?.Message);
        Assert.Equal(7, get.GetProperty("reviewAutoRetries").GetInt32());
        Assert.True(File.Exists(Path.Combine(Dir, "settings.json")));
    }

    [Fact]
    public async Task Update_OverAnUnreadableSettingsFile_IsRefusedAndLeavesTheFile()
    {
        var path = Path.Combine(Dir, "settings.json");
        const string truncated = "{ \"NewProjectsRoot\": \"/tmp/p\"";
        File.WriteAllText(path, truncated);

        var result = await Send(_router, "settings.update", new { key = "ReviewAutoRetries", value = 7 });

        Assert.Equal(MeshErrorCodes.Internal, result.Error!.Code);
        Assert.Equal(truncated, File.ReadAllText(path));
    }

    [Fact]
    public async Task Get_ReportsTheDefaultNewProjectsRootAsAnAbsolutePath()
    {
        var root = Data(await Send(_router, "settings.get")).GetProperty("newProjectsRoot").GetString();

        Assert.True(Path.IsPathFullyQualified(root), root);
    }

    [Theory]
    [InlineData("RemoteAccessEnabled", true)]
    [InlineData("ReviewAutoRetries", 51)]
    [InlineData("ReviewerEnabled", "yes")]
    public async Task Update_OutsideTheAllowlistOrOfTheWrongShape_IsRefused(string key, object value)
    {
        var result = await Send(_router, "settings.update", new { key, value });

        Assert.Equal(MeshErrorCodes.InvalidParams, result.Error!.Code);
        Assert.False(File.Exists(Path.Combine(Dir, "settings.json")));
    }
}

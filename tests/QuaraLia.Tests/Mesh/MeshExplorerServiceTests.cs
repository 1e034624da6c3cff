using QuaraLia.Core.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshExplorerServiceTests : TempDirTest
{
    private readonly MeshRouter _router = new();

    public MeshExplorerServiceTests()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "src"));
        Directory.CreateDirectory(Path.Combine(Dir, "node_modules"));
        File.WriteAllText(Path.Combine(Dir, "src", "a.txt"), "hello");
        new MeshExplorerService(id => id == "s1" ? Dir : null).Register(_router);
    }

    [Fact]
    public async Task GetTree_ListsTheSessionProjectWithoutHiddenFolders()
    {
        var data = Data(await Send(_router, "explorer.getTree", new { sessionId = "s1" }));

        var entry = Assert.Single(data.GetProperty("entries").EnumerateArray());
        Assert.Equal("src", entry.GetProperty("path").GetString());
        Assert.True(entry.GetProperty("isDir").GetBoolean());
    }

    [Fact]
    public async Task WriteThenRead_RoundTripsTheFileText()
    {
        var write = await Send(_router, "explorer.writeFile", new { sessionId = "s1", path = "src/a.txt", content = "changed" });
        var read = Data(await Send(_router, "explorer.readFile", new { sessionId = "s1", path = "src/a.txt" }));

        Assert.True(write.Ok);
        Assert.Equal("changed", read.GetProperty("content").GetString());
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("src/../../x")]
    [InlineData("/etc/passwd")]
    [InlineData("src/nul.txt")]
    public async Task ReadFile_RefusesPathsThatLeaveTheProject(string path)
    {
        var result = await Send(_router, "explorer.readFile", new { sessionId = "s1", path });

        Assert.Equal(MeshErrorCodes.AclDenied, result.Error!.Code);
    }

    [Fact]
    public async Task WriteFile_NeverCreatesANewFile()
    {
        var result = await Send(_router, "explorer.writeFile", new { sessionId = "s1", path = "src/new.txt", content = "x" });

        Assert.False(result.Ok);
        Assert.False(File.Exists(Path.Combine(Dir, "src", "new.txt")));
    }
}

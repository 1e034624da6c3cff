using System.Text.Json;
using QuaraLia.Core.Services.Tools;

namespace QuaraLia.Tests.SvcChat;

public class ToolPathsTests
{
    [Theory]
    [InlineData("src/a.cs", false, true)]
    [InlineData("../outside.txt", false, false)]
    [InlineData("../outside.txt", true, true)]
    public void GuardPath_KeepsToolsInsideTheProjectUnlessAutoApproved(string path, bool autoApprove, bool allowed)
    {
        var root = Path.Combine(Path.GetTempPath(), "svcchat-proj");

        var refusal = ToolPaths.GuardPath(path, new ToolExecutionContext(root, autoApprove), out var full);

        Assert.Equal(allowed, refusal is null);
        if (allowed) Assert.Equal(Path.GetFullPath(Path.Combine(root, path)), full);
        else Assert.True(refusal!.IsError);
    }

    [Fact]
    public async Task GlobTool_ListsNothingAboveTheProjectForAParentPattern()
    {
        var dir = Directory.CreateTempSubdirectory("svcchat-glob-").FullName;
        try
        {
            var project = Directory.CreateDirectory(Path.Combine(dir, "project")).FullName;
            File.WriteAllText(Path.Combine(dir, "outside.txt"), "x");
            var args = JsonDocument.Parse("""{"pattern":"../*.txt"}""").RootElement;

            var result = await new GlobTool().ExecuteAsync(args, new ToolExecutionContext(project, false), CancellationToken.None);

            Assert.DoesNotContain("outside.txt", result.Content);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task WriteTool_RefusesTheGitFolder()
    {
        var dir = Directory.CreateTempSubdirectory("svcchat-write-").FullName;
        try
        {
            var args = JsonDocument.Parse("""{"file_path":".git/config","content":"x"}""").RootElement;

            var result = await new WriteTool().ExecuteAsync(args, new ToolExecutionContext(dir, true), CancellationToken.None);

            Assert.True(result.IsError);
            Assert.False(File.Exists(Path.Combine(dir, ".git", "config")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}

using System.Text.Json;
using QuaraLia.Infrastructure;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// The Experience case creator allows a tool call only when IsReadOnlyTool && IsPathSafe.
public class ToolPathValidatorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("qla-toolpath").FullName;
    private readonly string _root;

    public ToolPathValidatorTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "work"));
        _root = ToolPathValidator.BuildSafeRoot(Path.Combine(_dir, "work"));
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private bool Safe(string tool, string json) =>
        ToolPathValidator.IsPathSafe(_root, tool, JsonDocument.Parse(json).RootElement);

    [Fact]
    public void Safe_root_ends_in_one_separator_so_a_sibling_sharing_the_name_prefix_stays_out()
    {
        Assert.Equal(_root, ToolPathValidator.BuildSafeRoot(Path.Combine(_dir, "work") + Path.DirectorySeparatorChar));
        Assert.EndsWith("work" + Path.DirectorySeparatorChar, _root);

        Assert.True(Safe("Read", """{"file_path":"sub/not-yet-created.txt"}"""));
        Assert.False(Safe("Read", """{"file_path":"../workspace/x.txt"}"""));
        Assert.False(Safe("Read", """{"file_path":"/etc/passwd"}"""));
    }

    [Fact]
    public void A_read_without_file_path_is_refused_while_a_glob_without_path_goes_on_to_its_pattern()
    {
        Assert.False(Safe("Read", """{"path":"a.txt"}"""));
        Assert.True(Safe("Glob", """{"pattern":"src/a..b/*.cs"}"""));
        Assert.False(Safe("Glob", """{"pattern":"../../etc/passwd"}"""));
        Assert.False(Safe("Glob", """{"pattern":"/etc/*"}"""));
        // Grep's file pattern is "glob"; its "pattern" is a regex where ".." is no traversal.
        Assert.False(Safe("Grep", """{"path":"src","glob":"src/../x"}"""));
        Assert.True(Safe("grep", """{"pattern":"..","glob":"*.cs"}"""));
    }

    [Fact]
    public void A_symlinked_folder_under_the_root_is_refused()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "outside"));
        Directory.CreateSymbolicLink(Path.Combine(_dir, "work", "link"), Path.Combine(_dir, "outside"));

        Assert.False(Safe("Read", """{"file_path":"link/secret.txt"}"""));
    }

    [Fact]
    public void A_glob_whose_path_is_a_symlinked_folder_under_the_root_is_refused()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "outside"));
        Directory.CreateSymbolicLink(Path.Combine(_dir, "work", "link"), Path.Combine(_dir, "outside"));

        Assert.False(Safe("Glob", """{"path":"link","pattern":"*.txt"}"""));
    }

    [Theory]
    [InlineData("Read", true)]
    [InlineData("GLOB", true)]
    [InlineData("Write", false)]
    [InlineData("Bash", false)]
    public void Only_read_glob_and_grep_count_as_read_only(string tool, bool expected) =>
        Assert.Equal(expected, ToolPathValidator.IsReadOnlyTool(tool));
}

using QuaraLia.Services.Executor;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// AbstractToolResolver runs every path-typed argument through Validate and quotes the returned path.
public class PathTypeValidatorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("qla-pathtype").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Theory]
    [InlineData(" ", "Path is empty or whitespace.")]
    [InlineData("-rf", "Path must not start with a dash.")]
    [InlineData(@"src\..\..\x", "Path must not contain '..' segments.")]
    [InlineData(@"\\?\C:\x", "Win32 device namespace paths are not allowed.")]
    [InlineData("//server/share", "UNC paths are not allowed.")]
    [InlineData("C:foo", "Drive-relative paths are not allowed (use absolute paths).")]
    public void Textual_checks_refuse_before_the_sandbox_sees_the_path(string raw, string rejection) =>
        Assert.Equal((false, (string?)null, rejection), PathTypeValidator.Validate(raw, _root));

    [Fact]
    public void A_path_inside_the_project_comes_back_resolved_and_a_dotted_name_is_no_traversal()
    {
        var (valid, path, rejection) = PathTypeValidator.Validate("src/a..b.txt", _root);

        Assert.True(valid);
        Assert.Equal(Path.Combine(_root, "src", "a..b.txt"), path);
        Assert.Null(rejection);
    }

    [Fact]
    public void Sandbox_rejections_pass_through_and_an_alternate_data_stream_is_refused()
    {
        Assert.Equal((false, (string?)null, "Path is outside the project sandbox."), PathTypeValidator.Validate("/etc/passwd", _root));
        Assert.Equal((false, (string?)null, "NTFS alternate data streams are not allowed."), PathTypeValidator.Validate("src/a.txt:hidden", _root));
    }
}

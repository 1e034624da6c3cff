using QuaraLia.Models;
using QuaraLia.Services.Executor;

namespace QuaraLia.Tests.DesktopServices;

public sealed class ExecutorToolResolverTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ql-exec-" + Guid.NewGuid().ToString("N"));

    public ExecutorToolResolverTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, ".quaralia"));
        File.WriteAllText(Path.Combine(_root, ".quaralia", "tools.json"),
            """{"test.single":"dotnet test --filter {filter}","format.file":"dotnet format --include {file:path}","nuke":"rm -rf .","local":"tools/dotnet build"}""");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private AbstractToolResolution Resolve(string tool, string? key = null, string? value = null) =>
        new AbstractToolResolver().Resolve(tool,
            key == null ? null : new Dictionary<string, string> { [key] = value! },
            new ExecutorToolScope(_root, "worker"));

    [Fact]
    public void Project_mapping_becomes_a_command_line_without_a_shell()
    {
        var r = Resolve("test.single", "filter", "My Test");

        Assert.Equal("dotnet", r.FileName);
        Assert.Equal(new[] { "test", "--filter", "My Test" }, r.ArgumentList);
        Assert.True(r.IsProjectLocal);
    }

    [Fact]
    public void Path_argument_is_canonicalised_inside_the_project()
    {
        var r = Resolve("format.file", "file", "src/./a.cs");

        Assert.Equal(new[] { "format", "--include", Path.Combine(_root, "src", "a.cs") }, r.ArgumentList);
    }

    [Theory]
    [InlineData("test.single", "filter", "x; rm -rf /")]      // shell metacharacter
    [InlineData("test.single", "filter", "--logger")]         // read as an option
    [InlineData("format.file", "file", "../outside.cs")]      // leaves the sandbox
    [InlineData("format.file", "file", ".git/config")]        // .git is forbidden
    [InlineData("nuke", null, null)]                          // project file maps to a disallowed program
    [InlineData("local", null, null)]                         // a repo file named like an allowed program
    public void Unsafe_calls_are_denied_as_security_events(string tool, string? key, string? value)
    {
        var r = Resolve(tool, key, value);

        Assert.True(r.Found);
        Assert.Null(r.FileName);
        Assert.True(r.IsSecurityEvent);
    }

    [Fact]
    public void Unknown_tool_and_missing_argument_are_not_security_events()
    {
        Assert.False(Resolve("lint").Found);
        var missing = Resolve("test.single");
        Assert.True(missing.Found);
        Assert.False(missing.IsSecurityEvent);
        Assert.Contains("missing argument 'filter'", missing.DenialReason);
    }

    [Fact]
    public async Task File_list_reports_the_total_and_omits_nothing_when_all_entries_fit()
    {
        File.WriteAllText(Path.Combine(_root, "a.txt"), "a");

        var result = await new FileListTool().ExecuteAsync(
            System.Text.Json.JsonDocument.Parse("{}").RootElement, new ExecutorToolScope(_root, "worker"), default);

        using var doc = System.Text.Json.JsonDocument.Parse(result.Content);
        Assert.Equal(2, doc.RootElement.GetProperty("total").GetInt32());
        Assert.False(doc.RootElement.GetProperty("truncated").GetBoolean());
        Assert.False(doc.RootElement.TryGetProperty("omitted", out _));
    }

    [Fact]
    public void Symlink_leading_out_of_the_project_is_refused()
    {
        var outside = Directory.CreateTempSubdirectory("ql-out-").FullName;
        try
        {
            Directory.CreateSymbolicLink(Path.Combine(_root, "link"), outside);

            var (valid, _, error) = SandboxPathValidator.Validate("link/secret.txt", _root);

            Assert.False(valid);
            Assert.Contains("escapes", error);
        }
        finally { Directory.Delete(outside, true); }
    }
}

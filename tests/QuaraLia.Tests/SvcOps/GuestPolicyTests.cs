using System.Text.Json;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcOps;

public sealed class GuestPolicyTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "ql-guest-project");

    private static JsonElement Input(string path) => JsonSerializer.SerializeToElement(new { file_path = path });

    [Theory]
    [InlineData("Read", "notes.md", true, true)]
    [InlineData("WebSearch", "", false, true)]
    [InlineData("Bash", "", true, false)]
    [InlineData("Write", "src/a.txt", false, false)]
    [InlineData("Write", "src/a.txt", true, true)]
    [InlineData("Edit", "../outside.txt", true, false)]
    [InlineData("Edit", "secret.env", true, false)]
    public void GuestTurnsWriteOnlyInsideTheProjectWhileTheSnapshotIsLive(string tool, string path, bool snapshotLive, bool allowed)
    {
        var policy = new GuestSubChatToolPolicy(() => snapshotLive, full => full.EndsWith(".env", StringComparison.Ordinal));
        Assert.Equal(allowed, policy.IsToolAllowed(tool, Input(path), Root));
        Assert.Equal(allowed && tool == "Write" ? new[] { "src/a.txt" } : Array.Empty<string>(), policy.RecordedWritePaths);
    }
}

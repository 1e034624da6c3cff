using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopServices;

[Collection("FakeCliScripts")]
public class ClaudeCliUsagePingExecutorTests
{
    [Theory]
    [InlineData("echo OK", true)]
    [InlineData("echo 'not logged in' >&2; exit 1", false)]
    public async Task Ping_IsTrueOnlyWhenTheCliAnswered(string body, bool expected)
    {
        if (OperatingSystem.IsWindows()) return;
        var dir = Directory.CreateTempSubdirectory("usage-ping-").FullName;
        try
        {
            // A stand-in `claude` that answers (or fails) the one-shot turn.
            var script = Path.Combine(dir, "claude");
            File.WriteAllText(script, "#!/bin/sh\ncat > /dev/null\n" + body + "\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Assert.Equal(expected, await new ClaudeCliUsagePingExecutor(() => script).ExecuteAsync(CancellationToken.None));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}

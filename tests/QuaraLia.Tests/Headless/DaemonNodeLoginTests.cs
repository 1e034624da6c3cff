using System.Diagnostics;

namespace QuaraLia.Tests.Headless;

/// <summary>The machines window's node sign-in (node.login.*), through the running daemon.</summary>
public sealed class DaemonNodeLoginTests
{
    [Fact]
    public async Task NodeLoginStart_AnswersTheUrlTheCliPrints_AndCancelEndsTheLogin()
    {
        if (OperatingSystem.IsWindows()) return;
        var cliDir = Directory.CreateTempSubdirectory("quaralia-fake-claude-").FullName;
        try
        {
            // The stand-in `claude` on PATH: `auth login` prints its sign-in URL as the CLI does and
            // waits for the code.
            var pidFile = Path.Combine(cliDir, "login.pid");
            var url = "https://claude.ai/oauth/authorize?code=true&client_id=test-client&state=xyz";
            DaemonProcess.WriteFakeClaude(cliDir, $$"""
                case "$1" in
                  --version) echo '2.1.0 (Claude Code)';;
                  auth)
                    echo $$ > '{{pidFile}}'
                    echo "Browser didn't open? Use the url below to sign in:"
                    echo '{{url}}'
                    read code;;
                esac
                """);

            using var daemon = new DaemonProcess("", environment: new Dictionary<string, string>
            {
                ["PATH"] = cliDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
            });
            using var socket = await daemon.ConnectAsync();
            await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

            var start = await DaemonProcess.CallAsync(socket, "node.login.start");
            Assert.True(start.GetProperty("ok").GetBoolean(), start.ToString());
            var data = start.GetProperty("data");
            Assert.Equal(url, data.GetProperty("loginUrl").GetString());
            Assert.Equal("awaitingCode", data.GetProperty("state").GetString());
            var sessionId = data.GetProperty("sessionId").GetString();
            var pid = int.Parse(File.ReadAllText(pidFile).Trim());

            var cancel = await DaemonProcess.CallAsync(socket, "node.login.cancel", new { sessionId });
            Assert.True(cancel.GetProperty("ok").GetBoolean(), cancel.ToString());
            var status = await DaemonProcess.CallAsync(socket, "node.login.status", new { sessionId });
            Assert.Equal("expired", status.GetProperty("data").GetProperty("state").GetString());
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }
        finally
        {
            Directory.Delete(cliDir, true);
        }
    }
}

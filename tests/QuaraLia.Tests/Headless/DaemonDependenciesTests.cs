using System.Text.Json;

namespace QuaraLia.Tests.Headless;

/// <summary>The daemon's node.dependencies and chat.send media, through the running daemon.</summary>
public sealed class DaemonDependenciesTests
{
    [Fact]
    public async Task NodeDependencies_ReportsTheConfiguredCliAndTheNodeRuntimeOnPath()
    {
        if (OperatingSystem.IsWindows()) return;
        var cliDir = Directory.CreateTempSubdirectory("quaralia-fake-claude-").FullName;
        try
        {
            var script = DaemonProcess.WriteFakeClaude(cliDir, "echo '2.1.0 (Claude Code)'");
            using var daemon = new DaemonProcess(
                $",\"teamPipelineEnabled\":true,\"claudeExePath\":{JsonSerializer.Serialize(script)}");
            using var socket = await daemon.ConnectAsync();
            await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

            var deps = (await DaemonProcess.CallAsync(socket, "node.dependencies")).GetProperty("data");
            Assert.True(deps.GetProperty("claudeCli").GetProperty("present").GetBoolean(), deps.ToString());
            Assert.Equal("2.1.0", deps.GetProperty("claudeCli").GetProperty("version").GetString());
            var nodeOnPath = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Any(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, "node")));
            Assert.Equal(nodeOnPath, deps.GetProperty("node").GetProperty("present").GetBoolean());

            var capabilities = await DaemonProcess.CallAsync(socket, "machine.capabilities");
            Assert.Equal("eligible", capabilities.GetProperty("data").GetProperty("teamPipelineReason").GetString());
        }
        finally
        {
            Directory.Delete(cliDir, true);
        }
    }

    /// <summary>A PATH holding only a stand-in `npm`, whose `install -g @anthropic-ai/claude-code` puts a `claude` beside it.</summary>
    private static string FakeNpmOnlyPath()
    {
        var dir = Directory.CreateTempSubdirectory("quaralia-fake-npm-").FullName;
        var npm = Path.Combine(dir, "npm");
        File.WriteAllText(npm, """
            #!/bin/sh
            [ "$*" = "install -g @anthropic-ai/claude-code" ] || exit 1
            printf '#!/bin/sh\necho "2.1.0 (Claude Code)"\n' > "${0%/*}/claude"
            /bin/chmod +x "${0%/*}/claude"
            """.Replace("\r\n", "\n"));
        File.SetUnixFileMode(npm, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return dir;
    }

    [Fact]
    public async Task NodeInstallDependency_InstallsTheCliWithNpm_AndNodeDependenciesThenFindsIt()
    {
        if (OperatingSystem.IsWindows()) return;
        var binDir = FakeNpmOnlyPath();
        try
        {
            using var daemon = new DaemonProcess("", environment: new Dictionary<string, string> { ["PATH"] = binDir });
            using var socket = await daemon.ConnectAsync();
            await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

            var installed = await DaemonProcess.CallAsync(socket, "node.installDependency", new { dependency = "claudeCli", action = "install" });
            Assert.Equal("Installed", installed.GetProperty("data").GetProperty("outcome").GetString());
            var deps = (await DaemonProcess.CallAsync(socket, "node.dependencies")).GetProperty("data");
            Assert.True(deps.GetProperty("claudeCli").GetProperty("present").GetBoolean(), deps.ToString());
        }
        finally
        {
            Directory.Delete(binDir, true);
        }
    }

    [Fact]
    public async Task AutoInstallClaudeCli_WithNoCliAtStart_InstallsItWithNpm()
    {
        if (OperatingSystem.IsWindows()) return;
        var binDir = FakeNpmOnlyPath();
        try
        {
            using var daemon = new DaemonProcess(",\"autoInstallClaudeCli\":true", environment: new Dictionary<string, string> { ["PATH"] = binDir });
            using var socket = await daemon.ConnectAsync();
            await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

            var present = false;
            for (var i = 0; i < 100 && !present; i++)
            {
                await Task.Delay(200);
                present = (await DaemonProcess.CallAsync(socket, "node.dependencies")).GetProperty("data").GetProperty("claudeCli").GetProperty("present").GetBoolean();
            }
            Assert.True(present, daemon.Output);
        }
        finally
        {
            Directory.Delete(binDir, true);
        }
    }

    [Fact]
    public async Task ChatSend_AMediaRefWithALoopbackLocalPath_ReachesTheCliAsAnImage()
    {
        if (OperatingSystem.IsWindows()) return;
        var cliDir = Directory.CreateTempSubdirectory("quaralia-fake-claude-").FullName;
        try
        {
            // The stand-in `claude` keeps the user message it was sent, then ends the turn.
            var received = Path.Combine(cliDir, "received.json");
            var script = DaemonProcess.WriteFakeClaude(cliDir, $$$"""
                while read line; do
                  case "$line" in *'"type":"user"'*)
                    printf '%s\n' "$line" > '{{{received}}}.tmp' && mv '{{{received}}}.tmp' '{{{received}}}'
                    echo '{"type":"result","is_error":false,"result":"ok","session_id":"fake-1","usage":{"input_tokens":1,"output_tokens":1}}'
                    exit 0;;
                  esac
                done
                """);
            var image = Path.Combine(cliDir, "shot.png");
            File.WriteAllBytes(image, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);

            using var daemon = new DaemonProcess($",\"claudeExePath\":{JsonSerializer.Serialize(script)}");
            using var socket = await daemon.ConnectAsync();
            await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });
            var session = await DaemonProcess.CallAsync(socket, "chat.newSession", new { workingDirectory = cliDir });
            var sessionId = session.GetProperty("data").GetProperty("sessionId").GetString();
            var media = new[] { new { mediaId = Guid.NewGuid().ToString(), fileName = "shot.png", localPath = image } };
            var sent = await DaemonProcess.CallAsync(socket, "chat.send", new { sessionId, text = "look", media });
            Assert.True(sent.GetProperty("ok").GetBoolean(), sent.ToString());

            for (var i = 0; i < 100 && !File.Exists(received); i++)
                await Task.Delay(200);
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(image)), File.Exists(received) ? File.ReadAllText(received) : daemon.Output);
        }
        finally
        {
            Directory.Delete(cliDir, true);
        }
    }
}

using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Headless;

/// <summary>The daemon as `dotnet run --project 003_QuaraLiaHeadless` starts it, on a clean data folder.</summary>
public sealed class DaemonStartTests : IClassFixture<DaemonProcess>
{
    private readonly DaemonProcess _daemon;

    public DaemonStartTests(DaemonProcess daemon) => _daemon = daemon;

    [Fact]
    public async Task Start_PrintsEndpointAndToken_AndAnswersHealth()
    {
        Assert.Contains($"endpoint:  ws://127.0.0.1:{_daemon.Port}/ws", _daemon.Output);
        Assert.False(string.IsNullOrWhiteSpace(_daemon.Token));

        using var http = new HttpClient();
        var health = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{_daemon.Port}/health")).RootElement;
        Assert.Equal("healthy", health.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Authenticate_WithPairingToken_ThenDescribeAndCapabilities()
    {
        using var socket = await _daemon.ConnectAsync();
        var auth = await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = _daemon.Token });
        Assert.True(auth.GetProperty("ok").GetBoolean(), auth.ToString());

        var describe = await DaemonProcess.CallAsync(socket, "machine.describe");
        Assert.True(describe.GetProperty("ok").GetBoolean(), describe.ToString());

        var capabilities = await DaemonProcess.CallAsync(socket, "machine.capabilities");
        var advertised = capabilities.GetProperty("data").GetProperty("capabilities")
            .EnumerateArray().Select(c => c.GetString()).ToList();
        Assert.Contains("mail", advertised);
        Assert.Contains("storage", advertised);
        Assert.Equal("flagOff", capabilities.GetProperty("data").GetProperty("teamPipelineReason").GetString());
    }

    [Fact]
    public void SecondDaemon_OnTheSamePort_SaysSo_AndExitsNonZero()
    {
        using var second = DaemonProcess.Start(_daemon.Root);
        var output = second.StandardOutput.ReadToEnd();
        Assert.True(second.WaitForExit(60_000));
        Assert.Equal(1, second.ExitCode);
        Assert.Contains($"Port {_daemon.Port} is already in use", output);
    }

    [Fact]
    public async Task Authenticate_WithWrongToken_IsRefused()
    {
        using var socket = await _daemon.ConnectAsync();
        var auth = await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = "not-the-token" });
        Assert.False(auth.GetProperty("ok").GetBoolean());
        Assert.Equal("UNAUTHORIZED", auth.GetProperty("error").GetProperty("code").GetString());

        var describe = await DaemonProcess.CallAsync(socket, "machine.describe");
        Assert.Equal("UNAUTHORIZED", describe.GetProperty("error").GetProperty("code").GetString());
    }

    /// <summary>Each registered service answers one of its commands once the connection is paired.</summary>
    [Theory]
    [InlineData("chat.listSessions")]
    [InlineData("team.status")]
    [InlineData("subchat.list")]
    [InlineData("explorer.getTree")]
    [InlineData("notepad.list")]
    [InlineData("kb.list")]
    [InlineData("settings.get")]
    [InlineData("browser.status")]
    [InlineData("usage.get")]
    [InlineData("deploy.listScripts")]
    [InlineData("mail.address")]
    [InlineData("storage.usage")]
    [InlineData("machine.relayStatus")]
    [InlineData("machine.list")]
    [InlineData("llm.probe")]
    public async Task RegisteredService_AnswersItsCommand(string method)
    {
        using var socket = await _daemon.ConnectAsync();
        await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = _daemon.Token });

        var reply = await DaemonProcess.CallAsync(socket, method);
        if (!reply.GetProperty("ok").GetBoolean())
            Assert.DoesNotContain(reply.GetProperty("error").GetProperty("code").GetString(),
                new[] { "UNKNOWN_METHOD", "UNAUTHORIZED" });
    }

    /// <summary>The stats, task, anomaly, project, escalation and experience services and subchat.find
    /// answer through the running daemon.</summary>
    [Fact]
    public async Task MeshServices_RegisteredInMain_AnswerTheirCommands()
    {
        using var socket = await _daemon.ConnectAsync();
        var auth = await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = _daemon.Token });

        var stats = await DaemonProcess.CallAsync(socket, "stats.byMachine");
        Assert.True(stats.GetProperty("ok").GetBoolean(), stats.ToString());
        Assert.Equal(auth.GetProperty("data").GetProperty("machineId").GetString(), stats.GetProperty("data").GetProperty("currentMachineId").GetString());

        var task = await DaemonProcess.CallAsync(socket, "task.get", new { chatId = Guid.NewGuid().ToString() });
        Assert.True(task.GetProperty("ok").GetBoolean(), task.ToString());

        var anomaly = await DaemonProcess.CallAsync(socket, "anomaly.report", new { });
        Assert.Contains("runId", anomaly.GetProperty("error").GetProperty("message").GetString());

        var preflight = await DaemonProcess.CallAsync(socket, "project.preflight", new { projectPath = _daemon.Root });
        Assert.True(preflight.GetProperty("ok").GetBoolean(), preflight.ToString());

        var escalations = await DaemonProcess.CallAsync(socket, "escalation.list");
        Assert.Equal(0, escalations.GetProperty("data").GetArrayLength());

        var experience = await DaemonProcess.CallAsync(socket, "experience.analyze",
            new { summary = "s", parentChatId = Guid.NewGuid().ToString() });
        Assert.Contains("live parent chat session", experience.GetProperty("error").GetProperty("message").GetString());

        var find = await DaemonProcess.CallAsync(socket, "subchat.find", new { alias = "nobody" });
        Assert.Equal("not-found", find.GetProperty("data").GetProperty("reason").GetString());
    }
}

public sealed class DaemonShutdownTests
{
    [Fact]
    public void SigTerm_StopsTheDaemon_WithExitCodeZero()
    {
        using var daemon = new DaemonProcess();
        using var kill = Process.Start("kill", ["-TERM", daemon.Process.Id.ToString()])!;
        kill.WaitForExit();

        Assert.True(daemon.Process.WaitForExit(20_000), daemon.Output);
        Assert.Equal(0, daemon.Process.ExitCode);
    }
}

public sealed class DaemonEnrollTests
{
    [Fact]
    public void Enroll_WithNeitherCodeNorToken_SaysWhatItNeeds_AndExitsNonZero()
    {
        var root = Directory.CreateTempSubdirectory("quaralia-headless-").FullName;
        try
        {
            using var process = DaemonProcess.Start(root, "enroll");
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60_000));
            Assert.NotEqual(0, process.ExitCode);
            Assert.Contains("QUARALIA_ENROLL_TOKEN", output);
        }
        finally
        {
            try { Directory.Delete(root, recursive: true); } catch { }
        }
    }
}

public sealed class DaemonCloudBaseUrlTests
{
    /// <summary>host.json's cloudBaseUrl is where the signed-in daemon's mail and storage commands go.</summary>
    [Fact]
    public async Task CloudBaseUrl_IsWhereMailAndStorageGo()
    {
        var (listener, port) = StartListener();
        using var cloud = listener;
        using var daemon = new DaemonProcess($",\"cloudBaseUrl\":\"http://127.0.0.1:{port}/api\"", root =>
        {
            Directory.CreateDirectory(Path.Combine(root, "config", "QuaraLia"));
            File.WriteAllText(Path.Combine(root, "config", "QuaraLia", "cloud-auth.json"),
                $"{{\"jwtToken\":\"h.p.s\",\"tokenExpiresAt\":\"2999-01-01T00:00:00Z\",\"relayKey\":\"{Guid.NewGuid()}\"}}");
        });
        using var socket = await daemon.ConnectAsync();
        await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

        _ = ServeJsonOnce(listener, path => path == "/api/mail/address" ? "{\"address\":\"me@cloud\"}" : "{}");
        var address = await DaemonProcess.CallAsync(socket, "mail.address");
        Assert.True(address.GetProperty("ok").GetBoolean(), address.ToString());
        Assert.Equal("me@cloud", address.GetProperty("data").GetProperty("address").GetString());

        _ = ServeJsonOnce(listener, path => path == "/api/media/usage" ? "{\"usedBytes\":42}" : "{}");
        var usage = await DaemonProcess.CallAsync(socket, "storage.usage");
        Assert.True(usage.GetProperty("ok").GetBoolean(), usage.ToString());
        Assert.Equal(42, usage.GetProperty("data").GetProperty("usedBytes").GetInt64());
    }
}

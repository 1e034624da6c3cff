using System.Text.Json;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.Headless;

/// <summary>The daemon with host.json's teamPipelineEnabled: Main hosts the team orchestrator.</summary>
public sealed class DaemonTeamPipelineTests
{
    [Fact]
    public async Task TeamPipelineEnabled_TeamAndOrchestratorMethodsReachTheIdleOrchestrator()
    {
        // No Claude CLI at the configured path (and no self-install): the pipeline still runs, and says the CLI is missing.
        using var daemon = new DaemonProcess(",\"teamPipelineEnabled\":true,\"claudeExePath\":\"/nonexistent/claude\"");
        using var socket = await daemon.ConnectAsync();
        await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

        var team = await DaemonProcess.CallAsync(socket, "team.status");
        Assert.NotEqual("NotAvailable", team.GetProperty("data").GetProperty("state").GetString());
        Assert.False(team.GetProperty("data").GetProperty("isRunning").GetBoolean());

        var orchestrator = await DaemonProcess.CallAsync(socket, "orchestrator.status");
        Assert.True(orchestrator.GetProperty("ok").GetBoolean(), orchestrator.ToString());

        var capabilities = await DaemonProcess.CallAsync(socket, "machine.capabilities");
        Assert.Equal("noRunnableCli", capabilities.GetProperty("data").GetProperty("teamPipelineReason").GetString());
    }

    [Fact]
    public async Task TeamPipelineEnabled_ARunningTeamWorker_IsListedByMachineActivity()
    {
        if (OperatingSystem.IsWindows()) return;
        var project = Directory.CreateTempSubdirectory("quaralia-team-project-").FullName;
        try
        {
            // A stand-in `claude` that answers --version and never ends a turn, so the dev phase stays running.
            var script = DaemonProcess.WriteFakeClaude(project, "[ \"$1\" = --version ] && echo '2.1.0 (Claude Code)' && exit 0\nsleep 120");
            using var daemon = new DaemonProcess($",\"teamPipelineEnabled\":true,\"claudeExePath\":{JsonSerializer.Serialize(script)}", root =>
            {
                using var backlog = new BacklogService(Path.Combine(root, "config", "QuaraLia", "team"));
                backlog.Load();
                SvcTeam.TeamOrchestratorTests.QueuedPhase(backlog, project);
            });
            using var socket = await daemon.ConnectAsync();
            await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

            await DaemonProcess.CallAsync(socket, "team.pauseResume", new { action = "start", projectPath = project });
            var labels = new List<string?>();
            for (var i = 0; i < 100 && !labels.Contains("CSV export"); i++)
            {
                await Task.Delay(200);
                labels = (await DaemonProcess.CallAsync(socket, "machine.activity")).GetProperty("data").GetProperty("items")
                    .EnumerateArray().Select(item => item.GetProperty("label").GetString()).ToList();
            }
            Assert.Contains("CSV export", labels);
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }

    [Fact]
    public async Task TeamPipelineEnabled_StateSnapshot_CarriesTheOrchestratorState()
    {
        using var daemon = new DaemonProcess(",\"teamPipelineEnabled\":true");
        using var listener = await daemon.ConnectAsync();
        await DaemonProcess.CallAsync(listener, "machine.authenticate", new { token = daemon.Token });
        using var socket = await daemon.ConnectAsync();
        await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

        await DaemonProcess.CallAsync(socket, "chat.newSession");
        var snapshot = await DaemonProcess.ReceiveAsync(listener, f => f.TryGetProperty("method", out var m) && m.GetString() == "state.snapshot");
        Assert.Equal("Stopped", snapshot.GetProperty("payload").GetProperty("orchestratorState").GetString());
    }

    [Fact]
    public async Task TeamPipelineEnabled_LockHeldByAnotherHost_RunsNoPipelineAndSaysWhy()
    {
        TeamPipelineOwnership? held = null;
        try
        {
            using var daemon = new DaemonProcess(",\"teamPipelineEnabled\":true", root =>
                Assert.True(TeamPipelineOwnership.TryAcquire(out held,
                    Path.Combine(root, "data", "QuaraLia", "team-pipeline.lock"))));
            using var socket = await daemon.ConnectAsync();
            await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

            var capabilities = await DaemonProcess.CallAsync(socket, "machine.capabilities");
            Assert.False(capabilities.GetProperty("data").GetProperty("teamPipeline").GetBoolean());
            Assert.Equal("lockHeldByAnotherHost", capabilities.GetProperty("data").GetProperty("teamPipelineReason").GetString());
        }
        finally
        {
            held?.Dispose();
        }
    }

    [Fact]
    public async Task PlannerTurn_IsRecordedInTheTokenStats()
    {
        if (OperatingSystem.IsWindows()) return;
        var cliDir = Directory.CreateTempSubdirectory("quaralia-fake-claude-").FullName;
        try
        {
            // A stand-in `claude` answering the planner's one-shot with the CLI's json result and its usage.
            var script = DaemonProcess.WriteFakeClaude(cliDir, """
                cat > /dev/null
                echo '{"type":"result","is_error":false,"result":"{\"title\":\"T\",\"phases\":[{\"title\":\"P\",\"plan\":\"do it\"}]}","usage":{"input_tokens":7,"output_tokens":3},"modelUsage":{"m":{}}}'
                """);
            using var daemon = new DaemonProcess($",\"teamPipelineEnabled\":true,\"claudeExePath\":{JsonSerializer.Serialize(script)}");
            using var socket = await daemon.ConnectAsync();
            await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

            await DaemonProcess.CallAsync(socket, "team.addTask", new { projectPath = cliDir, rawIdea = "Add a dark mode toggle" });

            var input = 0;
            for (var i = 0; i < 90 && input == 0; i++) // the stats reach the disk 5 s after the start, then every 30 s
            {
                await Task.Delay(500);
                var machines = (await DaemonProcess.CallAsync(socket, "stats.byMachine")).GetProperty("data").GetProperty("machines");
                input = machines.EnumerateArray().Sum(m => m.GetProperty("totalInput").GetInt32());
            }
            Assert.Equal(7, input);
        }
        finally
        {
            Directory.Delete(cliDir, true);
        }
    }
}

namespace QuaraLia.Tests.Headless;

/// <summary>The daemon with host.json's teamPipelineEnabled: Main hosts the team orchestrator.</summary>
public sealed class DaemonTeamPipelineTests
{
    [Fact]
    public async Task TeamPipelineEnabled_TeamAndOrchestratorMethodsReachTheIdleOrchestrator()
    {
        using var daemon = new DaemonProcess(",\"teamPipelineEnabled\":true");
        using var socket = await daemon.ConnectAsync();
        await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

        var team = await DaemonProcess.CallAsync(socket, "team.status");
        Assert.NotEqual("NotAvailable", team.GetProperty("data").GetProperty("state").GetString());
        Assert.False(team.GetProperty("data").GetProperty("isRunning").GetBoolean());

        var orchestrator = await DaemonProcess.CallAsync(socket, "orchestrator.status");
        Assert.True(orchestrator.GetProperty("ok").GetBoolean(), orchestrator.ToString());
    }
}

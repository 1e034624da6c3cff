using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshStatsAnomalyServiceTests : TempDirTest
{
    [Fact]
    public async Task StatsByMachine_SumsTheRecordedTurnsPerMachine()
    {
        using var stats = new TokenUsageStatsService(Dir);
        stats.Record(new TokenUsageRecord { Timestamp = DateTime.UtcNow, MachineId = "m1", InputTokens = 10, OutputTokens = 5 });
        stats.Record(new TokenUsageRecord { Timestamp = DateTime.UtcNow, MachineId = "m1", InputTokens = 1, OutputTokens = 1 });
        stats.Flush();
        var router = new MeshRouter();
        new MeshStatsService(stats).Register(router);

        var machine = Data(await Send(router, "stats.byMachine")).GetProperty("machines")[0];

        Assert.Equal("m1", machine.GetProperty("machineId").GetString());
        Assert.Equal(2, machine.GetProperty("turnCount").GetInt32());
        Assert.Equal(11, machine.GetProperty("totalInput").GetInt64());
    }

    [Fact]
    public async Task AnomalyReport_RejectsAnUnknownSourceAsInvalidParams()
    {
        var router = new MeshRouter();
        using var anomaly = new MeshAnomalyService();
        anomaly.Register(router);

        var result = await Send(router, "anomaly.report", new { runId = "r1", source = "desktop", absolute = new { } });

        Assert.Equal(MeshErrorCodes.InvalidParams, result.Error!.Code);
    }
}

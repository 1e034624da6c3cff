using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services;
using QuaraLia.ViewModels;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshStatsAnomalyServiceTests : TempDirTest
{
    [Fact]
    public async Task StatsByMachine_ReachesTheDesktopsFleetFanoutAsThatMachinesRows()
    {
        using var stats = new TokenUsageStatsService(Dir) { MachineIdProvider = () => "m1" };
        stats.Record(new TokenUsageRecord { Timestamp = DateTime.UtcNow, MachineId = "m1", InputTokens = 10, OutputTokens = 5 });
        stats.Record(new TokenUsageRecord { Timestamp = DateTime.UtcNow, MachineId = "m1", InputTokens = 1, OutputTokens = 1 });
        stats.Flush();
        var router = new MeshRouter();
        new MeshStatsService(stats).Register(router);

        var (replies, unobserved) = await new FleetStatsFanout(new RouterChannel(router)).PullAsync(
            TokenStatsGrouping.ByMachine, "", "", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), default);

        var reply = Assert.Single(replies);
        var row = Assert.Single(reply.Buckets);
        Assert.Equal(("m1", "m1", 2, 11L), (reply.HostMachineId, row.GroupLabel, row.TurnCount, row.TotalInput));
        Assert.Empty(unobserved);
    }

    [Fact]
    public async Task EstimateNextStep_ReportsTheP95TokenCountAsTheEstimate()
    {
        using var stats = new TokenUsageStatsService(Dir) { MachineIdProvider = () => "m1" };
        stats.Record(new TokenUsageRecord { Timestamp = DateTime.UtcNow, RecordType = TokenUsageRecordType.UserTurn, InputTokens = 100, OutputTokens = 20 });
        stats.Record(new TokenUsageRecord { Timestamp = DateTime.UtcNow, RecordType = TokenUsageRecordType.UserTurn, InputTokens = 300, OutputTokens = 50 });
        stats.Flush();
        var router = new MeshRouter();
        new MeshStatsService(stats).Register(router);

        var data = Data(await Send(router, "stats.estimateNextStep", new { recordType = "UserTurn" }));

        Assert.Equal(350, data.GetProperty("estimatedTokens").GetInt64());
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

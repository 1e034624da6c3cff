using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MachineMethodsLiveTests : TempDirTest
{
    private readonly MeshRouter _router = new();
    private readonly AdvertisedCapabilities _advertised = new(["chat"]);
    private int _activityRuns;

    public MachineMethodsLiveTests()
    {
        MachineMethods.Register(_router, new MachineIdentity { MachineId = "m-2", DisplayName = "node" },
            new PairingTokenStore(Dir, new PlainSecretProtector()), ["chat"],
            activitySource: new CountingActivity(this),
            capabilitiesProvider: () => _advertised.Current,
            projectsProvider: () => throw new DirectoryNotFoundException("root gone"));
    }

    [Fact]
    public async Task Capabilities_AndDescribe_ReadTheLiveSetAndSurviveAFailedProjectScan()
    {
        _advertised.Set(["chat", "team"], "cli missing", null);

        var caps = Data(await Send(_router, "machine.capabilities"));
        var describe = Data(await Send(_router, "machine.describe"));

        Assert.Equal(["chat", "team"], caps.GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal("cli missing", describe.GetProperty("degradedNote").GetString());
        Assert.Empty(describe.GetProperty("projects").EnumerateArray());
        Assert.Equal("project inventory unavailable: DirectoryNotFoundException", describe.GetProperty("projectsNote").GetString());
    }

    [Fact]
    public async Task ParamsLessMethod_WithParams_IsRefusedBeforeItRuns()
    {
        var refused = await Send(_router, "machine.activity", new { path = "/" });
        var ran = await Send(_router, "machine.activity");

        Assert.Equal(MeshErrorCodes.InvalidParams, refused.Error!.Code);
        Assert.True(ran.Ok);
        Assert.Equal(1, _activityRuns);
    }

    private sealed class CountingActivity(MachineMethodsLiveTests owner) : IMachineActivitySource
    {
        public Task<MachineActivitySnapshot?> CollectAsync(CancellationToken ct)
        {
            owner._activityRuns++;
            return Task.FromResult<MachineActivitySnapshot?>(null);
        }
    }
}

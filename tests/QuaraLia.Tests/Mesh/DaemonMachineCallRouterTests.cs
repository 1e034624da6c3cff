using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

/// <summary>machine.call wired on the router as the daemon's MachineCallController does.</summary>
public sealed class DaemonMachineCallRouterTests
{
    private readonly MeshRouter _router = new();
    private readonly List<MeshMachineInfo> _machines = [];
    private string _link = "connected";
    private readonly List<(string Method, string MachineId)> _sent = [];

    public DaemonMachineCallRouterTests()
    {
        var calls = new DaemonMachineCallRouter(
            listAccounts: () => _machines,
            localMachineId: () => "m-self",
            sendLocalAsync: async (method, p, ct) => (await _router.DispatchAsync(new MeshCommandFrame { Id = "l1", Method = method, Params = p },
                new MeshConnectionContext { IsAuthenticated = true, AuthKind = MeshAuthKind.Normal, ConnectionAborted = ct })).Data,
            sendRemoteAsync: (method, machineId, _, _, _) =>
            {
                _sent.Add((method, machineId));
                return Task.FromResult(MeshResultFrame.Success("r1", new { pong = machineId }));
            },
            linkStatus: () => (_link, null));
        _router.Register("machine.call", (command, connection) =>
            calls.CallAsync(connection.AuthKind, command.Params.GetValueOrDefault(), connection.ConnectionAborted));
        _router.Register("x.echo", (command, _) => Task.FromResult<object?>(command.Params!.Value.GetProperty("v").GetString()));
    }

    private static MeshConnectionContext Loopback(MeshAuthKind kind = MeshAuthKind.LoopbackPaired) => new() { IsAuthenticated = true, AuthKind = kind };

    [Fact]
    public async Task Call_ToThisMachine_RunsLocally_ToAnEnrolledPeer_GoesOverTheLink()
    {
        _machines.Add(new MeshMachineInfo { MachineId = "m-peer", Online = true });

        var local = Data(await Send(_router, "machine.call", new { machineId = "m-self", method = "x.echo", @params = new { v = "hi" } }, Loopback()));
        var remote = Data(await Send(_router, "machine.call", new { machineId = "m-peer", method = "chat.list" }, Loopback()));

        Assert.True(local.GetProperty("local").GetBoolean());
        Assert.Equal("hi", local.GetProperty("result").GetString());
        Assert.Equal([("chat.list", "m-peer")], _sent);
        Assert.Equal("m-peer", remote.GetProperty("result").GetProperty("pong").GetString());
    }

    [Theory]
    [InlineData(MeshAuthKind.Unspecified, "connected", "m-peer", "UNAUTHORIZED")]
    [InlineData(MeshAuthKind.LoopbackPaired, "disconnected", "m-peer", "MACHINE_OFFLINE")]
    [InlineData(MeshAuthKind.LoopbackPaired, "connected", "m-other", "INVALID_PARAMS")]
    public async Task Call_Refused(MeshAuthKind kind, string link, string machineId, string code)
    {
        _link = link;
        if (link == "connected") _machines.Add(new MeshMachineInfo { MachineId = "m-peer", Online = true });

        var result = await Send(_router, "machine.call", new { machineId, method = "chat.list" }, Loopback(kind));

        Assert.Equal(code, result.Error!.Code);
        Assert.Empty(_sent);
    }
}

using QuaraLia.Core.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MachineMethodsTests : TempDirTest
{
    private readonly MeshRouter _router = new();
    private readonly string _token;

    public MachineMethodsTests()
    {
        var pairing = new PairingTokenStore(Dir, new PlainSecretProtector());
        _token = pairing.GetOrCreate().Token;
        MachineMethods.Register(_router, new MachineIdentity { MachineId = "m-1", DisplayName = "box" }, pairing, ["chat", "explorer"]);
    }

    [Fact]
    public async Task Authenticate_WithThePairingToken_PairsTheConnectionForOtherMethods()
    {
        var connection = new MeshConnectionContext { AuthKind = MeshAuthKind.Normal };

        var auth = await Send(_router, "machine.authenticate", new { token = _token }, connection);
        var describe = Data(await Send(_router, "machine.describe", connection: connection));

        Assert.Equal("m-1", Data(auth).GetProperty("machineId").GetString());
        Assert.True(connection.IsAuthenticated);
        Assert.Equal(["chat", "explorer"], describe.GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()));
    }

    [Fact]
    public async Task Authenticate_WithAWrongToken_IsRefusedAndRateLimitedAfterFiveTries()
    {
        var connection = new MeshConnectionContext();
        for (var i = 0; i < MachineMethods.MaxAuthAttemptsPerConnection; i++)
            Assert.Equal(MeshErrorCodes.Unauthorized, (await Send(_router, "machine.authenticate", new { token = "wrong" }, connection)).Error!.Code);

        var sixth = await Send(_router, "machine.authenticate", new { token = _token }, connection);

        Assert.Equal(MeshErrorCodes.RateLimited, sixth.Error!.Code);
        Assert.False(connection.IsAuthenticated);
    }
}

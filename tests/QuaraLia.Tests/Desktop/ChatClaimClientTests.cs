using QuaraLia.Core.Services;

namespace QuaraLia.Tests.Desktop;

public class ChatClaimClientTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "quaralia-claims-" + Guid.NewGuid().ToString("N"));
    private DateTime _now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private ChatClaimClient Client(string machine) => new(_dir, machine, utcNow: () => _now);

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public async Task SecondMachine_SeesFirstMachinesLiveClaim_AndTakesItAfterExpiry()
    {
        var a = Client("machine-a");
        var b = Client("machine-b");

        var first = await a.AcquireAsync("chat-1");
        var blocked = await b.AcquireAsync("chat-1");
        _now += ChatClaimClient.ClaimLifetime + TimeSpan.FromSeconds(1);
        var taken = await b.AcquireAsync("chat-1");

        Assert.True(first.HeldByMe);
        Assert.False(blocked.HeldByMe);
        Assert.Equal("machine-a", blocked.Holder!.MachineId);
        Assert.True(taken.HeldByMe);
    }

    [Fact]
    public async Task Release_ByAnotherMachine_LeavesTheClaim()
    {
        var a = Client("machine-a");
        await a.AcquireAsync("chat-1");

        await Client("machine-b").ReleaseAsync("chat-1");
        var status = await a.GetStatusAsync("chat-1");

        Assert.True(status.HeldByMe);
    }

    [Fact]
    public async Task Renew_OfAnExpiredClaim_Fails()
    {
        var a = Client("machine-a");
        await a.AcquireAsync("chat-1");
        _now += ChatClaimClient.ClaimLifetime + TimeSpan.FromSeconds(1);

        Assert.False(await a.RenewAsync("chat-1"));
    }
}

using QuaraLia.Core.Mesh;
using QuaraLia.Tests.Mesh;

namespace QuaraLia.Tests.DesktopAudit;

public sealed class HostUsageProbeTests : TempDirTest
{
    [Fact]
    public async Task The_capability_probe_reads_the_usage_a_node_answers()
    {
        var router = new MeshRouter();
        MachineMethods.Register(router, new MachineIdentity { MachineId = "node", DisplayName = "node" },
            new PairingTokenStore(Dir, new PlainSecretProtector()), ["chat"]);
        using var usage = new MeshUsageService(() => "token", _ => Task.FromResult<(double, double, double)?>((0.5, 0.25, 0.1)));
        usage.Register(router);
        using var cache = new HostCapabilityCache(new MeshRouterTests.RouterChannel(router));
        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        cache.CapabilityChanged += () => changed.TrySetResult();

        cache.Refresh();
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));

        cache.GetProbe("node", out var chat, out _, out var observed, out var session, out var weekly, out var daily);
        Assert.True(chat);
        Assert.True(observed);
        Assert.Equal((0.5, 0.25, 0.1), (session, weekly, daily));
    }
}

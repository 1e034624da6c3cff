using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Tests.Mesh;

namespace QuaraLia.Tests.DesktopAudit;

public sealed class HostUsageProbeTests : TempDirTest
{
    /// <summary>The central mesh channel to one node's router, with the result read back as the client link reads it off the wire.</summary>
    private sealed class NodeChannel(MeshRouter router) : IMeshClientChannel
    {
        public IReadOnlyList<MeshMachineInfo> Machines { get; } = [new MeshMachineInfo { MachineId = "node", Online = true }];
        public string? LocalMachineId => "me";
        public RelayLinkStatus LinkStatus => RelayLinkStatus.Connected;
        public event Action<MeshEventFrame>? EventReceived { add { } remove { } }
        public event Action<RelayLinkStatus>? LinkStatusChanged { add { } remove { } }
        public event Action? MachinesChanged { add { } remove { } }

        public async Task<MeshResultFrame?> SendCommandAsync(string? method, string machineId, object? @params, TimeSpan timeout, CancellationToken ct)
        {
            var result = await router.DispatchAsync(new MeshCommandFrame { Id = "c1", Method = method! },
                new MeshConnectionContext { IsAuthenticated = true, AuthKind = MeshAuthKind.Normal });
            return JsonSerializer.Deserialize<MeshResultFrame>(
                JsonSerializer.SerializeToUtf8Bytes(result, JsonDefaults.CompactOptions), JsonDefaults.ReadOptions);
        }
    }

    [Fact]
    public async Task The_capability_probe_reads_the_usage_a_node_answers()
    {
        var router = new MeshRouter();
        MachineMethods.Register(router, new MachineIdentity { MachineId = "node", DisplayName = "node" },
            new PairingTokenStore(Dir, new PlainSecretProtector()), ["chat"]);
        using var usage = new MeshUsageService(() => "token", _ => Task.FromResult<(double, double, double)?>((0.5, 0.25, 0.1)));
        usage.Register(router);
        using var cache = new HostCapabilityCache(new NodeChannel(router));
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

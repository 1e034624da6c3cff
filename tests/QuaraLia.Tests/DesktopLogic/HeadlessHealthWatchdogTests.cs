using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Services;
using Xunit;
using C = QuaraLia.Services.HeadlessControlPlaneProbeResult;
using H = QuaraLia.Services.HeadlessHealthProbeResult;

namespace QuaraLia.Tests.DesktopLogic;

// HeadlessRuntimeController builds the watchdog (should-be-up = Connected or Reconnecting, the control-plane
// probe on its active connection) and starts it once the control plane is connected.
public class HeadlessHealthWatchdogTests
{
    [Fact]
    public async Task The_loop_probes_only_while_the_host_should_be_up_and_never_restarts_it()
    {
        bool up = false;
        int ticks = 0, healthProbes = 0, restarts = 0, banners = 0;
        var parked = new TaskCompletionSource();
        var w = new HeadlessHealthWatchdog(
            _ => { healthProbes++; return Task.FromResult(H.Timeout); },
            () => up,
            () => { restarts++; return Task.CompletedTask; },
            _ => banners++,
            async (_, ct) =>
            {
                if (++ticks == 3) up = true;
                if (ticks == 7) { parked.SetResult(); await Task.Delay(Timeout.Infinite, ct); }
            },
            TimeSpan.FromSeconds(30), 3,
            _ => throw new IOException("control plane probe broke"));

        w.Start();
        await parked.Task.WaitAsync(TimeSpan.FromSeconds(5));
        w.Dispose();

        Assert.Equal(4, healthProbes); // ticks 3-6; a throwing control-plane probe does not end the loop
        Assert.Equal(0, restarts);
        Assert.Equal(0, banners);
    }

    [Fact]
    public void Health_timeouts_fire_once_at_the_threshold_and_any_other_answer_resets_the_streak()
    {
        var engine = new HeadlessHealthWatchdog.DecisionEngine(3);
        var results = new[] { H.Timeout, H.Timeout, H.Refused, H.Timeout, H.Timeout, H.Timeout, H.Timeout, H.Healthy, H.Timeout, H.Timeout, H.Timeout };

        Assert.Equal(new[] { false, false, false, false, false, true, false, false, false, false, true },
            results.Select(engine.Evaluate).ToArray());
    }

    [Fact]
    public void Control_plane_failures_fire_at_their_own_threshold_and_a_dropped_connection_resets_them()
    {
        var engine = new HeadlessHealthWatchdog.DecisionEngine(3, maxConsecutiveControlPlaneFailures: 2);
        var results = new[] { C.Unresponsive, C.NotConnected, C.Unresponsive, C.Unresponsive, C.Unresponsive };

        Assert.Equal(new[] { false, false, false, true, false }, results.Select(engine.EvaluateControlPlane).ToArray());
    }

    [Fact]
    public async Task The_control_plane_probe_sends_machine_describe_on_a_live_connection_only()
    {
        string? sent = null;
        var ok = new Conn(true, m => { sent = m; return default; });

        Assert.Equal(C.Healthy, await HeadlessHealthWatchdog.DefaultControlPlaneProbeAsync(() => ok, default));
        Assert.Equal("machine.describe", sent);
        Assert.Equal(C.NotConnected, await HeadlessHealthWatchdog.DefaultControlPlaneProbeAsync(() => null!, default));
        Assert.Equal(C.NotConnected, await HeadlessHealthWatchdog.DefaultControlPlaneProbeAsync(() => new Conn(false, _ => default), default));
        Assert.Equal(C.Unresponsive, await HeadlessHealthWatchdog.DefaultControlPlaneProbeAsync(
            () => new Conn(true, _ => throw new HeadlessConnectionLostException("machine.describe")), default));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => HeadlessHealthWatchdog.DefaultControlPlaneProbeAsync(
            () => new Conn(true, _ => throw new OperationCanceledException()), new CancellationToken(true)));
    }

    private sealed class Conn(bool connected, Func<string, JsonElement> send) : ISharedHeadlessConnection
    {
        public bool IsConnected => connected;
        public Task<JsonElement> SendCommandAsync(string method, JsonElement? @params, CancellationToken ct = default, string? frameId = null, string? idem = null)
            => Task.FromResult(send(method));
        public event Action<HeadlessEventFrame>? OnEvent { add { } remove { } }
        public event Action<Exception>? OnDisconnected { add { } remove { } }
        public event Action? OnReconnected { add { } remove { } }
        public event Action? OnGaveUp { add { } remove { } }
    }
}

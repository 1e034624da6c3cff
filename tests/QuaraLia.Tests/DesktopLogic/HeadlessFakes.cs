using System.Text.Json;
using System.Threading.Channels;
using QuaraLia.Core.Mesh;
using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopLogic;

/// <summary>A loopback host that answers each command frame with the body <c>answer(method)</c> gives.</summary>
internal sealed class FakeHostTransport(Func<string, string> answer) : IControlPlaneTransport
{
    private readonly Channel<string> _inbox = Channel.CreateUnbounded<string>();
    public List<string> Methods { get; } = new();

    public Task ConnectAsync(Uri uri, CancellationToken ct) => Task.CompletedTask;

    public ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(frame);
        string id = doc.RootElement.GetProperty("id").GetString()!;
        string method = doc.RootElement.GetProperty("method").GetString()!;
        lock (Methods) Methods.Add(method);
        _inbox.Writer.TryWrite($"{{\"kind\":\"result\",\"id\":\"{id}\",{answer(method)}}}");
        return ValueTask.CompletedTask;
    }

    public async ValueTask<string> ReceiveAsync(CancellationToken ct) => await _inbox.Reader.ReadAsync(ct);

    /// <summary>The socket dies under the client.</summary>
    public void Drop() => _inbox.Writer.TryComplete(new IOException("socket closed"));

    public Task CloseAsync(CancellationToken ct) { _inbox.Writer.TryComplete(); return Task.CompletedTask; }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public HeadlessControlPlaneClient NewClient()
        => new(this, () => "pairing-token", () => new Uri("ws://fake-host/ws"));
}

internal sealed class FakeProcess : IHeadlessProcess
{
    public int? ProcessId { get; init; } = 4242;
    public bool HasExited { get; set; }
    public int Kills { get; private set; }
    public bool ThrowOnKill { get; init; }
    public bool WaitForExit(int ms) => true;
    public void Kill(bool entireProcessTree)
    {
        if (ThrowOnKill) throw new InvalidOperationException("access denied");
        Kills++;
        HasExited = true;
    }
}

internal static class Lifecycles
{
    /// <summary>A manager whose /health probe always says <paramref name="healthy"/> and that never spawns.</summary>
    public static HeadlessLifecycleManager Probe(bool healthy, bool exeFound = false,
        Func<string, string, CancellationToken, Task<(bool, string)>>? enrollSpawn = null)
        => new(() => { }, (_, _) => Task.FromResult(healthy), _ => throw new InvalidOperationException("no spawn"),
            _ => exeFound, "/app", 47999, TimeSpan.Zero, TimeSpan.Zero, enrollSpawn);
}

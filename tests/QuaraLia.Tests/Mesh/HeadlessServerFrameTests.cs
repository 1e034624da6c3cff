using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Mesh;
using QuaraLia.Headless;

namespace QuaraLia.Tests.Mesh;

public class HeadlessServerFrameTests
{
    [Theory]
    [InlineData("""{"v":2,"kind":"command","id":"x1","method":"usage.get"}""", "x1", "INVALID_PARAMS")]
    [InlineData("""{"v":1,"kind":"command","id":"x2","method":"usage.get"}""", "x2", "UNAUTHORIZED")]
    public async Task CommandFrame_OverTheSocket_IsAnsweredWithAResultFrame(string frame, string id, string code)
    {
        var router = new MeshRouter();
        using var usage = new MeshUsageService(() => null);
        usage.Register(router);
        await using var server = new HeadlessServer(0, router);
        await server.StartAsync();
        using var socket = new ClientWebSocket();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/ws"), cts.Token);

        await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, cts.Token);
        var buffer = new byte[64 * 1024];
        var received = await socket.ReceiveAsync(buffer, cts.Token);
        using var reply = JsonDocument.Parse(buffer.AsMemory(0, received.Count));

        Assert.Equal("result", reply.RootElement.GetProperty("kind").GetString());
        Assert.Equal(id, reply.RootElement.GetProperty("id").GetString());
        Assert.False(reply.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(code, reply.RootElement.GetProperty("error").GetProperty("code").GetString());
    }
}

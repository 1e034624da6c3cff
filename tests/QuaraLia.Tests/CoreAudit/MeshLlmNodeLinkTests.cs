using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Tests.CoreAudit;

public class MeshLlmNodeLinkTests
{
    /// <summary>The central mesh channel, carried straight to the node's router as the client link puts params on the wire.</summary>
    private sealed class RouterChannel(MeshRouter router) : IMeshClientChannel
    {
        public IReadOnlyList<MeshMachineInfo> Machines { get; } = [new MeshMachineInfo { MachineId = "node", Online = true }];
        public string? LocalMachineId => "me";
        public RelayLinkStatus LinkStatus => RelayLinkStatus.Connected;
        public event Action<MeshEventFrame>? EventReceived { add { } remove { } }
        public event Action<RelayLinkStatus>? LinkStatusChanged { add { } remove { } }
        public event Action? MachinesChanged { add { } remove { } }

        public async Task<MeshResultFrame?> SendCommandAsync(string? method, string machineId, object? @params, TimeSpan timeout, CancellationToken ct) =>
            await router.DispatchAsync(new MeshCommandFrame
            {
                Id = "c1", Method = method!, Params = JsonSerializer.SerializeToElement(@params, JsonDefaults.CompactOptions),
            }, new MeshConnectionContext { IsAuthenticated = true, AuthKind = MeshAuthKind.Normal });
    }

    [Fact]
    public async Task NodeChat_ReachesTheNodesModelWithTheCallersTokenBudget()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var reply = Encoding.UTF8.GetBytes("""{"choices":[{"message":{"role":"assistant","content":"ok"},"finish_reason":"stop"}]}""");
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(reply);
            ctx.Response.Close();
            return body;
        });
        var router = new MeshRouter();
        new MeshLlmService(new MeshLlmOptions { BaseUrl = $"http://127.0.0.1:{port}/v1", AllowPrivateNetwork = true }).Register(router);
        var link = new MeshLlmNodeLink(new RouterChannel(router));

        var events = new List<OpenAiStreamEvent>();
        await foreach (var e in link.ChatAsync("node", "http://localhost:11434/v1", "m",
                           [new OpenAiChatMessage { Role = "user", Content = "hi" }], null, 0.2f, 321, CancellationToken.None))
            events.Add(e);
        using var upstream = JsonDocument.Parse(await serve);

        Assert.Contains(events, e => e is OpenAiStreamText { Content: "ok" });
        Assert.Equal(321, upstream.RootElement.GetProperty("max_tokens").GetInt32());
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

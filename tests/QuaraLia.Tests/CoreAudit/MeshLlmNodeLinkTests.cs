using System.Net;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.CoreAudit;

public class MeshLlmNodeLinkTests
{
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
}

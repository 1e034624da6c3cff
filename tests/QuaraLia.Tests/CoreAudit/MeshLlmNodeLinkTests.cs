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
        var (listener, port) = StartListener();
        using var _ = listener;
        var serve = ServeJsonOnce(listener, _ => """{"choices":[{"message":{"role":"assistant","content":"ok"},"finish_reason":"stop"}]}""");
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

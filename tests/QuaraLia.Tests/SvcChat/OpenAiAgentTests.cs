using System.Net;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Tools;

using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.SvcChat;

public class OpenAiAgentTests
{
    private static string Sse(params string[] chunks) =>
        string.Concat(chunks.Select(c => "data: " + c + "\n\n")) + "data: [DONE]\n\n";

    [Fact]
    public async Task ParseSseStream_YieldsTextToolCallFragmentsAndCompletion()
    {
        var body = Sse(
            """{"choices":[{"delta":{"role":"assistant","content":"Hel"}}]}""",
            """{"choices":[{"delta":{"content":"lo"}}]}""",
            """{"choices":[{"delta":{"tool_calls":[{"index":0,"id":"call_1","type":"function","function":{"name":"Read","arguments":"{\"file_"}}]}}]}""",
            """{"choices":[{"delta":{"tool_calls":[{"index":0,"function":{"arguments":"path\":\"a.txt\"}"}}]}}]}""",
            """{"choices":[{"delta":{},"finish_reason":"tool_calls"}],"usage":{"prompt_tokens":10,"completion_tokens":4}}""");
        using var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };

        var events = new List<OpenAiStreamEvent>();
        await foreach (var e in OpenAiCompatibleService.ParseSseStreamAsync(response, 1000, CancellationToken.None))
            events.Add(e);

        Assert.Equal("Hello", string.Concat(events.OfType<OpenAiStreamText>().Select(t => t.Content)));
        var calls = events.OfType<OpenAiStreamToolCallDelta>().ToList();
        Assert.Equal(("call_1", "Read"), (calls[0].Id, calls[0].Name));
        Assert.Equal("{\"file_path\":\"a.txt\"}", string.Concat(calls.Select(c => c.ArgumentsChunk)));
        var done = events.OfType<OpenAiStreamCompleted>().Single();
        Assert.Equal("tool_calls", done.FinishReason);
    }

    [Fact]
    public void ChatMessages_SerializeInTheWireShape()
    {
        var messages = new List<OpenAiChatMessage>
        {
            new() { Role = "assistant", ToolCalls = new() { new OpenAiToolCall { Id = "c1", Function = new OpenAiFunctionCall { Name = "Read", Arguments = "{}" } } } },
            new() { Role = "tool", ToolCallId = "c1", Content = "data" },
            new() { Role = "user", ContentParts = new() { new OpenAiTextPart("look"), new OpenAiImageUrlPart(new OpenAiImageUrl("data:image/png;base64,AA==")) } },
        };

        var json = JsonSerializer.Serialize(messages);

        Assert.Equal(
            "[{\"role\":\"assistant\",\"content\":null,\"tool_calls\":[{\"index\":null,\"id\":\"c1\",\"type\":\"function\",\"function\":{\"name\":\"Read\",\"arguments\":\"{}\"}}]}," +
            "{\"role\":\"tool\",\"content\":\"data\",\"tool_call_id\":\"c1\"}," +
            "{\"role\":\"user\",\"content\":[{\"type\":\"text\",\"text\":\"look\"},{\"type\":\"image_url\",\"image_url\":{\"url\":\"data:image/png;base64,AA==\"}}]}]",
            json);
    }

    [Fact]
    public async Task Agent_RunsToolCallsAgainstAnOpenAiEndpointUntilTheModelAnswers()
    {
        var dir = Directory.CreateTempSubdirectory("svcchat-agent-").FullName;
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "the secret is 42\n");
        var (listener, port) = StartListener();
        using var _ = listener;
        var requests = new List<JsonElement>();
        var server = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                var ctx = await listener.GetContextAsync();
                using var reader = new StreamReader(ctx.Request.InputStream);
                requests.Add(JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.Clone());
                var sse = i == 0
                    ? Sse("""{"choices":[{"delta":{"tool_calls":[{"index":0,"id":"call_1","type":"function","function":{"name":"Read","arguments":"{\"file_path\":\"notes.txt\"}"}}]},"finish_reason":"tool_calls"}]}""")
                    : Sse("""{"choices":[{"delta":{"content":"It is 42."},"finish_reason":"stop"}]}""");
                var bytes = Encoding.UTF8.GetBytes(sse);
                ctx.Response.ContentType = "text/event-stream";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        try
        {
            var llm = new OpenAiCompatibleService(null!, testMode: true);
            var tools = new ToolRegistry();
            tools.Register(new ReadTool());
            var agent = new OpenAiAgentService(llm, tools);
            var events = new List<OpenAiAgentEvent>();
            agent.OnEvent += events.Add;
            var provider = new OpenAiProvider
            {
                Name = "local", ApiEndpoint = $"http://127.0.0.1:{port}/v1", DefaultModelId = "m1", AllowPrivateNetwork = true,
            };
            var conversation = new List<OpenAiChatMessage> { new() { Role = "user", Content = "What is the secret?" } };

            await agent.RunAsync(conversation, new ToolExecutionContext(dir, false), CancellationToken.None, provider).WaitAsync(TimeSpan.FromSeconds(30));
            await server.WaitAsync(TimeSpan.FromSeconds(5));

            var result = events.OfType<OpenAiAgentToolResult>().Single();
            Assert.False(result.IsError);
            Assert.Contains("the secret is 42", result.Content);
            Assert.Equal("It is 42.", string.Concat(events.OfType<OpenAiAgentText>().Select(t => t.Content)));
            Assert.Single(events.OfType<OpenAiAgentCompleted>());
            Assert.Equal("m1", requests[0].GetProperty("model").GetString());
            Assert.Equal("Read", requests[0].GetProperty("tools")[0].GetProperty("function").GetProperty("name").GetString());
            var toolMessage = requests[1].GetProperty("messages").EnumerateArray().Single(m => m.GetProperty("role").GetString() == "tool");
            Assert.Equal("call_1", toolMessage.GetProperty("tool_call_id").GetString());
            Assert.Contains("the secret is 42", toolMessage.GetProperty("content").GetString());
        }
        finally
        {
            listener.Stop();
            Directory.Delete(dir, true);
        }
    }
}

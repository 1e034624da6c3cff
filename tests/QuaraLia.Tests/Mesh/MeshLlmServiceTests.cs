using System.Net;
using System.Text;
using QuaraLia.Core.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public class MeshLlmServiceTests
{
    [Fact]
    public async Task LlmModels_RelaysTheNodeLocalEndpointsModelList()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(ctx.Request.Url!.AbsolutePath == "/v1/models"
                ? """{"object":"list","data":[{"id":"qwen3:8b","object":"model"}]}""" : "{}");
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        var router = new MeshRouter();
        new MeshLlmService(new MeshLlmOptions { BaseUrl = $"http://127.0.0.1:{port}/v1", AllowPrivateNetwork = true }).Register(router);

        var result = await Send(router, "llm.models");
        await serve;

        Assert.True(result.Ok, result.Error?.Message);
        Assert.Equal("qwen3:8b", Data(result).GetProperty("data")[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task LlmProbe_IsRefusedOffLoopback()
    {
        var router = new MeshRouter();
        new LlmProbeMeshService(() => throw new InvalidOperationException("no stores needed")).Register(router);

        var result = await Send(router, "llm.probe",
            connection: new MeshConnectionContext { IsAuthenticated = true, AuthKind = MeshAuthKind.Unspecified });

        Assert.Equal("llm.probe is loopback-only.", result.Error!.Message);
    }
}

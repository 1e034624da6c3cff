using QuaraLia.Core.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public class MeshLlmServiceTests
{
    [Fact]
    public async Task LlmModels_RelaysTheNodeLocalEndpointsModelList()
    {
        var (listener, port) = StartListener();
        using var _ = listener;
        var serve = ServeJsonOnce(listener, path => path == "/v1/models"
            ? """{"object":"list","data":[{"id":"qwen3:8b","object":"model"}]}""" : "{}");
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

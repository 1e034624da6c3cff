using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.Mesh;

/// <summary>The routing rules the desktop now wires: the headless connection provider with its
/// rebind fan-out, and the local LLM host behind the OpenAI-compatible service.</summary>
public class DesktopBackendRoutingTests
{
    private sealed class Connection : ISharedHeadlessConnection
    {
        public bool IsConnected => true;
        public event Action<HeadlessEventFrame>? OnEvent { add { } remove { } }
        public event Action<Exception>? OnDisconnected { add { } remove { } }
        public event Action? OnReconnected { add { } remove { } }
        public event Action? OnGaveUp { add { } remove { } }
        public Task<JsonElement> SendCommandAsync(string method, JsonElement? @params, CancellationToken ct = default, string? frameId = null, string? idem = null)
            => Task.FromResult(JsonDocument.Parse("{\"ok\":true}").RootElement);
    }

    [Fact]
    public void BackendOnThePublishedConnection_MovesToTheNextOneOnRebindAll()
    {
        var first = new Connection();
        var second = new Connection();
        InProcessCliBackendFactory.ResetRegistryForTests();
        InProcessCliBackendFactory.HeadlessConnectionProvider = () => first;
        try
        {
            using var backend = Assert.IsType<HeadlessCliBackend>(
                InProcessCliBackendFactory.Create("/work/proj", "claude", null, false, null, null));
            Assert.Same(first, backend.Connection);

            InProcessCliBackendFactory.RebindAll(second);

            Assert.Same(second, backend.Connection);
        }
        finally
        {
            InProcessCliBackendFactory.HeadlessConnectionProvider = null;
            InProcessCliBackendFactory.ResetRegistryForTests();
        }
    }

    [Fact]
    public async Task ProviderOnThisMachine_ListsTheModelsOfHostJsonsEndpoint()
    {
        var meshDir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(meshDir, "host.json"),
            "{\"localLlm\":{\"enabled\":true,\"baseUrl\":\"http://localhost:4000/v1/\"}}");
        var llm = new OpenAiCompatibleService(null!, testMode: true, localHost: new LocalLlmHost("self-1", meshDir));
        string? listed = null;
        llm.ListModelsDirectOverride = (endpoint, _, _, _) =>
        {
            listed = endpoint;
            return Task.FromResult((new List<OpenAiModelInfo>(), (string?)null));
        };

        var (_, error) = await llm.ListModelsAsync(
            new OpenAiProvider { Name = "here", MachineId = "self-1", ApiEndpoint = "http://localhost:9/v1" });

        Assert.Null(error);
        Assert.Equal("http://localhost:4000/v1", listed);
    }
}

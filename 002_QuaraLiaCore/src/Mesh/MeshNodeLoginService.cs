using System.Text.Json;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Serves the machines window's node sign-in over the mesh: <c>node.login.start</c>,
/// <c>node.login.submitCode</c> (sessionId, code), <c>node.login.status</c> and
/// <c>node.login.cancel</c> (sessionId), each answered with <see cref="NodeLoginManager"/>'s result.
/// </summary>
public sealed class MeshNodeLoginService : IDisposable
{
    private readonly NodeLoginManager _manager;

    public MeshNodeLoginService(NodeLoginManager manager)
    {
        _manager = manager;
    }

    public void Register(MeshRouter router)
    {
        router.Register("node.login.start", async (_, _) => await _manager.StartAsync());
        router.Register("node.login.submitCode", async (command, _) =>
            await _manager.SubmitCode(RequiredString(command.Params, "sessionId"), RequiredString(command.Params, "code")));
        router.Register("node.login.status", (command, _) =>
            Task.FromResult<object?>(_manager.Status(RequiredString(command.Params, "sessionId"))));
        router.Register("node.login.cancel", (command, _) =>
            Task.FromResult<object?>(new { cancelled = _manager.Cancel(RequiredString(command.Params, "sessionId")) }));
    }

    private static string RequiredString(JsonElement? @params, string name) =>
        @params is { ValueKind: JsonValueKind.Object } p
        && p.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
        && e.GetString() is { Length: > 0 } value
            ? value
            : throw new MeshErrorException(MeshErrorCodes.InvalidParams, $"Missing '{name}'");

    public void Dispose() => _manager.Dispose();
}

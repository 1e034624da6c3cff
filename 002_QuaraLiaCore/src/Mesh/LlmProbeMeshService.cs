/*
 * Registers a single mesh command, llm.probe, which refuses any connection not authenticated as
 * loopback-paired. It reads an optional string role from the params, resolves the stores and
 * passes them to LlmProbeService.ProbeVerdictsAsync with the connection's abort token. Stores come
 * from a delegate invoked per request.
 */
using QuaraLia.Core.Services;
using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The on-demand, loopback-only LLM probe command. This is the only
/// path that turns a catalog assertion into a runtime probe result.
/// </summary>
public sealed class LlmProbeMeshService : IDisposable
{
    public readonly record struct ProbeStores(
        CognitRegistry Cognits,
        OpenAiProviderRegistry Providers,
        OpenAiCompatibleService OpenAi);

    public static IReadOnlyList<string> CommandNames { get; } =
        [
            "llm.probe",
        ];

    /// <summary>
    /// Invoked on every probe, so a supplied factory can hand out different stores from one call to
    /// the next.
    /// </summary>
    readonly Func<ProbeStores> _stores;

    public LlmProbeMeshService(Func<ProbeStores> stores)
    {
        _stores = stores ?? throw new ArgumentNullException(nameof(stores));
    }

    public LlmProbeMeshService(
        CognitRegistry cognits,
        OpenAiProviderRegistry providers,
        OpenAiCompatibleService openAi)
    {
        ArgumentNullException.ThrowIfNull(cognits);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(openAi);

        var fixedStores = new ProbeStores(cognits, providers, openAi);
        // The fixed-store constructor wraps one captured struct, so every request sees these same
        // three instances.
        _stores = () => fixedStores;
    }

    public void Register(MeshRouter router)
    {
        router.Register("llm.probe", new MeshCommandHandler(HandleProbe));
    }

    async Task<object?> HandleProbe(MeshCommandFrame command, MeshConnectionContext connection)
    {
        if (connection.AuthKind != MeshAuthKind.LoopbackPaired)
            throw new MeshErrorException("UNAUTHORIZED", "llm.probe is loopback-only.");

        var role = ParseRole(command.Params);
        var stores = _stores();
        return await LlmProbeService.ProbeVerdictsAsync(
            stores.Cognits,
            stores.Providers,
            stores.OpenAi,
            role,
            connection.ConnectionAborted);
    }

    static string? ParseRole(JsonElement? @params)
    {
        // Missing params, non-object params or a non-string role all yield null; for example
        // {"role": 3} gives null, which is passed on to the probe.
        if (@params is not { ValueKind: JsonValueKind.Object } p) return null;
        return p.TryGetProperty("role", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    public void Dispose() { }
}

using System.IO;

namespace QuaraLia.Core.Services;

/// <summary>
/// This machine's local-model host: its machine id and the endpoint read from the
/// mesh data directory's <c>host.json</c>.
/// </summary>
public sealed class LocalLlmHost : ILocalLlmHost
{
    private readonly string? _selfMachineId;
    private readonly string _hostJsonPath;

    public LocalLlmHost(string selfMachineId, string meshDataDir)
    {
        // A blank or whitespace id is stored as null, so SelfMachineId is either null or
        // non-blank.
        _selfMachineId = string.IsNullOrWhiteSpace(selfMachineId) ? null : selfMachineId;
        _hostJsonPath = Path.Combine(meshDataDir, "host.json");
    }

    public string? SelfMachineId => _selfMachineId;

    /// <summary>Re-reads <c>host.json</c> on every call; <c>null</c> when no valid endpoint is configured.</summary>
    public LocalLlmEndpoint? TryResolveEndpoint() => LocalLlmHostConfig.ReadEndpoint(_hostJsonPath);
}

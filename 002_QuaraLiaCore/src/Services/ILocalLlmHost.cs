namespace QuaraLia.Core.Services;

/// <summary>
/// This machine as an LLM host: its mesh machine id and the local endpoint it serves, so a request
/// aimed at this machine goes straight to the endpoint instead of over the mesh.
/// </summary>
public interface ILocalLlmHost
{
    string? SelfMachineId { get; }

    /// <summary>The configured local endpoint, or null when none is configured.</summary>
    LocalLlmEndpoint? TryResolveEndpoint();
}

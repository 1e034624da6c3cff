namespace QuaraLia.Core.Models;

/// <summary>
/// Configuration for an OpenAI-compatible API provider.
/// </summary>
public class OpenAiProvider
{
    /// <summary>
    /// String settings default to empty, never null, so an unconfigured provider reads as blank
    /// values.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ApiEndpoint { get; set; } = "";
    public string ApiKeySecretName { get; set; } = "";
    public string DefaultModelId { get; set; } = "";
    public float Temperature { get; set; } = 0.3f;
    public int MaxTokens { get; set; } = 8192;
    /// <summary>
    /// New providers start enabled unless switched off.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Allow private-network hosts for this provider. Default false.
    /// </summary>
    public bool AllowPrivateNetwork { get; set; }

    /// <summary>
    /// Optional machine fingerprint.
    /// </summary>
    public string? MachineId { get; set; }
}

namespace QuaraLia.Core.Models;

/// <summary>Together AI provider settings; the API key lives in the secret vault under ApiKeySecretName.</summary>
public class TogetherAiSettings
{
    public bool Enabled { get; set; }
    public string ApiEndpoint { get; set; } = "";
    public string ApiKeySecretName { get; set; } = "";
    public string ModelId { get; set; } = "";
    public float Temperature { get; set; }
    public int MaxTokens { get; set; }
}

using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

public class OpenAiPromptTokensDetails
{
    [JsonPropertyName("cached_tokens")]
    public int CachedTokens { get; set; }
}

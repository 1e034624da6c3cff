using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

public class OpenAiCompletionTokensDetails
{
    [JsonPropertyName("reasoning_tokens")]
    public int ReasoningTokens { get; set; }
}

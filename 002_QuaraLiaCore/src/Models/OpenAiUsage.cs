using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// The <c>usage</c> block of an OpenAI-compatible chat-completions response.
/// </summary>
public class OpenAiUsage
{
    [JsonPropertyName("prompt_tokens")]
    public int PromptTokens { get; set; }

    [JsonPropertyName("completion_tokens")]
    public int CompletionTokens { get; set; }

    [JsonPropertyName("total_tokens")]
    public int TotalTokens { get; set; }

    [JsonPropertyName("prompt_tokens_details")]
    public OpenAiPromptTokensDetails? PromptTokensDetails { get; set; }

    [JsonPropertyName("completion_tokens_details")]
    public OpenAiCompletionTokensDetails? CompletionTokensDetails { get; set; }

    /// <summary>Prompt tokens served from the provider's cache; null when not reported.</summary>
    [JsonIgnore]
    public int? CachedTokens => PromptTokensDetails?.CachedTokens;

    /// <summary>Reasoning tokens inside the completion; null when not reported.</summary>
    [JsonIgnore]
    public int? ReasoningTokens => CompletionTokensDetails?.ReasoningTokens;
}

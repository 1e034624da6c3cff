using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>The body of a <c>POST /v1/chat/completions</c> request.</summary>
    public class OpenAiChatRequest
    {
        [JsonPropertyName("model")]
        public string Model { get; set; } = "";

        [JsonPropertyName("messages")]
        public List<OpenAiChatMessage> Messages { get; set; } = new();

        [JsonPropertyName("stream")]
        public bool Stream { get; set; }

        [JsonPropertyName("temperature")]
        public float? Temperature { get; set; }

        [JsonPropertyName("max_tokens")]
        public int? MaxTokens { get; set; }

        [JsonPropertyName("tools")]
        public List<OpenAiToolDefinition>? Tools { get; set; }

        [JsonPropertyName("tool_choice")]
        public string? ToolChoice { get; set; }

        [JsonPropertyName("stream_options")]
        public OpenAiStreamOptions? StreamOptions { get; set; }
    }
}

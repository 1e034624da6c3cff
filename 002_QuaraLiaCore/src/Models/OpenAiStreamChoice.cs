using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>A choice of a stream chunk: the delta (or whole message) and the finish reason.</summary>
    public class OpenAiStreamChoice
    {
        [JsonPropertyName("delta")]
        public OpenAiChatMessage? Delta { get; set; }

        [JsonPropertyName("message")]
        public OpenAiChatMessage? Message { get; set; }

        [JsonPropertyName("finish_reason")]
        public string? FinishReason { get; set; }
    }
}

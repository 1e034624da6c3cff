using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// A tool call on an assistant message. In a stream delta, <see cref="Index"/> keys the
    /// fragments of one call; the first fragment carries the id and name.
    /// </summary>
    public class OpenAiToolCall
    {
        [JsonPropertyName("index")]
        public int? Index { get; set; }

        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; } = "function";

        [JsonPropertyName("function")]
        public OpenAiFunctionCall? Function { get; set; }
    }
}

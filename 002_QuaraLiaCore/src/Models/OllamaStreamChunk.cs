using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// One NDJSON line of an Ollama stream: <c>response</c> for /api/generate, <c>message</c> for
    /// /api/chat, and <c>done</c> on the last line.
    /// </summary>
    public class OllamaStreamChunk
    {
        [JsonPropertyName("response")]
        public string? Response { get; set; }

        [JsonPropertyName("message")]
        public OllamaMessage? Message { get; set; }

        [JsonPropertyName("done")]
        public bool Done { get; set; }
    }
}

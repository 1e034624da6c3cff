using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>The body of an Ollama <c>POST /api/chat</c>.</summary>
    public class OllamaChatRequest
    {
        [JsonPropertyName("model")]
        public string Model { get; set; } = "";

        [JsonPropertyName("messages")]
        public List<OllamaMessage> Messages { get; set; } = new();

        [JsonPropertyName("stream")]
        public bool Stream { get; set; }
    }
}

using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>The body of an Ollama <c>POST /api/generate</c>.</summary>
    public class OllamaGenerateRequest
    {
        [JsonPropertyName("model")]
        public string Model { get; set; } = "";

        [JsonPropertyName("prompt")]
        public string Prompt { get; set; } = "";

        [JsonPropertyName("system")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? System { get; set; }

        [JsonPropertyName("stream")]
        public bool Stream { get; set; }
    }
}

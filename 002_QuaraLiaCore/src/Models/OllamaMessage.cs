using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>One message of an Ollama <c>/api/chat</c> conversation.</summary>
    public class OllamaMessage
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = "";

        [JsonPropertyName("content")]
        public string Content { get; set; } = "";
    }
}

using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>Ollama's <c>GET /api/tags</c>: the locally installed models.</summary>
    public class OllamaTagsResponse
    {
        [JsonPropertyName("models")]
        public List<OllamaModelTag> Models { get; set; } = new();
    }
}

using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>One installed model of an Ollama tags listing.</summary>
    public class OllamaModelTag
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }
}

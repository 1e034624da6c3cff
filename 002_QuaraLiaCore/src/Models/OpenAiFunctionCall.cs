using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>The function part of a tool call: its name and the JSON arguments text.</summary>
    public class OpenAiFunctionCall
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("arguments")]
        public string Arguments { get; set; } = "";
    }
}

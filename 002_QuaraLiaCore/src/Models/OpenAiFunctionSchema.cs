using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>A function tool: name, description and the JSON schema of its arguments.</summary>
    public class OpenAiFunctionSchema
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("parameters")]
        public JsonElement Parameters { get; set; }
    }
}

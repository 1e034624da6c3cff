using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// One entry of an OpenAI-compatible models listing. <c>type</c> and the context lengths are
    /// the LM Studio <c>/api/v0/models</c> extension fields; plain <c>/v1/models</c> leaves them null.
    /// </summary>
    public class OpenAiModelInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("owned_by")]
        public string? OwnedBy { get; set; }

        [JsonPropertyName("loaded_context_length")]
        public int? LoadedContextLength { get; set; }

        [JsonPropertyName("max_context_length")]
        public int? MaxContextLength { get; set; }
    }
}

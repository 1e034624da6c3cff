using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// One SSE <c>data:</c> payload of a streamed chat completion. Servers that do not stream send
    /// the whole answer in <see cref="OpenAiStreamChoice.Message"/> instead of deltas.
    /// </summary>
    public class OpenAiStreamChunk
    {
        [JsonPropertyName("choices")]
        public List<OpenAiStreamChoice> Choices { get; set; } = new();

        [JsonPropertyName("usage")]
        public OpenAiUsage? Usage { get; set; }
    }
}

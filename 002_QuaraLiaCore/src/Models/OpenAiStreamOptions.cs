using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>The request's <c>stream_options</c>: ask for a usage block on the last chunk.</summary>
    public class OpenAiStreamOptions
    {
        [JsonPropertyName("include_usage")]
        public bool IncludeUsage { get; set; }
    }
}

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// Response from an OpenAI-compatible <c>GET /v1/models</c> endpoint.
    /// </summary>
    public class OpenAiModelsResponse
    {
        /// <summary>
        /// Models are listed under a "data" array; an absent array leaves an empty list rather than
        /// null.
        /// </summary>
        [JsonPropertyName("data")]
        public List<OpenAiModelInfo> Data { get; set; } = new List<OpenAiModelInfo>();
    }
}

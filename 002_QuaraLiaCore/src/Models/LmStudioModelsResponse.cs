using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// LM Studio's <c>GET /api/v0/models</c>: like <c>/v1/models</c>, with the per-model context
    /// lengths filled in.
    /// </summary>
    public class LmStudioModelsResponse
    {
        [JsonPropertyName("data")]
        public List<OpenAiModelInfo> Data { get; set; } = new();
    }
}

using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>One entry of a chat-completions request's <c>tools</c> array.</summary>
    public class OpenAiToolDefinition
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "function";

        [JsonPropertyName("function")]
        public OpenAiFunctionSchema Function { get; set; } = new();
    }
}

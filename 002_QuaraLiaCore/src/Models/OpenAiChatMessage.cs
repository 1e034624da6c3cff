using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// One message of a chat-completions conversation. <see cref="Content"/> is plain text;
    /// <see cref="ContentParts"/>, when set, goes out instead as the multi-part content array
    /// (text and images), written by <see cref="OpenAiContentConverter"/>.
    /// </summary>
    [JsonConverter(typeof(OpenAiContentConverter))]
    public class OpenAiChatMessage
    {
        public string Role { get; set; } = "";
        public string? Content { get; set; }
        public List<OpenAiContentPart>? ContentParts { get; set; }
        public List<OpenAiToolCall>? ToolCalls { get; set; }
        public string? ToolCallId { get; set; }
        public string? Name { get; set; }
        /// <summary>Reasoning text some servers return beside the content (<c>reasoning_content</c> or <c>reasoning</c>).</summary>
        public string? ReasoningContent { get; set; }
        public string? Reasoning { get; set; }
    }
}

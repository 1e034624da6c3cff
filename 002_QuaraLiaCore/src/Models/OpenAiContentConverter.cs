using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// Reads and writes <see cref="OpenAiChatMessage"/> in the chat-completions wire shape:
    /// snake_case names, <c>content</c> as a string or as the array of parts, nulls left out.
    /// </summary>
    public sealed class OpenAiContentConverter : JsonConverter<OpenAiChatMessage>
    {
        public override OpenAiChatMessage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            var e = doc.RootElement;
            var m = new OpenAiChatMessage
            {
                Role = Str(e, "role") ?? "",
                ToolCallId = Str(e, "tool_call_id"),
                Name = Str(e, "name"),
                ReasoningContent = Str(e, "reasoning_content"),
                Reasoning = Str(e, "reasoning"),
            };
            if (e.TryGetProperty("content", out var c))
            {
                if (c.ValueKind == JsonValueKind.String) m.Content = c.GetString();
                else if (c.ValueKind == JsonValueKind.Array)
                {
                    m.ContentParts = new List<OpenAiContentPart>();
                    foreach (var p in c.EnumerateArray())
                    {
                        if (Str(p, "type") == "text") m.ContentParts.Add(new OpenAiTextPart(Str(p, "text") ?? ""));
                        else if (Str(p, "type") == "image_url" && p.TryGetProperty("image_url", out var iu))
                            m.ContentParts.Add(new OpenAiImageUrlPart(new OpenAiImageUrl(Str(iu, "url") ?? "")));
                    }
                }
            }
            if (e.TryGetProperty("tool_calls", out var tc) && tc.ValueKind == JsonValueKind.Array)
                m.ToolCalls = tc.Deserialize<List<OpenAiToolCall>>();
            return m;
        }

        public override void Write(Utf8JsonWriter writer, OpenAiChatMessage value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("role", value.Role);
            if (value.ContentParts is { Count: > 0 } parts)
            {
                writer.WritePropertyName("content");
                writer.WriteStartArray();
                foreach (var part in parts)
                {
                    writer.WriteStartObject();
                    switch (part)
                    {
                        case OpenAiTextPart t:
                            writer.WriteString("type", "text");
                            writer.WriteString("text", t.Text);
                            break;
                        case OpenAiImageUrlPart i:
                            writer.WriteString("type", "image_url");
                            writer.WritePropertyName("image_url");
                            writer.WriteStartObject();
                            writer.WriteString("url", i.ImageUrl.Url);
                            writer.WriteEndObject();
                            break;
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            else if (value.Content is not null)
                writer.WriteString("content", value.Content);
            else if (value.Role == "assistant")
                // An assistant turn carrying only tool calls still sends content, as null.
                writer.WriteNull("content");
            if (value.ToolCalls is { Count: > 0 })
            {
                writer.WritePropertyName("tool_calls");
                JsonSerializer.Serialize(writer, value.ToolCalls);
            }
            if (value.ToolCallId is not null) writer.WriteString("tool_call_id", value.ToolCallId);
            if (value.Name is not null) writer.WriteString("name", value.Name);
            writer.WriteEndObject();
        }

        private static string? Str(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}

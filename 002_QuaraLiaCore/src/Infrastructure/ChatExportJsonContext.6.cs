using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for chat-export.
/// </summary>
[JsonSerializable(typeof(ChatExportEnvelope))]
[JsonSerializable(typeof(ExportedAttachment))]
[JsonSerializable(typeof(ChatMessage))]
[JsonSerializable(typeof(List<ChatMessage>))]
[JsonSerializable(typeof(List<ExportedAttachment>))]
[JsonSerializable(typeof(ExpertiseDigest))]
[JsonSerializable(typeof(DigestItem))]
[JsonSerializable(typeof(DigestDocument))]
[JsonSerializable(typeof(List<DigestItem>))]
[JsonSerializable(typeof(List<DigestDocument>))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true)]
public partial class ChatExportJsonContext : JsonSerializerContext
{
    /// <summary>Pretty options: camelCase + indented. Also reachable via <see cref="Default"/>.</summary>
    private static readonly JsonSerializerOptions s_defaultOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>Shared instance bound to a copy of the pretty options.</summary>
    public static ChatExportJsonContext Default { get; } = new(new JsonSerializerOptions(s_defaultOptions));
}

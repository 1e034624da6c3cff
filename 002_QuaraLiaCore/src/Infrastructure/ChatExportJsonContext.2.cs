using System.Text.Json.Serialization;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Infrastructure;

/// <summary>Source-generated AOT context for chat export envelope.</summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true)]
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
public partial class ChatExportJsonContext : JsonSerializerContext;

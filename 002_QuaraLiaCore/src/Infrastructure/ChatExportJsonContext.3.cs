#pragma warning disable CA1050

namespace QuaraLia.Core.Infrastructure;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(QuaraLia.Core.Models.ChatExportEnvelope))]
[System.Text.Json.Serialization.JsonSerializable(typeof(QuaraLia.Core.Models.ExportedAttachment))]
[System.Text.Json.Serialization.JsonSerializable(typeof(QuaraLia.Core.Models.ChatMessage))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<QuaraLia.Core.Models.ChatMessage>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<QuaraLia.Core.Models.ExportedAttachment>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(QuaraLia.Core.Models.ExpertiseDigest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(QuaraLia.Core.Models.DigestItem))]
[System.Text.Json.Serialization.JsonSerializable(typeof(QuaraLia.Core.Models.DigestDocument))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<QuaraLia.Core.Models.DigestItem>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<QuaraLia.Core.Models.DigestDocument>))]
public partial class ChatExportJsonContext : System.Text.Json.Serialization.JsonSerializerContext;

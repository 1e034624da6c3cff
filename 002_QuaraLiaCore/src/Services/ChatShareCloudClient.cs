using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Services;

[JsonSerializable(typeof(ChatShareCloudClient.CreateShareBody))]
[JsonSerializable(typeof(ChatShareCloudClient.ShareGrantWire))]
[JsonSerializable(typeof(List<ChatShareCloudClient.ShareGrantWire>))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class ShareJsonContext : JsonSerializerContext { }

public sealed partial class ChatShareCloudClient
{
    internal sealed class CreateShareBody
    {
        /// <summary>
        /// Empty-string defaults make unset fields serialize as "" rather than null; names go out
        /// camel-cased, e.g. chatId.
        /// </summary>
        public string ChatId { get; set; } = "";
        public string RecipientEmail { get; set; } = "";
        public string Mode { get; set; } = "";
    }

    internal sealed class ShareGrantWire
    {
        public int Id { get; set; }
        public string? ChatId { get; set; }
        /// <summary>
        /// Kept as raw JsonElement so any JSON kind is accepted without a conversion failure; when
        /// the property is absent it stays default, with ValueKind Undefined.
        /// </summary>
        public JsonElement Mode { get; set; }
        public JsonElement Status { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? RevokedAt { get; set; }
        public string? Title { get; set; }
        public string? RecipientEmail { get; set; }
        public string? OwnerEmail { get; set; }
        public string? CopiedChatId { get; set; }
    }
}

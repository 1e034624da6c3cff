using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Services;

[JsonSerializable(typeof(ChatShareCloudClient.CreateShareBody))]
[JsonSerializable(typeof(ChatShareCloudClient.ShareGrantWire))]
[JsonSerializable(typeof(List<ChatShareCloudClient.ShareGrantWire>))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class ShareJsonContext : JsonSerializerContext { }

using System.Text.Json.Serialization;

namespace QuaraLia.Core.Services;

/// <summary>Source-generated JSON metadata for the guest-link wire shapes.</summary>
[JsonSerializable(typeof(GuestLinkCloudClient.CreateGuestLinkBody))]
[JsonSerializable(typeof(GuestLinkCloudClient.CreateGuestLinkResponse))]
[JsonSerializable(typeof(GuestLinkCloudClient.RegenerateGuestLinkResponse))]
[JsonSerializable(typeof(List<GuestLinkCloudClient.GuestLinkWire>))]
[JsonSerializable(typeof(GuestLinkCloudClient.HostMessageBody))]
[JsonSerializable(typeof(GuestLinkCloudClient.HostFeedPostWire))]
[JsonSerializable(typeof(List<GuestLinkCloudClient.HostInboxItemWire>))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class GuestJsonContext : JsonSerializerContext { }

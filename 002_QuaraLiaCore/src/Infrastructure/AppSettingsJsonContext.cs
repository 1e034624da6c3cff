using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Infrastructure;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Models.AppSettings))]
internal partial class AppSettingsJsonContext : JsonSerializerContext { }

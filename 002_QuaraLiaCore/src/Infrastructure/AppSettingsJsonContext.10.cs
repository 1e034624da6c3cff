namespace QuaraLia.Core.Infrastructure;

using System.Text.Json.Serialization;
using QuaraLia.Core.Models;

[JsonSerializable(typeof(AppSettings))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class AppSettingsJsonContext : JsonSerializerContext;

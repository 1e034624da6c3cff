using System.Text.Json.Serialization;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Source-generated JSON metadata for settings serialisation.
/// </summary>
[JsonSerializable(typeof(AppSettings))]
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class AppSettingsJsonContext : JsonSerializerContext;

using System.Text.Json.Serialization;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Source-generated JSON context for AppSettings. Eliminates runtime reflection
/// during serialize/deserialize.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AppSettings))]
internal partial class AppSettingsJsonContext : JsonSerializerContext;

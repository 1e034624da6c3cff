namespace QuaraLia.Core.Infrastructure;

using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Models;

[JsonSerializable(typeof(QuaraLia.Core.Models.AppSettings))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
internal partial class AppSettingsJsonContext : JsonSerializerContext;

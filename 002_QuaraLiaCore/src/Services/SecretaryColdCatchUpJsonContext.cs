#nullable disable

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace QuaraLia.Core.Services
{
    /// <summary>Source-generated JSON context — avoids reflection-based serialization (IL2026/IL3050 in publish trim mode).</summary>
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(Dictionary<string, Models.SecretaryColdCatchUpEntry>))]
    internal partial class SecretaryColdCatchUpJsonContext : JsonSerializerContext { }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Services
{
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, WriteIndented = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(global::QuaraLia.Core.Models.SecretaryPassStats))]
    internal partial class SecretaryPassStatsJsonContext : JsonSerializerContext
    {
    }
}

using System.Text.Json.Serialization;

namespace QuaraLia.Core.Services;

/// <summary>Source-generated JSON context for the cognit call ledger's day files.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(CognitCallDayFile))]
internal partial class CognitCallLedgerJsonContext : JsonSerializerContext
{
}

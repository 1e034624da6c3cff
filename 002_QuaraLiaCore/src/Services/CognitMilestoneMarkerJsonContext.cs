using System.Text.Json.Serialization;

namespace QuaraLia.Core.Services;

/// <summary>Source-generated JSON context for the milestone marker file.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(CognitMilestoneMarkerMap))]
internal partial class CognitMilestoneMarkerJsonContext : JsonSerializerContext
{
}

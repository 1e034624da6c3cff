namespace QuaraLia.Core.Services;

/// <summary>The milestone marker file: one marker per cognit id.</summary>
public sealed class CognitMilestoneMarkerMap
{
    public Dictionary<string, CognitMilestoneMarker> Markers { get; set; } = new(StringComparer.Ordinal);
}

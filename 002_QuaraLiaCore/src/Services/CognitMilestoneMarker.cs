namespace QuaraLia.Core.Services;

/// <summary>Per-cognit milestone state: whether the milestone was announced and whether it was auto-retired.</summary>
public sealed class CognitMilestoneMarker
{
    public bool MilestoneAlreadyNotified { get; set; }
    public bool AlreadyAutoRetired { get; set; }
    public string AutoRetireReason { get; set; } = "";
    public DateTime LastUpdatedUtc { get; set; }
}

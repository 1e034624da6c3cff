namespace QuaraLia.Core.Models;

/// <summary>A note a team role left for the user about a project (optionally about one feature).</summary>
public class TeamNote
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    /// <summary>Always UTC.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string SourceRole { get; set; } = "";
    public string? FeatureId { get; set; }
    public string? FeatureTitle { get; set; }
    public string Message { get; set; } = "";
    public bool IsRead { get; set; }
}

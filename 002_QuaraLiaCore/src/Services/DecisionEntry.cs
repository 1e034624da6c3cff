namespace QuaraLia.Core.Services;

/// <summary>One logged project decision: what was decided, why, its tags, and when it expires into the archive.</summary>
public class DecisionEntry
{
    public string Id { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    public string? ChatId { get; set; }
    public string Decision { get; set; } = "";
    public string Reason { get; set; } = "";
    public List<string> Tags { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsArchived { get; set; }
}

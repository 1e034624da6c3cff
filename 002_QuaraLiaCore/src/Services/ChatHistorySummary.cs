namespace QuaraLia.Core.Services;

/// <summary>One row of the chat archive: a stored chat's metadata without its messages.</summary>
public sealed class ChatHistorySummary
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public string? ProjectPath { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int MessageCount { get; set; }
    public string? TeamRole { get; set; }
    public bool IsGeneral { get; set; }
}

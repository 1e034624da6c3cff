namespace QuaraLia.Core.Models;

/// <summary>One closed sub-chat as the history list shows it (the transcript itself stays in the entry).</summary>
public class SubChatHistorySummary
{
    public string SessionId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Type { get; set; } = "";
    public string? ParentChatId { get; set; }
    public string? ProjectPath { get; set; }
    public DateTime ClosedAt { get; set; }
    public string? Status { get; set; }
    public int MessageCount { get; set; }
}

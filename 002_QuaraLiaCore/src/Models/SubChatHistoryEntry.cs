namespace QuaraLia.Core.Models;

/// <summary>
/// A closed sub-chat as stored by the sub-chat history: who opened it, what it was, how it ended
/// and its transcript.
/// </summary>
public class SubChatHistoryEntry
{
    public string SessionId { get; set; } = "";
    public string? ParentChatId { get; set; }
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string? ProjectPath { get; set; }
    public string? Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ClosedAt { get; set; }
    public string? EscalationMessage { get; set; }
    public List<ChatMessage> Messages { get; set; } = new();
}

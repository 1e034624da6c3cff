namespace QuaraLia.Core.Models;

/// <summary>
/// One step an agent reported about an experience case during a session (loaded, considered,
/// applied ...), shown with the message it belongs to.
/// </summary>
public class ThinkingEvent
{
    public ThinkingEventType Type { get; set; }
    public string? CaseId { get; set; }
    public string Summary { get; set; } = "";
    public string[]? Sources { get; set; }
    public string? Variant { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

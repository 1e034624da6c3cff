/*
 * A generated brief for one chat: titled sections plus the chat id, model and generation time.
 */
namespace QuaraLia.Core.Models;

public class ChatBrief
{
    public int SchemaVersion { get; set; } = 1;
    public string ChatId { get; set; } = "";
    public List<ChatBriefSection> Sections { get; set; } = new();
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    public string Model { get; set; } = "";
    public int GeneratedAtSeq { get; set; }
}

namespace QuaraLia.Core.Models;

/// <summary>
/// What a chat established, distilled into typed items plus the documents it produced; saved
/// beside the chat and carried in chat exports.
/// </summary>
public class ExpertiseDigest
{
    public int Version { get; set; } = 1;
    public string SourceChatId { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<DigestItem> Items { get; set; } = new();
    public List<DigestDocument> Documents { get; set; } = new();
    public DigestVisibility Visibility { get; set; }
}

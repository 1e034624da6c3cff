namespace QuaraLia.Core.Models;

/// <summary>
/// One message of a chat transcript as it is kept in history, exported and sent over the mesh.
/// </summary>
public class ChatMessage
{
    public MessageRole Role { get; set; }
    public string Text { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>Position of the message in its chat; 0 until assigned.</summary>
    public long Seq { get; set; }

    public bool IsStreaming { get; set; }
    public string? CompletionSummary { get; set; }
    public string? ThinkingText { get; set; }

    /// <summary>The text as first written, kept when the shown text is replaced.</summary>
    public string? OriginalText { get; set; }

    public bool IsArchived { get; set; }
    public bool IsLiked { get; set; }
    public bool IsBookmarked { get; set; }

    /// <summary>Marks the placeholder that stands for messages trimmed by sync; null on real messages.</summary>
    public bool? IsSyncTrimMarker { get; set; }

    public MessageAuthorKind AuthorKind { get; set; }
    public string? AuthorName { get; set; }
    public List<ToolUseInfo> ToolUses { get; set; } = new();
    public List<MediaAttachmentRef>? MediaRefs { get; set; }
    public List<ThinkingEvent>? ThinkingEvents { get; set; }

    /// <summary>Text, tool and thinking blocks in the order they streamed in.</summary>
    public List<AssistantContentBlock>? OrderedContent { get; set; }
}

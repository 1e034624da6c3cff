using QuaraLia.Core.Models;

namespace QuaraLia.Core.Abstractions
{

public interface IMessage
{
    MessageRole Role { get; }

    /// <summary>
    /// Display text.
    /// Use RawText for full content.
    /// </summary>
    string Text { get; }

    /// <summary>
    /// The only settable member, so archiving can change after the message is created.
    /// </summary>
    bool IsArchived { get; set; }

    /// <summary>
    /// Full unmodified text content.
    /// </summary>
    string RawText { get; }

    DateTime Timestamp { get; }

    bool HasToolUses { get; }

    bool HasThinkingEvents { get; }

    IReadOnlyList<ThinkingEvent> ThinkingEvents { get; }
}
}

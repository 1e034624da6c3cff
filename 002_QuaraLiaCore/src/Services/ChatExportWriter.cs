/*
 * Defines a readonly record struct holding chat export header fields, compared by value, and an
 * exception type that carries only a message.
 */
namespace QuaraLia.Core.Services;

/// <summary>
/// 会话头部元信息。
/// </summary>
public readonly record struct ChatExportHeaderMeta(
    string Title,
    string ProjectPath,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string RunningContextSummary,
    int LastSummarizedIndex,
    string ShortDescription,
    long LastAssignedSeq,
    string TeamRole,
    bool IsGeneral,
    int UnreadSystemCount
);

/// <summary>
/// Adds nothing beyond Exception, so callers can tell it apart only by its type.
/// </summary>
public sealed class ChatSegmentWriteVerifyException : Exception
{
    public ChatSegmentWriteVerifyException(string message) : base(message)
    {
    }
}

using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Minimal immutable <see cref="IContextMessage"/> carried by
/// <see cref="ContextSessionSnapshot"/> — one pre-materialised transcript
/// row (Role + Text + archived flag only; Id / Timestamp / Attachments are
/// irrelevant to the pure-context copy path).
/// </summary>
public sealed record ContextMessageSnapshot(
    MessageRole Role,
    string Text,
    bool IsArchived) : IContextMessage;

/// <summary>
/// Minimal immutable <see cref="IContextReadSession"/> — the SAME
/// pure-context data an <see cref="IChatSession"/> exposes, materialised
/// once so the background copy path can hold it off the live chat
/// aggregate. The snapshot is a pure projection of its source's
/// <see cref="IChatSession.Messages"/> /
/// <see cref="IChatSession.RunningContextSummary"/> /
/// <see cref="IChatSession.LastSummarizedIndex"/> /
/// <see cref="IChatSession.WorkingDirectory"/> / <see cref="IChatSession.CurrentChatId"/>.
/// No filtering policy lives here.
/// </summary>
public sealed record ContextSessionSnapshot(
    IReadOnlyList<IContextMessage> ContextMessages,
    string RunningContextSummary,
    int LastSummarizedIndex,
    string WorkingDirectory,
    string CurrentChatId) : IContextReadSession
{
    /// <summary>
    /// Captures an immutable distillation of <paramref name="session"/>'s
    /// pure-context data: every message is copied as a
    /// <see cref="ContextMessageSnapshot"/>, together with the running
    /// summary, the last summarized index, the working directory and the
    /// current chat id.
    /// </summary>
    public static ContextSessionSnapshot Capture(IChatSession session)
    {
        // The list is presized to the message count and filled with new records, so later changes
        // to the live session's messages do not show in the snapshot.
        var messages = new List<IContextMessage>(session.Messages.Count);
        foreach (var m in session.Messages)
            messages.Add(new ContextMessageSnapshot(m.Role, m.Text, m.IsArchived));
        // Record equality compares ContextMessages by reference, so two captures of the same
        // unchanged session are not Equal.
        return new ContextSessionSnapshot(
            messages,
            session.RunningContextSummary,
            session.LastSummarizedIndex,
            session.WorkingDirectory,
            session.CurrentChatId);
    }
}

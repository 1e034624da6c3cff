namespace QuaraLia.Core.Abstractions;

public interface IContextReadSession
{
    IReadOnlyList<IContextMessage> ContextMessages { get; }

    string? RunningContextSummary { get; }

    int LastSummarizedIndex { get; }

    string? WorkingDirectory { get; }

    string? CurrentChatId { get; }
}

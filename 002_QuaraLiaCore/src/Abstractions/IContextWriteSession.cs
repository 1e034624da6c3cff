namespace QuaraLia.Core.Abstractions;

public interface IContextWriteSession : IContextReadSession
{
    void SetArchived(int fullIndex, bool archived);

    void UpdateRunningContextSummary(string? summary, int newLastSummarizedIndex);

    void MarkContextDigestDirty();

    void SaveChatHistory();

    void RestartCliAfterArchive();

    void AddThinkingEvent(ThinkingEvent evt);

    IReadOnlyList<ThinkingEvent> SnapshotThinkingEvents();
}

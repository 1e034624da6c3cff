/*
 * Defines what a chat session exposes to core services: reviewer and tester toggles, auto-confirm,
 * chat and project identity, the message list, and a running context summary with the index it
 * covers. Callers can save history, mark cached context stale and post notifications or thinking
 * events. They can also inspect the queued inbox or prune it by correlation predicate or by item
 * ids.
 */
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Abstractions
{

public interface IChatSession
{
    bool UseReviewer { get; set; }
    bool UseTester { get; set; }
    bool AutoConfirmEnabled { get; set; }
    bool IsExecutorSession { get; }
    string CurrentChatId { get; }
    string WorkingDirectory { get; }
    string ProjectName { get; }
    string RunningContextSummary { get; }
    int LastSummarizedIndex { get; }
    IReadOnlyList<IMessage> Messages { get; }
    string LinkedSubTabId { get; }
    bool IsTodoSurfaceVisible { get; }
    void IncrementUnreadTodos();

    void TriggerPostAnalysis(string summary, int errorCount = 0, string taskType = "general");

    void MarkContextDigestDirty();

    void SaveChatHistory(bool persistTabs = true);

    void UpdateRunningContextSummary(string summary, int newLastSummarizedIndex);

    void ResetVisibleContext();

    void InvalidatePreamble();

    void UpdateTaskIndicator();

    void AppendSystemNotification(string text, InboxCorrelation? correlation = null);

    void AddThinkingEvent(QuaraLia.Core.Models.ThinkingEvent evt);

    string TriggerMaintenance();

    IVectorMemory VectorMemory { get; }

    /// <summary>
    /// The predicate takes a nullable correlation, so it must handle queued items that carry none;
    /// the method returns a count.
    /// </summary>
    int RemoveQueuedByCorrelation(Func<InboxCorrelation?, bool> match);

    IReadOnlyList<InboxItem> SnapshotQueuedInbox();

    int RemoveQueuedByIds(IReadOnlyCollection<string?>? ids);
}

}

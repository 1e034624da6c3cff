namespace QuaraLia.Services.Orchestration;
/// <summary>
/// Wave 10A: application-level control plane over all active AI work units.
/// Teams are surfaced from WaveCoordinator and sub chats from a small
/// descriptor source, so ChatService does not need to own orchestration.
/// Envelope: no file writes of its own; state exists only in memory for the
/// current process and snapshots at the team/chat boundaries.
/// </summary>
public interface IOrchestrationHub
{
    GlobalOrchestrationState State { get; }
    IReadOnlyList<WorkItem> Items { get; }
    /// <summary>
    /// While closed, new sub-chats must not be started.
    /// </summary>
    bool IsSubChatSpawnGateClosed { get; }
    event Action? OnChanged;
    void RunAll();
    void SoftPauseAll();
    void CancelPendingPause();
    void HardPauseAll();
    void ResumeAll();
    void WakeFromIdle();
    /// <summary>
    /// The id is that of a WorkItem in Items, whether a team or a sub-chat.
    /// </summary>
    void CancelItem(string id);
}

/*
 * Defines the hub's states and a control surface for a work-running hub. Callers can run, pause
 * softly or hard, cancel a pause, resume, wake, cancel single items, and watch for changes through
 * one event.
 */
namespace QuaraLia.Core.Abstractions;

public enum HubState
{
    Idle,
    WaitingForWork,
    Running,
    PausePending,
    SoftPaused,
    HardPaused,
    PausedForLimit,
    PausedForOffline
}

public interface IOrchestrationHub
{
    HubState State { get; }
    bool PausedForLimit { get; }
    DateTime? NextResetUtc { get; }
    IReadOnlyList<HubWorkItem> ActiveItems { get; }
    event Action? OnChanged;

    void Run();
    void SoftPause();
    void CancelPause();
    void HardPause();
    void Resume();
    void Wake();
    void CancelItem(string itemId);
}

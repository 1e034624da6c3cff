using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The TeamTabView's state source (seam narrowing the concrete
/// <c>OrchestratorService</c>). Means: the orchestration
/// service publishes an event stream + accessors; the view observes and
/// reads. Producer/consumer one-directional; tests fake the interface.
/// </summary>
public interface ITeamOrchestrationSource
{
    /// <summary>
    /// Subscribers may be called off the UI thread; the view marshals them itself if needed.
    /// </summary>
    event Action<OrchestratorState> OnStateChanged;
    event Action<string, string> OnActiveTaskChangedV2;
    event Action<IReadOnlyList<SessionHealthInfo>> OnHealthSnapshot;
    event Action<bool> OnSoftPauseRequested;

    OrchestratorState State { get; }
    /// <summary>The user paused the team (soft or hard), as opposed to a limit or offline pause.</summary>
    bool IsUserPaused { get; }
    /// <summary>Every running worker has a soft pause requested that waits for its work to finish.</summary>
    bool IsSoftPausePendingWhileRunning { get; }
    /// <summary>
    /// One entry per worker, pairing its state with the feature it is working on (null when idle).
    /// </summary>
    List<(OrchestratorState State, string FeatureId)> GetWorkerActivity();
    int GetQueuedCount();

    void Run();
    void Resume(string source = "unattributed");
    void SoftPause(string source = "unattributed");
    /// <summary>
    /// Cancels a soft pause that was requested but not yet applied.
    /// </summary>
    void ClearPendingSoftPause();
    void HardPause(string source = "unattributed");
    void NotifyNewWork();
}

namespace QuaraLia.Core.Services;

/// <summary>
/// CLI-native orchestrator state machine. Lives in Core so Core's IDispatcherEngine
/// and the orchestration service share one vocabulary.
/// </summary>
public enum OrchestratorState
{
    /// <summary>
    /// Run is valid only in Stopped; Resume applies to the paused states.
    /// </summary>
    Stopped,          // not running, Run button enabled
    Running,          // actively processing, Run disabled
    SoftPaused,       // soft pause requested, waiting for current item to finish
    HardPaused,       // hard paused by user, Resume available
    WaitingForWork,   // running but no work available, waiting for parser signal
    /// <summary>
    /// Left automatically when the limit gate clears at the next iteration start, with no user
    /// action needed.
    /// </summary>
    PausedForLimit,   // LimitState.LimitedSession/LimitedWeekly; re-evaluated at iteration start
    PausedForOffline  // the machine went offline; resumes when connectivity returns
}

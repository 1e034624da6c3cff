namespace QuaraLia.Core.Models;


/// <summary>
/// Feature 23: Trust profile lifecycle (replaces boolean v1.6).
/// </summary>
public enum TrustProfile
{
    /// <summary>
    /// Disqualified is the last state listed in the lifecycle.
    /// </summary>
    New,
    Probationary,
    TrustedExecutor,
    Disqualified,
    WorkerL0, WorkerL1, WorkerL2, WorkerRemote, ReadOnly, ExecutorWithSecret,
}

namespace QuaraLia.Services.Orchestration;

/// <summary>
/// The single service the Orchestration Hub window reads from. One instance is created at
/// app level and passed to every window opener that needs it.
///
/// It aggregates the two real work sources: the dev-team pipeline
/// (via <see cref="Core.Services.ITeamOrchestrationSource"/>) and
/// the ad-hoc chats/sub-chats registry (via <see cref="ISubChatSource"/>). Every "an item
/// changed" signal funnels into one merged <see cref="Items"/> list and one <c>OnChanged</c>.
/// </summary>
public interface IOrchestrationHub
{
    /// <summary>The collective global orchestration state.</summary>
    GlobalOrchestrationState State { get; }

    /// <summary>The UNIFIED work-item list — team-derived items first, then chat SubChat items.</summary>
    IReadOnlyList<WorkItem> Items { get; }

    /// <summary>Raised on every change of the merged <see cref="Items"/> view or <see cref="State"/>.</summary>
    event Action OnChanged;

    /// <summary>
    /// True when the sub-chat spawn GATE is CLOSED (the user requested a soft or hard pause).
    /// While this is true, any NEW sub-chat dispatch is refused. It is reset by
    /// <see cref="RunAll"/>, <see cref="ResumeAll"/> and <see cref="CancelPendingPause"/>.
    /// Exposed so the team runner AND the sub-chat spawn path consult the SAME gate.
    /// </summary>
    bool IsSubChatSpawnGateClosed { get; }

    /// <summary>Runs every source's workers: the team loop AND the sub-chats.</summary>
    void RunAll();

    /// <summary>
    /// The Pauza primary action: requests a soft global pause, which ARRIVES ASYNCHRONOUSLY —
    /// the transition lands at the team's next rest boundary.
    /// </summary>
    void SoftPauseAll();

    /// <summary>Clears an in-progress pending soft pause, LEAVING work in place; never a removal.</summary>
    void CancelPendingPause();

    /// <summary>Hard-pauses the team source.</summary>
    void HardPauseAll();

    /// <summary>Twin action to Pauza — resumes paused work.</summary>
    void ResumeAll();

    /// <summary>
    /// Wakes the team loop from idle so newly queued work is picked up.
    /// </summary>
    void WakeFromIdle();

    /// <summary>
    /// Cancel ONE selected sub-chat. Attaches to the sub-chat cancel path (the registry's Stop)
    /// — it never reaches into dev-team working state machinery; for a team item it is a
    /// no-op.
    /// </summary>
    void CancelItem(string id);
}

namespace QuaraLia.Core.Models;

/// <summary>Why an engine-routed answerable paused for the user's typed input.</summary>
public enum AwaitingUserReason
{
    /// <summary>
    /// Each reason decides where the typed answer is routed once the user replies.
    /// </summary>
    PlanningQuestion,  // planning DevAsk — feature stays Planning, answer → replan
    DevQuestion,       // plan-approved dev — orchestrator slot stays held, answer resumes
    StuckProposal,     // stuck yes/no confirm (reserved — depends on the unit-12 detector)
}

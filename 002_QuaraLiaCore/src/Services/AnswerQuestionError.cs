namespace QuaraLia.Core.Services;

/// <summary>Why answering a paused question was rejected.</summary>
public enum AnswerQuestionError
{
    /// <summary>
    /// Each value gives the caller a distinct reason the answer could not be delivered.
    /// </summary>
    AnswerTooLarge,
    NotFound,
    NotAwaitingInput,
    OrchestratorOwns,
    PlanningRestartFailed,
}

namespace QuaraLia.Core.Models;


/// <summary>
/// Feature 21: Thinking Memory event type.
/// </summary>
public enum ThinkingEventType
{
    /// <summary>
    /// Steps in the life of one experience case during a session.
    /// </summary>
    CaseLoaded,
    CaseConsidered,
    CaseRejected,
    CaseApplied,
    CaseSucceeded,
    CaseMissed,
    CaseCreated,
}

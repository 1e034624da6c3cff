namespace QuaraLia.Core.Models;

/// <summary>Kind of open item the secretary tracks.</summary>
public enum SecretaryDebtType
{
    UserTodo,
    DeferredCommitment,
    Backlog,
    AnswerDraft,
}

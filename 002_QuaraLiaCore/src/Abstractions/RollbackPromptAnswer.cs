namespace QuaraLia.Core.Abstractions;

/// <summary>
/// Yes is the zero value, so default(RollbackPromptAnswer) and any unset field read as Yes;
/// NoAnswer must be assigned explicitly.
/// </summary>
public enum RollbackPromptAnswer
{
    Yes,
    No,
    NoAnswer
}

namespace QuaraLia.Core.Abstractions;

public interface IRollbackPrompt
{
    RollbackPromptAnswer Confirm(string? message, TimeSpan timeout);

    void Notify(string? message, TimeSpan timeout);
}

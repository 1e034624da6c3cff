namespace QuaraLia.Core.Abstractions;

/// <summary>
/// UI prompt seam that lets Core services ask the user for a decision or show information
/// while keeping Core free of ViewModel/Window references. Implementations live in the host
/// and marshal to the UI thread themselves.
/// - <c>Confirm</c>: Yes/No dialog; returns true only on Yes.
/// - <c>ShowInfo</c>: OK-only informational dialog, no return value.
/// </summary>
public interface IUserPromptDialogs
{
    /// <summary>Sync modal Yes/No; returns true only on Yes.</summary>
    bool Confirm(string message, string title);

    /// <summary>Sync modal OK-only informational.</summary>
    void ShowInfo(string message, string title);
}

using QuaraLia.Infrastructure;

namespace QuaraLia.Models;

/// <summary>
/// Stored or ad-hoc deploy script.
/// </summary>
public class DeployScriptDefinition
{
    /// <summary>
    /// These start as empty strings rather than null.
    /// </summary>
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string? WorkingDirectory { get; set; }

    /// <summary>Hotkey text (e.g. "Ctrl+Alt+1"). Null if not assigned.</summary>
    public string? HotKey { get; set; }

    /// <summary>
    /// Defaults to true, so a definition built in code or deserialized without this field still
    /// asks before running.
    /// </summary>
    public bool ConfirmBeforeRun { get; set; } = true;

    /// <summary>Project path the script belongs to.</summary>
    public string? Project { get; set; }

    /// <summary>True for AI-generated suggestions; false for manual user definitions.</summary>
    public bool AiGenerated { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public bool Verified { get; set; }
}

/// <summary>
/// Suggestion item wrapping a <see cref="DeployScriptDefinition"/>, with a completion state
/// and <see cref="CompletedStatusText"/> shown under its row.
/// </summary>
public class DeployScriptSuggestionItem : ViewModelBase
{
    /// <summary>True when the suggestion is a commit rather than a deploy.</summary>
    public bool IsCommit { get; set; }

    /// <summary>Display label (e.g. "Commit", "Run script").</summary>
    public string Label { get; set; } = "";

    /// <summary>Script definition behind this suggestion.</summary>
    public DeployScriptDefinition? DeployScript { get; set; }

    /// <summary>
    /// Only IsCompleted and CompletedStatusText go through SetProperty. IsCommit, Label and
    /// DeployScript raise no change notification, so set them before the row is bound.
    /// </summary>
    private bool _isCompleted;

    /// <summary>Set once the suggestion has been handled.</summary>
    public bool IsCompleted
    {
        get => _isCompleted;
        set => SetProperty(ref _isCompleted, value);
    }

    private string? _completedStatusText;

    /// <summary>Outcome message shown in the row.</summary>
    public string? CompletedStatusText
    {
        get => _completedStatusText;
        set => SetProperty(ref _completedStatusText, value);
    }
}

using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// One tool invocation inside an assistant message: name, id, input, the one-line summary, and
/// the output once the tool result arrives.
/// </summary>
public class ToolUseViewModel : ViewModelBase
{
    private string? _output;
    private bool _isComplete;
    private bool _isExpanded;

    public ToolUseViewModel(string toolName, string toolUseId, string input, string? summary)
    {
        ToolName = toolName;
        ToolUseId = toolUseId;
        Input = input;
        Summary = summary;
    }

    public string ToolName { get; }
    public string ToolUseId { get; }
    public string Input { get; }
    public string? Summary { get; }

    /// <summary>The card header: the summary when there is one, else the tool name.</summary>
    public string DisplayText => string.IsNullOrEmpty(Summary) ? ToolName : $"{ToolName}: {Summary}";

    public string? Output
    {
        get => _output;
        set
        {
            if (SetProperty(ref _output, value))
                OnPropertyChanged(nameof(FullOutputText));
        }
    }

    /// <summary>The whole output, for the "open full output" viewer.</summary>
    public string FullOutputText => _output ?? "";

    public bool IsComplete
    {
        get => _isComplete;
        set => SetProperty(ref _isComplete, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }
}

using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// One sub-tab of a project tab: a chat (linked to its <see cref="ChatSessionViewModel"/>) or a
/// file editor (its <see cref="FilePath"/> is the save target).
/// </summary>
public class SubTab : ViewModelBase
{
    private string _title;
    private string _content = "";
    private string _savedContent = "";
    private bool _isActive;
    private bool _isWorking;
    private bool _needsAttention;
    private TabIndicatorState _indicatorState;
    private string? _chatFolderId;

    public SubTab(SubTabType type, string title, string? filePath, ChatSessionViewModel? chatSession)
    {
        Type = type;
        _title = title;
        FilePath = filePath;
        LinkedChatSession = chatSession;
        if (chatSession != null)
        {
            chatSession.LinkedSubTab = this;
            chatSession.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ChatSessionViewModel.IsProcessing))
                    OnSessionProcessingChanged(chatSession.IsProcessing);
            };
        }
    }

    /// <summary>Stable id of the sub-tab (the sub-chat strip and todo items key on it).</summary>
    public string TabId { get; } = Guid.NewGuid().ToString("N");

    public SubTabType Type { get; }

    public bool IsChat => Type == SubTabType.Chat;

    public string? FilePath { get; }

    public ChatSessionViewModel? LinkedChatSession { get; }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>Editable text of a file-editor tab.</summary>
    public string Content
    {
        get => _content;
        set
        {
            if (SetProperty(ref _content, value ?? ""))
                OnPropertyChanged(nameof(HasUnsavedChanges));
        }
    }

    public bool HasUnsavedChanges => !string.Equals(_content, _savedContent, StringComparison.Ordinal);

    /// <summary>Takes the current content as the saved state.</summary>
    public void MarkSaved()
    {
        _savedContent = _content;
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (!SetProperty(ref _isActive, value)) return;
            // Looking at a tab clears what it was flagging for attention.
            if (value && _indicatorState is TabIndicatorState.Unread or TabIndicatorState.Done or TabIndicatorState.Failed)
                IndicatorState = TabIndicatorState.None;
            if (value) NeedsAttention = false;
        }
    }

    public bool IsWorking
    {
        get => _isWorking;
        set => SetProperty(ref _isWorking, value);
    }

    public bool NeedsAttention
    {
        get => _needsAttention;
        set => SetProperty(ref _needsAttention, value);
    }

    public TabIndicatorState IndicatorState
    {
        get => _indicatorState;
        set => SetProperty(ref _indicatorState, value);
    }

    /// <summary>Id of the chat folder this chat sits in, or null.</summary>
    public string? ChatFolderId
    {
        get => _chatFolderId;
        set => SetProperty(ref _chatFolderId, value);
    }

    private void OnSessionProcessingChanged(bool processing)
    {
        IsWorking = processing;
        if (processing)
            IndicatorState = TabIndicatorState.Working;
        else if (_indicatorState == TabIndicatorState.Working)
            IndicatorState = IsActive ? TabIndicatorState.None
                : LinkedChatSession?.Messages.LastOrDefault()?.HasError == true ? TabIndicatorState.Failed : TabIndicatorState.Done;
    }
}

using System.Collections.ObjectModel;
using System.Collections.Specialized;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// One chat message as the chat view shows it (the UI form of <see cref="ChatMessage"/>):
/// text that grows while streaming, its tool uses, thinking, ordered content blocks, the
/// completion summary, an edit diff, and its place in a machine-turn group. UI-thread-only.
/// </summary>
public class MessageViewModel : ViewModelBase, IMessage, IDisposable
{
    private string _text;
    private string? _completionSummary;
    private string? _thinkingText;
    private string? _originalText;
    private bool _isArchived;
    private bool _isLiked;
    private bool _isBookmarked;
    private bool _isThinking;
    private bool _isThinkingExpanded;
    private bool _isEnhancedThinkingExpanded;
    private bool _isDiffExpanded;
    private bool _hasError;
    private bool _isRetryable;
    private bool _hasQuestion;
    private bool _hasQuestionGroup;
    private bool _isGroupHeader;
    private bool _isGroupLastMember;
    private DateTime? _textAppearedAt;
    private List<DiffSegment>? _diffSegments;
    private MachineTurnGroupViewModel? _group;
    private readonly List<ThinkingEvent> _thinkingEvents = new();

    public MessageViewModel(MessageRole role, string text)
    {
        Role = role;
        _text = text ?? "";
        Timestamp = DateTime.Now;
        if (_text.Length > 0) _textAppearedAt = Timestamp;
        ToolUses.CollectionChanged += OnToolUsesChanged;
        OrderedContent.CollectionChanged += OnOrderedContentChanged;
    }

    public MessageRole Role { get; }
    public bool IsUser => Role == MessageRole.User;
    public bool IsAssistant => Role == MessageRole.Assistant;
    public bool IsSystem => Role == MessageRole.System;

    public DateTime Timestamp { get; set; }
    public long Seq { get; set; }
    public MessageAuthorKind AuthorKind { get; set; }
    public string? AuthorName { get; set; }
    public List<MediaAttachmentRef>? MediaRefs { get; set; }

    /// <summary>The files the message carries (its media), as the chat view shows them.</summary>
    public List<FileAttachment> Attachments => MediaRefs?.Select(r => new FileAttachment
        { FilePath = r.LocalPath, FileName = r.FileName, IsScreenshot = r.IsScreenshot, MediaId = r.MediaId }).ToList() ?? [];

    /// <summary>Displayed text; grows while the reply streams.</summary>
    public string Text
    {
        get => _text;
        set
        {
            if (!SetProperty(ref _text, value ?? "")) return;
            if (_textAppearedAt == null && _text.Length > 0) TextAppearedAt = DateTime.Now;
            OnPropertyChanged(nameof(RawText));
        }
    }

    /// <summary>The text as sent or received, before any display edit (the original when edited).</summary>
    public string RawText => _originalText ?? _text;

    public string? OriginalText
    {
        get => _originalText;
        set
        {
            if (SetProperty(ref _originalText, value))
                OnPropertyChanged(nameof(RawText));
        }
    }

    public void AppendText(string delta) => Text = _text + delta;

    /// <summary>When the first text showed up (the turn's visible start).</summary>
    public DateTime? TextAppearedAt
    {
        get => _textAppearedAt;
        set => SetProperty(ref _textAppearedAt, value);
    }

    public string? CompletionSummary
    {
        get => _completionSummary;
        set
        {
            if (SetProperty(ref _completionSummary, value))
                OnPropertyChanged(nameof(HasCompletionSummary));
        }
    }

    public bool HasCompletionSummary => !string.IsNullOrEmpty(_completionSummary);

    /// <summary>
    /// Moves a trailing "---" block that reads as a completion report into
    /// <see cref="CompletionSummary"/> and cuts it from <see cref="Text"/>, by the rule of the
    /// headless history assembler.
    /// </summary>
    public void ExtractCompletionSummary(bool skipIfPreset = false)
    {
        if (skipIfPreset && !string.IsNullOrEmpty(_completionSummary)) return;
        var message = new ChatMessage { Role = Role, Text = _text };
        QuaraLia.Core.Mesh.HeadlessChatHistoryAssembler.ExtractCompletionSummary(message);
        if (message.CompletionSummary is null) return;
        CompletionSummary = message.CompletionSummary;
        Text = message.Text;
    }

    public string? ThinkingText
    {
        get => _thinkingText;
        set => SetProperty(ref _thinkingText, value);
    }

    public bool IsThinking
    {
        get => _isThinking;
        set => SetProperty(ref _isThinking, value);
    }

    /// <summary>
    /// True while a block of the reply still streams (the assembler starts each block's stream).
    /// Setting it false ends the stream where it stands; an aborted reply keeps its text.
    /// </summary>
    public bool IsStreaming
    {
        get => OrderedContent.Any(b => b.IsStreaming);
        set
        {
            if (!value)
                foreach (var block in OrderedContent) block.IsStreaming = false;
        }
    }

    public bool IsThinkingExpanded
    {
        get => _isThinkingExpanded;
        set => SetProperty(ref _isThinkingExpanded, value);
    }

    public bool IsEnhancedThinkingExpanded
    {
        get => _isEnhancedThinkingExpanded;
        set => SetProperty(ref _isEnhancedThinkingExpanded, value);
    }

    public IReadOnlyList<ThinkingEvent> ThinkingEvents => _thinkingEvents;
    public bool HasThinkingEvents => _thinkingEvents.Count > 0;

    public void AddThinkingEvent(ThinkingEvent evt)
    {
        _thinkingEvents.Add(evt);
        OnPropertyChanged(nameof(ThinkingEvents));
        OnPropertyChanged(nameof(HasThinkingEvents));
    }

    public void RestoreThinkingEvents(IEnumerable<ThinkingEvent> events)
    {
        _thinkingEvents.Clear();
        _thinkingEvents.AddRange(events);
        OnPropertyChanged(nameof(ThinkingEvents));
        OnPropertyChanged(nameof(HasThinkingEvents));
    }

    public ObservableCollection<ToolUseViewModel> ToolUses { get; } = new();
    public bool HasToolUses => ToolUses.Count > 0;

    /// <summary>Text, thinking and tool blocks in the order they streamed.</summary>
    public ObservableCollection<AssistantContentBlockViewModel> OrderedContent { get; } = new();

    /// <summary>The text blocks of <see cref="OrderedContent"/>, which the view renders one by one.</summary>
    public IEnumerable<AssistantContentBlockViewModel> ContentParts =>
        OrderedContent.Where(b => b.BlockType == AssistantBlockType.Text);

    public bool HasContentParts => ContentParts.Any();

    public bool IsArchived
    {
        get => _isArchived;
        set => SetProperty(ref _isArchived, value);
    }

    public bool IsLiked
    {
        get => _isLiked;
        set => SetProperty(ref _isLiked, value);
    }

    public bool IsBookmarked
    {
        get => _isBookmarked;
        set => SetProperty(ref _isBookmarked, value);
    }

    public bool HasError
    {
        get => _hasError;
        set => SetProperty(ref _hasError, value);
    }

    /// <summary>A failed turn the user can send again.</summary>
    public bool IsRetryable
    {
        get => _isRetryable;
        set => SetProperty(ref _isRetryable, value);
    }

    public bool HasQuestion
    {
        get => _hasQuestion;
        set => SetProperty(ref _hasQuestion, value);
    }

    public bool HasQuestionGroup
    {
        get => _hasQuestionGroup;
        set => SetProperty(ref _hasQuestionGroup, value);
    }

    /// <summary>Word diff of an edited message against its original.</summary>
    public List<DiffSegment>? DiffSegments
    {
        get => _diffSegments;
        set
        {
            if (SetProperty(ref _diffSegments, value))
                OnPropertyChanged(nameof(HasDiff));
        }
    }

    public bool HasDiff => _diffSegments is { Count: > 0 };

    public bool IsDiffExpanded
    {
        get => _isDiffExpanded;
        set => SetProperty(ref _isDiffExpanded, value);
    }

    /// <summary>The machine-turn group this message belongs to (see MachineTurnGrouping).</summary>
    public MachineTurnGroupViewModel? Group
    {
        get => _group;
        set
        {
            if (SetProperty(ref _group, value))
                OnPropertyChanged(nameof(IsCollapsedInGroup));
        }
    }

    public bool IsGroupHeader
    {
        get => _isGroupHeader;
        set
        {
            if (SetProperty(ref _isGroupHeader, value))
                OnPropertyChanged(nameof(IsCollapsedInGroup));
        }
    }

    public bool IsGroupLastMember
    {
        get => _isGroupLastMember;
        set => SetProperty(ref _isGroupLastMember, value);
    }

    /// <summary>A non-header member of a collapsed group is hidden.</summary>
    public bool IsCollapsedInGroup => _group is { IsExpanded: false } && !_isGroupHeader;

    /// <summary>Called by the group when it is expanded or collapsed.</summary>
    public void NotifyGroupExpansionChanged() => OnPropertyChanged(nameof(IsCollapsedInGroup));

    private void OnToolUsesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => OnPropertyChanged(nameof(HasToolUses));

    private void OnOrderedContentChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => OnPropertyChanged(nameof(HasContentParts));

    public void Dispose()
    {
        ToolUses.CollectionChanged -= OnToolUsesChanged;
        OrderedContent.CollectionChanged -= OnOrderedContentChanged;
    }
}

using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// One block in an assistant Activity card's input drill-in: a prose response, expandable
/// thinking, or a nested tool invocation. Text/Thinking blocks stream — deltas accumulate
/// into their observable string via <see cref="AppendText"/>/<see cref="AppendThinking"/>
/// so the editable/expander view binds directly and repaints each time one raises
/// <c>PropertyChanged</c>. UI-thread-only.
/// </summary>
public class AssistantContentBlockViewModel : ViewModelBase
{
    /// <summary>
    /// Only CreateText assigns this, so other block types keep the field's default.
    /// </summary>
    private string _text;
    private string? _thinkingText;
    private bool _isStreaming;
    private bool _isExpanded;

    public AssistantBlockType BlockType { get; }

    /// <summary>Nested tool invocation — only meaningful when <see cref="BlockType"/> is <see cref="AssistantBlockType.ToolUse"/>.</summary>
    public ToolUseViewModel? ToolUse { get; }

    /// <summary>Prose content for a <see cref="AssistantBlockType.Text"/> block; empty otherwise.</summary>
    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    /// <summary>Reasoning content for a <see cref="AssistantBlockType.Thinking"/> block; <c>null</c> otherwise.</summary>
    public string? ThinkingText
    {
        get => _thinkingText;
        set => SetProperty(ref _thinkingText, value);
    }

    /// <summary>True while the block is still receiving streamed deltas.</summary>
    public bool IsStreaming
    {
        get => _isStreaming;
        set => SetProperty(ref _isStreaming, value);
    }

    /// <summary>Thinking-block expander toggle — collapsed by default. No effect on other block types.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    /// <summary>Flips <see cref="IsExpanded"/>; bound to the thinking block's "Thinking ▸/▾" header.</summary>
    public RelayCommand ToggleExpandedCommand { get; }

    /// <summary>
    /// Private so blocks come only from the factories below. Each factory pairs a BlockType with
    /// the one content field that type uses.
    /// </summary>
    private AssistantContentBlockViewModel(AssistantBlockType type, ToolUseViewModel? toolUse = null)
    {
        BlockType = type;
        ToolUse = toolUse;
        // Created for every block type. The lambda always flips IsExpanded, whatever BlockType is.
        ToggleExpandedCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
    }

    /// <summary>Appends a streamed prose delta; raises <c>PropertyChanged</c> so the view repaints.</summary>
    public void AppendText(string delta)
    {
        // String concatenation is O(n) per delta (n = current length), which
        // can accumulate to O(n²) for long outputs.
        Text += delta;
    }

    /// <summary>Appends a streamed reasoning delta; raises <c>PropertyChanged</c> so the view repaints.</summary>
    public void AppendThinking(string delta) => ThinkingText += delta;

    /// <summary>
    /// The initializer runs the Text setter after construction, so its PropertyChanged fires before
    /// any view can be listening.
    /// </summary>
    public static AssistantContentBlockViewModel CreateText(string text)
        => new(AssistantBlockType.Text, toolUse: null) { Text = text };

    public static AssistantContentBlockViewModel CreateToolUse(ToolUseViewModel toolUse)
        => new(AssistantBlockType.ToolUse, toolUse);

    /// <summary>
    /// AppendThinking would also work from a null start: C# treats a null operand of string + as
    /// empty, so null + "ab" gives "ab".
    /// </summary>
    public static AssistantContentBlockViewModel CreateThinking(string thinkingText)
        => new(AssistantBlockType.Thinking, toolUse: null) { ThinkingText = thinkingText };
}

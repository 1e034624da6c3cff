using System.Collections.ObjectModel;
using QuaraLia.Core.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Services;

/// <summary>
/// Builds the chat's <see cref="MessageViewModel"/>s from a backend's streamed events: the user
/// message, then one assistant message that collects text, thinking and tool uses (in order, as
/// content blocks) until the turn completes or fails. UI-thread-only; callers marshal the
/// backend's events here.
/// </summary>
public sealed class ChatMessageAssembler
{
    private readonly ObservableCollection<MessageViewModel> _messages;
    private MessageViewModel? _current;
    private AssistantContentBlockViewModel? _block;

    public ChatMessageAssembler(ObservableCollection<MessageViewModel> messages) => _messages = messages;

    /// <summary>The assistant message being streamed, or null between turns.</summary>
    public MessageViewModel? Current => _current;

    public MessageViewModel AddUserMessage(string text)
    {
        var message = new MessageViewModel(MessageRole.User, text);
        _messages.Add(message);
        return message;
    }

    /// <summary>Starts the assistant message the next events fill.</summary>
    public MessageViewModel BeginAssistantMessage(string? model = null)
    {
        EndBlock();
        _current = new MessageViewModel(MessageRole.Assistant, "") { IsThinking = true };
        _messages.Add(_current);
        return _current;
    }

    public void HandleTextBlockStart()
    {
        if (_current == null) return;
        EndBlock();
        _block = AssistantContentBlockViewModel.CreateText("");
        _block.IsStreaming = true;
        _current.OrderedContent.Add(_block);
    }

    public void HandleTextDelta(string text)
    {
        if (_current == null) return;
        _current.IsThinking = false;
        _current.AppendText(text);
        if (_block is not { BlockType: AssistantBlockType.Text }) HandleTextBlockStart();
        _block!.AppendText(text);
    }

    public void HandleThinkingDelta(string text)
    {
        if (_current == null) return;
        _current.ThinkingText += text;
        if (_block is not { BlockType: AssistantBlockType.Thinking })
        {
            EndBlock();
            _block = AssistantContentBlockViewModel.CreateThinking("");
            _block.IsStreaming = true;
            _current.OrderedContent.Add(_block);
        }
        _block.AppendThinking(text);
    }

    public void HandleToolUseStarted(string toolName, string toolUseId, string input)
    {
        if (_current == null) return;
        EndBlock();
        var tool = new ToolUseViewModel(toolName, toolUseId, input ?? "", null);
        _current.ToolUses.Add(tool);
        _current.OrderedContent.Add(AssistantContentBlockViewModel.CreateToolUse(tool));
    }

    /// <summary>
    /// The result goes to the tool with that id, else to the latest tool of that name; a result
    /// matching neither is dropped.
    /// </summary>
    public void HandleToolResult(string toolName, string toolUseId, string content)
    {
        if (_current == null) return;
        var tool = _current.ToolUses.FirstOrDefault(t => t.ToolUseId == toolUseId)
                   ?? _current.ToolUses.LastOrDefault(t => t.ToolName == toolName);
        if (tool == null) return;
        tool.Output = content;
        tool.IsComplete = true;
    }

    /// <summary>Ends the turn: the completion summary is split off and an empty reply is dropped.</summary>
    public void HandleCompleted()
    {
        if (_current == null) return;
        _current.ExtractCompletionSummary();
        Finish();
    }

    /// <summary>Ends the turn as failed: the error shows on the reply, which can be retried.</summary>
    public void HandleError(string error)
    {
        if (_current == null)
        {
            _messages.Add(new MessageViewModel(MessageRole.System, error) { HasError = true });
            return;
        }
        _current.HasError = true;
        _current.IsRetryable = true;
        if (string.IsNullOrEmpty(_current.Text)) _current.Text = error;
        else _messages.Add(new MessageViewModel(MessageRole.System, error) { HasError = true });
        Finish();
    }

    private void Finish()
    {
        EndBlock();
        var message = _current!;
        message.IsThinking = false;
        _current = null;
        if (string.IsNullOrEmpty(message.Text) && !message.HasToolUses && string.IsNullOrEmpty(message.ThinkingText))
            _messages.Remove(message);
    }

    private void EndBlock()
    {
        if (_block != null) _block.IsStreaming = false;
        _block = null;
    }
}

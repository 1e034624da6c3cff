/*
 * Builds a UI message view model from a stored ChatMessage in one pass. Scalar fields and author
 * metadata are copied, and optional texts and flags are set only when present. Tool uses, thinking
 * events and ordered content blocks are then rebuilt. Tool uses are restored before ordered
 * content so that ToolUse blocks can reuse the same view model instances, matched by ToolUseId.
 */
using System.Linq;
using QuaraLia.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Models;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

// Converts ChatMessage (the persisted/wire form) into MessageViewModel (the UI form).
internal static class MessageVmFactory
{
    /// <summary>Factory for creating messages from ChatMessage (persistence-compatible models).</summary>
    public static MessageViewModel FromStored(ChatMessage msg)
    {
        var vm = new MessageViewModel(msg.Role, msg.Text) { Timestamp = msg.Timestamp };
        vm.Seq = msg.Seq;
        // Stamp author metadata so restored messages carry sender label information.
        vm.AuthorKind = msg.AuthorKind;
        vm.AuthorName = msg.AuthorName;
        // Empty or null optional strings are skipped, which leaves the view model's own defaults
        // in place.
        if (!string.IsNullOrEmpty(msg.CompletionSummary))
            vm.CompletionSummary = msg.CompletionSummary;
        if (!string.IsNullOrEmpty(msg.ThinkingText))
            vm.ThinkingText = msg.ThinkingText;
        if (!string.IsNullOrEmpty(msg.OriginalText))
            vm.OriginalText = msg.OriginalText;
        if (msg.IsArchived)
            vm.IsArchived = true;
        vm.IsLiked = msg.IsLiked;
        vm.IsBookmarked = msg.IsBookmarked;
        // The spread copies the references into a new collection, so the view model does not hold
        // the stored list itself.
        if (msg.MediaRefs is { Count: > 0 })
            vm.MediaRefs = [.. msg.MediaRefs];
        // A summary is derived only for assistant messages that have text and no stored summary.
        if (string.IsNullOrEmpty(msg.CompletionSummary) && msg.Role == MessageRole.Assistant &&
            !string.IsNullOrEmpty(msg.Text))
            vm.ExtractCompletionSummary(skipIfPreset: true);
        // Stored tool uses are finished calls, so each one is marked complete.
        foreach (var t in msg.ToolUses ?? [])
        {
            var toolVm = new ToolUseViewModel(t.ToolName, t.ToolUseId, t.Input ?? "", t.Summary)
            {
                Output = t.Output,
                IsComplete = true
            };
            vm.ToolUses.Add(toolVm);
        }
        // Restore ordered content blocks
        if (msg.ThinkingEvents is { Count: > 0 }) vm.RestoreThinkingEvents(msg.ThinkingEvents);
        if (msg.OrderedContent is { Count: > 0 })
        {
            foreach (var block in msg.OrderedContent)
            {
                // A ToolUse block reuses the instance with the same ToolUseId from vm.ToolUses. If
                // there is no match, a new instance is built that is not added to ToolUses.
                // Unknown block types, and ToolUse blocks without a payload, yield null.
                AssistantContentBlockViewModel? blockVm = block.BlockType switch
                {
                    AssistantBlockType.Text => AssistantContentBlockViewModel.CreateText(block.Text ?? ""),
                    AssistantBlockType.ToolUse when block.ToolUse is not null =>
                        AssistantContentBlockViewModel.CreateToolUse(
                            vm.ToolUses.FirstOrDefault(t => t.ToolUseId == block.ToolUse.ToolUseId)
                            ?? new ToolUseViewModel(block.ToolUse.ToolName, block.ToolUse.ToolUseId,
                                block.ToolUse.Input ?? "", block.ToolUse.Summary)
                            {
                                Output = block.ToolUse.Output, IsComplete = true
                            }),
                    AssistantBlockType.Thinking => AssistantContentBlockViewModel.CreateThinking(block.ThinkingText ?? ""),
                    _ => null
                };
                if (blockVm is not null) vm.OrderedContent.Add(blockVm);
            }
        }
        return vm;

    }
}

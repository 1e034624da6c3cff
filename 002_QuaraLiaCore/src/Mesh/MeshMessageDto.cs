/*
 * Converts one ChatMessage into an anonymous object for mesh observe events. It flattens the role
 * and timestamps into lower-case or ISO strings and copies tool uses, thinking events and ordered
 * content blocks into plain nested objects. Map is the only entry point, and the caller's index
 * feeds the synthesized id.
 */
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Shared serializer that maps a <see cref="ChatMessage"/> onto the
/// anonymous wire shape used for mesh observe events.
/// </summary>
internal static class MeshMessageDto
{
    /// <summary>
    /// Synthesized message identity for the wire: deterministic from the
    /// timestamp, role and position on every node, not ChatMessage.Id.
    /// </summary>
    private static string DeterministicMessageId(ChatMessage m, int index) =>
        $"{m.Timestamp.Ticks:x}-{(int)m.Role}-{index}";

    public static object Map(ChatMessage m, int index)
    {
        // The id joins hex ticks, the numeric role value and the index, so ticks 0x1a2b, role 1
        // and index 3 give "1a2b-1-3". Two messages with equal timestamp and role differ only by
        // index.
        var id = DeterministicMessageId(m, index);
        var role = m.Role.ToString().ToLowerInvariant();
        var text = m.Text;
        var completionSummary = m.CompletionSummary;
        var thinkingText = m.ThinkingText;
        // The "o" format gives the round-trip ISO 8601 form, so full precision survives on the
        // wire.
        var timestamp = m.Timestamp.ToString("o");

        var toolUses = m.ToolUses.Select(t => new
        {
            toolUseId = t.ToolUseId,
            toolName = t.ToolName,
            input = t.Input,
            output = t.Output,
        }).ToArray();

        // A null or empty event list is sent as null, while toolUses is always an array.
        var thinkingEvents = m.ThinkingEvents is { Count: > 0 }
            ? m.ThinkingEvents.Select(e => new
            {
                type = e.Type.ToString(),
                caseId = e.CaseId,
                summary = e.Summary,
                variant = e.Variant,
                sources = e.Sources,
                timestamp = e.Timestamp.ToString("o"),
            }).ToArray()
            : null;

        // Any block type other than ToolUse or Thinking is labelled "text". toolUse is null when
        // the block carries no tool use.
        var orderedContent = m.OrderedContent is { Count: > 0 }
            ? m.OrderedContent.Select(b => new
            {
                type = b.BlockType switch
                {
                    AssistantBlockType.Text => "text",
                    AssistantBlockType.ToolUse => "tool_use",
                    AssistantBlockType.Thinking => "thinking",
                    _ => "text",
                },
                text = b.Text,
                toolUse = b.ToolUse != null ? new
                {
                    toolUseId = b.ToolUse.ToolUseId,
                    toolName = b.ToolUse.ToolName,
                    input = b.ToolUse.Input,
                    output = b.ToolUse.Output,
                } : null,
                thinkingText = b.ThinkingText,
            }).ToArray()
            : null;

        // These member names become the wire field names, so renaming a local above changes the
        // wire shape.
        return new
        {
            id,
            role,
            text,
            completionSummary,
            thinkingText,
            timestamp,
            toolUses,
            thinkingEvents,
            orderedContent,
        };
    }
}

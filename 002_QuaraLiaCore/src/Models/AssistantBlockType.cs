/*
 * Represents one assistant reply block; BlockType names which of Text, ToolUse or ThinkingText
 * holds the content, and the factories set both together.
 */
namespace QuaraLia.Core.Models;

public enum AssistantBlockType
{
    Text,
    ToolUse,
    Thinking
}

public class AssistantContentBlock
{
    public AssistantBlockType BlockType { get; set; }
    public string? Text { get; set; }
    public ToolUseInfo? ToolUse { get; set; }
    public string? ThinkingText { get; set; }

    public AssistantContentBlock() { }

    /// <summary>
    /// Keeps tag-and-payload pairing inside the factories; the public constructor leaves BlockType
    /// at its default, Text.
    /// </summary>
    private AssistantContentBlock(AssistantBlockType type) => BlockType = type;

    public static AssistantContentBlock CreateText(string text) =>
        new(AssistantBlockType.Text) { Text = text };

    public static AssistantContentBlock CreateToolUse(ToolUseInfo toolUse) =>
        new(AssistantBlockType.ToolUse) { ToolUse = toolUse };

    public static AssistantContentBlock CreateThinking(string thinkingText) =>
        new(AssistantBlockType.Thinking) { ThinkingText = thinkingText };
}

/*
 * Block kinds in assistant output; Text is 0, so it is the default.
 */
namespace QuaraLia.Core.Models;

public enum AssistantBlockType
{
    Text,
    ToolUse,
    Thinking,
}

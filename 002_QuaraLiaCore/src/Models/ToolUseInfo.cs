namespace QuaraLia.Core.Models;

/// <summary>
/// One tool call inside an assistant message: its name and id, the input, and the output once
/// the tool result arrives.
/// </summary>
public class ToolUseInfo
{
    public string ToolName { get; set; } = "";
    public string ToolUseId { get; set; } = "";
    public string? Input { get; set; }
    public string? Output { get; set; }
    public string? Summary { get; set; }
    public bool IsExpanded { get; set; }
}

namespace QuaraLia.Core.Models;

/// <summary>
/// A piece of work the CLI left running past its turn (sub-agent, background script or
/// detached process). Null fields are "not reported"; merges keep the last reported value.
/// </summary>
public class CliBackgroundTask
{
    public string TaskId { get; set; } = "";
    public CliBackgroundTaskKind Kind { get; set; }
    public string? Description { get; set; }
    public string? SubagentType { get; set; }
    public string? Status { get; set; }
    public string? Summary { get; set; }
    public string? OutputFile { get; set; }
    public int? TotalTokens { get; set; }
    public int? ToolUses { get; set; }
    public long? DurationMs { get; set; }
    public string? LastToolName { get; set; }
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
}

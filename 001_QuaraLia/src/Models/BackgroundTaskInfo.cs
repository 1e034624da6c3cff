/*
 * Holds one background task's identity and start time, plus settable agent, status, end time and
 * output.
 */
namespace QuaraLia.Models;

public record BackgroundTaskInfo(
    string ToolUseId,
    string Description,
    DateTime StartTime
)
{
    public string? AgentId { get; set; }
    public BackgroundTaskStatus Status { get; set; }
    public DateTime? EndTime { get; set; }
    public string? Output { get; set; }
}

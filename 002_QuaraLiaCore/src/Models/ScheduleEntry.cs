/*
 * Holds one schedule's definition and run state: the prompt, timing mode and target, an optional
 * command with its timeout and completion follow-up, and counters of fires, skips and failures.
 */
namespace QuaraLia.Core.Models;

public class ScheduleEntry
{
    /// <summary>
    /// Id keeps only the first 12 of the 32 hex characters of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string CreatedByChatId { get; set; } = "";
    public string Prompt { get; set; } = "";
    /// <summary>
    /// Mode, like Target, Kind and Status, starts at its enum's default (zero) value unless set.
    /// </summary>
    public ScheduleMode Mode { get; set; }
    /// <summary>For one-shot with DelaySeconds: seconds from creation.</summary>
    public int? DelaySeconds { get; set; }
    /// <summary>For recurring: seconds between fires.</summary>
    public int? IntervalSeconds { get; set; }
    public ScheduleTarget Target { get; set; }
    public string? TargetChatId { get; set; }
    public string? BoundChatId { get; set; }
    public string? WorkingDirectory { get; set; }
    /// <summary>
    /// Defaults to true, so new entries permit write tools unless cleared.
    /// </summary>
    public bool AllowWriteTools { get; set; } = true;
    /// <summary>Override Claude Code binary path for this schedule.</summary>
    public string? ClaudeExePath { get; set; }
    public string? Notes { get; set; }

    public ScheduleKind Kind { get; set; }

    public string? Command { get; set; }

    public string? CommandWorkingDirectory { get; set; }

    /// <summary>
    /// Command timeout defaults to 300 seconds, i.e. five minutes.
    /// </summary>
    public int CommandTimeoutSeconds { get; set; } = 300;

    public CompletionCondition? OnCompletionCondition { get; set; }

    public string? StdoutMatchPattern { get; set; }

    public string? OnCompletionPrompt { get; set; }

    public ScheduleTarget OnCompletionTarget { get; set; }

    /// <summary>
    /// Last exit code and stdout preview are null until a value is stored.
    /// </summary>
    public int? LastScriptExitCode { get; set; }

    public string? LastStdoutPreview { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ScheduleStatus Status { get; set; }
    /// <summary>
    /// NextFireAt has no initializer, so it is DateTime.MinValue until assigned.
    /// </summary>
    public DateTime NextFireAt { get; set; }
    public DateTime? LastFireAt { get; set; }
    public int FiresTotal { get; set; }
    public int FiresSkipped { get; set; }
    public int ConsecutiveFailures { get; set; }
    public int FireGeneration { get; set; }
    public string? LastError { get; set; }
    public string? Alias { get; set; }

    public string? QuietProjectPath { get; set; }

    public int? QuietSeconds { get; set; }

    public bool WaitForLimitRecovery { get; set; }

    public string? QuietChatId { get; set; }
}

namespace QuaraLia.Core.Models;

/// <summary>
/// One entry in the schedule store.
///
/// Three invariants enforced:
///   1. <see cref="TargetChatId"/> is mutable; the schedule fires into the chat currently named
///      by this field, NOT a captured ID. If the user deletes that chat, the schedule is auto-deleted
///      rather than dispatching to a zombie tab.
///   2. <see cref="FireGeneration"/> is a monotonic counter the timer captures at rearm-time and
///      compares against at fire-time; mismatch means the schedule was edited mid-Span and the
///      dispatch is silently skipped — no double-fire even under SIGSTOP/SIGCONT-style pauses.
///   3. Mode=Cron absorbs the entire <see cref="QuaraLia.Core.Cron.CronParser"/> implementation
///      — one timer surface, one persisted store, one fire dispatcher, one /api/schedules
///      endpoint.
///
/// The JSON shape is pinned against state/schedules.json on disk.
/// </summary>
public class ScheduleEntry
{
    /// <summary>12-char hex GUID without dashes (matches codebase convention, e.g. ServerRecord.Id).</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];

    /// <summary>One-shot or cron-recurring.</summary>
    public ScheduleMode Mode { get; set; }

    /// <summary>
    /// Seconds from creation until fire. Required when <see cref="Mode"/> == Schedule.
    /// Recomputed against <see cref="CreatedAt"/> at load — never trusted from disk.
    /// </summary>
    public int? DelaySeconds { get; set; }

    /// <summary>
    /// Recurring-Span interval in seconds. Required when <see cref="Mode"/> == Span.
    /// Server floors at <c>AlinoeCore.ScheduleMinIntervalSeconds</c> regardless of value.
    /// </summary>
    public int? IntervalSeconds { get; set; }

    /// <summary>
    /// What kind of fire this is. <see cref="ScheduleKind.Prompt"/> dispatches <see cref="Prompt"/>
    /// into the bound tab; <see cref="ScheduleKind.Command"/> spawns <see cref="Command"/> as a
    /// subprocess and captures stdout/exit-code without involving claude.
    /// </summary>
    public ScheduleKind Kind { get; set; }

    /// <summary>
    /// The user-typed command for <see cref="ScheduleKind.Command"/> schedules.
    /// Always null for Prompt-kind schedules.
    /// </summary>
    public string? Command { get; set; }

    /// <summary>
    /// Where Command-kind schedules spawn from. Null = inherit bridge process CWD.
    /// Ignored for Prompt-kind.
    /// </summary>
    public string? CommandWorkingDirectory { get; set; }

    /// <summary>
    /// Timeout for Command-kind subprocesses, in seconds. Default 300 (5 min).
    /// Ignored for Prompt-kind.
    /// </summary>
    public int CommandTimeoutSeconds { get; set; } = 300;

    /// <summary>
    /// What to do with the captured stdout after a Command-kind schedule completes.
    /// See <see cref="CompletionCondition"/> for the options.
    /// </summary>
    public CompletionCondition OnCompletionCondition { get; set; }

    /// <summary>
    /// Regex pattern checked against the captured stdout when
    /// <see cref="OnCompletionCondition"/> == <see cref="CompletionCondition.StdoutMatchesPattern"/>.
    /// Ignored otherwise.
    /// </summary>
    public string? StdoutMatchPattern { get; set; }

    /// <summary>
    /// The prompt body dispatched when the completion condition is met.
    /// Ignored for None completion (no follow-up dispatch).
    /// </summary>
    public string? OnCompletionPrompt { get; set; }

    /// <summary>
    /// Where the completion-triggered prompt lands. See <see cref="ScheduleTarget"/>.
    /// </summary>
    public ScheduleTarget OnCompletionTarget { get; set; } = ScheduleTarget.CreatingSession;

    /// <summary>
    /// Captured exit code of the most recent Command-kind fire, or null if never
    /// fired (or Prompt-kind).
    /// </summary>
    public int? LastScriptExitCode { get; set; }

    /// <summary>
    /// Preview of the captured stdout from the most recent Command-kind fire,
    /// or null if never fired.
    /// </summary>
    public string? LastStdoutPreview { get; set; }

    /// <summary>
    /// Lifecycle status — Active or Paused. Deleted entries are removed from the store entirely
    /// rather than tombstoned.
    /// </summary>
    public ScheduleStatus Status { get; set; } = ScheduleStatus.Active;

    /// <summary>
    /// Wall-clock UTC of the next scheduled fire.
    /// </summary>
    public DateTime NextFireAt { get; set; }

    /// <summary>Wall-clock UTC of the most recent fire attempt (null until first fire).</summary>
    public DateTime? LastFireAt { get; set; }

    /// <summary>Total fires since creation, including failed dispatches.</summary>
    public int FiresTotal { get; set; }

    /// <summary>Fires suppressed because the target chat was busy at fire-time (no double-fire).</summary>
    public int FiresSkipped { get; set; }

    /// <summary>Counter that resets on a successful dispatch.</summary>
    public int ConsecutiveFailures { get; set; }

    /// <summary>
    /// Monotonic counter incremented on every edit. The timer captures the generation at rearm;
    /// at fire-time, a mismatch means the user edited mid-Span and the dispatch is silently skipped.
    /// Eliminates the cancel-timer-during-fire race.
    /// </summary>
    public int FireGeneration { get; set; }

    /// <summary>Error text of the most recent failed fire, if any.</summary>
    public string? LastError { get; set; }

    /// <summary>Wall-clock UTC of entry creation (immutable after first save).</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>cog_id of the chat that registered this schedule (forensic attribution only — does NOT bind the fire).</summary>
    public string CreatedByChatId { get; set; } = "";

    /// <summary>
    /// User-facing identifier for schedule_list / schedule_edit / schedule_delete addressing.
    /// Users always reference schedules by NAME, never Id. Id is an internal primary key behind
    /// the scenes (still generated for uniqueness). May be null on legacy-imported rows.
    /// </summary>
    public string? Alias { get; set; }

    /// <summary>Inline prompt body submitted at each fire.</summary>
    public string Prompt { get; set; } = "";

    /// <summary>
    /// Where the prompt lands when the schedule fires. CreatingSession is the default;
    /// explicit ChatByName/ChatById route to a different chat; NewSession starts a new session.
    /// </summary>
    public ScheduleTarget Target { get; set; } = ScheduleTarget.CreatingSession;

    /// <summary>
    /// Cog_id of the explicit fire target.
    /// </summary>
    public string? TargetChatId { get; set; }

    /// <summary>
    /// The concrete cog_id of the chat this schedule fires into — the binding.
    /// </summary>
    public string? BoundChatId { get; set; }

    /// <summary>
    /// When false, the fire is dispatched in read-only mode. True (default)
    /// lets the model call write/edit/branch etc.
    /// </summary>
    public bool AllowWriteTools { get; set; } = true;

    /// <summary>
    /// Working directory for the fired claude.exe instance.
    /// </summary>
    public string? WorkingDirectory { get; set; }

    /// <summary>
    /// Override for the claude.exe binary location.
    /// </summary>
    public string? ClaudeExePath { get; set; }

    /// <summary>
    /// Free-text annotation for human readers. Not included in the prompt.
    /// </summary>
    public string? Notes { get; set; }
}

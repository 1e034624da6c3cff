using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;
using QuaraLia.Models;
using System;
using System.Collections.Generic;

namespace QuaraLia.ViewModels;

/// <summary>
/// ViewModel for a single background task. Wraps the <see cref="CliBackgroundTask"/> state
/// the CLI sends us and exposes a live elapsed clock for the still-running case, driven
/// externally through <see cref="UpdateElapsed"/>. The model's
/// <see cref="CliBackgroundTask.Status"/> stays a lowercase string; it is mapped onto
/// <see cref="BackgroundTaskStatus"/> here.
/// </summary>
public class BackgroundTaskViewModel : ViewModelBase
{
    private readonly CliBackgroundTask _task;
    private bool _isSent;
    private DateTime? _endUtc;
    private BackgroundTaskStatus _status;
    /// <summary>
    /// Shown until the first UpdateElapsed tick or a terminal transition replaces it.
    /// </summary>
    private string _elapsedText = "0s";

    public BackgroundTaskViewModel(CliBackgroundTask task)
    {
        _task = task ?? throw new ArgumentNullException(nameof(task));
        // A snapshot that is already terminal freezes ElapsedText here, measured from StartedUtc
        // to construction time. An unrecognised status leaves _status at its default value.
        ApplyStatusFromModel();
    }

    public CliBackgroundTask Model => _task;

    // ── Identity ──────────────────────────────────────────────────────────────

    public string TaskId => _task.TaskId;
    public CliBackgroundTaskKind Kind => _task.Kind;

    /// <summary>"Subagent", "Script", or "Process" — used as the card header label.</summary>
    public string KindLabel => Kind switch
    {
        CliBackgroundTaskKind.Subagent => "Subagent",
        CliBackgroundTaskKind.BackgroundScript => "Script",
        CliBackgroundTaskKind.DetachedProcess => "Process",
        _ => "Task"
    };

    /// <summary>🤖 for subagents, 🖥 for scripts, ⚙ for processes and anything else.</summary>
    public string KindIcon => Kind switch
    {
        CliBackgroundTaskKind.Subagent => "🤖",
        CliBackgroundTaskKind.BackgroundScript => "🖥",
        CliBackgroundTaskKind.DetachedProcess => "⚙",
        _ => "⚙"
    };

    // ── Display ───────────────────────────────────────────────────────────────

    /// <summary>
    /// The model's description when present; otherwise the subagent type (or a generic
    /// fallback when neither is set).
    /// </summary>
    public string Description => string.IsNullOrWhiteSpace(_task.Description)
        ? (string.IsNullOrWhiteSpace(SubagentType) ? "Background task" : SubagentType)
        : _task.Description;

    public string? SubagentType => _task.SubagentType;

    /// <summary>When the task started — the card's header age stamp anchors here.</summary>
    public DateTime StartTime => _task.StartedUtc;

    // ── Folded progress — summarized only, never a raw transcript dump ─────────

    public int? TotalTokens => _task.TotalTokens;
    public int? ToolUses => _task.ToolUses;
    public string? LastToolName => _task.LastToolName;

    /// <summary>
    /// Joins the non-empty progress facts (last tool name, tool-use count, token count)
    /// with " · ".
    /// </summary>
    public string ProgressText
    {
        get
        {
            var parts = new List<string>(3);
            if (!string.IsNullOrEmpty(LastToolName))
                parts.Add(LastToolName!);
            if (ToolUses is int uses)
                parts.Add($"{uses} tool{(uses == 1 ? "" : "s")}");
            if (TotalTokens is int tokens)
                parts.Add($"{tokens} tok");

            return string.Join(" · ", parts);
        }
    }

    public string? Summary => _task.Summary;
    /// <summary>
    /// A whitespace-only summary counts as none, so it also hides the send action.
    /// </summary>
    public bool HasSummary => !string.IsNullOrWhiteSpace(_task.Summary);

    /// <summary>File the producer (CLI) wrote the task's full output to, if it reported one.</summary>
    public string? OutputFile => _task.OutputFile;

    // ── Terminal output ───────────────────────────────────────────────────────

    /// <summary>The task's final textual output, taken from <see cref="CliBackgroundTask.Summary"/>.</summary>
    public string? OutputFull => _task.Summary;

    public bool HasOutput => HasSummary;

    // ── Status ────────────────────────────────────────────────────────────────

    public BackgroundTaskStatus Status
    {
        get => _status;
        private set
        {
            // The equality guard keeps repeated mappings of the same status from re-raising the
            // dependent properties.
            if (_status == value) return;
            _status = value;
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(StatusIcon));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(ShowSendToClaude));
        }
    }

    public string StatusIcon => Status switch
    {
        BackgroundTaskStatus.Running => "⏳",
        BackgroundTaskStatus.Completed => "✅",
        BackgroundTaskStatus.Failed => "❌",
        _ => "❓"
    };

    public bool IsRunning => Status == BackgroundTaskStatus.Running;
    /// <summary>
    /// Any non-Running status counts as completed, Failed included. So UpdateElapsed stops, and a
    /// failed task with a summary also shows the send action.
    /// </summary>
    public bool IsCompleted => Status != BackgroundTaskStatus.Running;

    // ── Elapsed clock — only meaningful while Running; already-completed tasks show
    // their frozen final time from construction. ──────────────────────────────────

    public string ElapsedText
    {
        get => _elapsedText;
        private set => SetProperty(ref _elapsedText, value);
    }

    /// <summary>Ticker entrypoint — no-op once the task is terminal.</summary>
    public void UpdateElapsed()
    {
        if (IsCompleted) return;
        ElapsedText = FormatElapsed(DateTime.UtcNow - _task.StartedUtc);
    }

    /// <summary>Set once a completed task's summary has been sent.</summary>
    public bool IsSent
    {
        get => _isSent;
        set
        {
            if (SetProperty(ref _isSent, value))
                OnPropertyChanged(nameof(ShowSendToClaude));
        }
    }

    /// <summary>Completed, not yet sent, AND has an actual summary to send.</summary>
    public bool ShowSendToClaude => IsCompleted && HasOutput && !IsSent;

    /// <summary>Synthesizes the Completed transition when the task disappears from the list, exactly once.</summary>
    public void MarkEndedByListRemoval()
    {
        // Returns for both Completed and Failed, so removal never turns a failed task into a
        // completed one.
        if (IsCompleted) return;
        Complete(null);
    }

    private static string FormatElapsed(TimeSpan ts)
    {
        // Whole units are truncated and days are never split out. For example 1h5m30s gives "1h
        // 5m", 90s gives "1m 30s", 45.9s gives "45s" and 26h gives "26h 0m".
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
        return $"{(int)ts.TotalSeconds}s";
    }

    /// <summary>
    /// Applies a newer snapshot of the same task (same id) without replacing the VM, so
    /// anything bound to this object stays attached. Only fields present on the snapshot
    /// are copied; a terminal status flows through the same elapsed-freeze path as
    /// <see cref="MarkEndedByListRemoval"/>.
    /// </summary>
    public void Update(CliBackgroundTask latest)
    {
        if (latest == null) return;

        // Null on the snapshot means "not reported", so an update can fill or overwrite a field
        // but never clear it back to null.
        if (latest.Description != null) _task.Description = latest.Description;
        if (latest.SubagentType != null) _task.SubagentType = latest.SubagentType;
        if (latest.Status != null) _task.Status = latest.Status;
        if (latest.Summary != null) _task.Summary = latest.Summary;
        if (latest.OutputFile != null) _task.OutputFile = latest.OutputFile;
        if (latest.TotalTokens != null) _task.TotalTokens = latest.TotalTokens;
        if (latest.ToolUses != null) _task.ToolUses = latest.ToolUses;
        if (latest.DurationMs != null) _task.DurationMs = latest.DurationMs;
        if (latest.LastToolName != null) _task.LastToolName = latest.LastToolName;

        RaiseFoldedChanged();
        // Must follow the copy above, because the mapping reads the just-updated _task.Status.
        ApplyStatusFromModel();
    }

    /// <summary>
    /// <see cref="Update"/> mutates the model directly, which alone would leave every
    /// computed property above silent — raise them all.
    /// </summary>
    private void RaiseFoldedChanged()
    {
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(SubagentType));
        OnPropertyChanged(nameof(TotalTokens));
        OnPropertyChanged(nameof(ToolUses));
        OnPropertyChanged(nameof(LastToolName));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged("HasProgress");
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(HasSummary));
        OnPropertyChanged(nameof(OutputFile));
        OnPropertyChanged(nameof(OutputFull));
        OnPropertyChanged(nameof(HasOutput));
        // ShowSendToClaude depends on HasOutput, which can change on a non-terminal tick.
        OnPropertyChanged(nameof(ShowSendToClaude));
    }

    private void ApplyStatusFromModel()
    {
        // Maps the model's status string onto a terminal state; anything else leaves the status as is.
        switch (_task.Status?.Trim().ToLowerInvariant())
        {
            case "completed" or "succeeded" or "complete" or "finished" or "success" or "done":
                Complete(null);
                break;
            // Cancellation, timeouts and kills all count as Failed.
            case "cancelled" or "canceled" or "timeout" or "timed_out" or "killed" or "fail" or "failed" or "error" or "errored":
                Fail();
                break;
        }
    }

    /// <summary>Transitions to Completed (if not already) and raises every dependent property.</summary>
    public void Complete(string summary)
    {
        // Null keeps whatever summary the model already has, which is how the list-removal and
        // status-mapping paths call it.
        if (summary != null) _task.Summary = summary;

        // Repeated completed snapshots land here, so the frozen "Done in" text keeps its first end
        // time.
        if (Status == BackgroundTaskStatus.Completed)
        {
            // Already completed: only refresh the summary-dependent bindings.
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(HasSummary));
            OnPropertyChanged(nameof(OutputFull));
            OnPropertyChanged(nameof(HasOutput));
            OnPropertyChanged(nameof(ShowSendToClaude));
            return;
        }

        // Elapsed time is taken as now minus StartedUtc at the moment of transition; DurationMs is
        // not used. For example, 125s gives "Done in 2m 5s".
        _endUtc = DateTime.UtcNow;
        ElapsedText = "Done in " + FormatElapsed(_endUtc.Value - _task.StartedUtc);
        // Set last so that when the setter raises IsCompleted and ShowSendToClaude, ElapsedText
        // already holds its final text.
        Status = BackgroundTaskStatus.Completed;
    }

    /// <summary>Transitions to Failed (if not already) and raises every dependent property.</summary>
    public void Fail()
    {
        if (Status == BackgroundTaskStatus.Failed) return;

        _endUtc = DateTime.UtcNow;
        ElapsedText = "Failed after " + FormatElapsed(_endUtc.Value - _task.StartedUtc);
        Status = BackgroundTaskStatus.Failed;
    }
}

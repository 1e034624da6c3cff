/*
 * Tracks one sub-chat item from creation to a final status for display. The constructor stamps
 * StartTime in UTC. UpdateElapsed refreshes ElapsedText only while the item is Running. Complete,
 * Fail and Interrupt all route through SetTerminalStatus, which records EndTime, the output, a
 * preview and a final elapsed label. Computed flags such as IsRunning, CanInvestigate and
 * ShowSendToClaude have no backing fields, so the setters that change their inputs raise
 * notifications for them by name. Attaching a session marks the item session-backed, and cancel
 * requests and escalation replies go out to subscribers through events.
 */
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;
using System.Collections.ObjectModel;

namespace QuaraLia.ViewModels;

public class SubChatItemViewModel : ViewModelBase, ISubChatItem
{
    private SubChatItemStatus _status;
    private bool _isSent;
    /// <summary>
    /// Starts null, because the null! only silences the nullable warning, so HasOutput stays false
    /// until a terminal status method assigns output.
    /// </summary>
    private string _output = null!;
    private string _outputPreview = null!;
    private string _title;
    private string _elapsedText = "0s";
    private string _projectName = "";
    private bool _isInvestigating;
    private string _reviewRoundText = "";
    private string _description = "";
    private Services.SubChatSession? _activeSession;
    private bool _isWindowOpen;
    private bool _needsEscalation;
    private string? _escalationMessage;
    private bool _isTaskDone;
    private string _taskDescription = "";
    private string? _role;
    private string? _parentChatId;
    private string? _provider;
    private string? _model;
    private string? _trustProfile;

    /// <summary>
    /// The Id is the first 16 hex characters of a new GUID in "N" format (32 digits, no hyphens),
    /// and it stays fixed for the life of the item.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..16];

    public SubChatItemViewModel(string title, SubChatItemType type)
    {
        _title = title;
        Type = type;
        StartTime = DateTime.UtcNow;
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public SubChatItemType Type { get; }
    public DateTime StartTime { get; }
    public DateTime? EndTime { get; private set; }
    public string ProjectName
    {
        get => _projectName;
        set => SetProperty(ref _projectName, value);
    }
    public SubChatItemStatus Status
    {
        get => _status;
        // Only SetTerminalStatus sets Status. Each property derived from it is raised by name
        // because none has its own setter, so a new Status-derived property must be added to this
        // list or bindings to it go stale.
        private set
        {
            if (_status == value) return;
            _status = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusIcon));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(IsFailed));
            OnPropertyChanged(nameof(IsInterrupted));
            OnPropertyChanged(nameof(CanInvestigate));
            OnPropertyChanged(nameof(ShowSendToClaude));
        }
    }

    /// <summary>
    /// NeedsEscalation takes precedence over every status, so an escalated running item shows the
    /// warning icon, which is why the NeedsEscalation setter also raises StatusIcon. Any status not
    /// listed falls back to the question mark.
    /// </summary>
    public string StatusIcon => NeedsEscalation ? "⚠"
        : Status switch { SubChatItemStatus.Running => "⏳", SubChatItemStatus.Completed => "✅", SubChatItemStatus.Failed => "❌", SubChatItemStatus.Interrupted => "⏹", _ => "❓" };
    public bool IsRunning => Status == SubChatItemStatus.Running;
    public bool IsCompleted => Status == SubChatItemStatus.Completed;
    public bool IsFailed => Status == SubChatItemStatus.Failed;
    public bool IsInterrupted => Status == SubChatItemStatus.Interrupted;
    public bool CanInvestigate => IsFailed || IsInterrupted;
    public bool IsTest => Type == SubChatItemType.Test;
    /// <summary>
    /// Needs output to exist and excludes running items, reviews, tests, and scripts that failed or
    /// were interrupted. A completed script with output still qualifies.
    /// </summary>
    public bool ShowSendToClaude => !IsRunning && !IsReview && !IsTest && !IsFailedScript && HasOutput;
    private bool IsFailedScript => (IsFailed || IsInterrupted) && Type == SubChatItemType.Script;

    public string ElapsedText
    {
        get => _elapsedText;
        private set => SetProperty(ref _elapsedText, value);
    }

    public string? Output
    {
        get => _output;
        // Assigns without an equality check, so notifications fire even when the same text is set
        // again. HasOutput and ShowSendToClaude are raised because both read _output.
        private set { _output = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasOutput)); OnPropertyChanged(nameof(ShowSendToClaude)); }
    }

    public string OutputPreview
    {
        get => _outputPreview;
        private set => SetProperty(ref _outputPreview, value);
    }

    /// <summary>
    /// An empty string counts as output here; only null means none.
    /// </summary>
    public bool HasOutput => _output != null;

    public bool IsSent
    {
        get => _isSent;
        set => SetProperty(ref _isSent, value);
    }

    public bool IsInvestigating
    {
        get => _isInvestigating;
        set => SetProperty(ref _isInvestigating, value);
    }

    public bool IsReview => Type == SubChatItemType.Review;
    public bool IsNotReview => !IsReview;

    public ObservableCollection<MessageViewModel>? ReviewMessages { get; set; }

    public string ReviewRoundText
    {
        get => _reviewRoundText;
        set => SetProperty(ref _reviewRoundText, value);
    }

    public string Description
    {
        get => _description;
        // HasDescription is raised only when SetProperty reports that the value actually changed.
        set { if (SetProperty(ref _description, value)) OnPropertyChanged(nameof(HasDescription)); }
    }

    public bool HasDescription => !string.IsNullOrEmpty(_description);

    // Session
    public Services.SubChatSession? ActiveSession
    {
        get => _activeSession;
        set
        {
            // IsSessionBacked works as a one-way latch. It becomes true on the first non-null
            // session and is never reset, even if ActiveSession is later set back to null.
            if (SetProperty(ref _activeSession, value) && value != null && !IsSessionBacked)
            {
                IsSessionBacked = true;
                OnPropertyChanged(nameof(IsSessionBacked));
                OnPropertyChanged(nameof(ShowTaskCheckBox));
                OnPropertyChanged(nameof(ShowStatusIcon));
                OnPropertyChanged(nameof(CanOpenSession));
            }
        }
    }

    public bool IsSessionBacked { get; private set; }
    public bool ShowTaskCheckBox => IsUserTask && !IsSessionBacked;
    public bool ShowStatusIcon => !ShowTaskCheckBox;
    public bool CanOpenSession => IsSessionBacked && !IsReview;
    /// <summary>
    /// These read through the session on every access and are never raised as changed here, so
    /// bindings see new values only when they re-read.
    /// </summary>
    public bool IsSessionActive => _activeSession?.IsActive ?? false;
    public bool IsReviewFixSession => _activeSession?.IsReviewFixSession ?? false;
    public int SessionMessageCount => _activeSession?.Messages.Count ?? 0;

    /// <summary>
    /// Prefers the session's messages when they cast to IReadOnlyList&lt;IMessage&gt;. With no
    /// session or a failed cast it falls back to ReviewMessages, which may itself be null.
    /// </summary>
    public IReadOnlyList<Core.Abstractions.IMessage>? SessionOrReviewMessages =>
        _activeSession?.Messages as IReadOnlyList<Core.Abstractions.IMessage> ?? ReviewMessages;

    /// <summary>
    /// Both calls do nothing when no session is attached.
    /// </summary>
    public void SendMessageToSession(string text) => _activeSession?.SendMessage(text);
    public void StopSession() => _activeSession?.Stop();

    // UI state
    public bool IsWindowOpen
    {
        get => _isWindowOpen;
        set => SetProperty(ref _isWindowOpen, value);
    }

    public bool NeedsEscalation
    {
        get => _needsEscalation;
        set { if (SetProperty(ref _needsEscalation, value)) OnPropertyChanged(nameof(StatusIcon)); }
    }

    public string? EscalationMessage
    {
        get => _escalationMessage;
        set => SetProperty(ref _escalationMessage, value);
    }

    public void ClearEscalation()
    {
        NeedsEscalation = false;
        EscalationMessage = null;
    }

    // Cancel request from UI
    public event Action? CancelRequested;
    /// <summary>
    /// Does nothing when no handler is subscribed, and the caller gets no indication of that.
    /// </summary>
    public void RequestCancel() => CancelRequested?.Invoke();

    public event Action<string>? EscalationResponseRequested;
    /// <summary>
    /// Returns false when nobody is subscribed, so the caller knows the response went nowhere.
    /// Otherwise it invokes every subscriber and returns true.
    /// </summary>
    public bool RequestEscalationResponse(string userResponse)
    {
        if (EscalationResponseRequested == null)
            return false;

        EscalationResponseRequested(userResponse);
        return true;
    }

    // Task type
    public bool IsUserTask => Type == SubChatItemType.UserTask;
    public string TaskDescription
    {
        get => _taskDescription;
        set => SetProperty(ref _taskDescription, value);
    }
    public bool IsTaskDone
    {
        get => _isTaskDone;
        set
        {
            // Checking the box on a plain user task completes it with the output "Done".
            // Completion is skipped when unchecking, when the item is already Completed, or when a
            // session drives the status. Unchecking never reopens the item.
            if (SetProperty(ref _isTaskDone, value) && value && Status != SubChatItemStatus.Completed && !IsSessionBacked)
                Complete("Done");
        }
    }

    // Agent fields
    public string? Role
    {
        get => _role;
        set => SetProperty(ref _role, value);
    }
    public string? ParentChatId
    {
        get => _parentChatId;
        set => SetProperty(ref _parentChatId, value);
    }
    public string? CreatedByChatId { get; set; }
    public string? Provider
    {
        get => _provider;
        set => SetProperty(ref _provider, value);
    }
    public string? Model
    {
        get => _model;
        set => SetProperty(ref _model, value);
    }
    public string? TrustProfile
    {
        get => _trustProfile;
        set => SetProperty(ref _trustProfile, value);
    }

    /// <summary>
    /// Each call recomputes from StartTime, so irregular calls cause no drift. It returns early
    /// once the item leaves Running, so the final label written by SetTerminalStatus is not
    /// overwritten.
    /// </summary>
    public void UpdateElapsed()
    {
        if (!IsRunning) return;
        var elapsed = DateTime.UtcNow - StartTime;
        ElapsedText = FormatElapsed(elapsed);
    }

    public void Complete(string output)
    {
        SetTerminalStatus(SubChatItemStatus.Completed, "Done in", output);
    }

    public void Fail(string output)
    {
        SetTerminalStatus(SubChatItemStatus.Failed, "Failed after", output);
    }

    public void Interrupt(string output)
    {
        SetTerminalStatus(SubChatItemStatus.Interrupted, "Interrupted after", output);
    }

    /// <summary>
    /// EndTime is taken first so the elapsed label uses that same instant. Output is set before
    /// Status so that ShowSendToClaude, which both raise, sees the final output when the status
    /// changes. A later call replaces EndTime, output and status again.
    /// </summary>
    private void SetTerminalStatus(SubChatItemStatus status, string verb, string output)
    {
        EndTime = DateTime.UtcNow;
        Output = output;
        // Output longer than 200 characters is cut to its first 200 plus "...", so 250 characters
        // become 203. Shorter or null output is kept as it is.
        OutputPreview = output?.Length > 200 ? output[..200] + "..." : output;
        Status = status;
        var elapsed = EndTime.Value - StartTime;
        ElapsedText = verb + " " + FormatElapsed(elapsed);
    }

    /// <summary>
    /// Uses the largest unit reached, and totals are truncated rather than rounded. For example,
    /// 3725 seconds gives "1h 2m", 125 seconds gives "2m 5s", and 45.9 seconds gives "45s".
    /// </summary>
    private static string FormatElapsed(TimeSpan ts)
    {
        return ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}h {ts.Minutes}m"
            : ts.TotalMinutes >= 1
                ? $"{(int)ts.TotalMinutes}m {ts.Seconds}s"
                : $"{(int)ts.TotalSeconds}s";
    }
}

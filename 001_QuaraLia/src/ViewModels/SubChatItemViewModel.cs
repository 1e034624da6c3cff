using System.Collections.ObjectModel;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// This class holds the state of one sub-chat. Status has no public setter; its only writes go
/// through SetTerminalStatus. Many read-only properties derive from Status, NeedsEscalation and the
/// review flags. Each setter therefore raises change notifications for its dependents by hand, so
/// any new derived property must be added to those lists.
/// </summary>
public class SubChatItemViewModel : ViewModelBase, ISubChatItem
{
    // 16 hex chars (64 bits) — birthday-collision-safe for a per-tab registry.
    public string Id { get; } = Guid.NewGuid().ToString("N")[..16];
    private QuaraLia.Core.Models.SubChatItemStatus _status;
    /// <summary>
    /// "0s" matches what FormatElapsed gives for a span under one second. It shows until the first
    /// refresh.
    /// </summary>
    private string _elapsedText = "0s";
    private string? _elapsedTooltip;
    private bool _isSent;
    private string? _output;
    private string? _outputPreview;
    /// <summary>
    /// This is set when NeedsEscalation turns on and nulled when it turns off. It drives the wait
    /// reading in RefreshElapsed.
    /// </summary>
    private DateTime? _escalationRaisedAt;
    /// <summary>
    /// This stays null until a terminal status is set. While it is null, RefreshElapsed leaves
    /// ElapsedText unchanged for a sub-chat that is neither running nor escalating.
    /// </summary>
    private string? _terminalElapsedText;
    private string _title;
    private string _projectName = "";
    private bool _isReviewPaused;
    private bool _isReviewGateParked;
    private bool _isReviewFinalFix;
    private bool _isReviewFinishing;
    private bool _isInvestigating;
    private string? _handoffInstructions;
    private int _reviewRound;
    private int _reviewMaxRounds;
    private string _reviewRoundText = "";
    private string _description = "";
    private QuaraLia.Services.SubChatSession? _activeSession;
    private bool _isWindowOpen;
    private bool _needsEscalation;
    private string? _escalationMessage;
    /// <summary>
    /// This may be null. ClearEscalation passes it to DropAnswered exactly as it is.
    /// </summary>
    internal QuaraLia.Services.SubChatCompletionNotifierService? EscalationNotifier;
    private bool _isNavigable = true;
    private bool _isTaskDone;
    private string? _role;
    private string? _parentChatId;
    private string? _createdByChatId;
    private string? _parentChatTitle;
    private string _taskDescription = "";
    private string? _provider;
    private string? _model;
    private string? _trustProfile;

    public SubChatItemViewModel(string title, QuaraLia.Core.Models.SubChatItemType type)
    {
        _title = title;
        Type = type;
        // StartTime is taken in UTC, and every elapsed reading subtracts it from DateTime.UtcNow.
        // A value supplied through the init accessor must also be UTC, or every reading shifts by
        // the local offset.
        StartTime = DateTime.UtcNow;
    }

    // "The anchored tab" title. Mutable so the sub-chat can be renamed after creation.
    public string Title
    {
        get => _title;
        set
        {
            if (SetProperty(ref _title, value))
            {
                // TabTitle and TabTooltip both derive from Title (plus the review
                // round), so a Title change updates both bindings.
                OnPropertyChanged(nameof(TabTitle));
                OnPropertyChanged(nameof(TabTooltip));
            }
        }
    }

    /// <summary>
    /// Display string for the sub-chat tab in the ChatTab toolbar — single source of
    /// truth for the tab label. Composes the current <see cref="Title"/>
    /// with the review-round, escalation, finishing and paused state.
    /// </summary>
    public string TabTitle
        => SubChatTabTitle.Format(
            Title,
            ReviewRound,
            ReviewMaxRounds,
            IsReview,
            IsRunning,
            NeedsEscalation,
            IsReviewFinishing,
            IsReviewPaused);

    /// <summary>
    /// True once the user paused a running <c>Review</c> sub-chat. Set
    /// optimistically by <see cref="MarkReviewPaused"/> on keypress.
    /// </summary>
    public bool IsReviewPaused
    {
        get => _isReviewPaused;
        private set
        {
            if (SetProperty(ref _isReviewPaused, value))
            {
                // TabTitle embeds the [paused] adornment; the pause/resume toolbar
                // buttons bind to these too.
                OnPropertyChanged(nameof(TabTitle));
                OnPropertyChanged(nameof(CanPauseReview));
                OnPropertyChanged(nameof(CanResumeReview));
            }
        }
    }

    /// <summary>Optimistically mark (or clear) this sub-chat as paused — called on keypress
    /// so the [paused] indicator appears at once.</summary>
    public void MarkReviewPaused(bool paused)
    {
        // The setter is private, so this method is the only way in. A terminal status does not
        // reset the flag. CanResumeReview still hides afterwards, because it also requires
        // IsActive.
        IsReviewPaused = paused;
    }

    /// <summary>
    /// True when the review is parked at a GATE CHECKPOINT waiting for explicit
    /// user input. Set via <see cref="MarkReviewGateParked"/>; cleared when the sub-chat
    /// reaches a terminal status. Drives the visible Force Resume / Force Close buttons.
    /// </summary>
    public bool IsReviewGateParked
    {
        get => _isReviewGateParked;
        private set
        {
            // SetTerminalStatus clears this flag, so both Force buttons hide once the sub-chat
            // ends.
            if (SetProperty(ref _isReviewGateParked, value))
            {
                // Gates both Force buttons on the toolbar.
                OnPropertyChanged(nameof(CanForceResumeReview));
                OnPropertyChanged(nameof(CanForceCloseReview));
            }
        }
    }

    /// <summary>Set (or clear) the gate-park flag.</summary>
    public void MarkReviewGateParked(bool parked) => IsReviewGateParked = parked;

    /// <summary>True while the review runs its final fix-only round after the
    /// reviewer approved on its last allowed round. Pausing is not offered while set.</summary>
    public bool IsReviewFinalFix
    {
        get => _isReviewFinalFix;
        private set
        {
            // CanPauseReview is the only derived property that reads this flag.
            if (SetProperty(ref _isReviewFinalFix, value))
                OnPropertyChanged(nameof(CanPauseReview));
        }
    }

    /// <summary>Set (or clear) the final-round-fix flag.</summary>
    public void MarkReviewFinalFix(bool isFinal) => IsReviewFinalFix = isFinal;

    /// <summary>
    /// True while a <c>Review</c> sub-chat is running (and not already
    /// paused, escalating or in its final fix round) — i.e. when the Pause control is
    /// offered. Resume visibility is <see cref="CanResumeReview"/>.
    /// </summary>
    public bool CanPauseReview => IsReview && IsRunning && !IsReviewPaused
                                  && !NeedsEscalation && !IsReviewFinalFix;

    /// <summary>
    /// True while a <c>Review</c> sub-chat is actively holding
    /// (<see cref="IsActive"/>, which covers awaiting-reply) AND has been paused.
    /// Drives the toolbar Resume button's visibility.
    /// </summary>
    public bool CanResumeReview => IsReview && IsActive && IsReviewPaused;

    /// <summary>
    /// True while an active <c>Review</c> sub-chat is gate-parked. Drives
    /// the Force Resume button.
    /// </summary>
    public bool CanForceResumeReview => IsReview && IsActive && IsReviewGateParked;

    /// <summary>
    /// True while an active <c>Review</c> sub-chat is gate-parked — i.e. the
    /// user can also abandon the waiting convergence outright. Same gating as
    /// <see cref="CanForceResumeReview"/>.
    /// </summary>
    public bool CanForceCloseReview => IsReview && IsActive && IsReviewGateParked;

    /// <summary>
    /// True while a <c>Review</c> sub-chat is running — the gate for the
    /// mid-run "adjust rounds" affordance.
    /// <para>
    /// Unlike <see cref="CanPauseReview"/> it does NOT hide while the loop is awaiting the
    /// user's reply.
    /// </para>
    /// </summary>
    public bool CanAdjustReviewRounds => IsReview && IsRunning;

    /// <summary>
    /// True once the user asked a running <c>Review</c> sub-chat to finish
    /// fast. Set optimistically by <see cref="MarkReviewFinishing"/> on click.
    /// </summary>
    public bool IsReviewFinishing
    {
        get => _isReviewFinishing;
        private set
        {
            if (SetProperty(ref _isReviewFinishing, value))
            {
                // TabTitle embeds the [finishing] adornment.
                OnPropertyChanged(nameof(TabTitle));
                // CanSoftStopReview reads IsReviewFinishing, so it must be re-evaluated together
                // with TabTitle.
                OnPropertyChanged(nameof(CanSoftStopReview));
            }
        }
    }

    /// <summary>
    /// True while a <c>Review</c> sub-chat is running AND not already
    /// fast-finishing or escalating. Drives the soft-stop toolbar button's visibility —
    /// once the user clicks it, the button hides so the UI can't double-fire the verb.
    /// Mirrors <see cref="CanPauseReview"/>'s shape.
    /// </summary>
    public bool CanSoftStopReview => IsReview && IsRunning && !IsReviewFinishing && !NeedsEscalation;

    /// <summary>
    /// Set the fast-finish flag. Re-assigning the same value is a no-op via
    /// SetProperty.
    /// </summary>
    public void MarkReviewFinishing()
    {
        // The setter is private and nothing here ever assigns false. Once a sub-chat is finishing,
        // it stays finishing for the life of this instance.
        IsReviewFinishing = true;
    }

    /// <summary>The text the chip's WPF tooltip surfaces.</summary>
    public string TabTooltip => SubChatTabTitle.Format(Title);

    public QuaraLia.Core.Models.SubChatItemType Type { get; }
    public DateTime StartTime { get; init; }
    /// <summary>
    /// EndTime is written only in SetTerminalStatus, with the same timestamp that is used for the
    /// terminal elapsed snapshot.
    /// </summary>
    public DateTime? EndTime { get; private set; }

    // Project this sub-chat was spawned for. Empty when the
    // parent main chat has no selected project.
    public string ProjectName
    {
        get => _projectName;
        set
        {
            if (SetProperty(ref _projectName, value))
            {
                // ProjectGroupKey maps blank names to "(no project)", so it changes whenever
                // ProjectName changes.
                OnPropertyChanged(nameof(ProjectGroupKey));
            }
        }
    }

    public QuaraLia.Core.Models.SubChatItemStatus Status
    {
        get => _status;
        private set
        {
            // SetProperty is not used here because a long notification list follows. The early
            // return keeps that list from firing when the status is unchanged.
            if (_status == value) return;
            _status = value;
            OnPropertyChanged(nameof(Status));
            // This list must name every property that reads Status, whether directly or through
            // IsRunning, IsCompleted, IsFailed or IsInterrupted. A missing entry leaves a binding
            // stale.
            OnPropertyChanged(nameof(StatusIcon));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(TabTitle));
            // IsActive summarises "running OR awaiting reply" — raise its
            // notification too so the parent tab's activity rollup re-evaluates
            // when this sub-chat flips between those two states.
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(IsAwaitingReply));
            // IsFailed and IsInterrupted both depend on Status so both need their
            // own notification.
            OnPropertyChanged(nameof(IsFailed));
            OnPropertyChanged(nameof(IsInterrupted));
            OnPropertyChanged(nameof(IsNotTerminal));
            // CanInvestigate depends on Status (Failed || Interrupted).
            OnPropertyChanged(nameof(CanInvestigate));
            OnPropertyChanged(nameof(ShowSendToClaude));
            // Soft stop gates on Review + Running.
            OnPropertyChanged(nameof(CanSoftStopReview));
            // Pause/resume depend on IsRunning / IsActive.
            OnPropertyChanged(nameof(CanPauseReview));
            OnPropertyChanged(nameof(CanResumeReview));
            OnPropertyChanged(nameof(CanForceResumeReview));
            OnPropertyChanged(nameof(CanForceCloseReview));
            OnPropertyChanged(nameof(CanAdjustReviewRounds));
        }
    }

    /// <summary>
    /// NeedsEscalation takes priority over Status. A sub-chat awaiting a reply shows ⚠ even after
    /// it has completed. Any status not listed shows ❓.
    /// </summary>
    public string StatusIcon => NeedsEscalation ? "⚠" : Status switch
    {
        QuaraLia.Core.Models.SubChatItemStatus.Running => "⏳",
        QuaraLia.Core.Models.SubChatItemStatus.Completed => "✅",
        QuaraLia.Core.Models.SubChatItemStatus.Failed => "❌",
        QuaraLia.Core.Models.SubChatItemStatus.Interrupted => "⏹",
        _ => "❓"
    };
    public bool IsRunning => Status == QuaraLia.Core.Models.SubChatItemStatus.Running;
    /// <summary>
    /// True when the sub-chat is actively doing work *right now* — either running or
    /// waiting for the user to answer an escalation. The parent tab counts these for
    /// its streaming-card preview.
    /// </summary>
    public bool IsActive => IsRunning || NeedsEscalation;
    /// <summary>
    /// True when the sub-chat is awaiting a user response rather than actively working
    /// (NeedsEscalation set while Status != Running).
    /// </summary>
    public bool IsAwaitingReply => NeedsEscalation && !IsRunning;
    public bool IsCompleted => Status == QuaraLia.Core.Models.SubChatItemStatus.Completed;
    public bool IsFailed => Status == QuaraLia.Core.Models.SubChatItemStatus.Failed;
    /// <summary>
    /// True when the sub-chat ended because the user cancelled it mid-flight. Terminates
    /// like Failed but reads as "Interrupted" rather than "Failed".
    /// </summary>
    public bool IsInterrupted => Status == QuaraLia.Core.Models.SubChatItemStatus.Interrupted;

    /// <summary>
    /// True when the sub-chat is in a terminal state where investigation / handoff
    /// actions apply: Failed or Interrupted.
    /// </summary>
    public bool CanInvestigate => IsFailed || IsInterrupted;

    /// <summary>
    /// True when the sub-chat is a <c>Test</c> invocation; its output is not offered
    /// for sending (see <see cref="ShowSendToClaude"/>).
    /// </summary>
    public bool IsTest => Type == SubChatItemType.Test;

    // A script sub-chat that failed or was interrupted; its output is never offered for sending.
    private bool IsFailedScript => (IsFailed || IsInterrupted) && Type == SubChatItemType.Script;

    /// <summary>
    /// True when the sub-chat finished with a sendable output — not running, not a
    /// Review or Test, not a failed script, and it produced Output.
    /// </summary>
    public bool ShowSendToClaude => !IsRunning && !IsReview && !IsTest && !IsFailedScript && HasOutput;

    /// <summary>
    /// Elapsed-time label for the chip — live while running or awaiting a reply,
    /// frozen at the finish duration once terminal.
    /// </summary>
    public string ElapsedText
    {
        get => _elapsedText;
        private set => SetProperty(ref _elapsedText, value);
    }

    /// <summary>
    /// Hover tooltip for <see cref="ElapsedText"/> while waiting on user input.
    /// Non-null when <see cref="NeedsEscalation"/> is on and the sub-chat is not
    /// running — surfaces the wait duration since the escalation flag flipped ON,
    /// distinct from <see cref="StartTime"/> (which is the sub-chat's wall-clock start).
    /// </summary>
    public string? ElapsedTooltip
    {
        get => _elapsedTooltip;
        private set => SetProperty(ref _elapsedTooltip, value);
    }

    public string? Output
    {
        get => _output;
        // Unlike the other setters, this one has no equality check. Every assignment raises all
        // three notifications, including when the value is the same.
        private set { _output = value; OnPropertyChanged(nameof(Output)); OnPropertyChanged(nameof(HasOutput)); OnPropertyChanged(nameof(ShowSendToClaude)); }
    }
    public string? OutputPreview
    {
        get => _outputPreview;
        private set => SetProperty(ref _outputPreview, value);
    }
    /// <summary>
    /// Only null counts as no output, so an empty string still makes HasOutput true.
    /// </summary>
    public bool HasOutput => _output != null;

    public bool IsSent
    {
        get => _isSent;
        set => SetProperty(ref _isSent, value);
    }

    /// <summary>
    /// True while this failed/interrupted sub-chat has an in-flight <c>/investigate</c>
    /// analysis.
    /// </summary>
    public bool IsInvestigating
    {
        get => _isInvestigating;
        set => SetProperty(ref _isInvestigating, value);
    }

    // Discriminator helpers the per-item popup DataTemplate reads to pick the right template.
    public bool IsReview => Type == SubChatItemType.Review;
    public bool IsNotReview => Type != SubChatItemType.Review;

    // Review-only data bound into the popup window. A plain (non-notifying) property.
    public ObservableCollection<MessageViewModel>? ReviewMessages { get; set; }

    // Handoff instructions set by the user when submitting a handoff from the strip.
    public string? HandoffInstructions
    {
        get => _handoffInstructions;
        set => SetProperty(ref _handoffInstructions, value);
    }

    public bool IsNotTerminal => !IsCompleted && !IsFailed && !IsInterrupted;

    // Review sub-chat round progress. Empty for non-review or
    // until the first round is reported.
    public string ReviewRoundText => _reviewRoundText;

    // NUMERIC round identity, parallel to ReviewRoundText.
    public int ReviewRound => _reviewRound;

    /// <summary>
    /// The sub-chat's configured convergence budget. 0 for non-review sub-chats and
    /// for review sub-chats whose loop hasn't reported its budget yet.
    /// </summary>
    public int ReviewMaxRounds => _reviewMaxRounds;

    // Idempotent updater — raises PropertyChanged only on actual change.
    public void SetReviewRound(int round, int max)
    {
        // Any round of 0 or less gives an empty text. For example, (3, 5) gives "Round 3/5", while
        // (0, 5) gives "" but still stores max = 5.
        var newText = round > 0 ? $"Round {round}/{max}" : "";
        // If round, max and text all match, nothing is raised. This makes repeated progress
        // reports cheap.
        if (_reviewRound == round && _reviewMaxRounds == max && _reviewRoundText == newText) return;

        _reviewRound = round;
        _reviewMaxRounds = max;
        _reviewRoundText = newText;
        OnPropertyChanged(nameof(ReviewRound));
        OnPropertyChanged(nameof(ReviewMaxRounds));
        OnPropertyChanged(nameof(ReviewRoundText));
        // TabTitle is formatted from ReviewRound and ReviewMaxRounds, so it must follow any round
        // change.
        OnPropertyChanged(nameof(TabTitle));
    }

    public string Description
    {
        get => _description;
        set
        {
            if (SetProperty(ref _description, value))
            {
                OnPropertyChanged(nameof(HasDescription));
            }
        }
    }

    public bool HasDescription => !string.IsNullOrEmpty(_description);

    public bool IsNavigable
    {
        get => _isNavigable;
        set => SetProperty(ref _isNavigable, value);
    }

    public SubChatSession? ActiveSession
    {
        get => _activeSession;
        set
        {
            // IsSessionBacked latches to true on the first non-null session. Setting ActiveSession
            // back to null does not clear it, so the task checkbox stays hidden for good.
            if (SetProperty(ref _activeSession, value) && value != null && !IsSessionBacked)
            {
                IsSessionBacked = true;
                // IsSessionBacked is an auto-property with a private setter, so its notification
                // has to be raised by hand here.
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

    // True when a session has been attached AND the sub-chat isn't a review loop —
    // review sub-chats never open a session window.
    public bool CanOpenSession => IsSessionBacked && !IsReview;

    // Forward to the underlying session.
    public bool IsSessionActive => _activeSession?.IsActive ?? false;
    public bool IsReviewFixSession => _activeSession?.IsReviewFixSession ?? false;
    /// <summary>
    /// These read through to the current session. With no session attached they give false and 0.
    /// </summary>
    public int SessionMessageCount => _activeSession?.Messages.Count ?? 0;

    // Review sub-chats have no session — their conversation rides along
    // on ReviewMessages, used here as the fallback.
    public IReadOnlyList<IMessage>? SessionOrReviewMessages =>
        _activeSession?.Messages ?? ReviewMessages;

    /// <summary>
    /// Both methods do nothing when no session is attached.
    /// </summary>
    public void SendMessageToSession(string text) =>
        _activeSession?.SendMessage(text);

    public void StopSession() =>
        _activeSession?.Stop();

    public bool IsWindowOpen
    {
        get => _isWindowOpen;
        set => SetProperty(ref _isWindowOpen, value);
    }

    public bool NeedsEscalation
    {
        get => _needsEscalation;
        set
        {
            // The block below runs only when the value actually flips, so repeated assignments of
            // true keep the original raise time.
            if (SetProperty(ref _needsEscalation, value))
            {
                if (value)
                {
                    // Capture the timestamp ONLY when none is held yet, so the
                    // elapsed-wait tooltip isn't reset.
                    if (_escalationRaisedAt == null)
                    {
                        _escalationRaisedAt = DateTime.UtcNow;
                    }
                }
                else
                {
                    // Dropping the timestamp means the next escalation measures its wait from
                    // zero.
                    _escalationRaisedAt = null;
                }

                OnPropertyChanged(nameof(StatusIcon));
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(IsAwaitingReply));
                // TabTitle reflects the escalation state.
                OnPropertyChanged(nameof(TabTitle));
                OnPropertyChanged(nameof(CanSoftStopReview));
                // Pause/resume depend on IsActive, which also covers escalation.
                OnPropertyChanged(nameof(CanPauseReview));
                OnPropertyChanged(nameof(CanResumeReview));
                OnPropertyChanged(nameof(CanForceResumeReview));
                OnPropertyChanged(nameof(CanForceCloseReview));
                // Refreshing here switches the chip between the wait reading and the run or
                // terminal reading at once, instead of at the next UpdateElapsed tick.
                RefreshElapsed();
            }
        }
    }

    public string? EscalationMessage
    {
        get => _escalationMessage;
        set => SetProperty(ref _escalationMessage, value);
    }

    /// <summary>
    /// Clears NeedsEscalation AND EscalationMessage in one call AND drops any
    /// "needs your reply" notice for this sub-chat when an escalation was pending.
    /// </summary>
    public void ClearEscalation()
    {
        // The flag and the message are read before they are cleared below. Reversing this order
        // would mean a pending notice is never dropped.
        if (_needsEscalation)
        {
            SubChatEscalationNotice.DropAnswered(EscalationNotifier, Id, _escalationMessage, "escalation-cleared");
        }

        // Setting NeedsEscalation to false also nulls the raise time and refreshes the elapsed
        // text.
        NeedsEscalation = false;
        EscalationMessage = null;
    }

    /// <summary>
    /// Fires when the user cancels this sub-chat. The subscriber routes the cancel.
    /// </summary>
    public event Action? CancelRequested;
    /// <summary>
    /// Each Request* method raises its event on the caller's thread, and does nothing when no
    /// handler is attached.
    /// </summary>
    public void RequestCancel() => CancelRequested?.Invoke();

    /// <summary>
    /// Fires when the user asks a running Review sub-chat to finish without
    /// cancelling it.
    /// </summary>
    public event Action? SoftStopRequested;
    public void RequestSoftStop() => SoftStopRequested?.Invoke();

    /// <summary>
    /// Fires when the user clicks the pause control on a running
    /// <c>Review</c> sub-chat.
    /// </summary>
    public event Action? PauseRequested;
    public void RequestPause() => PauseRequested?.Invoke();

    /// <summary>
    /// Fires when the user clicks the resume control on a paused <c>Review</c>
    /// sub-chat.
    /// </summary>
    public event Action? ResumeRequested;
    public void RequestResume() => ResumeRequested?.Invoke();

    /// <summary>
    /// Fires when the user clicks the Force Resume button on a
    /// gate-parked <c>Review</c> sub-chat.
    /// </summary>
    public event Action? ForceResumeRequested;
    public void RequestForceResume() => ForceResumeRequested?.Invoke();

    /// <summary>
    /// Fires when the user clicks the Force Close button on a
    /// gate-parked <c>Review</c> sub-chat.
    /// </summary>
    public event Action? ForceCloseRequested;
    public void RequestForceClose() => ForceCloseRequested?.Invoke();

    /// <summary>
    /// Fires when the user clicks one of the round steppers on a
    /// running <c>Review</c> sub-chat, with <c>delta</c> = ±1.
    /// </summary>
    public event Action<int>? ReviewRoundsAdjustRequested;
    public void RequestReviewRoundsAdjust(int delta) => ReviewRoundsAdjustRequested?.Invoke(delta);

    /// <summary>
    /// Fires when the user submits a response to an escalation prompt. Returns false
    /// when nobody is subscribed. SubChatItemViewModel stays decoupled from the
    /// dispatcher concept.
    /// </summary>
    public event Action<string>? EscalationResponseRequested;
    public bool RequestEscalationResponse(string userResponse)
    {
        // The handler is copied to a local, so the null check and the invoke act on the same
        // delegate even if a handler unsubscribes in between.
        var handler = EscalationResponseRequested;
        if (handler == null)
        {
            return false;
        }
        handler.Invoke(userResponse);
        return true;
    }

    public bool IsUserTask => Type == SubChatItemType.UserTask;

    public string TaskDescription
    {
        get => _taskDescription;
        set => SetProperty(ref _taskDescription, value);
    }

    // Auto-completes on a false→true transition unless already completed or
    // session-backed.
    public bool IsTaskDone
    {
        get => _isTaskDone;
        set
        {
            // The task auto-completes only on a false→true change, only if it is not already
            // Completed, and only if it is not session-backed. Unchecking the box does not reopen
            // a completed task.
            if (SetProperty(ref _isTaskDone, value) && value && Status != QuaraLia.Core.Models.SubChatItemStatus.Completed && !IsSessionBacked)
            {
                Complete("Done");
            }
        }
    }

    public string? Role
    {
        get => _role;
        set => SetProperty(ref _role, value);
    }

    // Parent-chat identity. Both raise the same downstream property
    // notifications so the Sub-chats panel section rebuilds when either updates.
    public string? ParentChatId
    {
        get => _parentChatId;
        set
        {
            if (SetProperty(ref _parentChatId, value))
            {
                // Both ids feed ParentChatKey and ParentChatDisplay, so either change has to raise
                // both.
                RaiseParentChatChanged();
            }
        }
    }

    public string? CreatedByChatId
    {
        get => _createdByChatId;
        set
        {
            if (SetProperty(ref _createdByChatId, value))
            {
                RaiseParentChatChanged();
            }
        }
    }

    private void RaiseParentChatChanged()
    {
        // Central grouping signal.
        OnPropertyChanged(nameof(ParentChatKey));
        // ParentChatDisplay falls back to ParentChatKey, so a key
        // transition also has to invalidate it explicitly.
        OnPropertyChanged(nameof(ParentChatDisplay));
    }

    /// <summary>
    /// Collapsed parent-chat key: <c>ParentChatId</c>, else
    /// <c>CreatedByChatId</c>, else <c>""</c> (blank ids count as missing). The set of
    /// distinct keys defines the panel's grouping; see
    /// <see cref="SubChatPanelReducer.BuildSections"/>. The empty string
    /// is a legal key — items with neither id populated group together.
    /// </summary>
    public string ParentChatKey =>
        string.IsNullOrWhiteSpace(ParentChatId)
            ? (string.IsNullOrWhiteSpace(CreatedByChatId) ? "" : CreatedByChatId!)
            : ParentChatId!;

    /// <summary>
    /// The user's project for this sub-chat — read directly off
    /// <see cref="ProjectName"/>. Blank project names map to <c>"(no project)"</c>.
    /// </summary>
    public string ProjectGroupKey =>
        string.IsNullOrWhiteSpace(ProjectName) ? "(no project)" : ProjectName;

    // Captured title of the parent chat; wins over the id prefix in
    // ParentChatDisplay.
    public string? ParentChatTitle
    {
        get => _parentChatTitle;
        set
        {
            if (SetProperty(ref _parentChatTitle, value))
            {
                OnPropertyChanged(nameof(ParentChatDisplay));
            }
        }
    }

    /// <summary>
    /// "Display the parent chat in the sub-chat header":
    /// <para>
    /// 1. <c>ParentChatTitle</c> when populated;
    /// 2. else <c>"Chat " + ParentChatKey[..min(8, len)]</c> when <c>ParentChatKey</c>
    ///    is non-empty;
    /// 3. else <c>"(no parent chat)"</c>.
    /// </para>
    /// </summary>
    public string ParentChatDisplay
    {
        get
        {
            // A whitespace-only title is treated as absent, and the key-based fallback is used
            // instead.
            if (!string.IsNullOrWhiteSpace(_parentChatTitle))
            {
                return _parentChatTitle;
            }

            var key = ParentChatKey;
            // For example, key "abcdef123456" gives "Chat abcdef12", and key "ab" gives "Chat ab".
            // A blank key gives "(no parent chat)".
            return key.Length > 0
                ? "Chat " + key[..Math.Min(8, key.Length)]
                : "(no parent chat)";
        }
    }

    // Descriptor strings — set after creating the sub-VM so the popup DataTemplate
    // can bind directly.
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
    /// This is the public entry point for a periodic tick, because RefreshElapsed itself is
    /// private.
    /// </summary>
    public void UpdateElapsed() => RefreshElapsed();

    /// <summary>
    /// Picks the elapsed-text shape based on lifecycle state. Running keeps the live
    /// wall-clock count; a sub-chat awaiting a reply shows the live wait; a sub-chat
    /// with a captured terminal state shows its FINISH duration ("Done in 2m 14s" /
    /// "Failed after 1m 3s" / "Interrupted after 38s"). Complete / Fail /
    /// Interrupt record the snapshot via <see cref="SetTerminalStatus"/>.
    /// </summary>
    private void RefreshElapsed()
    {
        // Running is checked before escalation. A running sub-chat that is also escalating
        // therefore shows its run time, and the wait tooltip is cleared.
        if (IsRunning)
        {
            ElapsedText = FormatElapsed(DateTime.UtcNow - StartTime);
            ElapsedTooltip = null;
            return;
        }

        // While awaiting a reply, show the live wait duration since the escalation
        // was raised, and surface it in the tooltip too.
        if (NeedsEscalation && _escalationRaisedAt is { } raisedAt)
        {
            // The wait is measured from the moment NeedsEscalation last turned on, not from
            // StartTime.
            var wait = DateTime.UtcNow - raisedAt;
            var waitText = FormatElapsed(wait);
            ElapsedText = waitText;
            ElapsedTooltip = "Waiting for your reply for " + waitText;
            return;
        }

        // When the sub-chat is neither running nor escalating and has no terminal snapshot,
        // ElapsedText keeps its last value and only the tooltip is cleared.
        ElapsedTooltip = null;
        if (_terminalElapsedText != null)
        {
            ElapsedText = _terminalElapsedText;
        }
    }

    // Captures the final elapsed snapshot at the moment of completion. After this
    // the chip's reading stops advancing.
    public void Complete(string output) =>
        SetTerminalStatus(QuaraLia.Core.Models.SubChatItemStatus.Completed, "Done in", output);

    public void Fail(string output) =>
        SetTerminalStatus(QuaraLia.Core.Models.SubChatItemStatus.Failed, "Failed after", output);

    public void Interrupt(string output) =>
        SetTerminalStatus(QuaraLia.Core.Models.SubChatItemStatus.Interrupted, "Interrupted after", output);

    // Single funnel so the EndTime/Output/gate-park + terminal-elapsed-snapshot bookkeeping
    // stays consistent across the three terminal paths.
    private void SetTerminalStatus(QuaraLia.Core.Models.SubChatItemStatus status, string verb, string output)
    {
        // A single timestamp feeds both EndTime and the elapsed snapshot, so the two always agree.
        var end = DateTime.UtcNow;
        EndTime = end;
        // Output is set before Status. Notifications raised by the Status change, such as
        // ShowSendToClaude, then see the new output.
        Output = output;
        // A 250-character output becomes its first 200 characters plus "..." (203 in total).
        // Output of 200 characters or fewer is kept whole, and null stays null.
        OutputPreview = output?.Length > 200 ? output[..200] + "..." : output;
        IsReviewGateParked = false;
        // A later terminal call overwrites the status, EndTime, Output and snapshot. Nothing here
        // keeps the first result.
        Status = status;
        var elapsed = end - StartTime;
        // For example, "Done in" with 134 seconds gives "Done in 2m 14s".
        _terminalElapsedText = $"{verb} {FormatElapsed(elapsed)}";
        ElapsedText = _terminalElapsedText;
        // A terminal status can arrive while NeedsEscalation is still on; the wait
        // reading then takes over again.
        if (NeedsEscalation)
        {
            // The wait reading replaces the snapshot only while the escalation is still on. The
            // snapshot reappears once ClearEscalation refreshes.
            RefreshElapsed();
        }
    }

    private static string FormatElapsed(TimeSpan ts)
    {
        // TotalHours is used, so 26 hours 2 minutes reads "26h 2m", and seconds are dropped above
        // one hour. Below that, 75 s gives "1m 15s" and 38.9 s gives "38s", since the casts
        // truncate.
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
        return $"{(int)ts.TotalSeconds}s";
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// Dashboard page model. Snapshots are built off the UI thread and published on it. Refreshes come
/// from backlog events (debounced), from a 30 s timer with backoff, and on demand. Dispose unhooks
/// the backlog events and stops both timers.
/// </summary>
public sealed class SecretaryDashboardViewModel : ViewModelBase, IDisposable
{
    private readonly BacklogService _backlog;
    private readonly ProjectTodoReader _todos;
    private readonly ProjectRegistryService _registry;
    private readonly Func<string, bool> _chatExists;
    private readonly Func<string, bool>? _openChatById;
    private readonly Action<string, string, string>? _askInChat;
    private readonly IUiDispatcher? _ui;
    private readonly Func<bool>? _isOnScreen;
    private readonly DispatcherTimer _debounce;
    private readonly DispatcherTimer _autoRefresh;
    private readonly Action _onBacklogChanged;
    private bool _disposed;

    // Freshness bookkeeping. Successful builds and failed attempts get separate
    // clocks: a failure must not advance freshness or the banner/auto-refresh
    // backoff would clear without a successful build.
    private DateTime? _builtAtUtc;
    private DateTime? _lastFailedBuildUtc;

    // Only the latest RefreshAsync may publish its result and clear the busy
    // flag — a slower earlier refresh must not overwrite a newer one. Both
    // steps run on the UI thread, so plain int/bool reads are safe.
    private int _refreshGen;
    private bool _isRefreshing;

    public SecretaryDashboardViewModel(BacklogService backlog,
                                       ProjectTodoReader todos,
                                       ProjectRegistryService registry,
                                       Func<string, bool>? sessionExists,
                                       Func<string, bool>? historyExists,
                                       IUiDispatcher? uiDispatcher,
                                       // Clickable task title (doc 06): navigates to and
                                       // opens the originating chat by its Chat.Id. Null →
                                       // the title stays plain text.
                                       Func<string, bool>? openChatById = null,
                                       // "Ask about this task": sends the user's question
                                       // as a fresh user message to the originating chat
                                       // (doc 06 task plan step 8).
                                       Action<string, string, string>? askInChat = null,
                                       // The auto-refresh tick must not run while the
                                       // Secretary page is off the visible stack, otherwise
                                       // it repeatedly re-enumerates every registered
                                       // project's tasks off-thread and re-renders the view
                                       // while the user is on a regular project page.
                                       // Null method (or one returning true) → always
                                       // ticks, preserving the old behaviour for callers
                                       // that do not track screen visibility.
                                       Func<bool>? isOnScreen = null)
    {
        _backlog = backlog;
        _todos = todos;
        _registry = registry;
        // Per-call existence check: a chat survives as an active session OR a
        // closed history entry — never a batch snapshot, so a chat closed after
        // the last build is still classified Closed (and openable) immediately.
        _chatExists = id => sessionExists(id) || historyExists(id);
        _openChatById = openChatById;
        _askInChat = askInChat;
        _ui = uiDispatcher;
        _isOnScreen = isOnScreen;

        // The manual button is gated on the busy flag through CanManualRefresh.
        RefreshCommand = new RelayCommand(
            _ => _ = RefreshAsync(),
            _ => SecretaryDashboardActions.CanManualRefresh(IsRefreshing));

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += (_, _) =>
        {
            // Stopped first so the debounce fires once per restart rather than every 250 ms.
            _debounce.Stop();
            _ = RefreshAsync();
        };
        _autoRefresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _autoRefresh.Tick += (_, _) => AutoRefreshTick();
        // Runs from construction until Dispose, whether or not the page is visible; visibility is
        // checked per tick.
        _autoRefresh.Start();

        // BacklogService raises OnChanged / OnExternalChange on a background
        // thread (SyncActivityStates in read-only mode, or filesystem changes),
        // so marshal the refresh start onto the UI thread.
        _onBacklogChanged = ScheduleRefresh;
        _backlog.OnChanged += _onBacklogChanged;
        _backlog.OnExternalChange += _onBacklogChanged;
    }

    // Push button that forces an immediate refresh (doc 06 task plan step 10).
    public RelayCommand RefreshCommand { get; }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set
        {
            // RefreshCommand's can-execute reads IsRefreshing, so every change must make WPF
            // re-query it.
            if (SetProperty(ref _isRefreshing, value))
                RefreshCommand.RaiseCanExecuteChanged();
        }
    }

    // Freshness banner (doc 06 step 9): the "as of" stamp, and the
    // stale-snapshot banner when a scheduled refresh missed a beat. Computed on
    // read so the stamp stays current without a per-second clock.
    public string LastUpdatedText
        => _builtAtUtc is { } built
            ? built.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            : "";

    /// <summary>
    /// Stays false until the first successful build, so failures before any data was shown never
    /// raise the stale banner.
    /// </summary>
    public bool IsSnapshotStale
        => _builtAtUtc is { } built && SecretaryDashboardActions.IsSnapshotStale(built, DateTime.UtcNow);

    private bool _hasProjects;
    public bool HasProjects
    {
        get => _hasProjects;
        private set => SetProperty(ref _hasProjects, value);
    }

    public ObservableCollection<DashboardProjectRowViewModel> Projects { get; } = new();

    // Doc 06 step 10 auto-refresh: picks up activity-state transitions that only
    // run in read-only mode, where BacklogLoadAsync skips SyncActivityStates and
    // raises no OnChanged.
    //
    // Backoff: a FAILED build does not advance freshness, so a sustained fault
    // (e.g. a locked file) keeps the stale banner visible and the next
    // auto-refresh waits until the current backoff window elapses instead of
    // hammering every 30 seconds.
    //
    // Screen visibility: the timer keeps running — the banner freshness clock
    // must stay accurate even off-screen — but a tick is a no-op while the
    // secretary page is not the one on screen, so a project page open in
    // another tab does not trigger background scans of every registered
    // project's tasks.
    internal void AutoRefreshTick()
    {
        if (_disposed) return;
        // Raised on every tick because IsSnapshotStale is computed on read; this is what lets the
        // banner appear without a new build.
        OnPropertyChanged(nameof(IsSnapshotStale));
        if (SecretaryDashboardActions.ShouldAutoRefresh(IsOnScreenNow(), IsRefreshing, DueClockUtc, DateTime.UtcNow))
            _ = RefreshAsync();
    }

    private DateTime? DueClockUtc
    {
        get
        {
            // With no successful build yet, only the failure clock counts, or null when nothing
            // has been attempted.
            if (_builtAtUtc is not { } built)
                return _lastFailedBuildUtc;
            // Backoff is measured from whichever attempt came last. Example: built at 10:00:00 and
            // failed at 10:00:45 gives a due clock of 10:00:45. A later success at 10:01:15 moves
            // it to that build time.
            return _lastFailedBuildUtc is { } failed && failed > built ? failed : built;
        }
    }

    private bool IsOnScreenNow()
    {
        var probe = _isOnScreen;
        if (probe == null) return true;
        // A throwing visibility probe counts as on screen, so a faulty probe cannot silence
        // auto-refresh.
        try { return probe(); }
        catch { return true; }
    }

    private void ScheduleRefresh()
    {
        if (_disposed) return;
        // While the page is off screen, background data changes must not
        // restart the debounce; the next auto-refresh tick picks the state up.
        if (!IsOnScreenNow())
            return;
        var dispatcher = _ui;
        if (dispatcher != null && dispatcher.IsAvailable)
        {
            if (dispatcher.CheckAccess())
                Restart();
            else
                dispatcher.Post(Restart);
            return;
        }
        // No dispatcher wired: DispatcherTimer is single-thread affinity, so only
        // restart when already on its dispatcher; otherwise the auto-refresh tick
        // picks the change up.
        if (_debounce.Dispatcher.CheckAccess())
            Restart();

        void Restart()
        {
            // A posted Restart can run after Dispose, so the flag is re-checked before touching
            // the timer.
            if (_disposed) return;
            // Stop then Start restarts the 250 ms window, so a burst of change events yields one
            // refresh 250 ms after the last event.
            _debounce.Stop();
            _debounce.Start();
        }
    }

    public async Task RefreshAsync()
    {
        if (_disposed) return;
        // Each call takes a new generation before any await. Only the call whose number still
        // matches _refreshGen may render, record a failure or clear IsRefreshing. Example: refresh
        // 1 starts, refresh 2 starts, then 1 finishes last; 1 sees gen 1 ≠ 2 and drops its
        // snapshot.
        var gen = ++_refreshGen;
        ApplyOnUi(() => IsRefreshing = true);
        try
        {
            DashboardSnapshot snapshot;
            try
            {
                snapshot = await Task.Run(
                    () => SecretaryDashboardAggregator.Build(_backlog, _todos, _registry, _chatExists));
                // Checked after the await because Dispose or a newer refresh may have happened
                // while Build ran on the pool. Returning here still runs the finally, which clears
                // the busy flag only for the latest generation.
                if (_disposed || gen != _refreshGen) return;
                ApplyOnUi(() => Render(snapshot));
            }
            catch (Exception ex)
            {
                // A fault must not clear data on screen — but it must not advance
                // freshness either: record the failed attempt on its own clock
                // so the banner/auto-refresh backoff keeps the state visible.
                CoreDiagnostics.Log("DASHBOARD_REFRESH_ERROR", ex.ToString());
                // The failure stamp is written on the UI thread and only by the latest generation,
                // so an older failing refresh cannot push back the backoff of a newer one.
                ApplyOnUi(() =>
                {
                    if (gen == _refreshGen)
                        _lastFailedBuildUtc = DateTime.UtcNow;
                });
                return;
            }
        }
        finally
        {
            ApplyOnUi(() =>
            {
                if (gen == _refreshGen)
                    IsRefreshing = false;
            });
        }
    }

    internal void Render(DashboardSnapshot snapshot)
    {
        Projects.Clear();
        foreach (var row in snapshot.Projects)
            Projects.Add(new DashboardProjectRowViewModel(
                row, _openChatById, _askInChat, _todos.Toggle, _todos.Delete, snapshot.BuiltAtUtc));
        HasProjects = Projects.Count > 0;
        // Set only on a successful render; failed builds touch _lastFailedBuildUtc instead.
        _builtAtUtc = snapshot.BuiltAtUtc;
        OnPropertyChanged(nameof(LastUpdatedText));
        OnPropertyChanged(nameof(IsSnapshotStale));
    }

    private void ApplyOnUi(Action action)
    {
        var dispatcher = _ui;
        // Runs inline when there is no usable dispatcher or the caller is already on the UI
        // thread. Only an off-thread caller with a live dispatcher gets a Post.
        if (dispatcher != null && dispatcher.IsAvailable && !dispatcher.CheckAccess())
            dispatcher.Post(action);
        else
            action();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so timer ticks, posted restarts and in-flight refreshes that check the flag
        // stop doing work.
        _disposed = true;
        // The same delegate instance that was subscribed, so the removal matches.
        _backlog.OnChanged -= _onBacklogChanged;
        _backlog.OnExternalChange -= _onBacklogChanged;
        _debounce.Stop();
        _autoRefresh.Stop();
    }
}

// One project section in the dashboard: the capped activity lines plus each
// section's total for the header ("Stuck (5)"), the tasks awaiting the user
// and the project's open todos.
public sealed class DashboardProjectRowViewModel : ViewModelBase
{
    private readonly Func<TodoItem, bool>? _completeTodo;
    private readonly Func<TodoItem, bool>? _dismissTodo;

    // The project's todo tally, backed by a CountFigure so an UNKNOWN tally is
    // not treated as a definite 0.
    private readonly CountFigure _todoCount;

    public DashboardProjectRowViewModel(DashboardProjectRow row,
                                        Func<string, bool>? openChatById = null,
                                        Action<string, string, string>? askInChat = null,
                                        Func<TodoItem, bool>? completeTodo = null,
                                        Func<TodoItem, bool>? dismissTodo = null,
                                        DateTime? nowUtc = null)
    {
        DisplayName = row.DisplayName;

        var whatIsHappening = row.WhatIsHappening;
        NowLines = whatIsHappening.Now.Select(l => new DashboardActivityLineViewModel(l, openChatById)).ToList();
        (NowText, NowMoreText) = FormatNow(whatIsHappening);
        QueuedLines = whatIsHappening.Queued.Select(l => new DashboardActivityLineViewModel(l, openChatById)).ToList();
        QueuedLabel = "Queued (" + FormatCount(whatIsHappening.QueuedTotal) + ")";
        // A section is hidden only for a known zero; an unknown total still shows its header.
        HasQueued = SectionRenders(whatIsHappening.QueuedTotal);
        ClosedLines = whatIsHappening.Closed.Select(l => new DashboardActivityLineViewModel(l, openChatById)).ToList();
        ClosedLabel = "Closed in the last 24 hours (" + FormatCount(whatIsHappening.ClosedTotal) + ")";
        HasClosed = SectionRenders(whatIsHappening.ClosedTotal);
        StuckLines = whatIsHappening.Stuck.Select(l => new DashboardActivityLineViewModel(l, openChatById)).ToList();
        StuckLabel = "Stuck (" + FormatCount(whatIsHappening.StuckTotal) + ")";
        HasStuck = SectionRenders(whatIsHappening.StuckTotal);

        _todoCount = row.OpenTodoCount;

        _completeTodo = completeTodo;
        _dismissTodo = dismissTodo;

        AwaitingUser = row.AwaitingTasks.Select(t => new DashboardTaskRowViewModel(t, openChatById, askInChat)).ToList();
        // Falls back to the current time when no build time is passed.
        var now = nowUtc ?? DateTime.UtcNow;
        Todos = new ObservableCollection<DashboardTodoRowViewModel>(
            row.OpenTodos.Select(t => new DashboardTodoRowViewModel(
                t, openChatById, CompleteTodo, DismissTodo, now)));
    }

    public string DisplayName { get; }

    // "What is happening" — Now / Queued / Closed in the last 24h / Stuck
    // (doc 06, dashboard frame rework). Each section renders its header plus
    // its capped lines, with the section total in the header.
    public string NowHeader => "What is happening";

    public string NowText { get; }
    public bool HasNowText => !string.IsNullOrEmpty(NowText);
    public IReadOnlyList<DashboardActivityLineViewModel> NowLines { get; }
    public string NowMoreText { get; }
    public bool HasNowMore => !string.IsNullOrEmpty(NowMoreText);

    public string QueuedLabel { get; }
    public bool HasQueued { get; }
    public IReadOnlyList<DashboardActivityLineViewModel> QueuedLines { get; }

    public string ClosedLabel { get; }
    public bool HasClosed { get; }
    public IReadOnlyList<DashboardActivityLineViewModel> ClosedLines { get; }

    public string StuckLabel { get; }
    public bool HasStuck { get; }
    public IReadOnlyList<DashboardActivityLineViewModel> StuckLines { get; }

    public IReadOnlyList<DashboardTaskRowViewModel> AwaitingUser { get; }

    /// <summary>
    /// Observable because RemoveTodo removes rows in place; the other lists are fixed for the row's
    /// lifetime.
    /// </summary>
    public ObservableCollection<DashboardTodoRowViewModel> Todos { get; }

    public bool HasAwaiting => AwaitingUser.Count > 0;
    public bool HasTodos => Todos.Count > 0;

    // Complete / dismiss (doc 06 task plan step 7): the row is removed only on
    // a confirmed result — the next refresh reconciles either way.
    public bool CompleteTodo(DashboardTodoRowViewModel row) => RemoveTodo(row, _completeTodo);
    public bool DismissTodo(DashboardTodoRowViewModel row) => RemoveTodo(row, _dismissTodo);

    private bool RemoveTodo(DashboardTodoRowViewModel row, Func<TodoItem, bool>? remove)
    {
        if (row == null)
            return false;
        if (remove == null)
        {
            row.ReportActionFailed("Todo actions are not available.");
            return false;
        }
        var item = new TodoItem { Id = row.Id, TabId = row.TabId };
        if (!remove(item))
        {
            row.ReportActionFailed("Could not confirm the removal — re-checking on the next refresh.");
            return false;
        }
        // Removed only after the callback confirms. On false the row stays and shows a status
        // message.
        Todos.Remove(row);
        OnPropertyChanged(nameof(HasTodos));
        OnPropertyChanged("HasNothing");
        OnPropertyChanged("TodoCountText");
        return true;
    }

    /// <summary>
    /// An unknown total prints as "unknown", giving headers such as "Stuck (unknown)".
    /// </summary>
    private static string FormatCount(CountFigure figure)
        => figure.IsKnown
            ? figure.Value.ToString(CultureInfo.InvariantCulture)
            : "unknown";

    // A section with an unknown total still renders its header with
    // "(unknown)" — the producer telling the UI "I could not tell" must not
    // be coerced into a definite "(0)" label.
    private static bool SectionRenders(CountFigure total) => !total.IsKnown || total.Value > 0;

    // "N more" suffix shown after the capped lines: nothing when the Now
    // total is unknown (an unknown total implies no shown/total overflow the
    // UI can compute either) or nothing is hidden.
    private static (string Now, string More) FormatNow(DashboardWhatIsHappening whatIsHappening)
    {
        if (!whatIsHappening.NowTotal.IsKnown)
            return ("unknown", "");
        // A known zero shows "Idle". A known positive total leaves NowText empty, so only the
        // lines render.
        if (whatIsHappening.NowTotal.Value == 0)
            return ("Idle", "");
        // Example: NowTotal 5 with 3 capped lines gives "and 2 more". When the list holds as many
        // lines as the total, or more, there is no suffix.
        var overflow = whatIsHappening.NowTotal.Value - whatIsHappening.Now.Count;
        return ("", overflow > 0 ? $"and {overflow} more" : "");
    }
}

// One "What is happening" line (doc 06 display model): just the prefix-free
// display text, UNLESS the line's ORIGIN chat can be opened — then the text
// is the click affordance. A line whose origin chat cannot be opened stays
// plain with the reason shown as hint text instead of disabling the control.
public sealed class DashboardActivityLineViewModel : ViewModelBase
{
    private readonly string _chatId;
    private readonly OriginChatState _originChat;
    private readonly Func<string, bool>? _openChatById;

    public DashboardActivityLineViewModel(DashboardActivityLine line, Func<string, bool>? openChatById = null)
    {
        DisplayText = FormatDisplayText(line);
        _chatId = line.CreatedByChatId;
        _originChat = line.OriginChat;
        _openChatById = openChatById;
        // Always executable. A click on a line that cannot be opened returns the reason as a
        // status message instead of opening anything.
        OpenTaskChatCommand = new RelayCommand(_ => OpenTaskChat());
    }

    public string DisplayText { get; }

    // True only when a click can actually open a known chat (openable origin
    // chat + an available resolver).
    public bool IsClickable
        => _originChat == OriginChatState.Resolvable && _openChatById != null;

    // Why a line is not navigable, visible instead of a disabled control with
    // no reason.
    public string NoChatHint => SecretaryDashboardActions.MissingChatMessage(_originChat);

    /// <summary>
    /// Hidden while the line is clickable, and when MissingChatMessage gives nothing for the state.
    /// </summary>
    public bool HasNoChatHint => !IsClickable && !string.IsNullOrEmpty(NoChatHint);

    public RelayCommand OpenTaskChatCommand { get; }

    private string? _statusMessage;
    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    private void OpenTaskChat()
    {
        StatusMessage = DashboardChatLink.OpenOriginChat(_originChat, _chatId, _openChatById);
    }

    private static string FormatDisplayText(DashboardActivityLine line)
    {
        var title = string.IsNullOrWhiteSpace(line.Title) ? "(untitled task)" : line.Title;
        // Phase name for Now lines; cancelled next; otherwise the stuck reason
        // for the Stuck section (a Stuck task is not necessarily a
        // failed/paused planning task).
        if (!string.IsNullOrWhiteSpace(line.PhaseName))
            return title + " — " + line.PhaseName;
        if (line.IsCancelled)
            return title + " (cancelled)";
        // Only a reason with a label is appended; an unlabelled reason leaves the bare title.
        if (line.StuckReason is { } reason)
        {
            var reasonText = FormatStuckReason(reason);
            if (reasonText.Length > 0)
                return title + " — " + reasonText;
        }
        return title;
    }

    private static string FormatStuckReason(DashboardStuckReason reason)
        => reason switch
        {
            DashboardStuckReason.Paused => "paused",
            DashboardStuckReason.PlanningFailed => "planning failed",
            DashboardStuckReason.BlockedByDependency => "blocked by dependency",
            _ => ""
        };
}

// Shared open-by-id helper for the rows whose click target is the ORIGIN
// chat. Null on success, otherwise the status message to show.
internal static class DashboardChatLink
{
    // When the origin chat is not openable the row says WHY (closed /
    // unavailable) instead of going silently plain.
    public static string? OpenOriginChat(OriginChatState originChat, string? chatId, Func<string, bool>? openChatById)
    {
        var missing = SecretaryDashboardActions.MissingChatMessage(originChat);
        if (missing != null)
            return missing;
        // Checked after the state message, so a closed or unavailable chat reports that state even
        // when the id is empty. An empty id on an otherwise openable row is reported with the
        // NeverRecorded-state message.
        if (string.IsNullOrEmpty(chatId))
            return SecretaryDashboardActions.MissingChatMessage(OriginChatState.NeverRecorded)!;
        if (openChatById == null)
            return "Chat navigation is not available.";
        // Null clears any earlier status message after a successful open.
        return openChatById(chatId)
            ? null
            : "Could not open the originating chat — open its project tab first.";
    }
}

// One awaiting-user row (doc 06 task plan step 8): why the work is stuck,
// the planner's recorded question when there is one (Planning-question
// rows), a click-to-chat title, and "Ask about this task" — the user's
// question is sent as a fresh user message to the originating chat via
// askInChat. Newest-first ordering comes from the model itself.
public sealed class DashboardTaskRowViewModel : ViewModelBase
{
    private readonly string _chatId;
    private readonly string? _projectPath;
    private readonly OriginChatState _originChat;
    private readonly Func<string, bool>? _openChatById;
    private readonly Action<string, string, string>? _askInChat;

    public DashboardTaskRowViewModel(DashboardTaskRow row,
                                     Func<string, bool>? openChatById = null,
                                     Action<string, string, string>? askInChat = null)
    {
        Title = string.IsNullOrWhiteSpace(row.Title) ? "(untitled task)" : row.Title;
        ReasonText = FormatReason(row.AwaitingReason);
        PlannerQuestion = row.PlannerQuestion;
        _chatId = row.CreatedByChatId;
        _projectPath = row.ProjectPath;
        _originChat = row.OriginChat;
        _openChatById = openChatById;
        _askInChat = askInChat;
        OpenTaskChatCommand = new RelayCommand(_ => OpenTaskChat());
        AskAboutTaskCommand = new RelayCommand(
            _ => BeginAsk(),
            _ => CanAsk);
        SubmitQuestionCommand = new RelayCommand(
            _ => SubmitQuestion(),
            _ => IsComposing && !string.IsNullOrWhiteSpace(QuestionDraft));
        CancelQuestionCommand = new RelayCommand(_ => CancelAsk());
    }

    public string Title { get; }
    public string ReasonText { get; }                 // why the work is stuck
    public string? PlannerQuestion { get; }           // verbatim, Planning-question rows only
    public bool HasPlannerQuestion => !string.IsNullOrWhiteSpace(PlannerQuestion);

    // Sending a follow-up question needs the originating chat to still be
    // open; keep the buttons visible but disabled when it is not available.
    public bool CanAsk => SecretaryDashboardActions.CanAskAbout(_originChat);

    // Why the row's title/ask are not available, visible instead of silently
    // disabled.
    public string NoChatHint => SecretaryDashboardActions.MissingChatMessage(_originChat);

    /// <summary>
    /// Keyed on CanAsk rather than on click-through, so the hint shows whenever asking is disabled.
    /// </summary>
    public bool HasNoChatHint => !CanAsk && !string.IsNullOrEmpty(NoChatHint);

    public RelayCommand OpenTaskChatCommand { get; }
    public RelayCommand AskAboutTaskCommand { get; }
    public RelayCommand SubmitQuestionCommand { get; }
    public RelayCommand CancelQuestionCommand { get; }

    private string? _statusMessage;
    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    private bool _isComposing;
    public bool IsComposing
    {
        get => _isComposing;
        private set => SetProperty(ref _isComposing, value);
    }

    private string _questionDraft = "";
    public string QuestionDraft
    {
        get => _questionDraft;
        set
        {
            if (SetProperty(ref _questionDraft, value))
                SubmitQuestionCommand.RaiseCanExecuteChanged();
        }
    }

    private void OpenTaskChat()
    {
        StatusMessage = DashboardChatLink.OpenOriginChat(_originChat, _chatId, _openChatById);
    }

    private void BeginAsk()
    {
        // The command's can-execute already checks CanAsk; this guards direct calls.
        if (!CanAsk)
            return;
        // Clears the result of an earlier open or send before a new question is composed.
        StatusMessage = null;
        IsComposing = true;
    }

    private void CancelAsk()
    {
        IsComposing = false;
        QuestionDraft = "";
    }

    private void SubmitQuestion()
    {
        // The trimmed text is what gets sent. A whitespace-only draft is ignored and the composer
        // stays open.
        var question = QuestionDraft?.Trim();
        if (string.IsNullOrEmpty(question))
            return;
        if (!CanAsk || string.IsNullOrEmpty(_chatId))
        {
            // Name the real reason (closed or unavailable) rather than a
            // generic "no longer available".
            StatusMessage = SecretaryDashboardActions.MissingChatMessage(_originChat)
                ?? "The originating chat is no longer available";
            IsComposing = false;
            QuestionDraft = "";
            return;
        }
        // Unlike the unavailable-chat case, the draft and composer are kept so nothing typed is
        // lost.
        if (_askInChat == null)
        {
            StatusMessage = "Asking in chat is not available.";
            return;
        }
        // Sent as a new user message to the originating chat, with the
        // project path when one is known.
        _askInChat(_chatId, question, string.IsNullOrEmpty(_projectPath) ? null : _projectPath);
        IsComposing = false;
        QuestionDraft = "";
        StatusMessage = "Question sent to the chat.";
    }

    private static string FormatReason(AwaitingUserReason? reason)
        => reason switch
        {
            AwaitingUserReason.PlanningQuestion => "Planning question",
            AwaitingUserReason.DevQuestion => "Developer question",
            AwaitingUserReason.StuckProposal => "Stuck proposal",
            _ => "Awaiting input"
        };
}

// One needs-human todo row (doc 06): the link opens the todo's ORIGIN chat
// when it can be opened; Done and Not mine hand the row to the owning project
// section, which completes or dismisses it.
public sealed class DashboardTodoRowViewModel : ViewModelBase
{
    private readonly string _chatId;
    private readonly OriginChatState _originChat;
    private readonly Func<string, bool>? _openChatById;
    private readonly Func<DashboardTodoRowViewModel, bool>? _onDone;
    private readonly Func<DashboardTodoRowViewModel, bool>? _onNotMine;

    public DashboardTodoRowViewModel(DashboardTodoRow row,
                                     Func<string, bool>? openChatById = null,
                                     Func<DashboardTodoRowViewModel, bool>? onDone = null,
                                     Func<DashboardTodoRowViewModel, bool>? onNotMine = null,
                                     DateTime? nowUtc = null)
    {
        Text = row.Text;
        Id = row.Id;
        TabId = row.TabId;
        var now = nowUtc ?? DateTime.UtcNow;
        AgeText = SecretaryDashboardActions.FormatAge(row.CreatedAtUtc, now);
        IsStale = SecretaryDashboardActions.IsStale(row.CreatedAtUtc, now);
        _chatId = row.ChatId;
        _originChat = row.OriginChat;
        _openChatById = openChatById;
        _onDone = onDone;
        _onNotMine = onNotMine;
        OpenChatCommand = new RelayCommand(_ => OpenChat());
        // The row does not remove itself. The owning section decides and reports failure back
        // through ReportActionFailed. With no callback the click does nothing.
        DoneCommand = new RelayCommand(_ => _onDone?.Invoke(this));
        NotMineCommand = new RelayCommand(_ => _onNotMine?.Invoke(this));
        ToggleExpandCommand = new RelayCommand(_ => IsExpanded = !IsExpanded);
    }

    public string Text { get; }
    public Guid Id { get; }
    public string TabId { get; }
    public string AgeText { get; }
    public bool IsStale { get; }

    // True only when a click can actually open a known chat (OpenableInChat +
    // an available resolver).
    public bool IsClickable
        => _originChat == OriginChatState.Resolvable && _openChatById != null;

    // Why the row's click-through is unavailable, visible instead of a
    // silently disabled control.
    public string NoChatHint => SecretaryDashboardActions.MissingChatMessage(_originChat);

    public bool HasNoChatHint => !IsClickable && !string.IsNullOrEmpty(NoChatHint);

    public RelayCommand OpenChatCommand { get; }
    public RelayCommand DoneCommand { get; }
    public RelayCommand NotMineCommand { get; }
    public RelayCommand ToggleExpandCommand { get; }

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        private set => SetProperty(ref _isExpanded, value);
    }

    private string? _statusMessage;
    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    internal void ReportActionFailed(string message) => StatusMessage = message;

    private void OpenChat()
    {
        StatusMessage = DashboardChatLink.OpenOriginChat(_originChat, _chatId, _openChatById);
    }
}

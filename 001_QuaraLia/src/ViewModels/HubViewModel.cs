/*
 * Turns an orchestration hub's state and a usage service's snapshot into bindable text, flags and
 * commands for a hub panel, plus a list of per-item view models. The constructor points each
 * command at the matching hub call, subscribes to the hub's change event and two usage events, and
 * fills everything once. Hub changes post a full refresh (state, limits, items) through the UI
 * dispatcher, while usage events post only the limits refresh. Dispose unsubscribes once, and a
 * shared flag turns events that arrive afterwards into no-ops. Each item view model calls back
 * into its owner to cancel, and the owner asks for confirmation first only for in-progress team
 * tasks.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

public sealed class HubViewModel : ViewModelBase, IDisposable
{
    private readonly IOrchestrationHub _hub;
    private readonly UsageService _usage;
    private readonly IUiDispatcher _ui;
    private readonly Func<string, string, bool> _confirm;
    /// <summary>
    /// Stays 0 until Dispose runs, then becomes 1. It is read with Volatile and set with
    /// Interlocked.Exchange, so handlers raised on other threads see the change and a second
    /// Dispose call does nothing.
    /// </summary>
    private int _disposed;

    private bool _canRun;
    private bool _canSoftPause;
    private bool _showCancelPause;
    private bool _canHardPause;
    private bool _canResume;
    private bool _isLimitPaused;
    private string _stateGlyph = "";
    private string _stateLabel = "";
    private string _sessionUtilizationText = "";
    private string _weeklyUtilizationText = "";
    private string _resumeAtText = "";

    public ObservableCollection<HubWorkItemVM> ActiveItems { get; } = new();

    public HubViewModel(IOrchestrationHub hub, UsageService usage, IUiDispatcher ui, Func<string, string, bool>? confirm = null)
    {
        _hub = hub;
        _usage = usage;
        _ui = ui;
        // With no delegate given, confirmation falls back to a Yes/No warning message box, where
        // Yes means proceed.
        _confirm = confirm ?? DefaultConfirm;
        RunCommand = new RelayCommand(() => _hub.Run());
        SoftPauseCommand = new RelayCommand(() => _hub.SoftPause());
        CancelPauseCommand = new RelayCommand(() => _hub.CancelPause());
        HardPauseCommand = new RelayCommand(() => _hub.HardPause());
        ResumeCommand = new RelayCommand(() => _hub.Resume());
        OpenTeamPanelCommand = new RelayCommand(() => OpenTeamPanelRequested?.Invoke());
        _hub.OnChanged += OnHubChanged;
        // Both usage events go to the same handler, and Dispose must remove all three
        // subscriptions in the same way.
        _usage.OnUsageUpdated += OnUsageChanged;
        _usage.OnFetchSuccess += OnUsageChanged;
        // Fills the properties and item list right away, so the panel shows current values before
        // any event arrives.
        RefreshAll();
    }

    public string StateGlyph { get => _stateGlyph; private set => SetProperty(ref _stateGlyph, value); }
    public string StateLabel { get => _stateLabel; private set => SetProperty(ref _stateLabel, value); }
    public bool CanRun { get => _canRun; private set => SetProperty(ref _canRun, value); }
    public bool CanSoftPause { get => _canSoftPause; private set => SetProperty(ref _canSoftPause, value); }
    public bool ShowCancelPause { get => _showCancelPause; private set => SetProperty(ref _showCancelPause, value); }
    public bool CanHardPause { get => _canHardPause; private set => SetProperty(ref _canHardPause, value); }
    public bool CanResume { get => _canResume; private set => SetProperty(ref _canResume, value); }
    public string SessionUtilizationText { get => _sessionUtilizationText; private set => SetProperty(ref _sessionUtilizationText, value); }
    public string WeeklyUtilizationText { get => _weeklyUtilizationText; private set => SetProperty(ref _weeklyUtilizationText, value); }
    public bool IsLimitPaused { get => _isLimitPaused; private set => SetProperty(ref _isLimitPaused, value); }
    public string ResumeAtText { get => _resumeAtText; private set => SetProperty(ref _resumeAtText, value); }

    public ICommand RunCommand { get; }
    public ICommand SoftPauseCommand { get; }
    public ICommand CancelPauseCommand { get; }
    public ICommand HardPauseCommand { get; }
    public ICommand ResumeCommand { get; }
    public ICommand OpenTeamPanelCommand { get; }
    public event Action? OpenTeamPanelRequested;

    internal void MapState(HubState state)
    {
        StateGlyph = state switch
        {
            HubState.Running => "▶",
            HubState.PausePending => "⏸",
            HubState.SoftPaused => "⏸",
            HubState.HardPaused => "⏸",
            HubState.PausedForLimit => "⏱",
            HubState.PausedForOffline => "🌐",
            _ => "○",
        };
        StateLabel = state switch
        {
            HubState.Running => "Running",
            HubState.PausePending => "Pause pending",
            HubState.SoftPaused => "Paused",
            HubState.HardPaused => "Paused",
            HubState.PausedForLimit => "Limit-paused",
            HubState.PausedForOffline => "Waiting for internet",
            _ => "Idle",
        };
        // Any unlisted state shows the idle glyph and label. PausePending allows a
        // hard pause and cancelling the pause, but not another soft pause.
        CanRun = state == HubState.Idle;
        CanSoftPause = state == HubState.Running;
        ShowCancelPause = state == HubState.PausePending;
        CanHardPause = state is HubState.Running or HubState.PausePending;
        // Every paused variant can be resumed, including limit and offline pauses. PausePending
        // cannot, because it is still running.
        CanResume = state is HubState.SoftPaused or HubState.HardPaused or HubState.PausedForLimit or HubState.PausedForOffline;
    }

    internal void RefreshLimits()
    {
        var snap = _usage.ActiveSnapshot;
        // An error wins over any loaded numbers. The session text carries the error message and
        // the weekly text is blanked.
        if (snap.LastError != UsageFetchError.None)
        {
            SessionUtilizationText = FormatUsageError(snap);
            WeeklyUtilizationText = "";
        }
        else if (!snap.IsLoaded)
        {
            SessionUtilizationText = "5h: —";
            WeeklyUtilizationText = "Week: —";
        }
        else
        {
            // The "0" format rounds to a whole percent, so 42.6 shows as "5h: 43%".
            SessionUtilizationText = $"5h: {snap.SessionUtilization:0}%";
            WeeklyUtilizationText = $"Week: {snap.WeeklyUtilization:0}%";
        }

        IsLimitPaused = _hub.PausedForLimit;
        // Shows a resume time only while the hub is limit-paused and knows its next reset; the UTC
        // reset is shown as local HH:mm.
        ResumeAtText = _hub.PausedForLimit && _hub.NextResetUtc is { } reset
            ? $"Resumes at {reset.ToLocalTime():HH:mm}"
            : "";
    }

    /// <summary>
    /// A 429 with a deadline shows the unblock time only while that deadline is still in the
    /// future. Once it has passed, the same error falls through to the generic "rate-limited" text.
    /// </summary>
    private static string FormatUsageError(UsageAccountSnapshot snap) => snap.LastError switch
    {
        UsageFetchError.RateLimitedWithDeadline when snap.RateLimitedUntilUtc is { } until && DateTime.UtcNow < until
            => $"Usage: 429, unblocks at {until.ToLocalTime():HH:mm}",
        UsageFetchError.RateLimitedWithDeadline or UsageFetchError.RateLimitedNoDeadline => "Usage: 429, rate-limited",
        UsageFetchError.Auth or UsageFetchError.AuthAwaitingFirstRequest => "Usage: sign-in required",
        UsageFetchError.Network => "Usage: connection issue",
        _ => "Usage: fetch error",
    };

    internal void RefreshAll()
    {
        MapState(_hub.State);
        RefreshLimits();
        MergeActiveItems(_hub.ActiveItems);
    }

    /// <summary>
    /// Reconciles in place instead of clearing, so existing row view models survive and raise only
    /// the changes that apply to them. Example: rows [A,B,C] and source [C,A]. The first pass drops
    /// B, leaving [A,C]. At i=0, C sits at index 1 and moves to 0, giving [C,A]. At i=1, A is
    /// already in place.
    /// </summary>
    private void MergeActiveItems(IReadOnlyList<HubWorkItem> source)
    {
        var srcIds = source.ToList();
        // Walks backwards so RemoveAt never shifts an index that has not been visited yet.
        for (var i = ActiveItems.Count - 1; i >= 0; i--)
        {
            var existing = ActiveItems[i];
            if (!srcIds.Any(s => s.Id == existing.Id))
                ActiveItems.RemoveAt(i);
        }
        for (var i = 0; i < srcIds.Count; i++)
        {
            var item = srcIds[i];
            var vm = ActiveItems.FirstOrDefault(vm => vm.Id == item.Id);
            if (vm is null)
            {
                // Math.Min keeps the insert position within range when fewer rows exist than the
                // source index.
                ActiveItems.Insert(Math.Min(i, ActiveItems.Count), new HubWorkItemVM(item, this));
                continue;
            }
            vm.Update(item);
            var cur = ActiveItems.IndexOf(vm);
            // The bound check keeps Move from targeting a position past the end of the collection.
            if (cur != i && i < ActiveItems.Count)
                ActiveItems.Move(cur, i);
        }
    }

    internal void CancelItem(HubWorkItemVM? item)
    {
        if (item is null) return;
        // Only in-progress team tasks ask first, and declining returns without touching the hub.
        // Other items cancel at once.
        if (item.IsInProgressTeamTask && !_confirm("Cancel this task permanently?", "Confirm"))
            return;
        _hub.CancelItem(item.Id);
    }

    private static bool DefaultConfirm(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private void OnHubChanged()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // When the dispatcher is unavailable the notification is dropped rather than run on the
        // calling thread.
        if (_ui.IsAvailable) _ui.Post(RefreshAll);
    }

    private void OnUsageChanged()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        if (_ui.IsAvailable) _ui.Post(RefreshLimits);
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so only the first call gets past this check and
        // unsubscribes.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _hub.OnChanged -= OnHubChanged;
        _usage.OnUsageUpdated -= OnUsageChanged;
        _usage.OnFetchSuccess -= OnUsageChanged;
    }
}

/// <summary>
/// Wraps one hub work item and reads every property through to the current model. Update swaps in a
/// newer model and raises a change only for properties whose values differ.
/// </summary>
public sealed class HubWorkItemVM : ViewModelBase
{
    private readonly HubViewModel _owner;
    private HubWorkItem _model;

    public HubWorkItemVM(HubWorkItem model, HubViewModel owner)
    {
        _model = model;
        _owner = owner;
        CancelCommand = new RelayCommand(() => _owner.CancelItem(this));
    }

    public string Id => _model.Id;
    public string Title => _model.Title;
    public string StatusText => _model.StatusText;
    public bool IsInProgressTeamTask => _model.IsInProgressTeamTask;
    /// <summary>
    /// Example: Project "core", Kind "Build" gives "core / Build". A null or empty project gives
    /// just "Build".
    /// </summary>
    public string SubtitleText => string.IsNullOrEmpty(_model.Project) ? _model.Kind : $"{_model.Project} / {_model.Kind}";
    public ICommand CancelCommand { get; }

    internal void Update(HubWorkItem model)
    {
        var oldTitle = _model.Title;
        var oldStatus = _model.StatusText;
        // The subtitle is captured before the swap because it is computed from two model fields.
        var oldSubtitle = SubtitleText;
        var oldInProgressTeamTask = _model.IsInProgressTeamTask;
        _model = model;
        if (oldTitle != model.Title) OnPropertyChanged(nameof(Title));
        if (oldStatus != model.StatusText) OnPropertyChanged(nameof(StatusText));
        if (oldSubtitle != SubtitleText) OnPropertyChanged(nameof(SubtitleText));
        if (oldInProgressTeamTask != model.IsInProgressTeamTask) OnPropertyChanged(nameof(IsInProgressTeamTask));
    }
}

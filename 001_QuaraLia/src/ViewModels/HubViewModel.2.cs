/*
 * Presents an orchestration hub's state, usage limits and active work items as bindable properties
 * and commands for a WPF view. Commands forward straight to the hub. Hub and usage events are
 * posted to the UI dispatcher, where RefreshAll or RefreshLimits re-read every displayed value
 * from the hub and usage service rather than from the event. Active items are reconciled in place
 * by Id, so existing item view models survive refreshes. Dispose sets a flag that the event
 * handlers check, and it detaches them once.
 */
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
    /// Set to 1 by Dispose. It is read with Volatile and swapped with Interlocked, so handlers on
    /// other threads and repeated Dispose calls see the same value.
    /// </summary>
    private int _disposed;
    private string _stateGlyph = "";
    private string _stateLabel = "";
    private bool _canRun;
    private bool _canSoftPause;
    private bool _showCancelPause;
    private bool _canHardPause;
    private bool _canResume;
    private bool _canWake;
    private string _sessionUtilizationText = "";
    private string _weeklyUtilizationText = "";
    private bool _isLimitPaused;
    private string _resumeAtText = "";

    /// <summary>
    /// MergeActiveItems keeps this in the same order as the hub's ActiveItems, reusing view models
    /// across refreshes rather than rebuilding them.
    /// </summary>
    public ObservableCollection<HubWorkItemVM> ActiveItems { get; } = new();

    public HubViewModel(
        IOrchestrationHub hub,
        UsageService usage,
        IUiDispatcher ui,
        Func<string, string, bool>? confirm = null)
    {
        _hub = hub;
        _usage = usage;
        _ui = ui;
        // The confirm delegate takes a message and a title and returns true to proceed; when none
        // is passed, a Yes/No warning message box is used.
        _confirm = confirm ?? DefaultConfirm;

        RunCommand = new RelayCommand(() => _hub.Run());
        SoftPauseCommand = new RelayCommand(() => _hub.SoftPause());
        CancelPauseCommand = new RelayCommand(() => _hub.CancelPause());
        HardPauseCommand = new RelayCommand(() => _hub.HardPause());
        ResumeCommand = new RelayCommand(() => _hub.Resume());
        WakeCommand = new RelayCommand(() => _hub.Wake());
        OpenTeamPanelCommand = new RelayCommand(() => OpenTeamPanelRequested?.Invoke());

        // Both usage events share one handler because each only needs the limit texts redrawn.
        _hub.OnChanged += OnHubChanged;
        _usage.OnUsageUpdated += OnUsageChanged;
        _usage.OnFetchSuccess += OnUsageChanged;

        // Fills every property once, so the view is correct before the first event arrives.
        RefreshAll();
    }

    public string StateGlyph { get => _stateGlyph; private set => SetProperty(ref _stateGlyph, value); }

    public string StateLabel { get => _stateLabel; private set => SetProperty(ref _stateLabel, value); }

    public bool CanRun { get => _canRun; private set => SetProperty(ref _canRun, value); }

    public bool CanSoftPause { get => _canSoftPause; private set => SetProperty(ref _canSoftPause, value); }

    public bool ShowCancelPause { get => _showCancelPause; private set => SetProperty(ref _showCancelPause, value); }

    public bool CanHardPause { get => _canHardPause; private set => SetProperty(ref _canHardPause, value); }

    public bool CanResume { get => _canResume; private set => SetProperty(ref _canResume, value); }

    public bool CanWake { get => _canWake; private set => SetProperty(ref _canWake, value); }

    public string SessionUtilizationText { get => _sessionUtilizationText; private set => SetProperty(ref _sessionUtilizationText, value); }

    public string WeeklyUtilizationText { get => _weeklyUtilizationText; private set => SetProperty(ref _weeklyUtilizationText, value); }

    public bool IsLimitPaused { get => _isLimitPaused; private set => SetProperty(ref _isLimitPaused, value); }

    public string ResumeAtText { get => _resumeAtText; private set => SetProperty(ref _resumeAtText, value); }

    public ICommand RunCommand { get; }
    public ICommand SoftPauseCommand { get; }
    public ICommand CancelPauseCommand { get; }
    public ICommand HardPauseCommand { get; }
    public ICommand ResumeCommand { get; }
    public ICommand WakeCommand { get; }
    public ICommand OpenTeamPanelCommand { get; }

    public event Action? OpenTeamPanelRequested;

    /// <summary>
    /// The glyph, label and command flags all come from the one state value; Idle, Complete and any
    /// unlisted state fall to the default arms, showing "○" and "Idle".
    /// </summary>
    internal void MapState(HubState state)
    {
        StateGlyph = state switch
        {
            HubState.Running => "▶",
            HubState.SoftPausePending => "⏸",
            HubState.SoftPausedIdle => "⏸",
            HubState.HardPaused => "⏸",
            HubState.ForceLimited => "⏱",
            _ => "○"
        };
        StateLabel = state switch
        {
            HubState.Running => "Running",
            HubState.SoftPausePending => "Pause pending",
            HubState.SoftPausedIdle => "Paused",
            HubState.HardPaused => "Paused",
            HubState.ForceLimited => "Limit-paused",
            _ => "Idle"
        };

        // Run and Wake are only offered from Idle or Complete. Soft pause is offered only while
        // running, and resume is offered from any of the three paused states, including the limit
        // pause.
        bool rootIdle = state is HubState.Idle or HubState.Complete;
        CanRun = rootIdle;
        CanWake = rootIdle;
        CanSoftPause = state == HubState.Running;
        ShowCancelPause = state == HubState.SoftPausePending;
        CanHardPause = state is HubState.Running or HubState.SoftPausePending;
        CanResume = state is HubState.SoftPausedIdle or HubState.HardPaused or HubState.ForceLimited;
    }

    internal void RefreshLimits()
    {
        var snap = _usage.ActiveSnapshot;
        // An error takes precedence over loaded data; its text takes the session slot and the
        // weekly text is blanked.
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
            // The 0 format rounds to a whole percent, so 42.6 shows as "5h: 43%".
            SessionUtilizationText = $"5h: {snap.SessionUtilization:0}%";
            WeeklyUtilizationText = $"Week: {snap.WeeklyUtilization:0}%";
        }

        IsLimitPaused = _hub.PausedForLimit;
        // The resume time only shows while the hub is paused for the limit and has a reset time,
        // converted from UTC to local hours and minutes.
        ResumeAtText = _hub.PausedForLimit && _hub.NextResetUtc is DateTime reset
            ? $"Resumes at {reset.ToLocalTime():HH:mm}"
            : "";
    }

    /// <summary>
    /// The timed 429 arm must stay first: once RateLimitedUntilUtc has passed, or is absent, the
    /// same error falls through to the generic rate-limited text.
    /// </summary>
    private static string FormatUsageError(UsageAccountSnapshot snap) => snap.LastError switch
    {
        UsageFetchError.RateLimited when snap.RateLimitedUntilUtc is DateTime until && DateTime.UtcNow < until =>
            $"Usage: 429, unblocks at {until.ToLocalTime():HH:mm}",
        UsageFetchError.RateLimited or UsageFetchError.RateLimitBackoff => "Usage: 429, rate-limited",
        UsageFetchError.TokenExpired or UsageFetchError.NoCredentials => "Usage: sign-in required",
        UsageFetchError.Network => "Usage: connection issue",
        _ => "Usage: fetch error"
    };

    internal void RefreshAll()
    {
        MapState(_hub.State);
        RefreshLimits();
        MergeActiveItems(_hub.ActiveItems);
    }

    /// <summary>
    /// Reconciles in two passes: first drop view models whose Id is gone, then walk the source,
    /// inserting or moving each item to its source index. For current [A,B] and source [B,C,A], B
    /// moves from 1 to 0 giving [B,A], C is inserted at 1 giving [B,C,A], and A is already at 2.
    /// </summary>
    private void MergeActiveItems(IReadOnlyList<HubWorkItem> source)
    {
        var sourceList = source.ToList();
        // Walks backwards so RemoveAt never shifts an index still to be visited.
        for (int i = ActiveItems.Count - 1; i >= 0; i--)
        {
            var existing = ActiveItems[i];
            if (!sourceList.Any(s => s.Id == existing.Id))
                ActiveItems.RemoveAt(i);
        }

        for (int i = 0; i < sourceList.Count; i++)
        {
            var item = sourceList[i];
            var vm = ActiveItems.FirstOrDefault(v => v.Id == item.Id);
            if (vm == null)
            {
                // Math.Min keeps the insert index within the collection's current length.
                ActiveItems.Insert(Math.Min(i, ActiveItems.Count), new HubWorkItemVM(item, this));
            }
            else
            {
                // Existing view models are updated in place, so their bindings are notified only
                // for the properties that changed.
                vm.Update(item);
                int currentIndex = ActiveItems.IndexOf(vm);
                if (currentIndex != i && i < ActiveItems.Count)
                    ActiveItems.Move(currentIndex, i);
            }
        }
    }

    internal void CancelItem(HubWorkItemVM item)
    {
        if (item == null) return;
        // Only an in-progress team task asks for confirmation, and declining leaves it untouched;
        // any other item is cancelled at once.
        if (item.IsInProgressTeamTask && !_confirm("Cancel this task permanently?", "Confirm"))
            return;
        _hub.CancelItem(item.Id);
    }

    private static bool DefaultConfirm(string message, string title)
        => MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private void OnHubChanged()
    {
        // Events arriving after Dispose are ignored. When the dispatcher is unavailable, the
        // change is dropped and only shows once a later event gets through.
        if (Volatile.Read(ref _disposed) != 0) return;
        // The refresh is posted rather than run in the raising context, so collection and property
        // updates go through the UI dispatcher.
        if (_ui.IsAvailable) _ui.Post(RefreshAll);
    }

    private void OnUsageChanged()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        if (_ui.IsAvailable) _ui.Post(RefreshLimits);
    }

    public void Dispose()
    {
        // Exchange makes only the first Dispose call unsubscribe; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _hub.OnChanged -= OnHubChanged;
        _usage.OnUsageUpdated -= OnUsageChanged;
        _usage.OnFetchSuccess -= OnUsageChanged;
    }
}

/*
 * Shows a one-line strip summarizing the BackgroundActivity items in a bound collection, limited
 * to the bound ChatId, and hides itself when none match. Property changes, collection change
 * events, a one-second timer, Load and clicks all call RefreshDisplay. RefreshDisplay rebuilds the
 * view from GetActivityList each time instead of keeping incremental state. The accent color and
 * summary wording follow the worst safety level reported by BackgroundActivityService. A click
 * toggles between the summary and an expanded list of per-activity lines with elapsed seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaraLia.Models;
using QuaraLia.Services;

namespace QuaraLia.Views;

/// <summary>
/// Small strip at the bottom of the chat detail area.
/// Shows summary pill-style; optional expand overlay on click.
/// </summary>
public partial class BackgroundActivityPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Accepts any IEnumerable, but GetActivityList keeps only BackgroundActivity items and skips
    /// everything else.
    /// </summary>
    public static readonly DependencyProperty ActivitiesProperty =
        DependencyProperty.Register(nameof(Activities), typeof(IEnumerable), typeof(BackgroundActivityPanel),
            new PropertyMetadata(null, OnActivitiesChanged));

    /// <summary>
    /// A null ChatId turns off filtering, so every activity in the collection is shown.
    /// </summary>
    public static readonly DependencyProperty ChatIdProperty =
        DependencyProperty.Register(nameof(ChatId), typeof(string), typeof(BackgroundActivityPanel),
            new PropertyMetadata(null, (d, _) => ((BackgroundActivityPanel)d).RefreshDisplay()));

    private static readonly SolidColorBrush PeachBrush = new(System.Windows.Media.Color.FromRgb(250, 179, 135));
    private static readonly SolidColorBrush GreenBrush = new(System.Windows.Media.Color.FromRgb(166, 227, 161));

    /// <summary>
    /// Ticks every second while activities are shown, so the elapsed seconds in expanded lines stay
    /// current; it stops when the list is empty or the panel unloads.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _elapsedTimer;
    /// <summary>
    /// Persists across refreshes, but is reset to false whenever the list empties, so the panel
    /// reappears collapsed.
    /// </summary>
    private bool _isExpanded;

    public IEnumerable Activities
    {
        get => (IEnumerable)GetValue(ActivitiesProperty);
        set => SetValue(ActivitiesProperty, value);
    }

    public string? ChatId
    {
        get => (string?)GetValue(ChatIdProperty);
        set => SetValue(ChatIdProperty, value);
    }

    public BackgroundActivityPanel()
    {
        InitializeComponent();
        _elapsedTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _elapsedTimer.Tick += (_, _) => RefreshDisplay();
        // Detaching here removes the collection's delegate reference to this control while it is
        // out of the tree.
        Unloaded += (_, _) =>
        {
            _elapsedTimer.Stop();
            if (Activities is INotifyCollectionChanged old)
                old.CollectionChanged -= Activities_CollectionChanged;
        };
        Loaded += (_, _) =>
        {
            if (Activities is INotifyCollectionChanged inc)
            {
                // Removing the handler first stops a repeated Load from adding it twice; removing
                // an absent handler does nothing.
                inc.CollectionChanged -= Activities_CollectionChanged; // idempotent
                inc.CollectionChanged += Activities_CollectionChanged;
            }
            RefreshDisplay();
        };
    }

    /// <summary>
    /// Moves the subscription from the old collection to the new one, so only the current
    /// collection triggers refreshes.
    /// </summary>
    private static void OnActivitiesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (BackgroundActivityPanel)d;
        if (e.OldValue is INotifyCollectionChanged oldInc)
            oldInc.CollectionChanged -= self.Activities_CollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newInc)
            newInc.CollectionChanged += self.Activities_CollectionChanged;
        self.RefreshDisplay();
    }

    private void Activities_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => RefreshDisplay();

    private void RefreshDisplay()
    {
        var list = GetActivityList();
        int count = list.Count;
        // The empty case also restores the collapsed layout, so the next non-empty refresh starts
        // from the summary view.
        if (count == 0)
        {
            Visibility = Visibility.Collapsed;
            _elapsedTimer.Stop();
            _isExpanded = false;
            StripBorder.MaxHeight = 28;
            SummaryText.Visibility = Visibility.Visible;
            DetailList.Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;

        // Restarts the timer after an empty list or an Unload stopped it.
        if (!_elapsedTimer.IsEnabled)
            _elapsedTimer.Start();

        var worstLevel = BackgroundActivityService.WorstSafetyLevel(list);
        // Compares enum order, so Warning and any higher level give peach; lower levels give
        // green.
        var accent = worstLevel >= SafetyLevel.Warning ? PeachBrush : GreenBrush;
        StripBorder.BorderBrush = accent;
        SummaryText.Foreground = accent;
        DetailList.Foreground  = accent;

        if (_isExpanded)
        {
            SummaryText.Visibility = Visibility.Collapsed;
            DetailList.Visibility  = Visibility.Visible;
            StripBorder.MaxHeight  = double.PositiveInfinity;
            // Builds a fresh snapshot of strings; each timer tick rebuilds it, which is how the
            // elapsed times advance.
            DetailList.ItemsSource = list.Select(FormatActivityLine).ToList();
        }
        else
        {
            SummaryText.Visibility = Visibility.Visible;
            DetailList.Visibility  = Visibility.Collapsed;
            StripBorder.MaxHeight  = 28;

            // For example, three activities where one is at Warning give "Background tasks running
            // (3) — Don't close, data may be lost".
            string label = worstLevel >= SafetyLevel.Warning
                ? $"Background tasks running ({count}) — Don't close, data may be lost"
                : $"Background tasks running ({count}) — Safe to close";
            SummaryText.Text = label;
        }
    }

    private void Strip_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ignores clicks while nothing is shown, so the expanded state cannot flip while the panel
        // is hidden.
        if (GetActivityList().Count == 0) return;
        _isExpanded = !_isExpanded;
        RefreshDisplay();
    }

    private List<BackgroundActivity> GetActivityList()
    {
        if (Activities == null) return [];
        string? filterChatId = ChatId;
        var result = new List<BackgroundActivity>();
        foreach (var item in Activities)
        {
            if (item is BackgroundActivity ba)
            {
                // Uses ordinal, case-sensitive string equality on ChatId.
                if (filterChatId == null || ba.ChatId == filterChatId)
                    result.Add(ba);
            }
        }
        return result;
    }

    private static string FormatActivityLine(BackgroundActivity a)
    {
        // The cast truncates, so an activity started 75.8 s ago with a 120 s estimate reads
        // "Upload — 75s / ~120s"; the invariant culture keeps number formatting independent of the
        // user's locale.
        int elapsedSec = (int)(DateTime.UtcNow - a.StartedAtUtc).TotalSeconds;
        if (a.EstimatedDuration is { } est)
            return string.Create(CultureInfo.InvariantCulture, $"{a.Description} — {elapsedSec}s / ~{(int)est.TotalSeconds}s");
        // Without an estimate, only the elapsed seconds are shown.
        return string.Create(CultureInfo.InvariantCulture, $"{a.Description} — {elapsedSec}s");
    }
}

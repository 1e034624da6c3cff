/*
 * Builds a view model from the hub, the activity aggregator and a WPF dispatcher, and binds the
 * window to it. The window keeps the log list scrolled to its newest line and lets the user clear
 * or copy the log. Three buttons hand project actions back to the owning main window. Closing the
 * window detaches the log handler and disposes the view model, so both live exactly as long as the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuaraLia.Infrastructure;
using QuaraLia.Services;
using QuaraLia.ViewModels;

namespace QuaraLia.Views;

public partial class OrchestratorWindow : Window
{
    private readonly MainWindow _owner;
    private readonly OrchestratorWindowViewModel _vm;

    public OrchestratorWindow(HubViewModel hub, ActivityAggregator activity, MainWindow owner)
    {
        _owner = owner;
        InitializeComponent();
        _vm = new OrchestratorWindowViewModel(hub, activity, new WpfUiDispatcher());
        DataContext = _vm;

        _vm.LogLines.CollectionChanged += OnLogLinesChanged;

        // The handler is removed before Dispose so that any collection changes raised during
        // disposal no longer reach the closed list box.
        Closed += (_, _) =>
        {
            _vm.LogLines.CollectionChanged -= OnLogLinesChanged;
            _vm.Dispose();
        };
    }

    private void OnLogLinesChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only additions scroll; removals and resets, such as clearing the log, leave the scroll
        // position to the list box.
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add) return;
        // Items[^1] would throw on an empty list, so an empty list is skipped here.
        if (LogListBox.Items.Count == 0) return;
        LogListBox.ScrollIntoView(LogListBox.Items[^1]!);
    }

    private void ClearLogs_Click(object sender, RoutedEventArgs e) => _vm.ClearLogs();

    private void CopyLogs_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.LogLines.Count == 0) return;
        // Clipboard failures are swallowed, so a failed copy gives the user no feedback.
        try { Clipboard.SetText(string.Join(Environment.NewLine, _vm.LogLines)); } catch { }
    }

    private void FullProjectReview_Click(object sender, RoutedEventArgs e) => _owner.RunFullProjectReview();
    private void DocumentProject_Click(object sender, RoutedEventArgs e) => _owner.RunDocumentProject();
    private void ProductComparison_Click(object sender, RoutedEventArgs e) => _owner.RunProductComparison();
}

/*
 * Code-behind for a window that shows orchestrator log lines through a view model built from the
 * hub and activity aggregator. It scrolls the log list as lines arrive and sends the audit,
 * documentation and comparison buttons to the owning main window. The view model lives exactly as
 * long as the window: on close, the collection handler is removed and the view model disposed.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;
using QuaraLia.Services;
using QuaraLia.ViewModels;
using Clipboard = System.Windows.Clipboard;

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
        // Unsubscribing before disposal stops the view model's collection from keeping a reference
        // to this closed window through the handler.
        Closed += (_, _) => { _vm.LogLines.CollectionChanged -= OnLogLinesChanged; _vm.Dispose(); };
    }

    private void OnLogLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions scroll, so clearing or removing lines keeps the current position; an
        // empty list has no last item to bring into view.
        if (e.Action != NotifyCollectionChangedAction.Add || LogListBox.Items.Count == 0) return;
        LogListBox.ScrollIntoView(LogListBox.Items[^1]);
    }

    private void ClearLogs_Click(object sender, RoutedEventArgs e) => _vm.ClearLogs();

    private void CopyLogs_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.LogLines.Count == 0) return;
        // WPF clipboard access can throw when another process holds the clipboard; the exception
        // is swallowed, so the copy then does nothing.
        try { Clipboard.SetText(string.Join(Environment.NewLine, _vm.LogLines)); } catch { }
    }

    /// <summary>
    /// Each audit button only passes its kind to the owner, which runs the work; this window holds
    /// no audit logic of its own.
    /// </summary>
    private void FullProjectReview_Click(object sender, RoutedEventArgs e) => _owner.RunAudit(AuditKind.Bugs);
    private void SecurityAudit_Click(object sender, RoutedEventArgs e) => _owner.RunAudit(AuditKind.Security);
    private void PerformanceAudit_Click(object sender, RoutedEventArgs e) => _owner.RunAudit(AuditKind.Performance);
    private void CompletenessAudit_Click(object sender, RoutedEventArgs e) => _owner.RunAudit(AuditKind.Completeness);
    private void LegalAudit_Click(object sender, RoutedEventArgs e) => _owner.RunAudit(AuditKind.Legal);
    private void DocumentProject_Click(object sender, RoutedEventArgs e) => _owner.RunDocumentProject();
    private void ProductComparison_Click(object sender, RoutedEventArgs e) => _owner.RunProductComparison();
}

/*
 * Lists stored reputation records for identities, sorted, with one view model per record that
 * formats its fields for display. Records load asynchronously once the window has loaded. The
 * empty-state panel shows when there are no records.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaraLia.Core.Models;
using QuaraLia.Models;
using QuaraLia.Services.Reputation;

namespace QuaraLia;

public partial class ReputationWindow : Window
{
    private readonly ReputationStore _store;

    public ReputationWindow(ReputationStore store)
    {
        InitializeComponent();
        _store = store;

        // Loading waits until the window is shown. Any exception is swallowed, leaving the list
        // unpopulated.
        Loaded += async (_, _) =>
        {
            try { await LoadDataAsync(); }
            catch { }
        };
    }

    private async Task LoadDataAsync()
    {
        var records = await _store.LoadAllAsync();

        // Sorts by the TrustProfile enum value, then alphabetically by identity.
        var viewModels = records
            .OrderBy(r => r.Profile)
            .ThenBy(r => r.Identity)
            .Select(r => new ReputationItemViewModel(r))
            .ToList();

        IdentityList.ItemsSource = viewModels;
        EmptyState.Visibility = viewModels.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}

internal class ReputationItemViewModel
{
    private readonly ReputationRecord _record;

    public ReputationItemViewModel(ReputationRecord record)
    {
        _record = record;
    }

    public string Identity => _record.Identity;

    public string ProfileText => _record.Profile.ToString();

    /// <summary>
    /// Each known profile gets its own colour; any other value falls back to a neutral one.
    /// </summary>
    public SolidColorBrush ProfileBrush => _record.Profile switch
    {
        TrustProfile.TrustedExecutor => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#56d364")!),
        TrustProfile.Probationary => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFAB1A")!),
        TrustProfile.Disqualified => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f85149")!),
        _ => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6e7681")!),
    };

    /// <summary>
    /// Shows succeeded/total, e.g. "3/4", or "0/0" when no tasks are recorded.
    /// </summary>
    public string SuccessRatio =>
        _record.TasksTotal != 0 ? $"{_record.TasksSucceeded}/{_record.TasksTotal}" : "0/0";

    /// <summary>
    /// Uses the last entry in Transitions as the latest one, or an empty string when there are
    /// none.
    /// </summary>
    public string LastTransitionDate =>
        _record.Transitions.Count > 0
            ? _record.Transitions[^1].Date.ToString("yyyy-MM-dd")
            : "";

    public string CountersDisplay =>
        $"Total: {_record.TasksTotal}  Succeeded: {_record.TasksSucceeded}  Escalated: {_record.TasksEscalated}  Failed: {_record.TasksFailed}";

    /// <summary>
    /// One line per incident as date, severity and description, or "(none)" when the list is empty.
    /// </summary>
    public string IncidentsDisplay =>
        _record.Incidents.Count == 0
            ? "(none)"
            : string.Join("\n", _record.Incidents.Select(i =>
                $"{i.Date:yyyy-MM-dd} {i.Severity} — {i.Description}"));

    /// <summary>
    /// One line per transition showing both profiles, who made the change and why.
    /// </summary>
    public string TransitionsDisplay =>
        _record.Transitions.Count == 0
            ? "(none)"
            : string.Join("\n", _record.Transitions.Select(t =>
                $"{t.Date:yyyy-MM-dd} {t.From} -> {t.To} by {t.By}: {t.Reason}"));
}

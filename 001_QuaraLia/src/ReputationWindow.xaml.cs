/*
 * Lists stored reputation records in a window, loading them asynchronously once the window has
 * loaded. Records are sorted by profile, then by identity, and wrapped in view models that turn
 * each record into display strings and a profile colour for binding.
 */
using System.Windows;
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
        // Loading waits for Loaded so the list and empty-state controls exist before they are set.
        Loaded += async (_, _) =>
        {
            try
            {
                await LoadDataAsync();
            }
            catch { }
        };
    }

    private async Task LoadDataAsync()
    {
        var records = await _store.LoadAllAsync();
        var sorted = records.OrderBy(r => r.Profile).ThenBy(r => r.Identity).ToList();
        var displayItems = sorted.Select(r => new ReputationItemViewModel(r)).ToList();
        IdentityList.ItemsSource = displayItems;
        // The empty-state element shows only when the store returned no records.
        EmptyState.Visibility = displayItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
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

    public SolidColorBrush ProfileBrush
    {
        get
        {
            // Builds a new brush on each read; any profile not listed gets the fallback brush.
            return _record.Profile switch
            {
                TrustProfile.Trusted => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#56d364")!),
                TrustProfile.Confident => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFAB1A")!),
                TrustProfile.Uncertain => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f85149")!),
                _ => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6e7681")!)
            };
        }
    }

    /// <summary>
    /// Gives "0/0" when no tasks were counted; otherwise, for example, "3/5".
    /// </summary>
    public string SuccessRatio => _record.TasksTotal == 0 ? "0/0" : $"{_record.TasksSucceeded}/{_record.TasksTotal}";
    /// <summary>
    /// The last entry in Transitions is taken as the latest; the result is empty when there are
    /// none.
    /// </summary>
    public string LastTransitionDate => _record.Transitions.Count > 0 ? _record.Transitions[^1].Date.ToString("yyyy-MM-dd") : "";
    public string CountersDisplay => $"Total: {_record.TasksTotal}  Succeeded: {_record.TasksSucceeded}  Escalated: {_record.TasksEscalated}  Failed: {_record.TasksFailed}";
    /// <summary>
    /// One line per incident, as date, severity and description, joined with newlines.
    /// </summary>
    public string IncidentsDisplay => _record.Incidents.Count == 0 ? "(none)" : string.Join("\n", _record.Incidents.Select(i => $"{i.Date:yyyy-MM-dd} {i.Severity} — {i.Description}"));
    public string TransitionsDisplay => _record.Transitions.Count == 0 ? "(none)" : string.Join("\n", _record.Transitions.Select(t => $"{t.Date:yyyy-MM-dd} {t.From} -> {t.To} by {t.By}: {t.Reason}"));
}

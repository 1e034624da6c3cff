using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia;

/// <summary>
/// Lists every alarm — <b>every conversation's</b> schedule, not just the active
/// tab's: it calls <see cref="ScheduleService.List"/> with a <see langword="null"/>
/// conversation filter, so nothing is scoped to the active conversation.
/// All reads and writes delegate to the domain services
/// (<see cref="ScheduleService.List"/>, <see cref="ScheduleService.Update"/>,
/// <see cref="AlarmEditSession"/>, <see cref="ScheduleService.Cancel"/> on
/// <see cref="ScheduleService"/>).
///
/// Kept current by a 2s poll while open: a schedule changed or added elsewhere
/// shows up without reopening the window.
/// </summary>
public partial class AlarmsWindow : Window
{
    private readonly ScheduleService _svc;
    private readonly ObservableCollection<AlarmRowViewModel> _rows = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    // The single in-flight edit (there is only one modal open per window).
    private AlarmEditSession? _activeSession;

    public AlarmsWindow(ScheduleService svc)
    {
        InitializeComponent();
        _svc = svc ?? throw new System.ArgumentNullException(nameof(svc));
        AlarmsList.ItemsSource = _rows;

        // DispatcherTimer, not System.Timers.Timer: fires on the UI thread, so
        // Refresh() can touch AlarmsList/CountText/the bound collection directly.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
        // ShowDialog pumps this dispatcher, so ticks keep refreshing the list while the edit
        // dialog is open. The dialog keeps the entry it was opened with.
        _timer.Tick += (_, _) => Refresh();

        Loaded += (_, _) =>
        {
            Refresh();
            _timer.Start();
        };
        Closed += (_, _) =>
        {
            // The timer stops first so no tick refreshes a closed window.
            _timer.Stop();
            // Closing mid-edit (e.g. the X button) is treated as Cancel, same as
            // AlarmEditWindow.
            var s = _activeSession;
            if (s != null)
            {
                // Errors are dropped because the window is closing and has nowhere to report them.
                try { s.CancelEdit(); }
                catch (System.Exception ex) when (ex is System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
                {
                }
                _activeSession = null;
            }
        };
    }

    /// <summary>Reload the list from <see cref="ScheduleService.List"/> (conversation <c>null</c> = every conversation), preserving the selected row across refresh and honoring the "Show finished" toggle.</summary>
    private void Refresh()
    {
        var showFinished = ShowFinishedCheck.IsChecked == true;
        // Refresh replaces every row object, so the selection is restored by Id, not by reference.
        var selectedId = (AlarmsList.SelectedItem as AlarmRowViewModel)?.Id;

        // Rows are cleared before loading, so a failed load leaves the list empty with the error
        // in CountText.
        _rows.Clear();
        var shownCount = 0;
        int totalCount;
        try
        {
            var all = _svc.List(null);
            totalCount = all.Count;
            foreach (var e in all)
            {
                if (!showFinished && IsTerminal(e.Status)) continue;
                _rows.Add(new AlarmRowViewModel(e));
                shownCount++;
            }
        }
        catch (System.Exception ex)
        {
            // Any failure, including one raised from a timer tick, is shown here instead of
            // escaping into the dispatcher. The next tick tries again.
            CountText.Text = $"Failed to load schedules: {ex.Message}";
            return;
        }

        // totalCount includes terminal entries. For example, 3 active out of 5 stored entries
        // reads "3 active (of 5 total)".
        CountText.Text = showFinished
            ? $"{shownCount} shown (all {totalCount})"
            : $"{shownCount} active (of {totalCount} total)";

        if (selectedId != null)
        {
            foreach (var row in _rows)
                if (row.Id == selectedId) { AlarmsList.SelectedItem = row; break; }
        }
    }

    /// <summary>Terminal statuses: Completed, Cancelled, Failed.</summary>
    private static bool IsTerminal(ScheduleStatus status) =>
        status is ScheduleStatus.Completed or ScheduleStatus.Cancelled or ScheduleStatus.Failed;

    private void Enable_Click(object sender, RoutedEventArgs e) => Toggle(sender, true);

    private void Disable_Click(object sender, RoutedEventArgs e) => Toggle(sender, false);

    /// <summary>Flip a single alarm's enabled flag via <see cref="ScheduleService.Update"/> with a one-field patch.</summary>
    private void Toggle(object sender, bool enabled)
    {
        var row = RowOf(sender);
        if (row == null) return;
        try
        {
            _svc.Update(row.Id, new SchedulePatch(Enabled: enabled));
            // The list is only reloaded after a successful update. On failure the stale rows stay
            // until the next tick.
            Refresh();
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException or System.ArgumentException)
        {
            MessageBox.Show(this, ex.Message, enabled ? "Enable alarm" : "Disable alarm", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null) return;

        AlarmEditSession session;
        // Begin throws InvalidOperationException for an alarm that can't be edited and
        // KeyNotFoundException for one that no longer exists.
        try { session = AlarmEditSession.Begin(_svc, row.Id); }
        catch (System.InvalidOperationException)
        {
            // Raced to terminal since the list last refreshed.
            Refresh();
            // The list is fetched again to report the alarm's current status, or "no longer
            // available" if it is gone.
            var now = _svc.List(null).FirstOrDefault(x => x.Id == row.Id)?.Status.ToString() ?? "no longer available";
            MessageBox.Show(this, $"This alarm can no longer be edited — it is {now}.", "Edit alarm", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (System.Collections.Generic.KeyNotFoundException)
        {
            Refresh();
            MessageBox.Show(this, "This alarm no longer exists.", "Edit alarm", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // This is held while the dialog is open, so this window's Closed handler can cancel an
        // edit that is still open.
        _activeSession = session;
        try
        {
            var dlg = new AlarmEditWindow(session, row.Source) { Owner = this };
            dlg.ShowDialog();
        }
        catch
        {
            // An exception escaping the dialog itself must not leave the
            // session open.
            try { session.CancelEdit(); }
            catch (System.Exception ex) when (ex is System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
            {
            }
            // The session is cancelled first, then the original exception is rethrown unchanged.
            throw;
        }
        finally
        {
            // This runs after save, cancel or failure alike, so the list always shows the result
            // of the edit.
            _activeSession = null;
            Refresh();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null) return;

        // Cancelled is a terminal status, so the user must confirm first.
        var answer = MessageBox.Show(this,
            "Cancel this alarm? This marks the schedule Cancelled and it will no longer fire.",
            "Cancel alarm", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        try
        {
            _svc.Cancel(row.Id);
            Refresh();
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
        {
            MessageBox.Show(this, ex.Message, "Cancel alarm", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Recover the bound <see cref="AlarmRowViewModel"/> from a button inside a list row.</summary>
    private static AlarmRowViewModel? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as AlarmRowViewModel;

    private void ShowFinished_Changed(object sender, RoutedEventArgs e)
    {
        // Checked/Unchecked can be raised during InitializeComponent, before _svc is assigned. The
        // null check skips that refresh.
        if (_svc != null) Refresh();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Lets the user pick when a deferred message should fire and hands that choice back as a
 * SendLaterResult. The constructor fills the hour and minute pickers and preselects a moment 15
 * minutes ahead. Changing a radio button or picker hides the error line and refreshes the limits
 * note. Schedule rejects clock times skipped by daylight saving, then checks the built result with
 * SendLaterScheduling.TryResolve against the current UTC time. Only a valid choice sets Result and
 * closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaraLia;

/// <summary>
/// The clock-time picker for deferring a message: when limits recover,
/// after a relative wait, or at a clock time today or tomorrow.
/// </summary>
public partial class SendLaterWindow : Window
{
    private readonly bool _limitsExhausted;

    /// <summary>Non-null only after the user clicks "Schedule" with a valid
    /// choice; null means they cancelled.</summary>
    internal SendLaterResult? Result { get; private set; }

    internal SendLaterWindow(bool limitsExhausted)
    {
        InitializeComponent();
        // Items are added in order from 0, so a picker's SelectedIndex equals the hour or minute
        // it shows; AtLocalMoment relies on this.
        for (int h = 0; h < 24; h++)
            cmbHour.Items.Add(new ComboBoxItem { Content = h.ToString("D2") });
        for (int m = 0; m < 60; m++)
            cmbMinute.Items.Add(new ComboBoxItem { Content = m.ToString("D2") });

        var defaultAt = DateTime.Now.AddMinutes(15);
        cmbHour.SelectedIndex = defaultAt.Hour;
        cmbMinute.SelectedIndex = defaultAt.Minute;
        // The default can cross midnight: at 23:50 the default is 00:05, so index 0 and 5 are
        // picked and Tomorrow is checked.
        if (defaultAt.Date > DateTime.Today)
            rbTomorrow.IsChecked = true;

        _limitsExhausted = limitsExhausted;
        // Selection handlers can run before the flag is assigned, so the note is recomputed here
        // once the flag is known.
        UpdateImmediateNote();
    }

    private void Trigger_Changed(object sender, RoutedEventArgs e)
    {
        // Change handlers can fire during InitializeComponent, before named controls are assigned,
        // hence the null checks.
        if (txtError is not null) txtError.Visibility = Visibility.Collapsed;
        UpdateImmediateNote();
    }

    private void AtMoment_Changed(object sender, SelectionChangedEventArgs e)
    {
        Trigger_Changed(sender, e);
    }

    /// <summary>
    /// Shows the helper line under "when limits recover" only while that
    /// option is picked and the limits are not exhausted.
    /// </summary>
    private void UpdateImmediateNote()
    {
        if (rbLimitsImmediateNote is null) return;
        rbLimitsImmediateNote.Visibility =
            rbWhenLimits.IsChecked == true && !_limitsExhausted
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void Schedule_Click(object sender, RoutedEventArgs e)
    {
        // An invalid local time has no proper UTC equivalent, so it is rejected before conversion.
        if (rbAt.IsChecked == true
            && System.TimeZoneInfo.Local.IsInvalidTime(AtLocalMoment()))
        {
            txtError.Text = "That clock time doesn't exist on the selected day — "
                + "the clocks skip it for daylight saving. Pick another time.";
            txtError.Visibility = Visibility.Visible;
            return;
        }

        var result = BuildResult();
        // Only the error message matters here; the trigger values are thrown away.
        var error = SendLaterScheduling.TryResolve(
            result, DateTime.UtcNow, out _, out _);
        if (error is not null)
        {
            txtError.Text = error;
            txtError.Visibility = Visibility.Visible;
            return;
        }

        Result = result;
        DialogResult = true;
        Close();
    }

    private SendLaterResult BuildResult()
    {
        if (rbIn.IsChecked == true)
        {
            // The wait length comes from the item's Tag as seconds; a missing or unparsable Tag
            // gives null, which TryResolve rejects.
            var seconds = (cmbIn.SelectedItem as ComboBoxItem)?.Tag is string tag
                && int.TryParse(tag, out int parsed) ? parsed : (int?)null;
            return new SendLaterResult(SendLaterKind.In, seconds, null);
        }
        if (rbAt.IsChecked == true)
        {
            return new SendLaterResult(
                SendLaterKind.At, null, AtLocalMoment().ToUniversalTime());
        }
        // Reached when neither In nor At is checked.
        return new SendLaterResult(
            SendLaterKind.WhenLimitsRecover, null, null);
    }

    private DateTime AtLocalMoment()
    {
        // With no selection the value falls back to 0, so Tomorrow with indexes 7 and 30 gives
        // tomorrow at 07:30.
        int hour = cmbHour.SelectedIndex >= 0 ? cmbHour.SelectedIndex : 0;
        int minute = cmbMinute.SelectedIndex >= 0 ? cmbMinute.SelectedIndex : 0;
        var day = DateTime.Today;
        if (rbTomorrow.IsChecked == true)
            day = day.AddDays(1);
        return day.AddHours(hour).AddMinutes(minute);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = null;
        DialogResult = false;
        Close();
    }
}

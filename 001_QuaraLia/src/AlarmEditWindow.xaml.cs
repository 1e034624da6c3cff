/*
 * Edits one schedule entry through a session that must be resolved exactly once, by Save or by
 * CancelEdit. The constructor fills the fields from the entry: command or prompt by kind, the next
 * fire time in local time, and the interval only for recurring entries. Save checks the input,
 * builds a SchedulePatch and hands it to the session. The _resolved flag lets OnClosed cancel the
 * session only when nothing else resolved it.
 */
using System.Windows;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia;

/// <summary>
/// Edits one alarm (schedule entry) through an <see cref="AlarmEditSession"/>.
/// Shows the prompt (or command for command entries), <c>next_fire_at</c>,
/// <c>interval_seconds</c> (interval entries only), and <c>notes</c>.
/// Save/Cancel always resolve the session; closing the window without either
/// (the X button) is treated as Cancel.
/// </summary>
public partial class AlarmEditWindow : Window
{
    private readonly AlarmEditSession _session;
    private readonly ScheduleEntry _entry;
    /// <summary>
    /// Set once the session is saved or given up, so that the Closed handler does not also call
    /// CancelEdit.
    /// </summary>
    private bool _resolved;

    public AlarmEditWindow(AlarmEditSession session, ScheduleEntry entry)
    {
        InitializeComponent();
        _session = session ?? throw new System.ArgumentNullException(nameof(session));
        _entry = entry ?? throw new System.ArgumentNullException(nameof(entry));

        var isCommand = entry.Kind == ScheduleKind.Script;
        FieldLabel.Text = isCommand ? "Command" : "Prompt";
        PromptBox.Text = (isCommand ? entry.Command : entry.Prompt) ?? string.Empty;

        NotesBox.Text = entry.Notes ?? string.Empty;
        // A default NextFireAt counts as unset and leaves the box empty; the stored value is UTC,
        // shown here in local time.
        NextFireBox.Text = entry.NextFireAt == default
            ? string.Empty
            : entry.NextFireAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

        if (entry.Mode == ScheduleMode.Recurring)
            IntervalBox.Text = entry.IntervalSeconds?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        else
            IntervalPanel.Visibility = Visibility.Collapsed;

        // Closing by the X button or by Cancel both reach OnClosed, which cancels the session if
        // it is still open.
        Closed += OnClosed;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var isCommand = _entry.Kind == ScheduleKind.Script;

        var text = (PromptBox.Text ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            Warn(isCommand ? "Command cannot be empty." : "Prompt cannot be empty.");
            return;
        }

        // next_fire_at: empty → leave the next fire time unchanged.
        System.DateTime? nextFireAt = null;
        var nextFireText = (NextFireBox.Text ?? string.Empty).Trim();
        if (nextFireText.Length > 0)
        {
            if (!System.DateTime.TryParse(nextFireText, System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.None, out var local))
            {
                Warn("Enter a valid next-fire date/time, e.g. 2026-09-19 14:30:00.");
                return;
            }
            // TryParse with DateTimeStyles.None returns an Unspecified kind, and marking it Local
            // makes ToUniversalTime convert from the local zone, so 14:30 entered at UTC+2 becomes
            // 12:30 UTC.
            var localUnspec = System.DateTime.SpecifyKind(local, System.DateTimeKind.Local);
            nextFireAt = localUnspec.ToUniversalTime();
        }

        int? interval = null;
        if (_entry.Mode == ScheduleMode.Recurring)
        {
            // An empty box fails this parse, so recurring entries must always give a number; zero
            // or negative values are not rejected here.
            if (!int.TryParse((IntervalBox.Text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var seconds))
            {
                Warn("Interval must be a whole number of seconds.");
                return;
            }
            interval = seconds;
        }

        // Notes is always sent, as an empty string when blank, while the text goes only into
        // Prompt or Command, whichever matches the entry kind.
        var patch = new SchedulePatch(
            Prompt: isCommand ? null : text,
            Notes: NotesBox.Text ?? string.Empty,
            NextFireAtUtc: nextFireAt,
            IntervalSeconds: interval,
            Command: isCommand ? text : null);

        try
        {
            _session.Save(patch);
            _resolved = true;
            Close();
        }
        catch (System.ArgumentException ex)
        {
            MessageBox.Show(this, ex.Message, "Edit alarm", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
        {
            MessageBox.Show(this, ex.Message, "Edit alarm", MessageBoxButton.OK, MessageBoxImage.Error);
            // These errors end the edit: the window is marked resolved, so OnClosed will not call
            // CancelEdit as well.
            _resolved = true;
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void OnClosed(object? sender, System.EventArgs e)
    {
        // Skips sessions already saved or ended by an error in Save.
        if (_resolved) return;
        _resolved = true;
        try { _session.CancelEdit(); }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
        {
            MessageBox.Show(Owner ?? this, ex.Message, "Edit alarm", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Warn(string message)
    {
        MessageBox.Show(this, message, "Edit alarm", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}

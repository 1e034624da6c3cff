using System;
using System.Windows;
using QuaraLia.Core.Models;

namespace QuaraLia;

/// <summary>
/// All text is computed once in the constructor, so a changed entry needs a new row.
/// </summary>
public sealed class AlarmRowViewModel
{
    private const int PreviewMaxChars = 80;

    public AlarmRowViewModel(ScheduleEntry e)
    {
        Id = e.Id;
        Source = e;

        // A default NextFireAt means no next run and shows a dash.
        NextFireLocal = e.NextFireAt == default
            ? "—"
            : e.NextFireAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

        // An interval entry without IntervalSeconds reads "recurring"; every other mode reads
        // "one-shot".
        ModeText = e.Mode switch
        {
            ScheduleMode.Recurring when e.IntervalSeconds.HasValue => $"every {e.IntervalSeconds.Value} s",
            ScheduleMode.Recurring => "recurring",
            _ => "one-shot",
        };

        KindText = e.Kind == ScheduleKind.Script ? "Script" : "Prompt";

        TargetText = e.Target switch
        {
            ScheduleTarget.ChatId => string.IsNullOrEmpty(e.TargetChatId)
                ? "ChatId"
                : "ChatId: " + e.TargetChatId,
            ScheduleTarget.NewChat => "New chat",
            ScheduleTarget.SubChat => "Sub-chat",
            _ => e.Target.ToString(),
        };

        string body = e.Kind == ScheduleKind.Script ? (e.Command ?? string.Empty) : (e.Prompt ?? string.Empty);
        // Line breaks become spaces so the preview stays on one row; a 100-char body shows its
        // first 80 chars plus "…".
        body = body.Replace('\r', ' ').Replace('\n', ' ').Trim();
        Preview = body.Length <= PreviewMaxChars
            ? body
            : body[..PreviewMaxChars] + "…";

        StatusText = e.Status.ToString();

        // Cancelled rows render dimmed (opacity 0.5) so the user can tell they
        // won't fire without losing the row.
        RowOpacity = e.Status == ScheduleStatus.Cancelled ? 0.5 : 1.0;

        // Toggle button visibility: only the action that's actionable for this row shows.
        EnableVisibility = e.Status == ScheduleStatus.Cancelled ? Visibility.Visible : Visibility.Collapsed;
        DisableVisibility = e.Status == ScheduleStatus.Scheduled ? Visibility.Visible : Visibility.Collapsed;
        // Edit shows for Pending and Cancelled rows; any other status shows no buttons at all.
        EditVisibility = e.Status == ScheduleStatus.Scheduled || e.Status == ScheduleStatus.Cancelled
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public ScheduleEntry Source { get; }
    public string Id { get; }
    public string NextFireLocal { get; }
    public string ModeText { get; }
    public string KindText { get; }
    public string TargetText { get; }
    public string Preview { get; }
    public string StatusText { get; }

    /// <summary>Opacity hint for the row's <c>Border</c>. 0.5 when the entry is
    /// cancelled (dimmed but still rendered).</summary>
    public double RowOpacity { get; }

    /// <summary>Whether the Enable button is shown for this row (only for Cancelled rows).</summary>
    public Visibility EnableVisibility { get; }

    /// <summary>Whether the Disable button is shown for this row (only for Pending rows).</summary>
    public Visibility DisableVisibility { get; }

    public Visibility EditVisibility { get; }
}

using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Server-side workflow for editing an alarm while its window is still in force.
///
/// <para><see cref="ScheduleService.Update"/> owns the data-level handling of
/// editing an alarm, but the ordering is caller-side: the caller first disables
/// the alarm, runs its edit UI (review → validate → confirm → save), and
/// re-enables the alarm on save. Done by a UI, any exit — cancel, crash, a new
/// window fetching settings or model metadata — strands the alarm Disabled with
/// edits applied. This type moves that ordering server-side where it can be
/// proven by tests.</para>
///
/// <para>Usage: <see cref="Begin"/> before validation; let the user review and
/// fetch any validation data (a crash here is already safe); <see cref="Save"/>
/// the user's edits, or <see cref="CancelEdit"/> to abandon them.</para>
/// </summary>
public sealed class AlarmEditSession
{
    private readonly ScheduleService _svc;

    /// <summary>The alarm being edited.</summary>
    public string Id { get; }

    /// <summary>True when the alarm was Scheduled at <see cref="Begin"/> and has
    /// since been disabled for editing; false when the user had already disabled
    /// it. Only a WasEnabled session is re-armed by <see cref="Save"/> and
    /// <see cref="CancelEdit"/>.</summary>
    public bool WasEnabled { get; }

    private AlarmEditSession(ScheduleService svc, string id, bool wasEnabled)
    {
        _svc = svc;
        Id = id;
        WasEnabled = wasEnabled;
    }

    /// <summary>
    /// Begin an edit. A Scheduled alarm is disabled on the spot (goes through
    /// the normal <see cref="ScheduleService.Update"/> path). A Disabled alarm is
    /// already in the end state an edit needs. Throws
    /// <see cref="KeyNotFoundException"/> for an unknown id and
    /// <see cref="InvalidOperationException"/> for any other status.
    /// </summary>
    public static AlarmEditSession Begin(ScheduleService svc, string id)
    {
        // An unknown id throws here, before any alarm is touched. With duplicate ids the first
        // match wins.
        var entry = svc.List().FirstOrDefault(e => e.Id == id)
            ?? throw new KeyNotFoundException($"Schedule '{id}' not found");

        switch (entry.Status)
        {
            case ScheduleStatus.Scheduled:
                // The alarm is disabled before the session exists, so an exit before Save or
                // CancelEdit leaves it Disabled rather than firing with partial edits.
                svc.Update(id, new SchedulePatch(Enabled: false));
                return new AlarmEditSession(svc, id, wasEnabled: true);
            case ScheduleStatus.Disabled:
                return new AlarmEditSession(svc, id, wasEnabled: false);
            default:
                // Any status other than Scheduled or Disabled is refused, so no session is created
                // and nothing is changed.
                throw new InvalidOperationException(
                    $"Schedule '{id}' cannot be edited while status is '{entry.Status}'");
        }
    }

    /// <summary>
    /// Apply the user's edits and return the updated entry. <b>Arming is
    /// session-owned:</b> when <see cref="WasEnabled"/>, the patch's
    /// <c>Enabled</c> flag is overridden to true regardless of what the caller
    /// sent (including no flag) — the alarm's last user-approved state is
    /// "enabled", and edits do not change that. The re-enable goes through
    /// <see cref="ScheduleService.Update"/>.
    ///
    /// <para>For a Disabled-at-begin alarm the patch applies as given.</para>
    /// </summary>
    public ScheduleEntry Save(SchedulePatch userPatch)
    {
        // This overrides an explicit Enabled false from the caller too. Only a Disabled-at-begin
        // session can leave the alarm disabled.
        var effective = WasEnabled
            ? userPatch with { Enabled = true }
            : userPatch;
        return _svc.Update(Id, effective);
    }

    /// <summary>
    /// Abandon the edits and re-enable the alarm when the session disabled it.
    /// No-op when the session began on a disabled alarm.
    /// </summary>
    public void CancelEdit()
    {
        if (!WasEnabled) return;

        // Only Enabled is patched, and edits were never sent to Update, so the alarm returns to
        // its begin-time data.
        _svc.Update(Id, new SchedulePatch(Enabled: true));
    }
}

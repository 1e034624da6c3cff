namespace QuaraLia.Core.Services;

/// <summary>
/// Per-tab idle-progress accounting for a running review. Time = wall minutes
/// the reviewer did NOT make observable progress - not "ticks while running".
/// Activity (output received, user prompt, steering, Follow-up verb) resets the
/// window. Parked windows do not accrue. One instance per reviewer tab.
/// </summary>
public sealed class ReviewInactivityWatchdog
{
    private readonly TimeSpan _timeout;
    private readonly TimeSpan _nudge;
    private DateTime? _windowStart;
    private bool _parked;
    private bool _nudged;
    private bool _timedOut;
    private readonly object _lock = new();

    public ReviewInactivityWatchdog(int timeoutSeconds, int nudgeSeconds)
    {
        _timeout = TimeSpan.FromSeconds(timeoutSeconds);
        _nudge = TimeSpan.FromSeconds(nudgeSeconds);
    }

    public bool IsParked { get { lock (_lock) return _parked; } }

    /// <summary>Start the inactivity window (reviewer process started).</summary>
    public void Arm(DateTime nowUtc)
    {
        lock (_lock)
        {
            _windowStart = nowUtc;
            _nudged = false;
            _timedOut = false;
        }
    }

    /// <summary>Observable progress happened; restart the window unparked time.</summary>
    public void NoteActivity(DateTime nowUtc)
    {
        lock (_lock)
        {
            if (_windowStart == null) return;     // not armed (idle / blocked / done)
            _windowStart = nowUtc;
            _nudged = false;
            _timedOut = false;
        }
    }

    /// <summary>Parked state. Unparking restarts the window so parked time never
    /// accrues toward the timeout.</summary>
    public void SetParked(bool parked, DateTime nowUtc)
    {
        lock (_lock)
        {
            if (parked == _parked) return;
            _parked = parked;
            // Parking leaves the window start untouched. Only unparking an armed watchdog restarts
            // the window; unparking an unarmed one leaves it unarmed.
            if (!parked && _windowStart != null)
            {
                _windowStart = nowUtc;
                _nudged = false;
                _timedOut = false;
            }
        }
    }

    /// <summary>Evaluate at the tick cadence; returns Nudge once, Timeout once.</summary>
    public ReviewWatchdogAction Poll(DateTime nowUtc)
    {
        lock (_lock)
        {
            if (_parked || _windowStart == null) return ReviewWatchdogAction.None;
            var idle = nowUtc - _windowStart.Value;
            // Timeout is checked first, so a first poll already past the timeout returns Timeout
            // with no Nudge. With nudge 300 s and timeout 600 s, a first poll at 650 s gives
            // Timeout. A nudge set at or above the timeout never fires.
            if (idle >= _timeout)
            {
                // Timeout fires once per window. Later polls return None until Arm, NoteActivity
                // or unparking starts a new window.
                if (_timedOut) return ReviewWatchdogAction.None;
                _timedOut = true;
                return ReviewWatchdogAction.Timeout;
            }
            if (idle >= _nudge && !_nudged)
            {
                _nudged = true;
                return ReviewWatchdogAction.Nudge;
            }
            return ReviewWatchdogAction.None;
        }
    }

    /// <summary>
    /// Park when an orchestration pause is active, escalation is needed,
    /// or the reviewer is not active.
    /// </summary>
    public static bool ShouldPark(bool orchestrationPauseActive, bool needsEscalation, bool reviewerActive)
        => orchestrationPauseActive || needsEscalation || !reviewerActive;
}

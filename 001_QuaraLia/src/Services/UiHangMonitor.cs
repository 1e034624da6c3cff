namespace QuaraLia.Services;

/// <summary>
/// Pure detector behind the UI-hang watchdog: the watchdog thread polls it every heartbeat, and
/// the UI thread acknowledges each heartbeat it processes. When no heartbeat has been acknowledged
/// for <see cref="HangThreshold"/> a hang is declared, then re-reported every Nth poll while it
/// lasts, and the next acknowledgement reports the recovery. The caller supplies the clock.
/// </summary>
public class UiHangMonitor
{
    private readonly object _gate = new();
    private readonly Func<DateTime> _clock;
    private readonly int _escalateEveryNPolls;
    private DateTime _lastAckUtc;
    private bool _declared;
    private int _pollsSinceReport;
    private DateTime? _lastResumeUtc;

    public UiHangMonitor(Func<DateTime> clock, TimeSpan heartbeatInterval, TimeSpan hangThreshold, int escalateEveryNPolls)
    {
        _clock = clock;
        HeartbeatInterval = heartbeatInterval;
        HangThreshold = hangThreshold;
        // At least 1: a value of 1 re-reports the hang on every poll after the first.
        _escalateEveryNPolls = Math.Max(1, escalateEveryNPolls);
        _lastAckUtc = clock();
    }

    public TimeSpan HeartbeatInterval { get; }
    public TimeSpan HangThreshold { get; }

    /// <summary>When the machine last resumed from sleep, or null if it has not since start.</summary>
    public DateTime? LastResumeUtc { get { lock (_gate) return _lastResumeUtc; } }

    /// <summary>Called on the UI thread for each processed heartbeat; returns the recovery of a declared hang.</summary>
    public UiHangRecovered? RecordHeartbeatAck()
    {
        lock (_gate)
        {
            var now = _clock();
            var since = _lastAckUtc;
            _lastAckUtc = now;
            if (!_declared) return null;
            _declared = false;
            _pollsSinceReport = 0;
            return new UiHangRecovered(since, now, now - since);
        }
    }

    /// <summary>Called by the watchdog thread; returns a declared hang or an escalation of one.</summary>
    public UiHangDeclared? Poll()
    {
        lock (_gate)
        {
            var stale = _clock() - _lastAckUtc;
            if (stale < HangThreshold) return null;
            if (!_declared)
            {
                _declared = true;
                _pollsSinceReport = 0;
                return new UiHangDeclared(_lastAckUtc, stale, IsInitial: true);
            }
            if (++_pollsSinceReport < _escalateEveryNPolls) return null;
            _pollsSinceReport = 0;
            return new UiHangDeclared(_lastAckUtc, stale, IsInitial: false);
        }
    }

    /// <summary>Starts counting afresh from now, dropping any open episode without a report.</summary>
    public void ResetBaseline()
    {
        lock (_gate)
        {
            _lastAckUtc = _clock();
            _declared = false;
            _pollsSinceReport = 0;
        }
    }

    /// <summary>A resume from sleep is no hang: the time asleep is not counted.</summary>
    public void NotifyResumed()
    {
        lock (_gate) _lastResumeUtc = _clock();
        ResetBaseline();
    }
}

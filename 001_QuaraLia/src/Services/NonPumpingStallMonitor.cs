namespace QuaraLia.Services;

/// <summary>
/// Pure state machine over the main-window responsiveness probe (a message that must be answered
/// within the probe timeout). The first failed probe declares the window non-pumping, every Nth
/// further failed probe reports an interior event, and the first answered probe reports the
/// recovery. The caller supplies the time of each poll.
/// </summary>
public sealed class NonPumpingStallMonitor
{
    private readonly object _gate = new();
    private readonly int _conversionThreshold;
    private DateTime? _sinceUtc;
    private int _pollsSinceReport;

    public NonPumpingStallMonitor(int conversionThreshold = 5)
    {
        _conversionThreshold = Math.Max(1, conversionThreshold);
    }

    public NonPumpingEvent? Poll(bool mainWindowResponsive, DateTime now)
    {
        lock (_gate)
        {
            if (mainWindowResponsive)
            {
                if (_sinceUtc is not { } since) return null;
                _sinceUtc = null;
                _pollsSinceReport = 0;
                return new NonPumpingEvent(NonPumpingPhase.Recovered, since, now - since);
            }
            if (_sinceUtc is not { } start)
            {
                _sinceUtc = now;
                _pollsSinceReport = 0;
                return new NonPumpingEvent(NonPumpingPhase.Declared, now, TimeSpan.Zero);
            }
            if (++_pollsSinceReport < _conversionThreshold) return null;
            _pollsSinceReport = 0;
            return new NonPumpingEvent(NonPumpingPhase.Interior, start, now - start);
        }
    }

    /// <summary>Clears the episode without a report (e.g. after the probe thread itself was frozen).</summary>
    public void ResetBaseline()
    {
        lock (_gate)
        {
            _sinceUtc = null;
            _pollsSinceReport = 0;
        }
    }
}

namespace QuaraLia.Core.Services;

// Pure state machine: given observation polls, decide when a modal blockade of the
// main window has lasted >= threshold. No UI dependency; the caller supplies the clock.
public sealed class ModalBlockMonitor
{
    private readonly object _gate = new();
    private readonly int _stillBlockingUpdateEveryNPolls;
    /// <summary>
    /// Set on the first disabled poll. Cleared whenever a poll sees the window enabled.
    /// </summary>
    private DateTime? _disabledSinceUtc;
    private bool _isBlocking;
    private bool _appModalAtOnset;
    private int _pollsSinceLastUpdate;

    public TimeSpan Threshold { get; }

    public bool IsBlocking
    {
        get { lock (_gate) { return _isBlocking; } }
    }

    public ModalBlockMonitor(TimeSpan threshold, int stillBlockingUpdateEveryNPolls = 5)
    {
        Threshold = threshold;
        // Clamped to at least 1. A value of 1 reports StillBlocking on every poll after Declared.
        _stillBlockingUpdateEveryNPolls = Math.Max(1, stillBlockingUpdateEveryNPolls);
    }

    // One observation poll. Returns a transition event, or null when nothing changed this
    // poll (still below threshold, or a "still blocking" poll that is not yet the Nth
    // consecutive one).
    public ModalBlockEvent? Poll(bool mainWindowDisabled, bool appModalDeclared, DateTime now)
    {
        lock (_gate)
        {
            if (!mainWindowDisabled)
            {
                if (_isBlocking)
                {
                    var since = _disabledSinceUtc ?? now;
                    var recovered = new ModalBlockEvent(ModalBlockPhase.Recovered, since, now - since, _appModalAtOnset);
                    _isBlocking = false;
                    _disabledSinceUtc = null;
                    _pollsSinceLastUpdate = 0;
                    return recovered;
                }

                // A re-enable before the threshold restarts the timer. With a 10 s threshold,
                // disabled at 0–8 s, enabled at 9 s and disabled again at 12 s, timing starts over
                // at 12 s.
                _disabledSinceUtc = null;
                return null;
            }

            _disabledSinceUtc ??= now;
            // Duration runs from the first disabled poll. Declared therefore carries a duration of
            // at least the threshold, rounded up to poll spacing.
            var duration = now - _disabledSinceUtc.Value;

            if (!_isBlocking)
            {
                if (duration < Threshold)
                    return null;

                _isBlocking = true;
                // Captured once at onset. StillBlocking and Recovered report the onset value, not
                // later readings.
                _appModalAtOnset = appModalDeclared;
                _pollsSinceLastUpdate = 0;
                return new ModalBlockEvent(ModalBlockPhase.Declared, _disabledSinceUtc.Value, duration, appModalDeclared);
            }

            // With N = 5, StillBlocking fires on the 5th, 10th, … poll after Declared.
            _pollsSinceLastUpdate++;
            if (_pollsSinceLastUpdate < _stillBlockingUpdateEveryNPolls)
                return null;

            _pollsSinceLastUpdate = 0;
            return new ModalBlockEvent(ModalBlockPhase.StillBlocking, _disabledSinceUtc.Value, duration, _appModalAtOnset);
        }
    }

    // Clears all blocking state without emitting an event.
    public void ResetBaseline()
    {
        lock (_gate)
        {
            _disabledSinceUtc = null;
            _isBlocking = false;
            _appModalAtOnset = false;
            _pollsSinceLastUpdate = 0;
        }
    }
}

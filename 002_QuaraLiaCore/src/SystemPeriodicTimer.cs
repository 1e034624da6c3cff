/*
 * Raises Tick once per interval from a background loop over a PeriodicTimer until stopped or
 * disposed. Start creates a fresh timer under the lock and launches the loop unawaited. Stop and
 * Dispose detach the timer under the lock and dispose it outside, which ends the pending wait. One
 * lock guards the interval, the current timer and both flags. After Dispose, Start does nothing.
 */
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core;

/// <summary>
/// Wall-clock periodic timer backed by <see cref="PeriodicTimer"/> and
/// <see cref="PeriodicTimer.WaitForNextTickAsync"/>.
/// </summary>
public sealed class SystemPeriodicTimer : IPeriodicTimer
{
    private TimeSpan _interval;
    private PeriodicTimer? _timer;
    private bool _running;
    private bool _disposed;

    private readonly object _gate = new();

    public SystemPeriodicTimer(TimeSpan interval)
    {
        _interval = interval;
    }

    public TimeSpan Interval
    {
        get
        {
            lock (_gate)
                return _interval;
        }
        set
        {
            lock (_gate)
            {
                _interval = value;
                // Setting Interval while running retargets the live timer's Period, so the next
                // tick uses the new value without a restart.
                if (_timer is { } timer)
                {
                    try
                    {
                        timer.Period = value;
                    }
                    catch (ObjectDisposedException)
                    {
                        // Racing with Stop or Dispose — ignore.
                    }
                }
            }
        }
    }

    public bool IsEnabled
    {
        get
        {
            lock (_gate)
                return _running;
        }
    }

    public event Action? Tick;

    public void Start()
    {
        PeriodicTimer timer;
        lock (_gate)
        {
            if (_disposed || _running)
                return;
            _running = true;
            timer = new PeriodicTimer(_interval);
            _timer = timer;
        }

        // The returned task is discarded because the loop catches both handler exceptions and
        // disposal itself.
        _ = RunLoopAsync(timer);
    }

    public void Stop()
    {
        PeriodicTimer? toDispose;
        lock (_gate)
        {
            if (!_running)
                return;
            _running = false;
            toDispose = _timer;
            _timer = null;
        }

        // PeriodicTimer.Dispose makes any pending WaitForNextTickAsync return false,
        // which ends the loop.
        try
        {
            toDispose?.Dispose();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed — that is what Stop wanted anyway.
        }
    }

    private async Task RunLoopAsync(PeriodicTimer timer)
    {
        CancellationToken token = CancellationToken.None;

        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                bool shouldTick;
                lock (_gate)
                {
                    // The reference check makes an older loop exit if Stop and Start have since
                    // installed a new timer, so a stale loop never raises Tick alongside the new
                    // one.
                    shouldTick = _running && ReferenceEquals(_timer, timer);
                }

                if (!shouldTick)
                    break;

                try
                {
                    Tick?.Invoke();
                }
                catch (Exception ex)
                {
                    // Handler exceptions are logged and swallowed so one failing subscriber does
                    // not end the loop.
                    CoreDiagnostics.Log("TIMER", $"SystemPeriodicTimer tick handler threw: {ex}");
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // Disposed while waiting — normal stop path.
        }
    }

    public void Dispose()
    {
        PeriodicTimer? toDispose;
        lock (_gate)
        {
            if (_disposed)
                return;
            // Setting the flag blocks any later Start, and a running timer is stopped here too, so
            // calling Stop first is not required.
            _disposed = true;
            _running = false;
            toDispose = _timer;
            _timer = null;
        }

        try
        {
            toDispose?.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}

/// <summary>
/// <see cref="SystemPeriodicTimer"/> factory.
/// </summary>
public sealed class SystemPeriodicTimerFactory : IPeriodicTimerFactory
{
    /// <summary>
    /// Each call returns a new timer that does not tick until Start is called.
    /// </summary>
    public IPeriodicTimer Create(TimeSpan interval) => new SystemPeriodicTimer(interval);
}

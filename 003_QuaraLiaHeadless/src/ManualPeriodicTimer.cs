using QuaraLia.Core.Abstractions;

namespace QuaraLia.Headless;

/// <summary>
/// A periodic timer that never ticks on its own: its owner raises each tick with
/// <see cref="Fire"/> from its own thread, and only while the timer is started.
/// </summary>
internal sealed class ManualPeriodicTimer : IPeriodicTimer
{
    public ManualPeriodicTimer(TimeSpan interval)
    {
        Interval = interval;
    }

    public TimeSpan Interval { get; set; }

    public bool IsEnabled { get; private set; }

    public event Action? Tick;

    public void Start() => IsEnabled = true;

    public void Stop() => IsEnabled = false;

    /// <summary>Raises one tick when the timer is started.</summary>
    public void Fire()
    {
        if (IsEnabled)
            Tick?.Invoke();
    }
}

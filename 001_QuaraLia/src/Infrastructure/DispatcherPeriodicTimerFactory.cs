using System.Windows.Threading;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Infrastructure;

/// <summary>
/// The desktop's <see cref="IPeriodicTimerFactory"/>: timers that tick on the UI dispatcher.
/// </summary>
public sealed class DispatcherPeriodicTimerFactory : IPeriodicTimerFactory
{
    public IPeriodicTimer Create(TimeSpan interval) => new DispatcherPeriodicTimer(interval);

    private sealed class DispatcherPeriodicTimer : IPeriodicTimer
    {
        private readonly DispatcherTimer _timer;

        public DispatcherPeriodicTimer(TimeSpan interval)
        {
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += (_, _) => Tick?.Invoke();
        }

        public TimeSpan Interval
        {
            get => _timer.Interval;
            set => _timer.Interval = value;
        }

        public bool IsEnabled => _timer.IsEnabled;

        public event Action? Tick;

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();
    }
}

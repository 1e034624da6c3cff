using QuaraLia.Core.Abstractions;

namespace QuaraLia.Headless;

/// <summary>
/// Creates <see cref="ManualPeriodicTimer"/>s and keeps each one, in creation order, so the owner
/// can fire the timers its consumer made.
/// </summary>
internal sealed class ManualPeriodicTimerFactory : IPeriodicTimerFactory
{
    public List<ManualPeriodicTimer> Created { get; } = new();

    public IPeriodicTimer Create(TimeSpan interval)
    {
        var timer = new ManualPeriodicTimer(interval);
        Created.Add(timer);
        return timer;
    }
}

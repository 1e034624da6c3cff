/*
 * A start/stop timer that raises Tick at its Interval, plus a factory that creates one per
 * interval.
 */
namespace QuaraLia.Core.Abstractions;

public interface IPeriodicTimer
{
    TimeSpan Interval { get; set; }
    bool IsEnabled { get; }
    event Action? Tick;
    void Start();
    void Stop();
}

public interface IPeriodicTimerFactory
{
    IPeriodicTimer Create(TimeSpan interval);
}

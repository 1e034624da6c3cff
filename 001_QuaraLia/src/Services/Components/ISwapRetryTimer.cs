namespace QuaraLia.Services.Components;

/// <summary>The retry timer of a deferred headless binary swap (HeadlessSwapCoordinator).</summary>
public interface ISwapRetryTimer : IDisposable
{
    void Start();
    void Stop();
}

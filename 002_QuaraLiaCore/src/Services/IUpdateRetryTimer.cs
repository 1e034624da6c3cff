namespace QuaraLia.Core.Services;

/// <summary>Periodic retry of a deferred update; stopped on launch or dispose.</summary>
public interface IUpdateRetryTimer
{
    void Start();
    void Stop();
}

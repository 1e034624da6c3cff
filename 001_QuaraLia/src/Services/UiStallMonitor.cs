namespace QuaraLia.Services;

/// <summary>
/// The short-horizon stall tier: the same heartbeat detector as <see cref="UiHangMonitor"/> on a
/// millisecond heartbeat and threshold, re-reporting a long stall only every
/// <c>stallRunThreshold</c> polls so the log stays quiet.
/// </summary>
public sealed class UiStallMonitor : UiHangMonitor
{
    public UiStallMonitor(Func<DateTime> clock, TimeSpan heartbeatInterval, TimeSpan stallThreshold, int stallRunThreshold)
        : base(clock, heartbeatInterval, stallThreshold, stallRunThreshold)
    {
    }

    public TimeSpan StallThreshold => HangThreshold;
}

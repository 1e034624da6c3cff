namespace QuaraLia.Core.Services;

/// <summary>Whether the background work a turn started is still running.</summary>
public enum BackgroundWaitMarker
{
    Unknown,
    StillRunning,
    AllDone,
}

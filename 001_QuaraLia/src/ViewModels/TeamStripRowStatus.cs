namespace QuaraLia.ViewModels;

/// <summary>The state shown on a team strip row.</summary>
public enum TeamStripRowStatus
{
    NotRunning,
    Running,
    AwaitingUser,
    Stalled,
    PausedByUser,
    PausedForLimit,
    PausedForOffline,
    Error
}

namespace QuaraLia.Core.Services;

/// <summary>What a poll that found stale data or an expired token should do next.</summary>
internal enum UsagePingDecision
{
    /// <summary>No answer and no token problem: nothing to refresh.</summary>
    NoPingNeeded,
    /// <summary>A concurrent poll already produced an answer.</summary>
    AlreadyAnswered,
    /// <summary>The token is bad but a refresh token exists: spend a ping.</summary>
    NeedsPing,
    /// <summary>The token is bad and cannot be refreshed: the user must log in again.</summary>
    NeedsRelogin,
    /// <summary>The usage API has not been asked yet this session: the answer is still to come.</summary>
    AwaitingFirstFetch,
}

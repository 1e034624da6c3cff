namespace QuaraLia.Core.Services;

/// <summary>Pure decision inputs for a poll that found stale data / an expired token.</summary>
internal readonly struct UsagePingInputs
{
    /// <summary>A concurrent poll landed fresh data during our backoff sleep — no ping needed.</summary>
    public bool HasFreshData { get; init; }
    /// <summary>A concurrent poll was rate-limited but still produced an answer — no ping needed.</summary>
    public bool IsRateLimitedAnswer { get; init; }
    /// <summary>
    /// Chooses, when the token is bad, between a refresh ping and a fresh login.
    /// </summary>
    public bool HasRefreshToken { get; init; }
    /// <summary>The access token's expiry has already passed.</summary>
    public bool AccessTokenExpired { get; init; }
    /// <summary>The usage poll itself answered 401/403 — the token is dead regardless of clocks.</summary>
    public bool AuthErrorObserved { get; init; }
}

/// <summary>
/// Check order matters: an existing answer wins over any token problem.
/// </summary>
internal static class UsagePingClassifier
{
    /// <summary>
    /// Pure classification of a poll that found stale data or an expired token.
    /// </summary>
    public static UsagePingDecision Classify(UsagePingInputs inputs)
    {
        // A concurrent poll already produced an answer (fresh data or a rate-limited
        // answer). Never spend a ping on existing data.
        if (inputs.HasFreshData || inputs.IsRateLimitedAnswer)
        {
            // This is returned even when the token has also expired or a 401/403 was seen.
            return UsagePingDecision.AlreadyAnswered;
        }

        // A token problem without a refresh token means the user must log in again;
        // with a refresh token a ping is needed.
        var tokenIssue = inputs.AccessTokenExpired || inputs.AuthErrorObserved;
        // For example, an expired token or a 401/403 with no refresh token leads to relogin.
        if (tokenIssue && !inputs.HasRefreshToken)
        {
            return UsagePingDecision.NeedsRelogin;
        }
        if (tokenIssue)
        {
            // A token problem with a refresh token available needs a ping.
            return UsagePingDecision.NeedsPing;
        }
        // No answer and no token problem: nothing to refresh.
        return UsagePingDecision.NoPingNeeded;
    }
}

namespace QuaraLia.Core.Services;

/// <summary>Outcome of renewing the cloud sign-in token.</summary>
public enum RenewOutcome
{
    Renewed,
    /// <summary>No token is stored: nothing to renew.</summary>
    NoToken,
    /// <summary>The server rejected the token; the user must sign in again.</summary>
    Unauthorized,
    /// <summary>Network or server trouble; the renewal backs off and is tried again.</summary>
    TransientError,
}

namespace QuaraLia.Core.Models;

/// <summary>
/// Structured error classification for weekly usage API calls.
/// Lives in Core (not Admin) so LimitGovernor / QuaraLia.Team can reference the usage-API
/// error taxonomy without a host dependency, and so the <c>Admin</c> compatibility facade
/// forwards to a single Core type.
/// </summary>
public enum UsageFetchError
{
    None,
    Auth,
    /// <summary>
    /// Split on whether the response gave a retry deadline, so the caller can wait precisely or
    /// back off blindly.
    /// </summary>
    RateLimitedWithDeadline,
    RateLimitedNoDeadline,
    HttpClient4xx,
    HttpServer5xx,
    Parse,
    Network,
    Internal,
    /// <summary>
    /// Not an error condition: no usage data exists yet because no request has been made this
    /// session.
    /// </summary>
    AuthAwaitingFirstRequest, // OAuth no calls for this session yet, API not accessed
}

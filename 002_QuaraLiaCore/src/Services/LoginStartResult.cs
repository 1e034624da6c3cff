namespace QuaraLia.Core.Services;

/// <summary>Answer to starting a node login: the session, the URL to open and the state.</summary>
public sealed class LoginStartResult
{
    public string? SessionId { get; init; }
    public string? LoginUrl { get; init; }
    public LoginState State { get; init; }
    /// <summary>True when the start was refused because another login is still pending.</summary>
    public bool Refused { get; init; }
    public string? Error { get; init; }
}

namespace QuaraLia.Core.Services;

/// <summary>A node login session's current state.</summary>
public sealed class NodeLoginStatus
{
    public LoginState State { get; init; }
    public string? Email { get; init; }
    public string? Error { get; init; }
}

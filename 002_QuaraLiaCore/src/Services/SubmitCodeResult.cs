namespace QuaraLia.Core.Services;

/// <summary>Answer to submitting the login code: the state and, on success, the signed-in email.</summary>
public sealed class SubmitCodeResult
{
    public LoginState State { get; init; }
    public string? Email { get; init; }
    public string? Error { get; init; }
}

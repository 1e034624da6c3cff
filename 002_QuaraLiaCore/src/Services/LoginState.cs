namespace QuaraLia.Core.Services;

/// <summary>Where a node login session stands.</summary>
public enum LoginState
{
    AwaitingUrl,
    AwaitingCode,
    Ok,
    Failed,
    Expired,
}

namespace QuaraLia.Services.Executor;
/// <summary>
/// How one executor tool run ended: a success, a refusal the user or the
/// sandbox made, or a failure.
/// </summary>
public enum ResultKind
{
    Success,
    /// <summary>
    /// Denied is a refusal, not a failure, and is reported apart from Error.
    /// </summary>
    Denied,
    Error,
}

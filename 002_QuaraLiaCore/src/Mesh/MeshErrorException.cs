namespace QuaraLia.Core.Mesh;

/// <summary>
/// Thrown by mesh command handlers to return a coded error to the caller.
/// </summary>
public sealed class MeshErrorException : Exception
{
    /// <summary>
    /// Code is a machine-readable error category such as "INVALID_PARAMS". The message is meant to
    /// be read by people.
    /// </summary>
    public MeshErrorException(string code, string message, bool retryable = false, object? details = null)
        : base(message)
    {
        Code = code;
        Retryable = retryable;
        Details = details;
    }

    public string Code { get; }

    public bool Retryable { get; }

    public object? Details { get; }
}

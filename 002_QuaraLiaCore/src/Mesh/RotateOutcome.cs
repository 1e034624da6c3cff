namespace QuaraLia.Core.Mesh;

/// <summary>
/// The result of a machine-key rotation: success = the relay accepted the new key;
/// failure = did not rotate; <see cref="AlreadyRotated"/> = the key had already been rotated elsewhere
/// (possible theft), kept apart so callers can tell the two failure reasons apart.
/// </summary>
public sealed record RotateOutcome(bool Ok, string Message, bool AlreadyRotated = false)
{
    /// The relay accepted the new key.
    public static RotateOutcome Success(string message) => new(Ok: true, Message: message);

    /// The relay rejected the old key because it was already rotated elsewhere — possible theft.
    public static RotateOutcome Theft(string message) =>
        new(Ok: false, Message: message, AlreadyRotated: true);

    /// Any other failure.
    public static RotateOutcome Failed(string message) => new(Ok: false, Message: message);
}

namespace QuaraLia.Core.Services;

/// <summary>Outcome of a name check: valid, or invalid with a message.</summary>
public readonly record struct NameValidationResult(bool IsValid, string? Message)
{
    /// <summary>
    /// Valid carries no message; Invalid always carries the supplied one.
    /// </summary>
    public static NameValidationResult Valid() => new(true, null);

    public static NameValidationResult Invalid(string message) => new(false, message);
}

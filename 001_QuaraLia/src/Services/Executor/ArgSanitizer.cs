/*
 * Checks one argument value against rules that depend on its ArgType and returns whether it
 * passed, with a readable reason. The checks run in a fixed order and the first failure is the one
 * reported.
 */
namespace QuaraLia.Services.Executor;

public static class ArgSanitizer
{
    private static readonly char[] ForbiddenCharsAll =
    [
        '\0', '\n', '\r',
        '&', '|', ';', '$', '`', '<', '>', '(', ')', '{', '}',
        '"', '\'', '%'
    ];

    private static readonly string[] ForbiddenSubstrings =
    [
        "&&", "||", "$(", "${", ">>", "<<", " --"
    ];

    /// <summary>
    /// Paths may be up to 4096 characters long; string and package values up to 512.
    /// </summary>
    private const int MaxLengthPath = 4096;
    private const int MaxLengthDefault = 512;

    public static (bool Valid, string? Reason) Validate(string value, ArgType type)
    {
        if (value == null)
            return (false, "Value is null.");

        var maxLength = type == ArgType.Path ? MaxLengthPath : MaxLengthDefault;
        if (value.Length > maxLength)
            return (false, $"Value exceeds maximum length of {maxLength} characters.");

        if (value.Length == 0)
            return (false, "Value is empty.");

        // Rejects values such as "-rf" that a program would read as an option.
        if (value.StartsWith('-'))
            return (false, "Value must not start with a dash.");

        var forbiddenIndex = value.IndexOfAny(ForbiddenCharsAll);
        if (forbiddenIndex >= 0)
            return (false, $"Forbidden character '{value[forbiddenIndex]}' at position {forbiddenIndex}.");

        // Backslashes are allowed only in Path values, e.g. src\app.
        if (type != ArgType.Path && value.Contains('\\'))
            return (false, "Backslash is not allowed for this argument type.");

        // " --" catches an option placed after a space, as in "foo --force".
        foreach (var forbidden in ForbiddenSubstrings)
        {
            if (value.Contains(forbidden, StringComparison.Ordinal))
                return (false, $"Forbidden substring '{forbidden}' found in value.");
        }

        // Package values must be a single word, while string and path values may contain spaces.
        if (type == ArgType.Package)
        {
            for (var i = 0; i < value.Length; i++)
            {
                if (char.IsWhiteSpace(value[i]))
                    return (false, $"Whitespace is not allowed in package names (position {i}).");
            }
        }

        return (true, null);
    }
}

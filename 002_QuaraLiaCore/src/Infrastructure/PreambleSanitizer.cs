namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Cross-platform sanitisation for session preamble pieces.
/// </summary>
public static class PreambleSanitizer
{
    /// <summary>Replaces newlines and prompt-framing characters (<c>&lt;</c>, <c>&gt;</c>, <c>`</c>) with spaces.</summary>
    public static string Sanitize(string? value)
    {
        // Null and empty both yield "", and the result is trimmed, so framing characters at the
        // ends disappear entirely.
        if (string.IsNullOrEmpty(value)) return "";
        var chars = value.Select(c => c switch
        {
            '\n' or '\r' or '<' or '>' or '`' => ' ',
            _ => c
        }).ToArray();
        return new string(chars).Trim();
    }

    /// <summary>Whitelist variant (e.g. project name): letters, digits and a small set of punctuation pass; all else becomes a space.</summary>
    public static string SanitizeStrict(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Whitelist: any character not listed, including tabs and newlines, becomes a space.
        var chars = value.Select(c => char.IsLetterOrDigit(c)
            || " ._@:-/\\()&+,'\"".Contains(c) ? c : ' ').ToArray();
        return new string(chars).Trim();
    }

    /// <summary>Whitelist variant for path embeds: letters, digits, space and <c>. _ @ : - " / \</c> pass; all else becomes a space.</summary>
    public static string SanitizePreamble(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Narrower than SanitizeStrict: parentheses, '&', '+', ',' and the apostrophe are also
        // replaced.
        var chars = value.Select(c => char.IsLetterOrDigit(c)
            || " ._@:-\"/\\".Contains(c) ? c : ' ').ToArray();
        return new string(chars).Trim();
    }
}

using System.Text.RegularExpressions;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Shared validation for project version strings. A well-formed version is strictly
/// <c>MAJOR.MINOR.PATCH</c> — three dot-separated runs of ASCII digits. Keeping one validator
/// here avoids the drift a second hand-copy would risk.
/// </summary>
public static class VersionString
{
    /// <summary>
    /// The pattern uses [0-9] rather than \d because .NET's \d also matches non-ASCII Unicode
    /// digits.
    /// </summary>
    private static readonly Regex Pattern = new(
        "^[0-9]+\\.[0-9]+\\.[0-9]+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>True when <paramref name="v"/> is a well-formed MAJOR.MINOR.PATCH string.</summary>
    public static bool IsValid(string? v)
    {
        if (string.IsNullOrEmpty(v)) return false;
        // .NET's $ also matches before a trailing \n, which would otherwise let "5.3.2\n" through;
        // reject any line terminator up front.
        if (v.IndexOf('\n') >= 0 || v.IndexOf('\r') >= 0) return false;
        return Pattern.IsMatch(v);
    }

    /// <summary>
    /// Normalizes a raw project version string to the validated MAJOR.MINOR.PATCH core. Returns
    /// false for null/empty/whitespace input. Trims surrounding whitespace, then truncates AT THE
    /// FIRST '+' / ' ' / '(' — SemVer build metadata, a tail annotation, or a suffix — before
    /// validating with <see cref="IsValid"/>.
    /// </summary>
    public static bool TryNormalize(string? raw, out string normalized)
    {
        // normalized is "" on every false return.
        normalized = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var trimmed = raw.Trim();
        // "1.2.3+build.5" and "1.2.3 (beta)" both yield "1.2.3". "1.2.3-rc1" fails, because '-' is
        // not a cut character and the hyphen reaches IsValid.
        var cutAt = trimmed.IndexOfAny(new[] { '+', ' ', '(' });
        var core = cutAt >= 0 ? trimmed.Substring(0, cutAt) : trimmed;
        if (!IsValid(core)) return false;
        normalized = core;
        return true;
    }
}

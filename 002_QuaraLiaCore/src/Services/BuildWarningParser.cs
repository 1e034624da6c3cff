using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services;

/// <summary>A parsed MSBuild warning line.</summary>
public sealed record ParsedBuildWarning(string Code, string Text, string ProjectPath, string Url, string Subject);

/// <summary>
/// Parses build log text into warning records with code, subject, project path and (if present)
/// URL. Pure and deterministic. Subject is derived for NU codes only (quoted-name plus
/// version heuristic); other codes get a null subject.
/// </summary>
public static class BuildWarningParser
{
    /// <summary>
    /// Each match is bounded. A timeout skips that line, or yields a null URL or subject, rather
    /// than failing the whole parse.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(5);

    // MSBuild warning line format: "<path> : warning <CODE> : <message>".
    // The path group is lazy so the FIRST " : warning " separator wins (paths never contain " : warning ").
    private static readonly Regex WarningLineRegex = new(
        @"^(?<path>.+?)\s*:\s*warning\s+(?<code>[A-Za-z]+[0-9]+)\s*:\s?(?<text>.*)$",
        RegexOptions.CultureInvariant,
        MatchTimeout);

    // NuGet logs a more-info URL in round brackets (NU1701, NU1608) or as bare text (MSB3277).
    private static readonly Regex UrlRegex = new(
        @"https?://\S+",
        RegexOptions.CultureInvariant,
        MatchTimeout);

    // A quoted package name followed by a version, e.g. "Package 'X' 1.2.3" — maps to (package, version).
    private static readonly Regex NuSubjectRegex = new(
        @"[""'«“]([^""'»”]+)[""'»”]\s+v?([0-9][0-9A-Za-z.\-]*)",
        RegexOptions.CultureInvariant,
        MatchTimeout);

    /// <summary>Parses plain build log text into the warning list (not deduplicated).</summary>
    public static IReadOnlyList<ParsedBuildWarning> ParseWarnings(string plainText)
    {
        var result = new List<ParsedBuildWarning>();
        if (string.IsNullOrEmpty(plainText))
        {
            return result;
        }

        // Splitting on '\n' and trimming '\r' handles both LF and CRLF logs.
        var lines = plainText.Split('\n');
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r').Trim();
            if (line.Length == 0)
            {
                continue;
            }

            Match lineMatch;
            try
            {
                lineMatch = WarningLineRegex.Match(line);
            }
            catch (RegexMatchTimeoutException)
            {
                continue;
            }

            if (!lineMatch.Success)
            {
                continue;
            }

            // Code is letters then digits, such as CS8618 or NU1701.
            var code = lineMatch.Groups["code"].Value;
            var text = lineMatch.Groups["text"].Value.Trim();
            // This is the text before the first " : warning". For compiler lines it can keep a
            // position suffix, as in "A.cs(10,5)".
            var relativePath = lineMatch.Groups["path"].Value.Trim();

            result.Add(new ParsedBuildWarning(
                Code: code,
                Text: text,
                ProjectPath: relativePath,
                Url: ExtractUrl(text),
                Subject: DeriveSubject(code, text)));
        }

        return result;
    }

    private static string ExtractUrl(string text)
    {
        try
        {
            var match = UrlRegex.Match(text);
            // Only the first URL is kept. Trailing punctuation swallowed by \S+ is stripped, so a
            // URL followed by ")." loses both characters.
            return match.Success ? match.Value.TrimEnd('.', ',', ';', ')', ']', '>', '"', '\'') : null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    // For NU codes the subject is the first quoted name followed by a version, as
    // "<package> <version>". Non-NU codes: null.
    private static string DeriveSubject(string code, string text)
    {
        // The NU check ignores case, so "nu1701" also gets a subject.
        if (!code.StartsWith("NU", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            // Only the first quoted-name-plus-version match is used. "Package 'Foo' v1.2.3" gives
            // "Foo 1.2.3", with the optional leading v dropped.
            var match = NuSubjectRegex.Match(text);
            if (!match.Success)
            {
                return null;
            }

            var package = match.Groups[1].Value.Trim();
            var currentVersion = match.Groups[2].Value.Trim();
            // A quoted name made only of spaces trims to empty and gives no subject.
            if (package.Length == 0 || currentVersion.Length == 0)
            {
                return null;
            }

            return package + " " + currentVersion;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }
}

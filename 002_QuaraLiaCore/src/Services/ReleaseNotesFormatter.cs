using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Formats a single <c>git show</c>-style release-notes string into a
/// headline plus a body: the commit subject is the headline; the commit
/// body (blank-line separated, subject excluded) is the body; trailing
/// trailer lines (Co-Authored-By:, QuaraLia-Commit:, Signed-off-by:, and
/// the "Generated with [Claude Code]" marker) are stripped only when they
/// are the very last non-blank lines — dropping any trailing blank lines
/// before them too. The headline loses a conventional-commit prefix
/// (<c>release:</c> / <c>fix:</c> / <c>deploy:</c>). Blank or all-whitespace
/// input yields two empty strings (empty headline, empty body).
/// </summary>
public static class ReleaseNotesFormatter
{
    private static readonly string[] TrailerKeys =
    {
        "Co-Authored-By:",
        "QuaraLia-Commit:",
        "Signed-off-by:"
    };

    private const string GeneratedWithMarker = "Generated with [Claude Code]";

    public static (string Headline, string Body) Format(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return ("", "");

        // Normalizing CRLF keeps '\r' out of the joined body; splitting on '\n' alone would leave
        // it at the end of every line.
        var lines = raw.Replace("\r\n", "\n").Split('\n');

        // first non-blank line is the subject
        int subjectIndex = -1;
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length > 0) { subjectIndex = i; break; }
        }
        if (subjectIndex < 0)
            return ("", "");

        string headline = lines[subjectIndex].Trim();
        headline = CommitOriginFormat.StripSubjectPrefix(headline);

        // body = the subject-excluded remainder with no leading blank
        // separator lines
        var rest = lines[(subjectIndex + 1)..];

        int start = 0;
        while (start < rest.Length && rest[start].Trim().Length == 0) start++;
        int end = rest.Length - 1;
        while (end >= start && (rest[end].Trim().Length == 0 || IsTrailer(rest[end]))) end--;

        // start > end when only blank or trailer lines follow the subject, or when the subject is
        // the last line.
        string body = start > end ? "" : string.Join('\n', rest[start..(end + 1)]);

        return (headline, body);
    }

    private static bool IsTrailer(string line)
    {
        string t = line.Trim();
        foreach (var key in TrailerKeys)
        {
            if (t.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return t.Contains(GeneratedWithMarker, StringComparison.OrdinalIgnoreCase);
    }
}

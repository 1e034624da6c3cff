/*
 * Collects the text after each line-leading USER_NOTE: marker, in order of appearance, as a list
 * of trimmed notes.
 */
using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services;

public static partial class TeamNotesDetector
{
    [GeneratedRegex(@"^USER_NOTE:\s*(.+)$", RegexOptions.Multiline)]
    private static partial Regex NotePattern();

    public static List<string> ExtractNotes(string text)
    {
        if (string.IsNullOrEmpty(text)) return new List<string>();
        var matches = NotePattern().Matches(text);
        if (matches.Count == 0) return new List<string>();
        var result = new List<string>(matches.Count);
        foreach (Match m in matches)
        {
            // Trim removes a trailing \r left by CRLF line ends, and for "USER_NOTE:   " the
            // capture is one space, which trims to empty and is skipped.
            var note = m.Groups[1].Value.Trim();
            if (!string.IsNullOrEmpty(note)) result.Add(note);
        }
        return result;
    }
}

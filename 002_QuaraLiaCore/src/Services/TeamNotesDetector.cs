/*
 * Pulls each line that begins with USER_NOTE: out of free text and returns the trimmed remainders
 * in order, with an empty list for null, empty or note-free input.
 */
using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services;

public static partial class TeamNotesDetector
{
    [GeneratedRegex(@"^USER_NOTE:\s*(.+)$", RegexOptions.Multiline)]
    private static partial Regex NotePattern();

    public static List<string> ExtractNotes(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return new List<string>();

        var matches = NotePattern().Matches(text);
        if (matches.Count == 0)
            return new List<string>();

        var notes = new List<string>(matches.Count);
        foreach (Match m in matches)
        {
            // Trim also removes the trailing \r that .+ captures from CRLF text, because Multiline
            // $ matches only before \n.
            var value = m.Groups[1].Value.Trim();
            if (!string.IsNullOrEmpty(value))
                notes.Add(value);
        }
        return notes;
    }
}

namespace QuaraLia.Core.Services;

/// <summary>
/// Filters the <c>&lt;project-registry&gt;</c> block from an instruction-context string down to
/// just the entries that reference a given project root.
///
/// The registry is a flat list — one line per project, starting with <c>- </c> — optionally
/// followed by indented continuation lines. Matching keys off the full normalized project root
/// (backtick-wrapped, or followed by a path separator) rather than a bare leaf directory name,
/// so an unrelated project sharing the same leaf name is not matched.
/// </summary>
public static class ExecutorRegistryFilter
{
    /// <summary>
    /// Parses <paramref name="registrySection"/>'s
    /// <c>&lt;project-registry&gt;...&lt;/project-registry&gt;</c> block and returns a new
    /// block containing ONLY the entries that mention the project root as a backtick-wrapped path
    /// or followed by a path separator (native or forward slash), plus their indented continuation lines.
    /// Returns <c>null</c> when no <c>&lt;project-registry&gt;</c> block is present, or the block is
    /// present but no entry matches.
    /// </summary>
    public static string? FilterProjectRegistry(string? registrySection, string? projectRoot)
    {
        if (string.IsNullOrEmpty(registrySection)) return null;

        const string opening = "<project-registry>";
        const string closing = "</project-registry>";
        var start = registrySection.IndexOf(opening, StringComparison.OrdinalIgnoreCase);
        var end = registrySection.IndexOf(closing, StringComparison.OrdinalIgnoreCase);
        // Both markers must be present. Text outside the block is not carried into the result.
        if (start < 0 || end < 0) return null;

        var contentStart = start + opening.Length;
        var block = registrySection.Substring(contentStart, end - contentStart);
        // Lines are split on '\n' only, so a trailing '\r' stays on each line. This does not
        // affect the Contains checks.
        var lines = block.Split('\n');

        // Trailing separators are trimmed so a root given with or without one yields the same
        // keys. For example, root /home/a/proj gives "/home/a/proj`" and "/home/a/proj/", which do
        // not match /home/a/project2.
        if (string.IsNullOrEmpty(projectRoot)) return null;
        var normalizedRoot = Path.GetFullPath(projectRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var backtickedRoot = normalizedRoot + "`";

        // Slash-normalized variants so entries serialized with forward slashes also match.
        var forwardRoot = normalizedRoot.Replace('\\', '/');
        var forwardBacktickedRoot = forwardRoot + "`";
        var normalizedRootWithSep = normalizedRoot + Path.DirectorySeparatorChar;
        var forwardRootWithSep = forwardRoot + "/";

        var matchedLines = new List<string>();
        var inTargetEntry = false;

        foreach (var line in lines)
        {
            // A new entry's own line starts with "- " — it decides whether the entry belongs to the target project.
            var isEntryStart = line.TrimStart().StartsWith("- ");

            if (isEntryStart)
            {
                if (line.Contains(backtickedRoot, StringComparison.OrdinalIgnoreCase) ||
                    line.Contains(forwardBacktickedRoot, StringComparison.OrdinalIgnoreCase) ||
                    line.Contains(normalizedRootWithSep, StringComparison.OrdinalIgnoreCase) ||
                    line.Contains(forwardRootWithSep, StringComparison.OrdinalIgnoreCase))
                {
                    inTargetEntry = true;
                    matchedLines.Add(line);
                }
                else
                {
                    // A sibling project entry — skip its whole block until the next entry line.
                    inTargetEntry = false;
                }
                continue;
            }

            // A continuation line must start with two spaces as written. Any other line, such as a
            // blank or unindented one, ends the entry, so later indented lines are not attached to
            // it.
            if (inTargetEntry && line.StartsWith("  "))
            {
                matchedLines.Add(line);
                continue;
            }

            inTargetEntry = false;
        }

        if (matchedLines.Count == 0) return null;

        // The block is rebuilt with '\n' joins. Unmatched entries and anything outside the markers
        // are dropped.
        return opening + "\n" + string.Join("\n", matchedLines) + "\n" + closing;
    }
}

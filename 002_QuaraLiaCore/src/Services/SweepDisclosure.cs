namespace QuaraLia.Core.Services;

/// <summary>
/// Disclosure wording for a commit that swept more of the working tree than the
/// request seemed to name.
///
/// These builders put the coverage measure — how many files a commit stages —
/// into the texts that fill the commit textarea: the modal and the curated
/// message. A pure unit so the truncation rule and the message layout are
/// assertable on their own.
/// </summary>
public static class SweepDisclosure
{
    /// <summary>
    /// Ceiling on the number of diff lines handed to the prompt; a longer
    /// diff is considered truncated.
    /// </summary>
    public const int MaxPromptDiffLines = 200;

    /// <summary>
    /// Ceiling on the number of diff characters handed to the prompt; a
    /// longer diff is considered truncated.
    /// </summary>
    public const int MaxPromptDiffChars = 20000;

    /// <summary>
    /// How many changed-file names the queue-gate commit message spells out
    /// before summarising the remainder. The true count is always stated.
    /// </summary>
    public const int MaxListedSweepFiles = 40;

    /// <summary>True when <paramref name="fullDiff"/> exceeds the line or
    /// character cap.</summary>
    public static bool WouldTruncate(string? fullDiff)
    {
        if (fullDiff == null) return false;
        // Either cap alone is enough, and null never truncates. For example, 150 lines of 200
        // characters stays under the line cap but exceeds the character cap at 30000.
        return fullDiff.Split('\n').Length > MaxPromptDiffLines
            || fullDiff.Length > MaxPromptDiffChars;
    }

    /// <summary>Counts changed-file paths from the unified diff's header lines —
    /// one <c>diff --git a/&lt;path&gt; b/&lt;path&gt;</c> line per file.</summary>
    public static int CountFilesInDiff(string? fullDiff)
    {
        // Null and empty both count as zero files.
        if (string.IsNullOrEmpty(fullDiff)) return 0;
        int count = 0;
        foreach (var line in fullDiff.Split('\n'))
            if (line.StartsWith("diff --git ", StringComparison.Ordinal)) count++;
        return count;
    }

    /// <summary>The coverage line for the modal body, stating the true file
    /// count and that the message was written from a truncated diff.</summary>
    public static string BuildBodyDisclosureLine(int trueFileCount)
    {
        return $"NOTE: this commit stages {trueFileCount} file(s); the generated "
            + "message above was written from a truncated view of the diff and "
            + "may describe only part of it.";
    }

    /// <summary>Notice prepended to the model prompt itself, so the model writes
    /// the subject as a whole-set summary instead of narrating the visible
    /// first-file portion as though the change set were that one file.</summary>
    public static string BuildPromptTruncationNotice(int trueFileCount)
    {
        return $"NOTE: the diff below is TRUNCATED. The full staged change set has "
            + $"{trueFileCount} file(s). Write the subject line for the change set "
            + $"as a WHOLE, not for the single file shown below.";
    }

    /// <summary>Spells out which files a commit swept, capped at
    /// <see cref="MaxListedSweepFiles"/>. The TRUE count is always reported —
    /// truncation is about how long the body is allowed to grow, not about
    /// hiding how many files went in.</summary>
    public static string FormatCappedFileList(IReadOnlyList<string> files)
    {
        // For example, 45 files give 40 names followed by " (+5 more)".
        var shown = files.Take(MaxListedSweepFiles);
        string tail = files.Count > MaxListedSweepFiles
            ? $" (+{files.Count - MaxListedSweepFiles} more)"
            : "";
        return string.Join(", ", shown) + tail;
    }

    /// <summary>The curated commit message for a queue-gate sweep.
    ///
    /// <paramref name="dirtyFiles"/> of <c>null</c> is a FAILED MEASUREMENT and
    /// produces deliberately different text from a measured empty list, so an
    /// unmeasured tree is never reported as "0 pending file(s)".</summary>
    public static string BuildGateSweepMessage(IReadOnlyList<string>? dirtyFiles)
    {
        // Null must be checked before Count; it reports an unknown count, never a zero.
        if (dirtyFiles == null)
        {
            return "Sweep working tree: file count could not be measured\n\n"
                + "This queue-gate commit staged the ENTIRE working tree (git add -A) "
                + "at this point in the queue and may span multiple unrelated changes. "
                + "The working tree could not be measured (git did not answer), so the "
                + "number of files swept is UNKNOWN and is deliberately NOT reported here "
                + "rather than fabricated as a count.";
        }

        // The subject carries the full count, not the capped list length.
        string subject = $"Sweep working tree: commit {dirtyFiles.Count} pending file(s)";
        string body = "This queue-gate commit staged the ENTIRE working tree (git add -A) "
            + "at this point in the queue and may span multiple unrelated changes rather "
            + "than one coherent feature.";
        // A measured empty list gets explicit text instead of an empty list after the colon.
        string files = dirtyFiles.Count == 0
            ? "Files swept (0): none reported (measured clean tree)."
            : $"Files swept ({dirtyFiles.Count}): {FormatCappedFileList(dirtyFiles)}";
        // Blank lines separate the subject, body and file list, so git reads the first line alone
        // as the subject.
        return $"{subject}\n\n{body}\n\n{files}";
    }
}

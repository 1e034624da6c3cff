namespace QuaraLia.Services;

/// <summary>
/// A single line in a diff result.
/// </summary>
public record DiffLine(
    DiffLineType Type,
    string Text,
    int? OldLineNumber,  // null for Added
    int? NewLineNumber); // null for Removed

/// <summary>
/// Computes line-level diffs between old and new text.
/// Optimized for the "find is short, replacement is long" workflow:
/// finds common prefix/suffix and only diffs the middle section.
/// </summary>
public static class DiffService
{
    /// <summary>
    /// Compute a line-level diff. Common prefix/suffix lines are shown as context;
    /// only the differing middle section is diffed with LCS.
    /// </summary>
    public static List<DiffLine> ComputeDiff(string oldText, string newText)
    {
        // Splits on '\n' and trims '\r', so CRLF and LF texts compare equal. An empty or null text
        // becomes one empty line, and a trailing newline adds a trailing empty line.
        var oldLines = (oldText ?? "").Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        var newLines = (newText ?? "").Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        // Both empty
        if (oldLines.Length == 1 && oldLines[0] == "" && newLines.Length == 1 && newLines[0] == "")
            return new List<DiffLine>();

        // Old empty — all added
        if (oldLines.Length == 1 && oldLines[0] == "" && newLines.Length > 0)
            return newLines.Select((l, i) => new DiffLine(DiffLineType.Added, l, null, i + 1)).ToList();

        // New empty — all removed
        if (newLines.Length == 1 && newLines[0] == "" && oldLines.Length > 0)
            return oldLines.Select((l, i) => new DiffLine(DiffLineType.Removed, l, i + 1, null)).ToList();

        // Find common prefix
        int prefixLen = 0;
        // The prefix is matched first, so a line equal at both ends is counted as prefix.
        while (prefixLen < oldLines.Length && prefixLen < newLines.Length &&
               oldLines[prefixLen] == newLines[prefixLen])
        {
            prefixLen++;
        }

        // Find common suffix (don't overlap with prefix)
        int suffixLen = 0;
        // The suffix is limited to the lines left after the prefix. For old a,b,a and new a,a:
        // prefix 1, suffix 1, old middle [b], new middle empty.
        while (suffixLen < (oldLines.Length - prefixLen) && suffixLen < (newLines.Length - prefixLen) &&
               oldLines[oldLines.Length - 1 - suffixLen] == newLines[newLines.Length - 1 - suffixLen])
        {
            suffixLen++;
        }

        // Extract the middle sections
        var oldMiddle = oldLines[prefixLen..(oldLines.Length - suffixLen)];
        var newMiddle = newLines[prefixLen..(newLines.Length - suffixLen)];

        var result = new List<DiffLine>();

        // Add prefix context
        for (int i = 0; i < prefixLen; i++)
            result.Add(new DiffLine(DiffLineType.Context, oldLines[i], i + 1, i + 1));

        // Diff the middle section with LCS
        // Cap middle section to prevent quadratic blowup on large batch files
        const int MaxMiddleLines = 3000;
        // The DP table holds (m+1)·(n+1) ints, so at the 3000-line cap it is about 9 million
        // cells, around 36 MB.
        if (oldMiddle.Length <= MaxMiddleLines && newMiddle.Length <= MaxMiddleLines)
            result.AddRange(LcsDiff(oldMiddle, newMiddle, prefixLen));
        else
        {
            // Middle section too large for LCS — fall back to remove-all/add-all
            for (int i = 0; i < oldMiddle.Length; i++)
                result.Add(new DiffLine(DiffLineType.Removed, oldMiddle[i], prefixLen + i + 1, null));
            // In the fallback every removal comes before every addition, with no context lines in
            // between.
            for (int i = 0; i < newMiddle.Length; i++)
                result.Add(new DiffLine(DiffLineType.Added, newMiddle[i], null, prefixLen + i + 1));
        }

        // Add suffix context
        for (int i = 0; i < suffixLen; i++)
        {
            int oldIdx = oldLines.Length - suffixLen + i;
            int newIdx = newLines.Length - suffixLen + i;
            result.Add(new DiffLine(DiffLineType.Context, oldLines[oldIdx], oldIdx + 1, newIdx + 1));
        }

        return result;
    }

    /// <summary>
    /// LCS-based line diff for the middle section only (typically small).
    /// Line numbers are offset by the common prefix length.
    /// </summary>
    private static List<DiffLine> LcsDiff(string[] oldLines, string[] newLines, int offset)
    {
        // dp[i,j] is the LCS length of the first i old lines and the first j new lines.
        int m = oldLines.Length, n = newLines.Length;

        // LCS DP table
        var dp = new int[m + 1, n + 1];
        for (int i = 1; i <= m; i++)
            for (int j = 1; j <= n; j++)
                dp[i, j] = oldLines[i - 1] == newLines[j - 1]
                    ? dp[i - 1, j - 1] + 1
                    : Math.Max(dp[i - 1, j], dp[i, j - 1]);

        // Backtrack to build diff
        var stack = new Stack<DiffLine>();
        int ci = m, cj = n;

        // Walks back from the end and pushes onto a stack, which lists its items newest first, so
        // ToList gives forward order.
        while (ci > 0 || cj > 0)
        {
            if (ci > 0 && cj > 0 && oldLines[ci - 1] == newLines[cj - 1])
            {
                stack.Push(new DiffLine(DiffLineType.Context, oldLines[ci - 1], offset + ci, offset + cj));
                ci--; cj--;
            }
            else if (cj > 0 && (ci == 0 || dp[ci, cj - 1] >= dp[ci - 1, cj]))
            {
                stack.Push(new DiffLine(DiffLineType.Added, newLines[cj - 1], null, offset + cj));
                cj--;
            }
            else
            {
                stack.Push(new DiffLine(DiffLineType.Removed, oldLines[ci - 1], offset + ci, null));
                ci--;
            }
        }

        return stack.ToList();
    }
}

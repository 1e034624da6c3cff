namespace QuaraLia.Infrastructure;

/// <summary>
/// Equal text appears on both sides. Removed is only in the original, and Added is only in the
/// revised text.
/// </summary>
public enum DiffKind { Equal, Removed, Added }

public readonly record struct DiffSegment(string Text, DiffKind Kind);

/// <summary>
/// Word-level diff between two text blocks. Uses LCS (Longest Common Subsequence) on
/// whitespace-delimited tokens to produce Equal/Removed/Added segments for side-by-side
/// or inline diff rendering.
/// </summary>
public static class TextDiff
{
    /// <summary>
    /// Compute a word-level diff between original and revised text.
    /// Returns segments tagged as Equal, Removed, or Added.
    /// </summary>
    public static List<DiffSegment> ComputeWordDiff(string original, string revised)
    {
        // Identical input, including two empty strings, gives an empty list rather than one Equal
        // segment.
        if (original == revised)
            return new List<DiffSegment>();

        var originalWords = Tokenize(original);
        var revisedWords = Tokenize(revised);
        // When the size guard skips the LCS, it comes back empty, and every token is then emitted
        // as Removed followed by Added.
        var lcs = ComputeLcs(originalWords, revisedWords);
        var segments = new List<DiffSegment>();

        int oi = 0, ri = 0, li = 0;

        while (oi < originalWords.Length || ri < revisedWords.Length)
        {
            // A token is Equal only when both sides sit on the next LCS token. Otherwise removals
            // and then additions are drained up to that token.
            if (li < lcs.Count
                && oi < originalWords.Length && ri < revisedWords.Length
                && originalWords[oi] == lcs[li] && revisedWords[ri] == lcs[li])
            {
                segments.Add(new DiffSegment(originalWords[oi], DiffKind.Equal));
                oi++;
                ri++;
                li++;
            }
            else
            {
                // Drain all removed tokens until an LCS match or end
                while (oi < originalWords.Length && (li >= lcs.Count || originalWords[oi] != lcs[li]))
                {
                    segments.Add(new DiffSegment(originalWords[oi], DiffKind.Removed));
                    oi++;
                }

                // Drain all added tokens until an LCS match or end
                while (ri < revisedWords.Length && (li >= lcs.Count || revisedWords[ri] != lcs[li]))
                {
                    segments.Add(new DiffSegment(revisedWords[ri], DiffKind.Added));
                    ri++;
                }
            }
        }

        // For example, "a b c" against "a x c" gives Equal "a ", Removed "b", Added "x", Equal "
        // c".
        return MergeAdjacent(segments);
    }

    /// <summary>
    /// Tokenize text into words, preserving whitespace tokens so the diff
    /// can reconstruct the original spacing.
    /// </summary>
    private static string[] Tokenize(string text)
    {
        // Null or empty text yields no tokens.
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();

        var tokens = new List<string>();
        int i = 0;
        while (i < text.Length)
        {
            // Whitespace runs are tokens of their own. Equal plus Removed texts therefore rebuild
            // the original exactly, and Equal plus Added rebuild the revised text.
            if (char.IsWhiteSpace(text[i]))
            {
                int start = i;
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                tokens.Add(text.Substring(start, i - start));
            }
            else
            {
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
                tokens.Add(text.Substring(start, i - start));
            }
        }
        return tokens.ToArray();
    }

    /// <summary>
    /// Standard LCS via dynamic programming, returning the subsequence as a list.
    /// </summary>
    private static List<string> ComputeLcs(string[] a, string[] b)
    {
        // The product is taken as long so it cannot overflow before the limit check. For example,
        // 4,000 by 3,000 tokens is 12,000,000 cells and is skipped.
        int m = a.Length, n = b.Length;
        // Guard against pathologically large inputs — LCS is O(m*n) and allocates an
        // (m+1)*(n+1) int matrix. Above this size give up on the word-level diff
        // rather than freeze or run out of memory.
        if ((long)m * n > 10_000_000L)
            return new List<string>();
        var dp = new int[m + 1, n + 1];

        // dp[i, j] is the LCS length of a[i..] and b[j..]. Filling from the end leaves row m and
        // column n at zero as the base case.
        for (int i = m - 1; i >= 0; i--)
        {
            for (int j = n - 1; j >= 0; j--)
            {
                dp[i, j] = a[i] == b[j]
                    ? dp[i + 1, j + 1] + 1
                    : Math.Max(dp[i + 1, j], dp[i, j + 1]);
            }
        }

        // dp[0,0] is the exact LCS length, so the list is pre-sized to it.
        var result = new List<string>(dp[0, 0]);
        int x = 0, y = 0;
        while (x < m && y < n)
        {
            // Matching tokens are always taken. Otherwise the walk steps the side whose skip keeps
            // the larger remaining LCS, preferring a on ties.
            if (a[x] == b[y])
            {
                result.Add(a[x]);
                x++;
                y++;
            }
            else if (dp[x + 1, y] >= dp[x, y + 1])
            {
                x++;
            }
            else
            {
                y++;
            }
        }
        return result;
    }

    /// <summary>
    /// Merge adjacent segments that share the same DiffKind to reduce the
    /// number of TextBlock elements rendered.
    /// </summary>
    private static List<DiffSegment> MergeAdjacent(List<DiffSegment> segments)
    {
        if (segments.Count == 0)
            return segments;

        var merged = new List<DiffSegment>(segments.Count);
        var current = segments[0];

        for (int i = 1; i < segments.Count; i++)
        {
            if (segments[i].Kind == current.Kind)
            {
                // Runs of one kind are concatenated, so Removed "b", " ", "c" becomes Removed "b
                // c".
                current = current with { Text = current.Text + segments[i].Text };
            }
            else
            {
                merged.Add(current);
                current = segments[i];
            }
        }

        merged.Add(current);
        return merged;
    }
}

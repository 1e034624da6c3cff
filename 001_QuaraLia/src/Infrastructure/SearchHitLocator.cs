namespace QuaraLia.Infrastructure;

/// <summary>
/// Finds a query's occurrences in one rendered text block of a message and numbers them
/// globally: the message's first hit is its global start index, and a later block of the same
/// message continues from the occurrences already counted (the cursor).
/// </summary>
public static class SearchHitLocator
{
    /// <summary>The block's highlights, the start of the current global hit in it (-1 when it is
    /// elsewhere) and how many occurrences the block holds.</summary>
    public sealed record Result(List<(int start, int length, bool isCurrent)> Highlights, int CurrentHitStart, int LocalOccurrenceCount);

    public static Result Resolve(string text, string query, int globalStartIndex, int cursor, int currentGlobalHitIndex)
    {
        var highlights = new List<(int start, int length, bool isCurrent)>();
        int currentStart = -1;
        int count = 0;
        if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(query))
        {
            int idx = 0;
            while ((idx = text.IndexOf(query, idx, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                bool isCurrent = globalStartIndex + cursor + count == currentGlobalHitIndex;
                if (isCurrent) currentStart = idx;
                highlights.Add((idx, query.Length, isCurrent));
                count++;
                idx += query.Length;
            }
        }
        return new Result(highlights, currentStart, count);
    }
}

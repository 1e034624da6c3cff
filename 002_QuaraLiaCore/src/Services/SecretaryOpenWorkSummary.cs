using System.Text;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Compact working summary of the workspace for the scheduled
/// backlog-secretary feature-proposal prompt.
///
/// It lists the <i>live open work</i>, meaning every feature whose status is
/// NOT done/cancelled, taken straight from the structured backlog, so the LLM
/// can check a proposal against it instead of re-proposing existing work.
///
/// TWO SECTIONS: the summary renders OPEN first and, when recently finished
/// items are requested and present, <c>FinishedHeader</c> + recently-finished
/// items so the LLM sees both sides. Finished items are capped at
/// <see cref="FinishedMaxLines"/> lines / <see cref="FinishedCharBudget"/> chars,
/// and <see cref="Build(IEnumerable{BacklogFeature})"/> stays open-only for
/// existing callers.
/// </summary>
public static class SecretaryOpenWorkSummary
{
    /// <summary>
    /// Total line budget for the open list when no finished section is rendered.
    /// </summary>
    private const int MaxLines = 40;
    /// <summary>Character budget.</summary>
    private const int CharBudget = 3600;
    /// <summary>
    /// OpenMaxLines + FinishedMaxLines must equal MaxLines, and the two char budgets must sum to
    /// CharBudget, so the two-section output stays within the one-section limits.
    /// </summary>
    private const int OpenMaxLines = 28;
    private const int OpenCharBudget = 2400;
    private const int FinishedMaxLines = 12;
    private const int FinishedCharBudget = 1200;
    // Room kept free for a possible overflow marker line.
    private const int OverflowReserveChars = 80;
    /// <summary>Raw-idea excerpt length when a (rare) record has no title yet.</summary>
    private const int RawIdeaChars = 80;

    /// <summary>Version-agnostic marker that opens the recently-finished section.</summary>
    internal const string FinishedHeader = "── НЕДАВНО ЗАВЕРШЕНО (НЕ предлагать повторно) ──";

    /// <summary>
    /// Build the compact working summary from the project's backlog.
    /// Kept as a thin open-only overload so existing callers stay source-compatible.
    /// </summary>
    public static IReadOnlyList<string> Build(IEnumerable<BacklogFeature> features)
    {
        if (features == null)
            return Array.Empty<string>();

        // Null entries are skipped rather than failing the whole summary.
        var open = features
            .Where(f => f != null && f.Status is not (FeatureStatus.Done or FeatureStatus.Cancelled))
            .ToList();
        if (open.Count == 0)
            return Array.Empty<string>();

        // Newest first — new asks are where a duplicate is most likely to be re-proposed.
        // Status is deliberately NOT a sort key: the Status LABEL is shown instead.
        open.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));

        var result = new List<string>();
        BuildSection(
            result,
            open,
            MaxLines,
            CharBudget,
            formatLine: FormatLine,
            overflowMarker: OpenOverflow,
            header: null);

        return result;
    }

    /// <summary>
    /// Open-first package with recently-finished context. Open work is rendered first;
    /// when there are items completed within <paramref name="recentWindow"/> of
    /// <paramref name="nowUtc"/>, the open list gets smaller caps and the finished items
    /// follow under <see cref="FinishedHeader"/>, most recently closed first.
    /// </summary>
    public static IReadOnlyList<string> Build(
        IEnumerable<BacklogFeature> features,
        TimeSpan recentWindow,
        DateTime nowUtc)
    {
        if (features == null)
            return Array.Empty<string>();

        var cutoff = nowUtc - recentWindow;
        var open = new List<BacklogFeature>();
        var finishedRecent = new List<BacklogFeature>();

        foreach (var f in features)
        {
            if (f == null) continue;

            if (f.Status is FeatureStatus.Done or FeatureStatus.Cancelled)
            {
                // Cancelled items are dropped entirely here: only Done items can appear as
                // recently finished.
                if (f.Status != FeatureStatus.Done) continue;
                // Strict less-than keeps an item closed exactly at the cutoff. Rows without
                // CompletedAt are judged by UpdatedAt.
                if (ClosedAt(f) < cutoff) continue;
                finishedRecent.Add(f);
                continue;
            }

            open.Add(f);
        }

        open.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));
        finishedRecent.Sort((a, b) => ClosedAt(b).CompareTo(ClosedAt(a)));

        var result = new List<string>();
        if (open.Count > 0)
        {
            // Leave room for the finished section when there is one.
            var openMax = finishedRecent.Count > 0 ? OpenMaxLines : MaxLines;
            // With a finished section the caps split 28 + 12 = 40 lines and 2400 + 1200 = 3600
            // chars, matching the single-section totals.
            var openBudget = finishedRecent.Count > 0 ? OpenCharBudget : CharBudget;
            BuildSection(
                result,
                open,
                openMax,
                openBudget,
                formatLine: FormatLine,
                overflowMarker: OpenOverflow,
                header: null);
        }

        // Runs even when there is no open work, so the output can be finished items alone. With
        // neither kind of item, the result is an empty list.
        if (finishedRecent.Count > 0)
        {
            BuildSection(
                result,
                finishedRecent,
                FinishedMaxLines,
                FinishedCharBudget,
                formatLine: FormatFinishedLine,
                overflowMarker: FinishedOverflow,
                header: FinishedHeader);
        }

        return result;
    }

    /// <summary>Completion timestamp with a safe UpdatedAt fallback for legacy rows.</summary>
    private static DateTime ClosedAt(BacklogFeature f) => f.CompletedAt ?? f.UpdatedAt;

    private static void BuildSection(
        List<string> result,
        List<BacklogFeature> sorted,
        int maxLines,
        int charBudget,
        Func<BacklogFeature, string> formatLine,
        Func<int, string> overflowMarker,
        string? header)
    {
        var emittedLines = 0;
        var emittedChars = 0;

        if (header != null)
        {
            result.Add(header);
            emittedLines = 1;
            // The header counts against the section caps like any other line, with +1 for its
            // newline.
            emittedChars = header.Length + 1;
        }

        var i = 0;
        for (; i < sorted.Count; i++)
        {
            var line = formatLine(sorted[i]);

            // Reserve room for a possible overflow marker so the marker
            // (which lands as a new prompt line later) never tips the
            // section total past its caps.
            var isLast = i + 1 >= sorted.Count;
            var lineLimit = isLast ? maxLines : maxLines - 1;
            var charLimit = isLast ? charBudget : charBudget - OverflowReserveChars;

            var charsAfter = emittedChars + line.Length + 1; // +1 ~ newline
            // The first item that does not fit ends the section, even if a shorter later item
            // would fit. The skipped item and everything after it are counted in remaining, which
            // keeps the sort order intact.
            if (emittedLines + 1 > lineLimit || charsAfter > charLimit)
                break;

            result.Add(line);
            emittedLines++;
            emittedChars = charsAfter;
        }

        var remaining = sorted.Count - i;
        if (remaining > 0)
            result.Add(overflowMarker(remaining));
    }

    private static string OpenOverflow(int n) =>
        $"… и ещё {n} открытых задач (не показаны)";

    private static string FinishedOverflow(int n) =>
        $"… и ещё {n} завершённых задач (не показаны)";

    private static string FormatLine(BacklogFeature f)
    {
        // A null Id renders as an empty id column, so the separators stay in place.
        var id = f.Id ?? "";
        // The enum name is shown as the status label, since status plays no part in the order.
        var status = f.Status.ToString();
        var desc = string.IsNullOrWhiteSpace(f.Title)
            ? FirstChars(f.RawIdea, RawIdeaChars)
            : FirstChars(f.Title, RawIdeaChars);
        return $"{id} | {status} | {desc}";
    }

    /// <summary>
    /// Finished items are "do not re-propose" context, marked with a literal "[done]" label.
    /// </summary>
    private static string FormatFinishedLine(BacklogFeature f)
    {
        var id = f.Id ?? "";
        var done = "[done]";
        var desc = string.IsNullOrWhiteSpace(f.Title)
            ? FirstChars(f.RawIdea, RawIdeaChars)
            : FirstChars(f.Title, RawIdeaChars);
        return $"ЗАВЕРШЕНО: {id} | {done} | {desc}";
    }

    /// <summary>
    /// Truncates to at most <paramref name="max"/> characters, cutting at the
    /// last space inside the limit when that leaves a reasonably long head.
    /// </summary>
    private static string FirstChars(string? raw, int max)
    {
        var one = OneLine(raw).Trim();
        if (one.Length <= max)
            return one;
        if (max <= 0)
            return "";

        // Stepping back one char avoids cutting a surrogate pair in half.
        var end = char.IsHighSurrogate(one[max - 1]) ? max - 1 : max;
        var head = one.Substring(0, end);
        var space = head.LastIndexOf(' ');
        // The cut moves back to a word boundary only past the midpoint. With max 80, a space must
        // sit after index 40, otherwise the hard cut is kept.
        if (space > max / 2)
            head = head.Substring(0, space);

        return head.TrimEnd() + "…";
    }

    /// <summary>Collapses all whitespace runs (incl. newlines) to single spaces.</summary>
    private static string OneLine(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        var sb = new StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                // Whitespace before the first kept char sets no pending space, and trailing
                // whitespace never flushes one. Both ends therefore come out trimmed.
                pendingSpace = sb.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }
}

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuaraLia.Infrastructure;

public static class FlowDocumentSearchHelper
{
    /// <summary>
    /// Looked up on each use so the current resources apply. Falls back when the resource is
    /// missing or is not a Brush.
    /// </summary>
    private static Brush MatchBrush =>
        Application.Current?.TryFindResource("SearchMatchBrush") as Brush ?? Brushes.Yellow;
    private static Brush CurrentMatchBrush =>
        Application.Current?.TryFindResource("SearchCurrentMatchBrush") as Brush ?? Brushes.Orange;

    /// <summary>
    /// Highlights character ranges in a RichTextBox document using TextRange.
    /// Returns a list of TextRange objects that can later be used for navigation.
    /// </summary>
    public static List<TextRange> ApplyHighlights(
        RichTextBox rtb,
        List<(int start, int length, bool isCurrent)> highlights)
    {
        var ranges = new List<TextRange>();
        if (highlights.Count == 0) return ranges;

        var docStart = rtb.Document.ContentStart;

        foreach (var (start, length, isCurrent) in highlights)
        {
            // Both ends are walked from the document start; a match beyond the text yields null
            // and is skipped.
            var tpStart = GetTextPointerAtCharOffset(docStart, start);
            var tpEnd = GetTextPointerAtCharOffset(docStart, start + length);
            if (tpStart == null || tpEnd == null) continue;

            var range = new TextRange(tpStart, tpEnd);
            var brush = isCurrent ? CurrentMatchBrush : MatchBrush;
            range.ApplyPropertyValue(TextElement.BackgroundProperty, brush);
            ranges.Add(range);
        }

        return ranges;
    }

    /// <summary>
    /// Clears background highlights that were applied by ApplyHighlights.
    /// </summary>
    public static void ClearHighlights(List<TextRange> ranges)
    {
        foreach (var range in ranges)
        {
            try
            {
                // Resets the background set by ApplyHighlights.
                range.ApplyPropertyValue(TextElement.BackgroundProperty, null);
            }
            catch (ArgumentException)
            {
                // Element may have been removed from the document; ignore
            }
        }
    }

    /// <summary>
    /// Walks a flow document text pointer to find the position at a given
    /// character offset. Converts a flat character offset into a TextPointer,
    /// accounting for element boundaries.
    ///
    /// Offset model:
    ///   - run text: its length
    ///   - embedded InlineUIContainer: 1 char
    ///   - end of a Paragraph, LineBreak or BlockUIContainer: 2 chars ("\r\n")
    /// </summary>
    public static TextPointer? GetTextPointerAtCharOffset(TextPointer start, int targetOffset)
    {
        TextPointer? pos = start;
        int charsAccumulated = 0;

        while (pos != null)
        {
            var context = pos.GetPointerContext(LogicalDirection.Forward);

            if (context == TextPointerContext.Text)
            {
                int runLen = pos.GetTextRunLength(LogicalDirection.Forward);
                if (charsAccumulated + runLen >= targetOffset)
                {
                    int offsetInRun = targetOffset - charsAccumulated;
                    return pos.GetPositionAtOffset(offsetInRun);
                }
                charsAccumulated += runLen;
            }
            else if (context == TextPointerContext.EmbeddedElement)
            {
                // Only inline UI containers take a character; other embedded elements count as
                // zero.
                if (pos.Parent is InlineUIContainer)
                    charsAccumulated += 1;
            }
            else if (context == TextPointerContext.ElementEnd)
            {
                // Paragraph, line break and block container ends count as "\r\n" (2 chars).
                if (pos.Parent is Paragraph)
                {
                    charsAccumulated += 2;
                }
                else if (pos.Parent is LineBreak)
                {
                    charsAccumulated += 2;
                }
                else if (pos.Parent is BlockUIContainer)
                {
                    charsAccumulated += 2;
                }
            }

            pos = pos.GetNextContextPosition(LogicalDirection.Forward);
        }

        return null;
    }
}

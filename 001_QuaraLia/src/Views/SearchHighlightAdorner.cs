/*
 * Holds the caller's highlight list itself rather than a copy, so edits to it show on the next
 * render, and repaints whenever the TextBox resizes or scrolls, folding bursts of those events
 * into one render-priority invalidation. OnRender turns each character range into rectangles using
 * the TextBox's character geometry: one rectangle when the match sits on a single visual line, or
 * one per line it spans. The event handlers are detached when the adorner leaves the visual tree
 * or the TextBox unloads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuaraLia.Views;

/// <summary>
/// Draws yellow highlight backgrounds behind matched characters in a TextBox.
/// Sits on the AdornerLayer above the TextBox, rendering colored rectangles
/// for each match — zero impact on the TextBox's own Text rendering.
/// </summary>
public class SearchHighlightAdorner : Adorner
{
    /// <summary>
    /// Each entry is a start offset into Text, a length, and whether it is the current match, which
    /// picks the brush; out-of-range entries are clamped or skipped at render time.
    /// </summary>
    private readonly List<(int start, int length, bool isCurrent)> _highlights;
    private readonly Brush _matchBrush;
    private readonly Brush _currentMatchBrush;
    /// <summary>
    /// True while a re-render is queued, so further size or scroll events before it runs add no
    /// extra dispatcher work.
    /// </summary>
    private bool _renderDirty;

    public SearchHighlightAdorner(TextBox adornedElement, List<(int start, int length, bool isCurrent)> highlights)
        : base(adornedElement)
    {
        _highlights = highlights;
        IsHitTestVisible = false; // must not steal clicks from the TextBox

        // Brushes are looked up once here, so a resource changed later is not picked up; yellow
        // and orange are used when no application resource is found.
        _matchBrush = Application.Current?.TryFindResource("SearchMatchBrush") as Brush ?? Brushes.Yellow;
        _currentMatchBrush = Application.Current?.TryFindResource("SearchCurrentMatchBrush") as Brush ?? Brushes.Orange;

        adornedElement.SizeChanged += OnNeedsRerender;
        // Scroll changes bubble up as a routed event from the ScrollViewer inside the TextBox
        // template, so it is subscribed with AddHandler rather than a plain CLR event.
        adornedElement.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
        adornedElement.Unloaded += OnTextBoxUnloaded;
    }

    private void OnNeedsRerender(object sender, EventArgs e)
    {
        // Example: three SizeChanged events in one frame queue just one callback.
        if (_renderDirty) return;
        _renderDirty = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            // Cleared before invalidating so that events arriving after this point schedule a
            // fresh pass.
            _renderDirty = false;
            InvalidateVisual();
        });
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        OnNeedsRerender(sender, e);
    }

    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        // When the adorner is removed, clean up event handlers
        if (VisualTreeHelper.GetParent(this) == null)
        {
            DetachEvents();
        }
    }

    private void OnTextBoxUnloaded(object sender, RoutedEventArgs e)
    {
        DetachEvents();
    }

    private void DetachEvents()
    {
        ((FrameworkElement)AdornedElement).SizeChanged -= OnNeedsRerender;
        // A new delegate instance still removes the earlier one, because delegate equality
        // compares target and method.
        AdornedElement.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
        ((FrameworkElement)AdornedElement).Unloaded -= OnTextBoxUnloaded;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var tb = (TextBox)AdornedElement;
        var textLen = tb.Text?.Length ?? 0;
        // Without text there is no character geometry to measure, so nothing is drawn.
        if (textLen == 0) return;

        foreach (var (start, length, isCurrent) in _highlights)
        {
            // Clamping example: with 10 characters, start 8 and length 5 give end 10 and cover
            // characters 8 and 9; start 10, or a length of zero or less, is skipped.
            if (start < 0 || start >= textLen) continue;
            var end = Math.Min(start + length, textLen);
            if (end <= start) continue;

            var brush = isCurrent ? _currentMatchBrush : _matchBrush;

            try
            {
                var startRect = tb.GetRectFromCharacterIndex(start);
                // The trailing edge of the last matched character (end is exclusive) gives the
                // match's right edge.
                var endRect = tb.GetRectFromCharacterIndex(end - 1, trailingEdge: true);

                if (startRect == Rect.Empty || endRect == Rect.Empty) continue;

                // Single-line match
                if (Math.Abs(startRect.Top - endRect.Top) < 2)
                {
                    // Tops within 2 units count as the same line; Min and Max keep the rectangle
                    // correct whichever edge reports further left.
                    var rect = new Rect(
                        new Point(Math.Min(startRect.Left, endRect.Left), startRect.Top),
                        new Point(Math.Max(startRect.Right, endRect.Right), startRect.Bottom));
                    dc.DrawRectangle(brush, null, rect);
                }
                else
                {
                    // Multi-line match: draw one rect per line spanned, clamping the
                    // line bounds to the match before measuring.
                    var firstLine = tb.GetLineIndexFromCharacterIndex(start);
                    var lastLine = tb.GetLineIndexFromCharacterIndex(end - 1);
                    if (firstLine < 0 || lastLine < 0) continue;

                    for (var line = firstLine; line <= lastLine; line++)
                    {
                        var lineStart = tb.GetCharacterIndexFromLineIndex(line);
                        // The last line has no following line start, so it ends at the text
                        // length.
                        var lineEnd = (line + 1 <= tb.LineCount - 1)
                            ? tb.GetCharacterIndexFromLineIndex(line + 1)
                            : textLen;

                        // Example: a match over 5..20 on lines starting at 0, 12 and 30 gives
                        // segments 5..12 on the first line and 12..20 on the second.
                        var segStart = Math.Max(lineStart, start);
                        var segEnd = Math.Min(lineEnd, end);
                        if (segEnd <= segStart) continue;

                        var segStartRect = tb.GetRectFromCharacterIndex(segStart);
                        var segEndRect = tb.GetRectFromCharacterIndex(segEnd - 1, trailingEdge: true);
                        if (segStartRect == Rect.Empty || segEndRect == Rect.Empty) continue;

                        // Height follows the segment's first character, width runs to the trailing
                        // edge of its last character.
                        var rect = new Rect(
                            new Point(segStartRect.Left, segStartRect.Top),
                            new Point(segEndRect.Right, segStartRect.Bottom));
                        dc.DrawRectangle(brush, null, rect);
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // TextBox layout not ready — skip
            }
        }
    }
}

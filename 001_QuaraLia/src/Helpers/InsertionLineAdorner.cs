using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuaraLia.Helpers;

/// <summary>
/// A lightweight drag-and-drop insertion indicator. While active for an
/// adorned ItemsControl, it draws an accent-coloured line at the given
/// position, communicating where the dragged item will be inserted.
/// </summary>
public class InsertionLineAdorner : Adorner
{
    private const double Thickness = 2;

    private readonly Pen _pen;
    private readonly Orientation _orientation;

    /// <summary>Current line position along the gap axis; null = hidden.</summary>
    private double? _pos;

    public InsertionLineAdorner(UIElement adornedElement,
        Orientation orientation = Orientation.Horizontal) : base(adornedElement)
    {
        _orientation = orientation;
        // Keeps the line from taking drag and drop hit tests meant for the list beneath it.
        IsHitTestVisible = false;

        _pen = new Pen(ResolveAccentBrush(), Thickness);
        _pen.Freeze();
    }

    /// <summary>Accent colour, falling back to DodgerBlue.</summary>
    private static Brush ResolveAccentBrush()
    {
        // Falls back when there is no Application or AccentBrush is not a SolidColorBrush.
        var accent = Application.Current?.TryFindResource("AccentBrush")
            as SolidColorBrush;
        Color c = accent?.Color ?? Colors.DodgerBlue;
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Positions the line along the gap axis (y for a horizontal list,
    /// x for a vertical one), or hides it when null. Cheap no-op when
    /// unchanged, so it is safe to call on every DragOver.
    /// </summary>
    public void Update(double? position)
    {
        // A null-to-null call also returns early, so repeated hides skip re-rendering.
        if (Nullable.Equals(_pos, position)) return;
        _pos = position;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_pos is not double p) return;
        if (AdornedElement is not FrameworkElement fe) return;

        double w = fe.ActualWidth, h = fe.ActualHeight;
        // A zero size before layout or when collapsed leaves nothing to draw.
        if (w <= 0 || h <= 0) return;

        if (_orientation == Orientation.Vertical)
        {
            p = Math.Clamp(p, 1, Math.Max(1, w - 1));
            drawingContext.DrawLine(_pen, new Point(p, 0), new Point(p, h));
        }
        else
        {
            p = Math.Clamp(p, 1, Math.Max(1, h - 1));
            drawingContext.DrawLine(_pen, new Point(0, p), new Point(w, p));
        }
    }
}

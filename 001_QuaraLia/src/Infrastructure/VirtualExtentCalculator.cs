namespace QuaraLia.Infrastructure;

/// <summary>
/// The scroll geometry of a list whose items have measured heights or none yet: an item not yet
/// measured counts at the estimate (the mean of the measured heights, or the default height when
/// nothing is measured). Gives an item's offset, the total extent, the largest scroll offset and
/// whether an offset is at the bottom. Free of WPF, so the virtualizing panel's arithmetic can be
/// checked on its own.
/// </summary>
public sealed class VirtualExtentCalculator
{
    private readonly IReadOnlyList<double?> _heights;
    private double? _estimate;
    private double _totalExtent;

    /// <param name="heights">Per item: its measured height, or null while unmeasured.</param>
    public VirtualExtentCalculator(IReadOnlyList<double?> heights, double defaultItemHeight)
    {
        _heights = heights;
        DefaultItemHeight = defaultItemHeight;
    }

    public double DefaultItemHeight { get; set; }

    private double Estimate => _estimate ?? DefaultItemHeight;

    /// <summary>Takes the mean of the measured heights as the estimate (the default when there are none).</summary>
    public double RecomputeEstimatedHeight(IEnumerable<double> measuredHeights)
    {
        double sum = 0;
        int count = 0;
        foreach (var h in measuredHeights)
        {
            sum += h;
            count++;
        }
        _estimate = count > 0 ? sum / count : null;
        return Estimate;
    }

    private double HeightAt(int index) =>
        index >= 0 && index < _heights.Count && _heights[index] is double h ? h : Estimate;

    /// <summary>The top of item <paramref name="index"/>: the heights of the items before it.</summary>
    public double ComputeItemOffset(int index)
    {
        double offset = 0;
        for (int i = 0; i < index; i++) offset += HeightAt(i);
        return offset;
    }

    /// <summary>The height of the first <paramref name="itemCount"/> items, kept for the offset checks below.</summary>
    public double ComputeTotalExtent(int itemCount)
    {
        _totalExtent = ComputeItemOffset(itemCount);
        return _totalExtent;
    }

    public double MaxVerticalOffset(double viewportHeight) => Math.Max(0, _totalExtent - viewportHeight);

    /// <summary>At the bottom: within one pixel of the largest offset.</summary>
    public bool IsAtBottom(double verticalOffset, double viewportHeight) => verticalOffset >= _totalExtent - viewportHeight - 1;
}

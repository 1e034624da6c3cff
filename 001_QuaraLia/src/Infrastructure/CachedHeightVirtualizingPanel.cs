using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using QuaraLia.Services;

namespace QuaraLia.Infrastructure;

public class CachedHeightVirtualizingPanel : VirtualizingPanel, IScrollInfo
{
    // ---------------------------------------------------------------
    // Public API
    // ---------------------------------------------------------------
    public static readonly DependencyProperty DefaultItemHeightProperty =
        DependencyProperty.Register(nameof(DefaultItemHeight), typeof(double),
            typeof(CachedHeightVirtualizingPanel),
            new FrameworkPropertyMetadata(80.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public int FirstVisibleIndex => _firstVisibleIndex;

    public double DefaultItemHeight
    {
        get => (double)GetValue(DefaultItemHeightProperty);
        set => SetValue(DefaultItemHeightProperty, value);
    }

    // ---------------------------------------------------------------
    // IScrollInfo implementation
    // ---------------------------------------------------------------
    private double _totalExtent;
    private double _maxWidth;
    private double _viewportHeight;
    private double _viewportWidth;
    private double _verticalOffset;
    private ScrollViewer _scrollOwner;

    // Anchor-relative layout
    private double _anchorTopY;

    // Shared layout calculator (rebuilt when the ItemsSource changes)
    private VirtualExtentCalculator _calc;
    private ItemCollection _calcItems;

    // Surplus containers kept above the first visible item and below the
    // last, so small scroll steps do not realize / un-realize one item at
    // a time and recompute layout on every scroll event.
    private const int BufferItems = 2;

    public bool CanVerticallyScroll { get; set; } = true;
    public bool CanHorizontallyScroll { get; set; }

    // Horizontal size of the content, never below the viewport width.
    public double ExtentWidth => Math.Max(_maxWidth, _viewportWidth);
    public double ViewportWidth => _viewportWidth;

    public double ExtentHeight => _totalExtent;
    public double ViewportHeight => _viewportHeight;
    public double HorizontalOffset => 0;
    public double VerticalOffset => _verticalOffset;

    public ScrollViewer ScrollOwner
    {
        get => _scrollOwner;
        set => _scrollOwner = value;
    }

    public void SetHorizontalOffset(double offset) { }

    /// <summary>
    /// Requests under 0.5 px from the current offset are ignored, so rounding noise never
    /// re-measures. Example: extent 1000 and viewport 400 give a maximum of 600, so a request for
    /// 700 becomes 600.
    /// </summary>
    public void SetVerticalOffset(double offset)
    {
        var maxOffset = Math.Max(0, _totalExtent - _viewportHeight);
        offset = Math.Clamp(offset, 0, maxOffset);
        if (Math.Abs(offset - _verticalOffset) < 0.5) return;
        _verticalOffset = offset;
        InvalidateMeasure();
        ScrollOwner?.InvalidateScrollInfo();
    }

    public void LineUp() => SetVerticalOffset(_verticalOffset - LineScrollAmount);
    public void LineDown() => SetVerticalOffset(_verticalOffset + LineScrollAmount);
    public void LineLeft() { }
    public void LineRight() { }
    public void PageUp() => SetVerticalOffset(_verticalOffset - _viewportHeight);
    public void PageDown() => SetVerticalOffset(_verticalOffset + _viewportHeight);
    public void MouseWheelUp() => SetVerticalOffset(_verticalOffset - WheelScrollAmount);
    public void MouseWheelDown() => SetVerticalOffset(_verticalOffset + WheelScrollAmount);
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
    public void PageLeft() { }
    public void PageRight() { }

    /// <summary>
    /// The returned rect is viewport-relative and uses the offset after scrolling. Example: top
    /// 500, height 120, offset 300, viewport 250: the bottom 620 exceeds 550, so the offset becomes
    /// 370.
    /// </summary>
    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        var itemsOwner = ItemsControl.GetItemsOwner(this);
        if (itemsOwner == null) return Rect.Empty;

        var itemIndex = FindItemIndexFromVisual(visual);
        if (itemIndex < 0 || itemIndex >= itemsOwner.Items.Count) return Rect.Empty;

        double itemTop = ComputeItemOffset(itemIndex, itemsOwner);
        double itemH = GetItemHeight(itemIndex, itemsOwner);

        if (itemTop < _verticalOffset) SetVerticalOffset(itemTop);
        else if (itemTop + itemH > _verticalOffset + _viewportHeight)
            SetVerticalOffset(itemTop + itemH - _viewportHeight);

        return new Rect(0, itemTop - _verticalOffset, _viewportWidth, itemH);
    }

    /// <summary>
    /// Walks up from the visual until it meets a realized container of this panel. Returns −1 if it
    /// reaches the panel or the root.
    /// </summary>
    private int FindItemIndexFromVisual(Visual visual)
    {
        DependencyObject current = visual;
        while (current != null && current != (DependencyObject)this)
        {
            if (current is UIElement el)
            {
                var idx = ((ItemContainerGenerator)ItemContainerGenerator).IndexFromContainer(el);
                if (idx >= 0) return idx;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        return -1;
    }

    public void ScrollToItem(int index)
    {
        var itemsOwner = ItemsControl.GetItemsOwner(this);
        if (itemsOwner == null || index < 0 || index >= itemsOwner.Items.Count) return;
        double offset = ComputeItemOffset(index, itemsOwner);
        SetVerticalOffset(offset);
    }

    public void ScrollToBottom()
    {
        if (DiagnosticLogger.Enabled)
            DiagnosticLogger.Log("SCROLL", $"Panel.ScrollToBottom extent={_totalExtent:F1} est={_estimatedItemHeight:F1} cache={_heightCache.Count} items={CurrentItemCount()} off={_verticalOffset:F1}");
        SetVerticalOffset(_calc?.MaxVerticalOffset(_viewportHeight) ?? Math.Max(0, _totalExtent - _viewportHeight));
    }

    /// <summary>
    /// Without a calculator, the bottom is reached within 1 px.
    /// </summary>
    public bool IsAtBottom => _calc?.IsAtBottom(_verticalOffset, _viewportHeight) ?? _verticalOffset >= _totalExtent - _viewportHeight - 1;

    private int CurrentItemCount() => ItemsControl.GetItemsOwner(this)?.Items.Count ?? -1;

    private VirtualExtentCalculator GetCalculator(ItemsControl itemsOwner)
    {
        var items = itemsOwner.Items;
        // The calculator is rebuilt when Items is a different collection instance.
        // DefaultItemHeight is refreshed on every call so property changes take effect.
        if (_calc == null || !ReferenceEquals(_calcItems, items))
        {
            _calcItems = items;
            _calc = new VirtualExtentCalculator(new HeightCacheView(_calcItems, _heightCache), DefaultItemHeight);
        }
        _calc.DefaultItemHeight = DefaultItemHeight;
        return _calc;
    }

    public void ClearHeightCache()
    {
        _heightCache.Clear();
        InvalidateMeasure();
    }

    // ---------------------------------------------------------------
    // Height cache & layout
    // ---------------------------------------------------------------

    /// <summary>
    /// Lightweight IReadOnlyList adapter that looks up the height cache by ItemsSource item.
    /// The first frame caches DesiredSize.Height per item. Subsequent frames
    /// use cached heights, gradually making the estimate converge.
    /// </summary>
    private sealed class HeightCacheView : System.Collections.Generic.IReadOnlyList<double?>
    {
        private readonly ItemCollection _items;
        private readonly Dictionary<object, double> _cache;

        public HeightCacheView(ItemCollection items, Dictionary<object, double> cache)
        {
            _items = items;
            _cache = cache;
        }

        public double? this[int index]
        {
            get
            {
                // A null item is never in the cache and reads as unmeasured. Count follows the
                // live Items.
                var item = _items[index];
                return item != null && _cache.TryGetValue(item, out var h) ? h : null;
            }
        }

        public int Count => _items.Count;

        public System.Collections.Generic.IEnumerator<double?> GetEnumerator()
        {
            for (int i = 0; i < _items.Count; i++)
                yield return this[i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private readonly Dictionary<object, double> _heightCache = new();
    private readonly HashSet<UIElement> _hookedContainers = new();
    private int _firstVisibleIndex = -1;
    // Bounds of the realized window (visible range expanded by BufferItems)
    // as realized by the last Measure pass.
    private int _firstRealizedIndex = -1;
    private int _lastRealizedIndex = -1;
    // The first visible item is placed at a fixed anchor position so that a
    // measured-height delta in a container above it never visibly moves the
    // visible content — the correction is absorbed above the viewport instead.
    private int _anchorIndex = -1;
    private double _estimatedItemHeight = 80;
    private double _lastLoggedExtent = double.NegativeInfinity;
    private const double LineScrollAmount = 48;
    private const double WheelScrollAmount = 144;

    private double GetItemHeight(int index, ItemsControl itemsOwner)
    {
        // Out-of-range indexes get the estimate instead of throwing.
        if (index < 0 || index >= itemsOwner.Items.Count) return _estimatedItemHeight;
        // O(1) dictionary lookup by item.
        object item = itemsOwner.Items[index];
        return item != null && _heightCache.TryGetValue(item, out var h) ? h : _estimatedItemHeight;
    }

    private void RecomputeEstimatedItemHeight(ItemsControl itemsOwner) =>
        _estimatedItemHeight = GetCalculator(itemsOwner).RecomputeEstimatedHeight(_heightCache.Values);

    private double ComputeItemOffset(int targetIndex, ItemsControl itemsOwner) =>
        GetCalculator(itemsOwner).ComputeItemOffset(targetIndex);

    /// <returns>(firstVisibleIndex, lastVisibleIndex) — both inclusive</returns>
    private (int first, int last) ComputeVisibleRange(int itemCount, ItemsControl itemsOwner)
    {
        if (itemCount == 0) return (0, -1);

        int first = -1;
        int last = -1;
        double pos = 0;
        double viewTop = _verticalOffset;
        double viewBottom = viewTop + _viewportHeight;

        for (int i = 0; i < itemCount; i++)
        {
            double h = GetItemHeight(i, itemsOwner);
            if (first < 0 && pos + h > viewTop)
                first = i;
            if (pos < viewBottom)
                last = i;
            pos += h;
            if (pos > viewBottom && first >= 0)
                break;
        }

        // Past the end of content, fall back to row 0 so the range is never empty.
        if (first < 0) first = 0;
        if (last < first) last = first;

        return (first, last);
    }

    private void RecalculateTotalExtent(int itemCount, ItemsControl itemsOwner) =>
        _totalExtent = GetCalculator(itemsOwner).ComputeTotalExtent(itemCount);

    protected override Size MeasureOverride(Size availableSize)
    {
        var itemsOwner = ItemsControl.GetItemsOwner(this);

        _viewportHeight = availableSize.Height;
        _viewportWidth = availableSize.Width;

        // With no items, all state is reset and the calculator dropped, so the next items build a
        // fresh one.
        if (itemsOwner == null || itemsOwner.Items.Count == 0)
        {
            CleanupAllContainers();
            _totalExtent = 0;
            _firstVisibleIndex = -1;
            _firstRealizedIndex = _lastRealizedIndex = -1;
            _anchorIndex = -1;
            _calc = null;
            _calcItems = null;
            _lastLoggedExtent = double.NegativeInfinity;
            ScrollOwner?.InvalidateScrollInfo();
            return new Size(availableSize.Width, availableSize.Height);
        }

        int itemCount = itemsOwner.Items.Count;

        // Calculate estimated height from cached item heights
        RecomputeEstimatedItemHeight(itemsOwner);

        // Clamp against the extent from the previous pass first, so the visible range below is
        // computed from a reachable offset.
        double maxScrollOffset = Math.Max(0, _totalExtent - _viewportHeight);
        if (_verticalOffset > maxScrollOffset) _verticalOffset = maxScrollOffset;

        var (firstVisible, lastVisible) = ComputeVisibleRange(itemCount, itemsOwner);
        _firstVisibleIndex = firstVisible;

        // Expand the realized range by a small buffer so minor scroll steps
        // stay within already-realized containers.
        _firstRealizedIndex = Math.Max(0, firstVisible - BufferItems);
        _lastRealizedIndex = Math.Min(itemCount - 1, lastVisible + BufferItems);

        // Anchor: the first visible item sits at its actual position relative
        // to the viewport TOP. Items above it (off-screen) absorb any height
        // correction so the visible content stays perfectly stable.
        _anchorIndex = firstVisible;
        _anchorTopY = ComputeItemOffset(firstVisible, itemsOwner) - _verticalOffset;

        RealizeItems(_firstRealizedIndex, _lastRealizedIndex, availableSize, itemsOwner);
        RecycleContainersOutsideRange(_firstRealizedIndex, _lastRealizedIndex);

        // Recompute after realization — cached heights from realized items
        // now override the initial estimate, making the offset mapping
        // converge faster on subsequent frames.
        RecomputeEstimatedItemHeight(itemsOwner);
        RecalculateTotalExtent(itemCount, itemsOwner);
        maxScrollOffset = Math.Max(0, _totalExtent - _viewportHeight);
        // Clamp again because the extent may have shrunk once real heights replaced estimates.
        if (_verticalOffset > maxScrollOffset) _verticalOffset = maxScrollOffset;

        if (DiagnosticLogger.Enabled && Math.Abs(_totalExtent - _lastLoggedExtent) > 0.5)
        {
            _lastLoggedExtent = _totalExtent;
            DiagnosticLogger.Log("SCROLL", $"Panel.Measure extent={_totalExtent:F1} est={_estimatedItemHeight:F1} cache={_heightCache.Count} items={itemCount} off={_verticalOffset:F1}");
        }

        ScrollOwner?.InvalidateScrollInfo();

        return new Size(availableSize.Width, availableSize.Height);
    }

    private void RealizeItems(int first, int last, Size availableSize, ItemsControl itemsOwner)
    {
        var generator = ItemContainerGenerator;
        var recyclingGenerator = (IRecyclingItemContainerGenerator)generator;
        var position = generator.GeneratorPositionFromIndex(first);
        // An Offset of 0 means the position is an already realized container at Index; otherwise
        // the next container belongs after Index. This keeps InternalChildren in item order.
        int childIndex = position.Offset == 0 ? position.Index : position.Index + 1;
        if (childIndex < 0) childIndex = 0;

        using (recyclingGenerator.StartAt(position, GeneratorDirection.Forward, true))
        {
            for (int idx = first; idx <= last; idx++)
            {
                var child = recyclingGenerator.GenerateNext(out bool isNew) as UIElement;
                if (child == null) continue;

                if (isNew)
                {
                    if (childIndex >= InternalChildren.Count)
                        AddInternalChild(child);
                    else
                        InsertInternalChild(childIndex, child);
                    // Preparation runs only after the container has joined the children.
                    recyclingGenerator.PrepareItemContainer(child);
                }

                // Measure with width constraint (text wraps naturally)
                // but no height constraint — content expands as needed.
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));

                // Cache this item's height, keyed by the ItemsSource item
                // so the cache survives container recycling and reordering.
                if (idx >= 0 && idx < itemsOwner.Items.Count)
                {
                    object item = itemsOwner.Items[idx];
                    if (item != null)
                        _heightCache[item] = child.DesiredSize.Height;
                }

                if (child.DesiredSize.Width > _maxWidth) _maxWidth = child.DesiredSize.Width;

                // The set guarantees one SizeChanged subscription per container.
                if (_hookedContainers.Add(child) && child is FrameworkElement fe)
                    fe.SizeChanged += OnContainerSizeChanged;

                childIndex++;
            }
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var itemsOwner = ItemsControl.GetItemsOwner(this);
        if (itemsOwner == null || InternalChildren.Count == 0) return finalSize;

        var generator = (ItemContainerGenerator)ItemContainerGenerator;

        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            int itemIndex = generator.IndexFromContainer(child);
            if (itemIndex < 0) continue;

            double arrangeY = ComputeArrangeY(itemIndex, itemsOwner);
            double itemH = GetItemHeight(itemIndex, itemsOwner);
            // Each row is arranged at its cached height, matching the extent computed in Measure.
            child.Arrange(new Rect(0, arrangeY, finalSize.Width, itemH));
        }

        return finalSize;
    }

    /// <summary>
    /// Rows are laid out outward from the anchor rather than from offset 0, so every row keeps its
    /// spacing to the anchor. Example: anchor 5 at −30, heights of rows 5 and 6 being 100 and 60,
    /// row 7 lands at 130.
    /// </summary>
    private double ComputeArrangeY(int itemIndex, ItemsControl itemsOwner)
    {
        // With no anchor yet, rows are placed by absolute offset minus scroll.
        if (_anchorIndex < 0)
            return ComputeItemOffset(itemIndex, itemsOwner) - _verticalOffset;

        // Visible content is anchored at _anchorTopY, so height corrections
        // arriving mid-pass (e.g. a container above the viewport revealing a
        // taller description) land above the viewport instead of shifting
        // every visible row.
        double y = _anchorTopY;
        if (itemIndex > _anchorIndex)
        {
            for (int idx = _anchorIndex; idx < itemIndex; idx++)
                y += GetItemHeight(idx, itemsOwner);
        }
        else if (itemIndex < _anchorIndex)
        {
            for (int idx = itemIndex; idx < _anchorIndex; idx++)
                y -= GetItemHeight(idx, itemsOwner);
        }

        return y;
    }

    private void RecycleContainersOutsideRange(int firstIndex, int lastIndex)
    {
        var generator = (ItemContainerGenerator)ItemContainerGenerator;
        var recyclingGenerator = (IRecyclingItemContainerGenerator)generator;

        // Iterate backwards because RemoveInternalChildRange shifts later children down.
        for (int i = InternalChildren.Count - 1; i >= 0; i--)
        {
            var child = InternalChildren[i];
            int itemIndex = generator.IndexFromContainer(child);

            if (itemIndex < firstIndex || itemIndex > lastIndex)
            {
                UnhookContainer(child);
                if (itemIndex >= 0)
                {
                    var genPos = recyclingGenerator.GeneratorPositionFromIndex(itemIndex);
                    // Only a realized container (Offset 0) is handed back for recycling. A child
                    // with no item index is still removed.
                    if (genPos.Offset == 0 && genPos.Index >= 0)
                        recyclingGenerator.Recycle(genPos, 1);
                }
                RemoveInternalChildRange(i, 1);
            }
        }
    }

    private void CleanupAllContainers()
    {
        // Unhook before RemoveAll so no removed container keeps calling into this panel.
        for (int i = InternalChildren.Count - 1; i >= 0; i--)
            UnhookContainer(InternalChildren[i]);
        _hookedContainers.Clear();
        ItemContainerGenerator.RemoveAll();
        if (InternalChildren.Count > 0)
            RemoveInternalChildRange(0, InternalChildren.Count);
    }

    private void UnhookContainer(UIElement child)
    {
        if (_hookedContainers.Remove(child) && child is FrameworkElement fe)
            fe.SizeChanged -= OnContainerSizeChanged;
    }

    /// <summary>
    /// Called when a child container's height changes after layout (e.g. from expanding).
    /// Updates the height cache and requests a remeasure so the panel recalculates
    /// its total extent and scrollbar — the WPF framework layout pass will
    /// naturally expand the child since its height is measured, not fixed.
    /// </summary>
    private void OnContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not UIElement child) return;
        var itemsOwner = ItemsControl.GetItemsOwner(this);
        if (itemsOwner == null) return;

        var generator = (ItemContainerGenerator)ItemContainerGenerator;
        int itemIndex = generator.IndexFromContainer(child);
        if (itemIndex < 0 || itemIndex >= itemsOwner.Items.Count) return;

        object item = itemsOwner.Items[itemIndex];
        double newHeight = e.NewSize.Height;

        // Get the OLD height: from cache, or fall back to estimate for never-measured items
        double oldHeight = item != null && _heightCache.TryGetValue(item, out var cached) ? cached : _estimatedItemHeight;

        // Only react to meaningful changes (skip near-zero rounding noise)
        if (Math.Abs(newHeight - oldHeight) < 0.5) return;

        // If this item is anchored above the scroll position, compensate so content doesn't jump
        double itemOffset = ComputeItemOffset(itemIndex, itemsOwner);
        // A height change above the offset would shift everything visible. Moving the offset by
        // the same delta keeps the visible rows in place. Example: a row above grows from 100 to
        // 160, so the offset grows by 60.
        if (itemOffset < _verticalOffset)
            _verticalOffset = Math.Max(0, _verticalOffset + (newHeight - oldHeight));

        if (item != null)
            _heightCache[item] = newHeight;

        InvalidateMeasure();
        ScrollOwner?.InvalidateScrollInfo();
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        switch (args.Action)
        {
            // After a reset every item may be new, so cached heights, offset and calculator all
            // start over.
            case NotifyCollectionChangedAction.Reset:
                CleanupAllContainers();
                _heightCache.Clear();
                _estimatedItemHeight = DefaultItemHeight;
                _totalExtent = 0;
                _verticalOffset = 0;
                _firstVisibleIndex = -1;
                _firstRealizedIndex = _lastRealizedIndex = -1;
                _anchorIndex = -1;
                _calc = null;
                _calcItems = null;
                _lastLoggedExtent = double.NegativeInfinity;
                break;

            case NotifyCollectionChangedAction.Remove:
            {
                // The generator position is resolved before base.OnItemsChanged runs, so the index
                // refers to where the removed rows were.
                int removedIndex = ItemContainerGenerator.IndexFromGeneratorPosition(args.Position);
                // Evict the removed items' cached heights (keyed by item, so
                // an index-based removal would corrupt the cache) and keep
                // the scroll position continuous when items above the
                // viewport disappear: shrink the offset by their height so
                // the visible content stays put instead of jumping.
                double removedHeights = EvictStaleHeightCacheEntries(args.ItemCount);
                // Only removals before the first visible row move the offset. Example: 3 rows
                // removed with 300 total height, removed index 9, first visible 10: min(3, 1) ×
                // 100 = 100 is taken off the offset.
                if (removedIndex >= 0 && _firstVisibleIndex >= 0 && removedIndex < _firstVisibleIndex)
                {
                    double scrolledOffAbove = Math.Min(args.ItemCount, _firstVisibleIndex - removedIndex)
                                              * (removedHeights / args.ItemCount);
                    _verticalOffset = Math.Max(0, _verticalOffset - scrolledOffAbove);
                }
                break;
            }

            case NotifyCollectionChangedAction.Add:
            {
                int addedIndex = ItemContainerGenerator.IndexFromGeneratorPosition(args.Position);
                // Keep the viewport pinned to the same content: items added
                // above the first visible one grow the offset by their
                // estimated height.
                if (addedIndex >= 0 && _firstVisibleIndex >= 0 && addedIndex <= _firstVisibleIndex)
                    _verticalOffset += args.ItemCount * _estimatedItemHeight;
                break;
            }
        }

        // Offset adjustments above run before the base handler updates the children.
        base.OnItemsChanged(sender, args);
        InvalidateMeasure();
    }

    /// <summary>
    /// Drops height-cache entries for items no longer in the ItemsSource
    /// (e.g. after a filter change) and returns the total height that left
    /// with them, so removals can offset the scroll position for
    /// continuity regardless of how many items were removed.
    /// </summary>
    private double EvictStaleHeightCacheEntries(int removedItemCount)
    {
        var itemsOwner = ItemsControl.GetItemsOwner(this);
        if (itemsOwner == null)
        {
            _heightCache.Clear();
            return removedItemCount * _estimatedItemHeight;
        }

        var current = new HashSet<object>(itemsOwner.Items.Count);
        foreach (var item in itemsOwner.Items)
            current.Add(item);

        double evictedHeights = 0;
        int evictedCount = 0;
        var stale = new List<object>();
        foreach (var kvp in _heightCache)
        {
            if (!current.Contains(kvp.Key))
            {
                evictedHeights += kvp.Value;
                stale.Add(kvp.Key);
                evictedCount++;
            }
        }
        foreach (var key in stale)
            _heightCache.Remove(key);

        if (evictedCount < removedItemCount)
            evictedHeights += (removedItemCount - evictedCount) * _estimatedItemHeight;

        return evictedHeights;
    }
}

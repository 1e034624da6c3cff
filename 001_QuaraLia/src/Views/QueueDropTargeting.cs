namespace QuaraLia.Views;

/// <summary>
/// Pure drop-targeting math for the team queue's drag-to-reorder gesture, kept separate
/// from the `UserControl` so it has no UI element-tree search (`VisualTreeHelper`) and
/// can be unit-tested without a live window.
/// 
/// The service's insertion contract is: remove the item at the source index, then insert it
/// so it lands *at* the target index. This math works directly in the queue list's
/// coordinate space.
/// </summary>
public static class QueueDropTargeting
{
    /// <summary>The application-specific drag-data format name used to recognize a
    /// queue-card drag (so a plain-text drop elsewhere is not misread as one).</summary>
    public const string DragFormat = "QuaraLia.TeamQueueCard";

    /// <summary>Whether a queue-card drag gesture is currently in progress anywhere on
    /// the dashboard. Shared, statically, across every queue surface.</summary>
    internal static bool IsDragInProgress { get; set; }

    /// <summary>
    /// Maps a cursor Y position (in the surface's coordinate space) to the insertion
    /// boundary among the displayed queue cards. Walks `itemTops`/`itemHeights`
    /// top-to-bottom and returns the index of the first card whose vertical midpoint the
    /// cursor has not yet passed — meaning the drop would land immediately above that card.
    /// If the cursor is below every card's midpoint, this returns the card count.
    /// </summary>
    public static int ComputeInsertionIndex(
        System.Collections.Generic.IReadOnlyList<double> itemTops,
        System.Collections.Generic.IReadOnlyList<double> itemHeights,
        double cursorY)
    {
        // With no card geometry the drop goes to the top slot.
        if (itemTops is null || itemHeights is null)
        {
            return 0;
        }

        // Mismatched list lengths are tolerated: only cards that have both a top and a height take
        // part.
        var n = System.Math.Min(itemTops.Count, itemHeights.Count);

        for (var slot = 0; slot < n; slot++)
        {
            // The boundary is the card's vertical midpoint. For top 100 and height 40 it is 120: a
            // cursor at 119 returns this slot, and one at 120 moves on to the next card.
            var boundary = itemTops[slot] + (itemHeights[slot] / 2.0);
            if (cursorY < boundary)
            {
                return slot;
            }
        }

        return n;
    }

    /// <summary>
    /// Whether dropping `draggedIndex`'s card at `insertionIndex` would actually change the
    /// queue.
    /// 
    /// A drop is rejected when:
    /// - Either index is out of range (defensive; also guards a stale `draggedIndex`
    ///   against a queue that changed mid-gesture).
    /// - The dragged item is itself in-progress.
    /// - The move would be a no-op: a drop at the source index or at `sourceIndex + 1`
    ///   maps back to the source index and leaves the queue unchanged.
    /// - The drop would land above the nearest in-progress item preceding the dragged
    ///   card. Dropping directly below that item is allowed.
    /// </summary>
    public static bool IsDropAllowed(int draggedIndex, int insertionIndex, System.Collections.Generic.IReadOnlyList<bool> isInProgress)
    {
        if (isInProgress is null)
        {
            return false;
        }

        if (draggedIndex < 0 || draggedIndex >= isInProgress.Count)
        {
            return false;
        }

        // Equal to Count is valid and means dropping after the last card.
        if (insertionIndex < 0 || insertionIndex > isInProgress.Count)
        {
            return false;
        }

        if (isInProgress[draggedIndex])
        {
            return false;
        }

        var serviceIndex = ToServiceIndex(draggedIndex, insertionIndex);
        // A no-op move, for example dragged 3 with insertion 3 or 4, since both map to service
        // index 3.
        if (serviceIndex == draggedIndex)
        {
            return false;
        }

        // This becomes the index just after the nearest in-progress card above the dragged one. It
        // stays 0 when there is none, and then no floor applies.
        var firstQueuedIndex = 0;
        for (var i = draggedIndex - 1; i >= 0; i--)
        {
            if (isInProgress[i])
            {
                firstQueuedIndex = i + 1;
                break;
            }
        }

        // With in-progress at 1 and dragged 4, the floor is 2: service index 1 is rejected and 2
        // is allowed.
        return firstQueuedIndex <= 0 || serviceIndex >= firstQueuedIndex;
    }

    /// <summary>
    /// Converts the indicator boundary into the service's insertion coordinate
    /// (remove the item at the source index, then insert at the target index).
    /// - insertionIndex &lt;= draggedIndex (indicator at or above the source card):
    ///   the service inserts at `insertionIndex`.
    /// - insertionIndex &gt; draggedIndex (indicator below the source card): the service
    ///   inserts at `insertionIndex - 1`, since removing the source shifts every later
    ///   boundary up by one.
    /// </summary>
    public static int ToServiceIndex(int draggedIndex, int insertionIndex)
    {
        if (insertionIndex <= draggedIndex)
        {
            return insertionIndex;
        }

        // For dragged 1 and insertion 4, the card lands at 3 after its removal.
        return insertionIndex - 1;
    }
}

using System;
using System.Collections.Generic;

namespace QuaraLia.Views;

// Pure hit-testing/targeting for the chat tab strip.
//
// A tab moves by drag-and-drop directly on the strip. A drop either lands in a gap between
// chips or onto a folder chip. This helper turns a cursor position into a typed drop target,
// resolves which folder owns a gap and routes a gap drop. Keeping the geometry in plain static
// code lets the behaviour be unit-tested without a real WPF drag loop.

/// <summary>
/// A computed drop target for the chat tab strip: where the dragged node would land.
/// </summary>
public readonly record struct TabStripDrop(TabStripDropKind Kind, int Index, string? GapFolderId)
{
    /// <summary>
    /// Gap drops made with this overload have no owning folder, and onto-folder targets are always
    /// built this way.
    /// </summary>
    public TabStripDrop(TabStripDropKind kind, int index) : this(kind, index, null)
    {
    }
}

/// <summary>
/// What a drag-and-drop tab move would land on. A gap target places the chip at
/// <c>Index</c>; an onto-folder target drops onto the folder chip at <c>Index</c>.
/// </summary>
public enum TabStripDropKind
{
    /// <summary>A gap between (or outside) chips — an insertion the caller converts.</summary>
    Gap,
    /// <summary>Over the middle zone of a folder chip — a drop onto the folder.</summary>
    OntoFolder,
}

public static class TabStripDropTargeting
{
    /// <summary>The drag payload format of the chat tab strip.</summary>
    public const string DragFormat = "QuaraLia.ChatTabStripDrag";

    /// <summary>True while a tab drag is in progress.</summary>
    internal static bool IsDragInProgress { get; set; }

    /// <summary>The payload of the tab drag currently in progress.</summary>
    internal static string? DragPayload { get; set; }

    // ==== Pure geometry (independent of any UI) =====================================

    /// <summary>The fraction of a folder chip's width that forms each of its gap edges; the
    ///  middle remains the onto-folder zone.</summary>
    private const double FolderEdgeFraction = 0.25;

    /// <summary>Nearest-slot insertion index: the index of the first chip whose mid-line the
    ///  cursor is left of, or <c>count</c> when past the last chip.</summary>
    public static int ComputeInsertionIndex(
        IReadOnlyList<double> itemLefts, IReadOnlyList<double> itemWidths, double cursorX)
    {
        // A missing list is treated as an empty strip, so the only slot is 0.
        if (itemLefts is null || itemWidths is null) return 0;

        // Entries beyond the shorter list are ignored rather than indexed.
        var count = Math.Min(itemLefts.Count, itemWidths.Count);
        for (var i = 0; i < count; i++)
        {
            var mid = itemLefts[i] + itemWidths[i] / 2d;
            if (cursorX < mid) return i;
        }
        return count;
    }

    /// <summary>
    /// Computes a typed drop target for the chip strip. Folder chips get three zones (left
    /// edge / middle / right edge) whose middle is an <see cref="TabStripDropKind.OntoFolder"/>
    /// target; other chips keep the single mid-line gap split. Gap targets carry the folder
    /// that owns the gap (see <see cref="GapOwningFolder"/>), or <c>null</c>.
    /// </summary>
    public static TabStripDrop ComputeDrop(
        IReadOnlyList<double> itemLefts,
        IReadOnlyList<double> itemWidths,
        IReadOnlyList<bool> isFolder,
        IReadOnlyList<string?> owningFolderPerNode,
        double cursorX)
    {
        if (itemLefts is null || itemWidths is null || isFolder is null)
            return new TabStripDrop(TabStripDropKind.Gap, 0);

        // owningFolderPerNode is not part of this count. GapOwner guards the past-the-end gap, and
        // GapOwningFolder bounds-checks the rest.
        var count = Math.Min(itemLefts.Count, Math.Min(itemWidths.Count, isFolder.Count));
        // A gap past the last measured chip has no owner.
        string? GapOwner(int gap)
            => gap >= count ? null : GapOwningFolder(owningFolderPerNode, gap);
        for (var i = 0; i < count; i++)
        {
            var left = itemLefts[i];
            var width = itemWidths[i];
            var right = left + width;

            if (isFolder[i])
            {
                // Folder chip — three-zone resolution. The middle zone is the onto-folder drop
                // target; the left / right edges remain gap insertions before/after the chip.
                var leftEdge = left + width * FolderEdgeFraction;
                // Example: a folder chip at 0 that is 80 wide has edges 20 and 60. A cursor at 10
                // gives a gap before the chip, 40 lands onto the folder, and 70 gives a gap after
                // it.
                var rightEdge = left + width * (1 - FolderEdgeFraction);

                if (cursorX < leftEdge)
                    return new TabStripDrop(TabStripDropKind.Gap, i, GapOwner(i));
                if (cursorX < rightEdge)
                    return new TabStripDrop(TabStripDropKind.OntoFolder, i);
                // A cursor at or past the chip's right edge falls through to the next chip. Space
                // between chips therefore resolves through that next chip's left zone.
                if (cursorX < right)
                    return new TabStripDrop(TabStripDropKind.Gap, i + 1, GapOwner(i + 1));
            }
            else if (cursorX < left + width / 2d)
                return new TabStripDrop(TabStripDropKind.Gap, i, GapOwner(i));
        }

        // The cursor is past every measured chip. GapOwner(count) is always null here.
        return new TabStripDrop(TabStripDropKind.Gap, count, GapOwner(count));
    }

    /// <summary>
    /// Resolves the folder that owns a gap: the folder id shared by both neighbouring nodes,
    /// or <c>null</c> when the gap is at either end of the list, a neighbour owns no folder,
    /// or the neighbours' folder ids differ.
    /// </summary>
    public static string? GapOwningFolder(IReadOnlyList<string?> owningFolderPerNode, int gap)
    {
        if (owningFolderPerNode is null) return null;

        var count = owningFolderPerNode.Count;
        // A gap at the very start (0) or very end (count) has no node on one side, so it can
        // never be interior to a folder run.
        if (gap < 1 || gap >= count) return null;

        // The guard above keeps gap within 1..count-1, so both neighbours exist.
        var before = owningFolderPerNode[gap - 1];
        var after = owningFolderPerNode[gap];

        // Non-empty AND equal (ordinal comparison of folder ids).
        return before is not null && string.Equals(before, after, StringComparison.Ordinal)
            ? before
            : null;
    }

    /// <summary>Maps a strip insertion gap to the target index after the dragged node has been
    ///  removed from its old position.</summary>
    public static int ToServiceIndex(int draggedIndex, int insertionIndex)
        => insertionIndex <= draggedIndex ? insertionIndex : insertionIndex - 1;

    /// <summary>Validates a gap reorder so the caller can no-op on degenerate gaps. A
    ///  draggedIndex &lt; 0 (a drag from outside the strip) is accepted for any in-range gap,
    ///  since the strip lacks the drag source's index.</summary>
    public static bool IsGapReorderAllowed(int draggedIndex, int insertionIndex, int nodeCount)
    {
        // An empty strip rejects every gap, including drops from outside.
        if (nodeCount <= 0) return false;
        if (insertionIndex < 0 || insertionIndex > nodeCount) return false;
        if (draggedIndex < 0) return true;          // external / new payload — no source index
        if (draggedIndex >= nodeCount) return false;
        // Example: dragging index 1 to gap 3 gives 2 once the node is removed. Gaps 1 and 2 both
        // map back to 1 and are rejected.
        var newIdx = ToServiceIndex(draggedIndex, insertionIndex);
        return newIdx != draggedIndex;              // dropping on the dragged node's own gap = no-op
    }

    /// <summary>
    /// Projects a chip-strip gap after a folder chip onto a gap within that folder's member list.
    /// </summary>
    /// <param name="chipIndex">The folder chip's position in the resolved nodes array.</param>
    /// <param name="gap">The chip-strip-level gap index (between chip <c>gap - 1</c> and chip <c>gap</c>).</param>
    /// <returns>The member-internal gap, never negative; <c>0</c> for a negative
    ///  <paramref name="chipIndex"/>.</returns>
    public static int StripGapToMemberGap(int chipIndex, int gap)
        => chipIndex < 0 ? 0 : Math.Max(0, gap - (chipIndex + 1));

    /// <summary>
    /// The number of consecutive nodes directly after <paramref name="chipIndex"/> whose owning
    /// folder id equals <paramref name="folderId"/>.
    /// </summary>
    public static int FolderRunLength(IReadOnlyList<string?> owningFolderPerNode, int chipIndex, string? folderId)
    {
        if (owningFolderPerNode is null || chipIndex < 0 || folderId is null) return 0;

        var length = 0;
        // The run ends at the first node whose owner differs, including a null owner. Members
        // further along with the same folder are not counted.
        for (var i = chipIndex + 1; i < owningFolderPerNode.Count; i++)
        {
            // Ordinal folder-id equality.
            if (!string.Equals(owningFolderPerNode[i], folderId, StringComparison.Ordinal)) break;
            length++;
        }
        return length;
    }

    /// <summary>
    /// Whether a folder chip may be moved to <paramref name="gap"/>: the gap must be a valid
    /// reorder, and it must not lie at or within the chip's own member run
    /// (<c>[chipIndex, chipIndex + 1 + runLength]</c>).
    /// </summary>
    public static bool IsFolderChipGapAllowed(int chipIndex, int gap, int nodeCount, int runLength)
    {
        var allowed = IsGapReorderAllowed(chipIndex, gap, nodeCount);
        // With no chip index, only the range check applies and no run is excluded.
        if (!allowed || chipIndex < 0) return allowed;
        // Example: chipIndex 2 with runLength 3 rejects gaps 3 through 6. Gap 2 is already
        // rejected as a no-op, and a negative run counts as 0.
        return !(gap >= chipIndex + 1 && gap <= chipIndex + 1 + Math.Max(0, runLength));
    }

    /// <summary>How a gap drop on the chat tab strip is applied.</summary>
    public enum ChatGapLanding
    {
        InsertIntoFolder,
        ReorderInOwnFolder,
        RemoveFromOwnFolder,
        PullOutToStrip,
        ReorderTopLevel,
    }

    /// <summary>
    /// Routes a gap drop. A gap owned by a folder other than the dragged tab's inserts into that
    /// folder; a gap in the dragged tab's own folder reorders within it. A gap owned by no folder
    /// pulls a foldered tab out onto the strip, or reorders an unfoldered tab at top level.
    /// </summary>
    public static (ChatGapLanding landing, bool valid) RouteChatGap(
        string? gapFolderId, string? draggedOwnerFolderId, int draggedIndex, int gap, int nodeCount)
    {
        // Insert and pull-out landings check only the range, so they skip the own-gap no-op test.
        var gapInRange = gap >= 0 && gap <= nodeCount;

        if (gapFolderId is not null)
        {
            // A dragged tab with no folder never matches, so it always inserts into the gap's
            // folder.
            if (!string.Equals(gapFolderId, draggedOwnerFolderId, StringComparison.Ordinal))
                return (ChatGapLanding.InsertIntoFolder, gapInRange);
            return (ChatGapLanding.ReorderInOwnFolder,
                    IsGapReorderAllowed(draggedIndex, gap, nodeCount));
        }

        // The gap belongs to no folder: a tab that is in a folder is pulled out onto the strip.
        if (draggedOwnerFolderId is not null)
            return (ChatGapLanding.PullOutToStrip, gapInRange);

        // Both owners are null, so this is a plain top-level reorder with the usual no-op check.
        return (ChatGapLanding.ReorderTopLevel,
                IsGapReorderAllowed(draggedIndex, gap, nodeCount));
    }
}

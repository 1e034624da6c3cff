using QuaraLia.Views;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// Nothing in the desktop calls TabStripDropTargeting yet: the strip's drag handlers are to measure the
// chips, ask ComputeDrop for a target and hand a gap to RouteChatGap.
public class TabStripDropTargetingTests
{
    // Tab A, folder chip F, F's members m1 and m2, tab B: five chips 80 wide.
    private static readonly double[] Lefts = { 0, 80, 160, 240, 320 };
    private static readonly double[] Widths = { 80, 80, 80, 80, 80 };
    private static readonly bool[] IsFolder = { false, true, false, false, false };
    private static readonly string?[] Owners = { null, null, "F", "F", null };

    [Fact]
    public void A_drop_between_a_folders_members_inserts_a_top_level_tab_into_that_folder()
    {
        var drop = TabStripDropTargeting.ComputeDrop(Lefts, Widths, IsFolder, Owners, 250);

        Assert.Equal(new TabStripDrop(TabStripDropKind.Gap, 3, "F"), drop);
        Assert.Equal((TabStripDropTargeting.ChatGapLanding.InsertIntoFolder, true),
            TabStripDropTargeting.RouteChatGap(drop.GapFolderId, null, 0, drop.Index, Owners.Length));
    }

    [Theory]
    [InlineData(90, TabStripDropKind.Gap, 1)]         // left quarter of the folder chip
    [InlineData(120, TabStripDropKind.OntoFolder, 1)] // middle half
    [InlineData(150, TabStripDropKind.Gap, 2)]        // right quarter: the gap after the chip
    [InlineData(1000, TabStripDropKind.Gap, 5)]       // past every chip
    public void A_folder_chip_has_two_gap_edges_around_an_onto_folder_middle(double x, TabStripDropKind kind, int index)
    {
        var drop = TabStripDropTargeting.ComputeDrop(Lefts, Widths, IsFolder, Owners, x);

        Assert.Equal(new TabStripDrop(kind, index), drop);
    }

    [Fact]
    public void A_gap_reorder_rejects_the_dragged_tabs_own_gaps_and_out_of_range_gaps()
    {
        Assert.False(TabStripDropTargeting.IsGapReorderAllowed(1, 1, 5));
        Assert.False(TabStripDropTargeting.IsGapReorderAllowed(1, 2, 5));
        Assert.True(TabStripDropTargeting.IsGapReorderAllowed(1, 3, 5));
        Assert.False(TabStripDropTargeting.IsGapReorderAllowed(1, 6, 5));
        Assert.True(TabStripDropTargeting.IsGapReorderAllowed(-1, 5, 5)); // from outside the strip
        Assert.False(TabStripDropTargeting.IsGapReorderAllowed(-1, 0, 0));
    }

    [Fact]
    public void A_folder_chip_cannot_move_into_its_own_member_run()
    {
        var run = TabStripDropTargeting.FolderRunLength(Owners, 1, "F");

        Assert.Equal(2, run);
        Assert.All(new[] { 1, 2, 3, 4 }, gap => Assert.False(TabStripDropTargeting.IsFolderChipGapAllowed(1, gap, 5, run)));
        Assert.True(TabStripDropTargeting.IsFolderChipGapAllowed(1, 0, 5, run));
        Assert.True(TabStripDropTargeting.IsFolderChipGapAllowed(1, 5, 5, run));
        Assert.Equal(1, TabStripDropTargeting.StripGapToMemberGap(1, 3));
    }

    [Fact]
    public void A_gap_of_the_tabs_own_folder_reorders_and_a_gap_of_no_folder_pulls_it_out()
    {
        Assert.Equal((TabStripDropTargeting.ChatGapLanding.ReorderInOwnFolder, false),
            TabStripDropTargeting.RouteChatGap("F", "F", 2, 3, 5));
        Assert.Equal((TabStripDropTargeting.ChatGapLanding.PullOutToStrip, true),
            TabStripDropTargeting.RouteChatGap(null, "F", 2, 3, 5));
        Assert.Equal((TabStripDropTargeting.ChatGapLanding.ReorderTopLevel, true),
            TabStripDropTargeting.RouteChatGap(null, null, 0, 5, 5));
    }
}

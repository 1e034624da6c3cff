using QuaraLia.Views;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// Nothing in the desktop calls QueueDropTargeting yet: the team queue's drag handlers are to map the
// cursor to a boundary, check the drop and hand ToServiceIndex's index to the queue service.
public class QueueDropTargetingTests
{
    [Fact]
    public void A_card_dragged_down_lands_one_above_the_boundary_it_was_dropped_on()
    {
        double[] tops = { 0, 50, 100, 150 }, heights = { 40, 40, 40, 40 };
        var boundary = QueueDropTargeting.ComputeInsertionIndex(tops, heights, 121);

        Assert.Equal(3, boundary);
        Assert.True(QueueDropTargeting.IsDropAllowed(0, boundary, new[] { false, false, false, false }));
        Assert.Equal(2, QueueDropTargeting.ToServiceIndex(0, boundary));
    }

    [Fact]
    public void A_drop_is_refused_for_an_in_progress_card_a_no_op_or_an_out_of_range_index()
    {
        var none = new[] { false, false, false, false };

        Assert.False(QueueDropTargeting.IsDropAllowed(1, 0, new[] { false, true, false, false }));
        Assert.False(QueueDropTargeting.IsDropAllowed(2, 2, none));
        Assert.False(QueueDropTargeting.IsDropAllowed(2, 3, none));
        Assert.False(QueueDropTargeting.IsDropAllowed(0, 5, none));
        Assert.False(QueueDropTargeting.IsDropAllowed(4, 0, none));
    }

    [Fact]
    public void A_card_may_not_move_above_the_nearest_in_progress_card_before_it()
    {
        var inProgress = new[] { false, true, false, false, false };

        Assert.False(QueueDropTargeting.IsDropAllowed(4, 1, inProgress));
        Assert.True(QueueDropTargeting.IsDropAllowed(4, 2, inProgress));
    }
}

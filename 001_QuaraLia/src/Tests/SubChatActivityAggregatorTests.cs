/*
 * Tests SubChatActivityAggregator.Compute by passing it fake sub-chat items that carry only an
 * active flag and an escalation flag. Each test then checks the three results: ActiveCount,
 * HasEscalation, and HasActive, which is true when ActiveCount is above zero. The cases cover
 * empty input, no active items, some active items, all active items, and escalation on active and
 * on inactive items.
 */
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Tests;

public class SubChatActivityAggregatorTests
{
    [Fact]
    public void Empty_AggregatesToZeroNoEscalation()
    {
        // An empty sequence never enters the loop, so the record keeps the starting values of 0
        // and false.
        var c = SubChatActivityAggregator.Compute(new ISubChatItem[] { });

        Assert.Equal(0, c.ActiveCount);
        Assert.False(c.HasEscalation);
        Assert.False(c.HasActive);
    }

    [Fact]
    public void NoActive_HasZeroAndNoActiveCount()
    {
        // Completed / failed / interrupted / investigating sub-chats are not "active".
        var c = SubChatActivityAggregator.Compute(new[]
        {
            Fake(active: false, escalation: false),
            Fake(active: false, escalation: false),
        });

        Assert.Equal(0, c.ActiveCount);
        Assert.False(c.HasEscalation);
        Assert.False(c.HasActive);
    }

    [Fact]
    public void SomeActive_CountsOnlyActive()
    {
        var c = SubChatActivityAggregator.Compute(new[]
        {
            Fake(active: true, escalation: false),
            Fake(active: false, escalation: false),
            Fake(active: true, escalation: false),
        });

        // Compute increments the count only for items whose IsActive is true. Two of the three
        // qualify, so the count is 2 and HasActive is true.
        Assert.Equal(2, c.ActiveCount);
        Assert.False(c.HasEscalation);
        Assert.True(c.HasActive);
    }

    [Fact]
    public void AllActive_CountsAll()
    {
        var c = SubChatActivityAggregator.Compute(new[]
        {
            Fake(active: true, escalation: false),
            Fake(active: true, escalation: false),
            Fake(active: true, escalation: false),
        });

        Assert.Equal(3, c.ActiveCount);
    }

    [Fact]
    public void EscalationOnActiveItem_SetsEscalationTrue()
    {
        var c = SubChatActivityAggregator.Compute(new[]
        {
            Fake(active: true, escalation: true),
        });

        // The single item is active, so the loop reaches its NeedsEscalation check and sets the
        // flag.
        Assert.True(c.HasEscalation);
    }

    [Fact]
    public void EscalationOnInactiveItem_DoesNotSetEscalation()
    {
        // A user sub-chat is the only kind that can carry NeedsEscalation; it's always
        // active. We defensively require activity to avoid a stale escalation flag
        // surfacing on the parent tab after the user task is dismissed.
        var c = SubChatActivityAggregator.Compute(new[]
        {
            Fake(active: false, escalation: true),
            Fake(active: false, escalation: false),
        });

        // Inactive items hit the continue before NeedsEscalation is read. The first item's
        // escalation is ignored, and the result stays false.
        Assert.False(c.HasEscalation);
    }

    [Fact]
    public void MixedActiveAndEscalationOnDifferentItems_BothSet()
    {
        var c = SubChatActivityAggregator.Compute(new[]
        {
            Fake(active: false, escalation: false),
            Fake(active: true, escalation: false),
            Fake(active: true, escalation: true),
        });

        // Trace: the first item is skipped, the second raises the count to 1, and the third raises
        // it to 2 and sets escalation.
        Assert.Equal(2, c.ActiveCount);
        Assert.True(c.HasEscalation);
        Assert.True(c.HasActive);
    }

    /// <summary>
    /// Builds an item with only the two flags under test; every other member returns a fixed value.
    /// </summary>
    private static ISubChatItem Fake(bool active, bool escalation) => new FakeSubChatItem
    {
        IsActive = active,
        NeedsEscalation = escalation,
    };

    private sealed class FakeSubChatItem : ISubChatItem
    {
        public bool IsActive { get; init; }
        public bool NeedsEscalation { get; init; }

        // The aggregator reads only the two flags above.
        public string Id => "";
        public string Title => "";
        public SubChatItemType Type => SubChatItemType.Script;
        public DateTime StartTime => default;
        public string ProjectName => "";
        public SubChatItemStatus Status => SubChatItemStatus.Running;
        public string StatusIcon => "";
        /// <summary>
        /// Tied to IsActive, so a fake marked active also reports itself as running.
        /// </summary>
        public bool IsRunning => IsActive;
        public string ElapsedText => "";
        public string OutputPreview => "";
        public string ReviewRoundText => "";
        public string Description => "";
        public string EscalationMessage => "";
        public string? CreatedByChatId => null;
        public string? ParentChatKey => null;
        public bool IsSessionActive => false;
        public bool IsReviewFixSession => false;
        public int SessionMessageCount => 0;
        public IReadOnlyList<IMessage> SessionOrReviewMessages => Array.Empty<IMessage>();
        /// <summary>
        /// These members do nothing; Compute never calls them.
        /// </summary>
        public void ClearEscalation() { }
        public bool RequestEscalationResponse(string userResponse) => false;
        public void SendMessageToSession(string text) { }
        public void StopSession() { }
    }
}

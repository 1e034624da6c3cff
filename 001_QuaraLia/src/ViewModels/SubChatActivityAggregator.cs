using QuaraLia.Core.Abstractions;

namespace QuaraLia.ViewModels;

/// <summary>
/// Pure rollup of per-sub-chat activity into the inputs the parent tab reads
/// (<c>HasActive</c>, <c>HasEscalation</c>) and the streaming-card header count display
/// (<see cref="SubChatActivityCounts.ActiveCount"/>). Lives in ViewModels because
/// callers are tab view models.
/// </summary>
public static class SubChatActivityAggregator
{
    /// <summary>
    /// Walks <paramref name="items"/> once and returns the aggregated counts. An item
    /// counts toward <see cref="SubChatActivityCounts.ActiveCount"/> when its
    /// <see cref="ISubChatItem.IsActive"/> is true (mirrors the underlying
    /// <c>SubChatItemViewModel.IsActive</c> rule: running OR awaiting user response).
    /// An item's <see cref="ISubChatItem.NeedsEscalation"/> only counts toward
    /// <see cref="SubChatActivityCounts.HasEscalation"/> when the same item is also
    /// active. Investigating sub-chats aren't active and shouldn't pulse the icon.
    /// </summary>
    public static SubChatActivityCounts Compute(IEnumerable<ISubChatItem> items)
    {
        int activeCount = 0;
        bool hasEscalation = false;
        foreach (var item in items)
        {
            // Inactive items are skipped before the escalation check. An escalation flag on an
            // inactive item therefore never reaches HasEscalation.
            if (!item.IsActive)
            {
                continue;
            }
            activeCount++;
            // There is no early exit once an escalation is found, because every remaining active
            // item still has to be counted.
            if (item.NeedsEscalation)
            {
                hasEscalation = true;
            }
        }
        // Zero active items gives (0, false), with no special case needed.
        return new SubChatActivityCounts(activeCount, hasEscalation);
    }
}

/// <param name="ActiveCount">Number of currently-active sub-chats. Reused as the
/// per-line count on the collapsed streaming card header.</param>
/// <param name="HasEscalation">True iff at least one active sub-chat is waiting on
/// the user — used for the amber pulse on the sub-chat icon in the input area.</param>
public sealed record SubChatActivityCounts(int ActiveCount, bool HasEscalation)
{
    /// <summary>
    /// HasActive is computed from the count rather than stored, so it can never disagree with
    /// ActiveCount.
    /// </summary>
    public bool HasActive => ActiveCount > 0;
}

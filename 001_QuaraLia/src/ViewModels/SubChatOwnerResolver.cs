namespace QuaraLia.ViewModels;

/// <summary>
/// Find the (owning tab, owning session) of a given <typeparamref name="TItem"/> across a
/// collection of tabs (a single resolver for the walk
/// tabs → their sessions → some inner collection).
///
/// <para>**Returns NULL for both halves on the no-owner path** (the item lives in no
/// session). The caller's own no-owner handling is preserved — this resolver only
/// surfaces the answer; it doesn't log, return early, or otherwise prejudge the
/// caller's policy.</para>
/// </summary>
public static class SubChatOwnerResolver
{
    /// <summary>
    /// Walk <paramref name="tabs"/> → <paramref name="sessionsOf"/>(tab) → message-or-item
    /// list (per <paramref name="itemsOf"/>), return the first
    /// <c>(tab, session)</c> pair whose <c>itemsOf(session)</c> contains
    /// <paramref name="target"/> by reference, or <c>(null, null)</c> if none.
    /// </summary>
    public static (TTab? Tab, TSession? Session) Resolve<TTab, TSession, TItem>(
        IEnumerable<TTab> tabs,
        Func<TTab, IEnumerable<TSession>> sessionsOf,
        Func<TSession, IEnumerable<TItem>> itemsOf,
        TItem target)
        where TTab : class
        where TSession : class
        where TItem : class
    {
        // The delegates are called once per tab and once per session, in enumeration order. Cost
        // grows with the total number of items across all sessions.
        foreach (var tab in tabs)
        {
            foreach (var session in sessionsOf(tab))
            {
                foreach (var item in itemsOf(session))
                {
                    // Matching uses reference identity rather than Equals, so a value-equal copy
                    // of the target is not found. The first hit in tab order, then session order,
                    // wins.
                    if (ReferenceEquals(item, target))
                    {
                        return (tab, session);
                    }
                }
            }
        }

        // Both halves are null together. This covers an empty tab list as well as a target that no
        // session holds.
        return (null, null);
    }
}

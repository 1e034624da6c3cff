namespace QuaraLia.ViewModels;

/// <summary>
/// Pure, WPF-free aggregators over sub-chat descriptors. Each one walks
/// a sequence <c>O(n)</c> with no state captured in the grouping key.
///
/// All functions accept arbitrary descriptor types via projection, so the same
/// rule fits any caller without the aggregator caring which shape it iterates over.
/// </summary>
public static class SubChatGroupingAggregator
{
    /// <summary>
    /// True iff <paramref name="project"/>'s distinct keys (null counted as empty)
    /// across <paramref name="items"/> hit ≥ 2. A single-bucket grouping is a single
    /// header, so a grouping toggle would be theatre.
    /// </summary>
    public static bool SpansMultipleProjects<T>(IEnumerable<T> items, Func<T, string?> project)
        => items.Select(i => project(i) ?? "").Distinct(StringComparer.Ordinal).Count() > 1;

    /// <summary>
    /// Bucket <paramref name="items"/> by their parent-chat key, preserving each
    /// item's first-seen position (so the section list mirrors
    /// creation order, not alphabetical order). Returns one list per bucket in
    /// first-seen key order, with items preserved in their original order within
    /// a bucket.
    ///
    /// <para/>The empty/null key is its own bucket — typically the main chat
    /// (no parent) or an unshaped script sub-chat.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<T>> GroupByParent<T>(
        IEnumerable<T> items,
        Func<T, string?> parentKey)
    {
        // The order list records keys in the order they are first seen. This means the output
        // order never depends on how the Dictionary enumerates.
        var order = new List<string>();
        // The comparer is ordinal, so keys are case-sensitive: "ab" and "AB" land in separate
        // buckets.
        var buckets = new Dictionary<string, List<T>>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // Null and "" share one bucket. For example, keys "a", null, "a", "" give two buckets:
            // [item1, item3] and [item2, item4].
            var key = parentKey(item) ?? "";
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<T>();
                buckets[key] = bucket;
                order.Add(key);
            }
            bucket.Add(item);
        }
        // Each bucket is the List built above, exposed as read-only. ToList fixes the bucket order
        // at the moment of the call. An empty input gives an empty list.
        return order.Select(k => (IReadOnlyList<T>)buckets[k]).ToList();
    }
}

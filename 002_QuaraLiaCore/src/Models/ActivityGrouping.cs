using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Models;

/// <summary>
/// Groups a flat <see cref="ActivityEntry"/> stream by canonical project path.
/// </summary>
public static class ActivityGrouping
{
    /// <summary>
    /// Representative project path for entries whose
    /// <see cref="ActivityEntry.ProjectPath"/> is null/empty. The wire bucket exposes
    /// this as "" + "(unassigned)".
    /// </summary>
    public const string UnassignedPath = "";

    /// <summary>Display label paired with <see cref="UnassignedPath"/>.</summary>
    public const string UnassignedLabel = "(unassigned)";

    /// <summary>
    /// Sentinel canonical key for the unassigned bucket. Real canonical project paths
    /// never contain '\n', so this is collision-free by construction.
    /// </summary>
    private const string UnassignedKey = "\n__unassigned__";

    /// <summary>
    /// Group entries by canonical project path. Buckets, the unassigned one included, are
    /// ordered by first appearance in the input stream. Entries inside a bucket keep their
    /// input order. <paramref name="projectFilter"/> restricts the result to a single project:
    /// <list type="bullet">
    /// <item><description><c>null</c>, empty or whitespace = no filter (return every bucket);</description></item>
    /// <item><description>a path = filter to entries stamped under that project.</description></item>
    /// </list>
    /// </summary>
    /// <param name="entries">Flat input stream of active entries.</param>
    /// <param name="labelResolver">Resolves a project path to its display name.</param>
    /// <param name="projectFilter">Optional project filter; null disables it.</param>
    public static ActivityListResult Group(
        IEnumerable<ActivityEntry> entries,
        Func<string, string> labelResolver,
        string? projectFilter)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(labelResolver);

        var orderedKeys = new List<string>();
        var buckets = new Dictionary<string, GroupAccumulator>(StringComparer.Ordinal);

        foreach (var entry in entries)
        {
            // A whitespace-only path also lands in the unassigned bucket.
            var isUnassigned = string.IsNullOrWhiteSpace(entry.ProjectPath);
            // Keying by canonical path merges spelling variants of one project into a single
            // bucket.
            var key = isUnassigned ? UnassignedKey : PathHelper.CanonicalPathKeySafe(entry.ProjectPath!);
            if (!buckets.TryGetValue(key, out var bucket))
            {
                // The first-seen raw spelling becomes the bucket's path. Later variants join the
                // bucket without changing it.
                bucket = new GroupAccumulator(isUnassigned ? UnassignedPath : entry.ProjectPath!, isUnassigned);
                buckets[key] = bucket;
                orderedKeys.Add(key);
            }
            bucket.Entries.Add(entry);
        }

        // The filter is canonicalized the same way as the bucket keys, so any spelling of the
        // project selects its bucket. A whitespace filter counts as no filter.
        var filterKey = string.IsNullOrWhiteSpace(projectFilter)
            ? null
            : PathHelper.CanonicalPathKeySafe(projectFilter!);

        var groups = new List<ProjectActivityGroup>();
        var totalActive = 0;
        foreach (var key in orderedKeys)
        {
            // Filtering happens after grouping. Skipped buckets add nothing to totalActive.
            if (filterKey is not null && !string.Equals(key, filterKey, StringComparison.Ordinal))
                continue;

            var bucket = buckets[key];
            // labelResolver runs once per emitted bucket and never for the unassigned one.
            var label = bucket.IsUnassigned ? UnassignedLabel : labelResolver(bucket.RepresentativePath);
            // The group holds the accumulator's own list rather than a copy.
            var group = new ProjectActivityGroup(bucket.RepresentativePath, label, bucket.Entries);
            groups.Add(group);
            // With buckets of 2 and 3 entries, the total is 5. If a filter keeps only the first
            // bucket, it is 2.
            totalActive += group.ActiveCount;
        }

        return new ActivityListResult(ActivityListResult.LocalScope, groups, totalActive);
    }

    /// <summary>
    /// Quiet-gate-scoped count — total active entries whose project path matches the supplied
    /// path OR entries with an unset project path (i.e. system-level work that should still
    /// defer AI menus on the focused project).
    /// <para>
    /// A path match compares canonical keys via <see cref="PathHelper.CanonicalPathKeySafe"/>
    /// so drive-letter / separator / trailing-slash variations of the same project resolve
    /// to one key.
    /// </para>
    /// </summary>
    /// <param name="all">Already-grouped result from <see cref="Group"/>.</param>
    /// <param name="projectPath">Project of interest, or null for "system-level only".</param>
    public static int QuietGateActiveCount(ActivityListResult all, string? projectPath)
    {
        ArgumentNullException.ThrowIfNull(all);
        // A null or whitespace projectPath leaves targetKey null, so only unassigned groups are
        // counted.
        var targetKey = string.IsNullOrWhiteSpace(projectPath)
            ? null
            : PathHelper.CanonicalPathKeySafe(projectPath!);
        var total = 0;
        // Only groups present in the supplied result count. A result that was already filtered can
        // undercount.
        foreach (var group in all.Projects)
        {
            // Unassigned groups carry "" as their path and always count. Real paths are
            // re-canonicalized before comparing. With groups "" of 1, C:\a of 2 and C:\b of 4, a
            // target of C:/a/ gives 3.
            if (string.IsNullOrWhiteSpace(group.ProjectPath)
                || (targetKey is not null
                    && string.Equals(PathHelper.CanonicalPathKeySafe(group.ProjectPath), targetKey, StringComparison.Ordinal)))
            {
                total += group.ActiveCount;
            }
        }
        return total;
    }

    private sealed class GroupAccumulator
    {
        public GroupAccumulator(string representativePath, bool isUnassigned)
        {
            RepresentativePath = representativePath;
            IsUnassigned = isUnassigned;
            Entries = new List<ActivityEntry>();
        }

        public string RepresentativePath { get; }
        public bool IsUnassigned { get; }
        public List<ActivityEntry> Entries { get; }
    }
}

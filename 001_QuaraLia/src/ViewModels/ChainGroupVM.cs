using System.Collections.ObjectModel;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// Task-77: detects "task chains" among feature rows in the FeatureTree — groups of 2+ top-level
/// features (<c>ParentId</c> empty) linked into one connected component via <c>DependsOn</c>,
/// EXCLUDING subtasks which already have their own parent grouping.
/// Pure (no VM instances constructed).
///
/// Ordering: within each group uses <c>DependencyGraph.TopologicalOrder</c>. ChainGroups themselves are
/// sorted by <c>Priority</c>, then <c>CreatedAt</c>, then <c>Id</c> for a deterministic, stable ordering.
/// </summary>
internal static class ChainGrouping
{
    /// <summary>Returns ordered chain groups among <paramref name="projectFeatures"/>. DependsOn references
    /// resolve within that set.</summary>
    internal static IReadOnlyList<IReadOnlyList<BacklogFeature>> DetectChains(IReadOnlyList<BacklogFeature> projectFeatures)
    {
        // DSU over connected top-level features via DependsOn edges. Parent/child grouping is
        // IGNORED here so subtask clusters never merge into a chain.
        var topLevel = projectFeatures.Where(f => string.IsNullOrEmpty(f.ParentId)).ToList();
        // TryAdd keeps the first feature for a duplicate Id. DependsOn references to that Id
        // resolve to the first one, while later duplicates stay in their own sets.
        var byId = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
        foreach (var f in topLevel) byId.TryAdd(f.Id, f);

        // Each feature starts as its own root. Every topLevel entry must be seeded here, since
        // Find indexes parent without a guard.
        var parent = new Dictionary<BacklogFeature, BacklogFeature>();
        foreach (var f in topLevel) parent[f] = f;

        // Edges are treated as undirected for grouping. Self-references and ids outside the
        // top-level set (subtasks, unknown ids) are skipped, so they never create or merge a
        // chain.
        foreach (var f in topLevel)
            foreach (var depId in f.DependsOn)
                if (!string.Equals(depId, f.Id, StringComparison.Ordinal)
                    && byId.TryGetValue(depId, out var dep) && !ReferenceEquals(dep, f))
                    Union(f, dep, parent);

        // Buckets keep topLevel order; only TopologicalOrder decides the final member order.
        var byRoot = new Dictionary<BacklogFeature, List<BacklogFeature>>();
        foreach (var f in topLevel)
        {
            var root = Find(f, parent);
            if (!byRoot.TryGetValue(root, out var bucket))
            {
                bucket = new List<BacklogFeature>();
                byRoot[root] = bucket;
            }
            bucket.Add(f);
        }

        var groups = new List<IReadOnlyList<BacklogFeature>>();
        foreach (var bucket in byRoot.Values)
        {
            if (bucket.Count < 2) continue;            // singletons render as before, no banner
            groups.Add(DependencyGraph.TopologicalOrder(bucket));
        }

        // Stable group ordering: by the first member's Priority, then CreatedAt, then Id (so equal-priority
        // chains have a deterministic render order across reloads).
        groups.Sort((a, b) =>
        {
            // a[0] always exists because single-member buckets were dropped. The sort key is the
            // chain anchor in dependency order, not the lowest-priority member.
            var fa = a[0]; var fb = b[0];
            var cmp = fa.Priority.CompareTo(fb.Priority);
            if (cmp != 0) return cmp;
            cmp = fa.CreatedAt.CompareTo(fb.CreatedAt);
            if (cmp != 0) return cmp;
            return string.CompareOrdinal(fa.Id, fb.Id);
        });

        return groups;
    }

    // DSU with path compression.
    private static BacklogFeature Find(BacklogFeature x, Dictionary<BacklogFeature, BacklogFeature> parent)
    {
        // First pass walks to the root. Second pass repoints every node on that path straight at
        // the root, so later Finds are short.
        var root = x;
        while (!ReferenceEquals(parent[root], root)) root = parent[root];
        while (!ReferenceEquals(parent[x], root)) { var next = parent[x]; parent[x] = root; x = next; }
        return root;
    }

    private static void Union(BacklogFeature a, BacklogFeature b, Dictionary<BacklogFeature, BacklogFeature> parent)
    {
        var ra = Find(a, parent); var rb = Find(b, parent);
        // There is no union by rank: a's root is simply attached under b's root.
        if (!ReferenceEquals(ra, rb)) parent[ra] = rb;
    }
}

/// <summary>
/// Task-77: ViewModel for a chain group node in the FeatureTree. Generates a stable <see cref="ChainKey"/> from the
/// member ids (sorted ordinally) so the expand/collapse state can survive across reloads.
/// </summary>
public class ChainGroupVM : ViewModelBase
{
    /// <summary>Stable identity: sorted-ordinal join of the member ids. Same member set → same key.</summary>
    public string ChainKey => ComputeKey(Members.Select(m => m.Id));

    /// <summary>Pure key function so the key contract is testable without constructing VM instances.</summary>
    internal static string ComputeKey(IEnumerable<string> ids) =>
        string.Join('\0', ids.OrderBy(x => x, StringComparer.Ordinal));

    public string Label => "CHAIN";

    public string MemberCountText => $"{Members.Count} tasks";

    /// <summary>The chain anchor's Title — the first member in dependency order.</summary>
    public string SummaryTitle => Members.Count > 0 ? Members[0].DisplayTitle : "";

    private bool _isExpanded = true;
    /// <summary>True (default): member rows render inside the group. Collapsing is opt-in via the toggle.</summary>
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

    public ObservableCollection<BacklogFeatureVM> Members { get; } = new();

    public ChainGroupVM(IReadOnlyList<BacklogFeatureVM> orderedMembers)
    {
        foreach (var m in orderedMembers) Members.Add(m);
    }

    /// <summary>Updates members in the given topological order. Clears + repopulates the collection so the
    /// visual order always reflects the current DependsOn topology.</summary>
    public void Update(IReadOnlyList<BacklogFeatureVM> orderedMembers)
    {
        Members.Clear();
        foreach (var m in orderedMembers) Members.Add(m);
        // ChainKey, MemberCountText and SummaryTitle are derived from Members with no backing
        // fields. Changing the collection alone would leave bindings to them stale.
        OnPropertyChanged(nameof(ChainKey));  // if member-set changed the key changed; refresh
        OnPropertyChanged(nameof(MemberCountText));
        OnPropertyChanged(nameof(SummaryTitle));
    }
}

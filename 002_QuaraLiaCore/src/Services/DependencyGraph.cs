using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The pure dependency-graph logic of v2.4.0 (see the
/// task dependency graph article): edge validity, cycle rejection on add, and the two orderings
/// the workflow uses — a stable topological order (the sort picker path) and the transitive
/// dependents of a retired task (pending dependents cancel). Stateless and side-effect free; the
/// store calls it to keep the per-project <c>DependsOn</c> graph acyclic.
/// </summary>
public static class DependencyGraph
{
    /// <summary>The resolved state of one dependency edge — how the dependent gate reads its target.</summary>
    public enum DependencySatisfaction
    {
        /// <summary>The target is pending or in progress — the gate holds.</summary>
        NotSatisfied,
        /// <summary>The target is done — the edge is green.</summary>
        SatisfiedDone,
        /// <summary>The target was retired without delivering — the edge is green and flagged.</summary>
        SatisfiedCancelled,
        /// <summary>The target id no longer resolves — treated as satisfied (equivalent to removing the edge) and flagged.</summary>
        SatisfiedMissing,
    }

    /// <summary>The satisfaction of one edge whose target is looked up by id; <c>null</c> (missing) is <see cref="DependencySatisfaction.SatisfiedMissing"/>.</summary>
    public static DependencySatisfaction EvaluateEdge(BacklogFeature? target) => target == null
        ? DependencySatisfaction.SatisfiedMissing
        : target.Status switch
        {
            FeatureStatus.Done => DependencySatisfaction.SatisfiedDone,
            FeatureStatus.Cancelled => DependencySatisfaction.SatisfiedCancelled,
            _ => DependencySatisfaction.NotSatisfied,
        };

    /// <summary>The ids in <paramref name="feature"/>'s <c>DependsOn</c> that are NOT satisfied (pending or in progress), in declaration order.</summary>
    public static List<string> UnsatisfiedDependencies(BacklogFeature feature,
        IReadOnlyDictionary<string, BacklogFeature> lookup)
    {
        var unsatisfied = new List<string>();
        foreach (var depId in feature.DependsOn)
        {
            // A missing id leaves target null, which evaluates as satisfied, so orphan edges never
            // appear in the result.
            lookup.TryGetValue(depId, out var target);
            if (EvaluateEdge(target) == DependencySatisfaction.NotSatisfied)
                unsatisfied.Add(depId);
        }
        // A duplicated id in DependsOn is reported once per occurrence.
        return unsatisfied;
    }

    /// <summary>
    /// The features (from <paramref name="features"/>) that transitively depend on the feature with
    /// id <paramref name="id"/> — the set the "also cancel N dependent tasks?" offer is built from.
    /// Walks every edge (including edges to done/cancelled tasks and orphan edges).
    /// </summary>
    public static IReadOnlyCollection<BacklogFeature> TransitiveDependents(
        IEnumerable<BacklogFeature> features, string id)
    {
        // The list is materialised because it is scanned once for every dequeued id.
        var all = features.ToList();
        var result = new List<BacklogFeature>();
        var added = new HashSet<BacklogFeature>();
        // Seeding visited with the root keeps a cycle from enqueueing it again.
        var visited = new HashSet<string>(StringComparer.Ordinal) { id };
        var queue = new Queue<string>();
        queue.Enqueue(id);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var f in all)
            {
                // Skips the root even when a cycle leads back to it, so a task is never listed as
                // its own dependent.
                if (string.Equals(f.Id, id, StringComparison.Ordinal)) continue;
                if (!f.DependsOn.Contains(current, StringComparer.Ordinal)) continue;
                // Members are deduplicated by reference and the walk by id. If C depends on both A
                // and B, and B depends on A, C is still listed once.
                if (added.Add(f)) result.Add(f);
                if (visited.Add(f.Id)) queue.Enqueue(f.Id);
            }
        }
        return result;
    }

    /// <summary>The outcome of validating a proposed <c>DependsOn</c> list before it is written.</summary>
    public readonly record struct DependencyValidationResult(
        bool Accepted,
        string? Reason,
        IReadOnlyList<string> Normalized);

    /// <summary>
    /// Validates a proposed <c>DependsOn</c> list for <paramref name="feature"/> before it is
    /// written, and normalizes it (dedup, preserving order). Rejects — with a human-readable reason —
    /// when: the list contains the feature's own id; an entry is not an id of a task in
    /// <paramref name="projectFeatures"/> (orphan ids never persist); an entry points across a
    /// project boundary; the feature or an entry is an epic sub-task (sub-tasks carry no
    /// dependencies and are invisible to them); or adding an edge to an entry would close a cycle
    /// (that entry transitively depends back on <paramref name="feature"/>). An empty list is
    /// accepted as is — there is nothing to reject.
    /// </summary>
    public static DependencyValidationResult ValidateDependsOn(
        BacklogFeature feature, IReadOnlyList<string> proposed,
        IEnumerable<BacklogFeature> projectFeatures)
    {
        // A rejection always carries an empty Normalized list, never a partial one.
        DependencyValidationResult Reject(string reason)
            => new(false, reason, Array.Empty<string>());

        // Dedup the proposed list (preserving order) and never edit the caller's list in place.
        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var depId in proposed)
            if (seen.Add(depId)) normalized.Add(depId);

        // Structural checks. First project member wins on a duplicated id.
        var byId = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
        foreach (var f in projectFeatures)
            byId.TryAdd(f.Id, f);

        foreach (var depId in normalized)
        {
            // The self check runs before the lookup, so a task's own id gets the self-link reason
            // rather than the unknown-id reason.
            if (string.Equals(depId, feature.Id, StringComparison.Ordinal))
                return Reject("A task cannot depend on itself.");

            if (!byId.TryGetValue(depId, out var target))
                return Reject($"No task with id '{depId}' exists in this project's backlog.");

            if (!PathHelper.PathEqualsSafe(feature.ProjectPath, target.ProjectPath))
                return Reject($"Task '{depId}' belongs to a different project and cannot be a dependency.");

            // This is checked inside the loop, so an epic sub-task with an empty proposed list is
            // still accepted.
            if (!string.IsNullOrEmpty(feature.ParentId))
                return Reject("An epic sub-task cannot have dependencies.");

            if (!string.IsNullOrEmpty(target.ParentId))
                return Reject($"Task '{depId}' is an epic sub-task and cannot be a dependency.");
        }

        // Cycle rejection: for each edge feature → D, reject if feature is already reachable from D.
        // If D --> X --> feature existed and we added feature --> D, then D --> X --> feature --> D
        // — a cycle — and we cannot write D.
        foreach (var depId in normalized)
        {
            // This runs only after every entry passed the structural checks, so each start id
            // resolves in byId.
            if (ReachesFeature(depId, feature, normalized, byId))
                return Reject($"Adding a dependency on '{depId}' would create a dependency cycle.");
        }

        // Normalized is a new list, so the caller's list is never changed.
        return new DependencyValidationResult(true, null, normalized);
    }

    /// <summary>
    /// Iterative walk from <paramref name="startId"/> through the graph (override proposed edges on
    /// <paramref name="feature"/> itself, real edges by id) returning whether <paramref name="feature"/>
    /// is reachable — used by <see cref="ValidateDependsOn"/> to reject cycle-closing writes. An id
    /// that does not resolve is treated as having no successors.
    /// </summary>
    private static bool ReachesFeature(string startId, BacklogFeature feature,
        IReadOnlyList<string> proposed,
        IReadOnlyDictionary<string, BacklogFeature> byId)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        stack.Push(startId);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (string.Equals(current, feature.Id, StringComparison.Ordinal)) return true;
            if (!visited.Add(current)) continue;
            var succ = string.Equals(current, feature.Id, StringComparison.Ordinal)
                ? proposed
                : byId.TryGetValue(current, out var target) ? target.DependsOn : Array.Empty<string>();
            foreach (var next in succ) stack.Push(next);
        }
        return false;
    }

    /// <summary>
    /// Kahn's algorithm over the project's dependency graph, ties broken by the list's
    /// (priority, CreatedAt, id) sort key — the stable dependency order of the v2.4.0
    /// sort picker. Every input is emitted exactly once: orphan edges (targets not in the list)
    /// contribute no edge; a cycle — unreachable through this module's own validation, but
    /// defended against — appends the leftover members at the end in the same key order so nothing
    /// is lost.
    /// </summary>
    public static List<BacklogFeature> TopologicalOrder(IEnumerable<BacklogFeature> projectFeatures)
    {
        var all = projectFeatures.ToList();
        var byId = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
        foreach (var f in all)
            byId.TryAdd(f.Id, f);

        // Keyed by reference, so two members sharing an id keep separate counts. Only the first of
        // them is a resolvable edge target.
        var inDegree = new Dictionary<BacklogFeature, int>();
        var successors = new Dictionary<BacklogFeature, List<BacklogFeature>>();
        foreach (var f in all)
        {
            inDegree[f] = 0;
            successors[f] = new List<BacklogFeature>();
        }
        foreach (var f in all)
            foreach (var depId in f.DependsOn.Distinct(StringComparer.Ordinal))
            {
                if (string.Equals(depId, f.Id, StringComparison.Ordinal)) continue; // self-edge — ignored
                if (byId.TryGetValue(depId, out var target) && !ReferenceEquals(target, f))
                {
                    successors[target].Add(f);
                    inDegree[f]++;
                }
            }

        var comparer = Comparer<BacklogFeature>.Create((a, b) =>
        {
            // Ascending on every field: a lower Priority value, then an earlier CreatedAt, then
            // the ordinal id comes first.
            var c = a.Priority.CompareTo(b.Priority);
            if (c != 0) return c;
            c = a.CreatedAt.CompareTo(b.CreatedAt);
            return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
        });

        var result = new List<BacklogFeature>(all.Count);
        var queue = all.Where(f => inDegree[f] == 0).ToList();
        while (queue.Count > 0)
        {
            // The queue is re-sorted every round so a feature freed by the last emit competes on
            // key with those already waiting. With priorities 1 and 3 waiting and a priority-2
            // successor freed, the order is 1, 2, 3.
            queue.Sort(comparer);
            var current = queue[0];
            queue.RemoveAt(0);
            result.Add(current);
            foreach (var s in successors[current])
                if (--inDegree[s] == 0) queue.Add(s);
        }

        // Cycle members (none if validated inputs) — appended in key order so they are not dropped.
        if (result.Count < all.Count)
        {
            var emitted = new HashSet<BacklogFeature>(result);
            var leftover = all.Where(f => !emitted.Contains(f)).ToList();
            leftover.Sort(comparer);
            result.AddRange(leftover);
        }

        return result;
    }
}

using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// The single COMPOSITION seam. The pure <c>DependencyGraph</c> kernel answers the
/// dependency questions; this type ASSEMBLES the per-edge tri-state satisfactions
/// from the <b>flat</b> feature set it was built over. Built over an immutable
/// snapshot (the features that fed it).
/// </summary>
public sealed class FeatureDependencyGraph
{
    private readonly List<BacklogFeature> _features;
    private readonly Dictionary<string, BacklogFeature> _byId;

    public FeatureDependencyGraph(IEnumerable<BacklogFeature> features)
    {
        // The sequence is enumerated once here, so later changes to the source do not reach the
        // graph.
        _features = features.ToList();
        _byId = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
        // Duplicate ids keep the first feature for id lookups, while _features still holds every
        // entry, so TransitiveDependents can see duplicates that lookups never return.
        foreach (var f in _features) _byId.TryAdd(f.Id, f);
    }

    /// <summary>
    /// The flat UNSATISFIED edge ids for <paramref name="featureId"/>.
    /// Unknown id → empty (vacuously ready).
    /// </summary>
    public IReadOnlyList<string> UnsatisfiedDependencies(string featureId)
        => _byId.TryGetValue(featureId, out var feature)
            ? DependencyGraph.UnsatisfiedDependencies(feature, _byId)
            : Array.Empty<string>();

    /// <summary>
    /// The <paramref name="featureId"/>'s TRANSITIVE dependent closure — every
    /// feature that (directly or transitively) DEPENDS ON it, computed over the
    /// flat set.
    /// </summary>
    public IReadOnlyCollection<BacklogFeature> TransitiveDependents(string featureId)
        => DependencyGraph.TransitiveDependents(_features, featureId);

    /// <summary>
    /// MATERIALIZE-TIME HARD GATE: the dependency edges that BLOCK worktree
    /// materialization. The baseline is the FEATURE LEADER's own declared
    /// <c>DependsOn</c>: a <b>child</b>'s baseline is its parent's deps. An
    /// unknown id, an unresolvable parent or a leader without deps yields an
    /// empty set.
    /// <para>
    /// Only an edge that <see cref="DependencyGraph.EvaluateEdge"/> rates
    /// NotSatisfied is a block, and a resolved dependency that
    /// <see cref="QueueOrdering.HoldsQueueSlot"/> is a PASS. Empty ⇒ the
    /// materialize path is UNTOUCHED.
    /// </para>
    /// </summary>
    public IReadOnlyList<string> PromotionBlockingDependencies(string featureId)
    {
        if (!_byId.TryGetValue(featureId, out var feature)) return Array.Empty<string>();
        var leader = feature;
        if (!string.IsNullOrEmpty(feature.ParentId)
            && !_byId.TryGetValue(feature.ParentId, out leader)) return Array.Empty<string>();
        if (leader.DependsOn.Count == 0) return Array.Empty<string>();
        var blocked = new List<string>();
        foreach (var depId in leader.DependsOn)
        {
            _byId.TryGetValue(depId, out var dep);
            // Only the NotSatisfied rating can block; every other satisfaction state passes the
            // gate.
            if (DependencyGraph.EvaluateEdge(dep) == DependencyGraph.DependencySatisfaction.NotSatisfied)
            {
                // An unresolved dep blocks; a resolved dep that holds a queue slot passes.
                if (dep is null || !QueueOrdering.HoldsQueueSlot(dep))
                    blocked.Add(depId);
            }
        }
        return blocked;
    }

    /// <summary>Per-DECLARED-edge tri-state satisfaction, in <c>DependsOn</c> ORDER,
    /// assembled via the pure kernel <c>DependencyGraph.EvaluateEdge</c>.</summary>
    public IReadOnlyList<DependencyGraph.DependencySatisfaction> EdgeSatisfactions(BacklogFeature feature)
    {
        var result = new List<DependencyGraph.DependencySatisfaction>(feature.DependsOn.Count);
        foreach (var depId in feature.DependsOn)
        {
            // An unknown dep id is passed to EvaluateEdge as null, so the result stays
            // index-aligned with DependsOn and has the same length.
            _byId.TryGetValue(depId, out var dep);
            result.Add(DependencyGraph.EvaluateEdge(dep));
        }
        return result;
    }

    /// <summary>Per-declared-edge chain state — the leader id PAIRED with its
    /// tri-state satisfaction, in <c>DependsOn</c> ORDER.</summary>
    /// <param name="Leader">The resolved <c>DependsOn</c> feature, or <c>null</c>
    /// when the dep id does NOT resolve.</param>
    public readonly record struct ChainEdgeState(
        string LeaderId,
        DependencyGraph.DependencySatisfaction Satisfaction,
        BacklogFeature? Leader);

    /// <summary>
    /// Same walk as EdgeSatisfactions, but each entry also keeps the declared id and the resolved
    /// feature. The feature itself need not be in the graph, since only its deps are looked up.
    /// </summary>
    public IReadOnlyList<ChainEdgeState> ChainEdgeStates(BacklogFeature feature)
    {
        var result = new List<ChainEdgeState>(feature.DependsOn.Count);
        foreach (var depId in feature.DependsOn)
        {
            _byId.TryGetValue(depId, out var dep);
            result.Add(new ChainEdgeState(depId, DependencyGraph.EvaluateEdge(dep), dep));
        }
        return result;
    }
}

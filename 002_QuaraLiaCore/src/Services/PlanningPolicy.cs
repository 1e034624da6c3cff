/*
 * Decides how backlog features move through planning: which ones to start planning, which status a
 * finished plan leads to, and what to do with queued features that still have no phases.
 * SelectFeaturesToPlan and HeldBackByDependencies take the same candidates from AutoPlanCandidates
 * and split them on whether UnplannedDependencies is empty, so each candidate lands in exactly one
 * of the two lists. Dependency checks use the parent of a sub-task and only look at features that
 * share its project path. ApplyPlanPhases installs a new phase list and keeps the ids of existing
 * phases that it matches.
 */
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public static class PlanningPolicy
{
    /// <summary>
    /// ShouldRetryEmptyPlan allows a retry at 0 or 1 empty attempts and stops at 2; the reason text
    /// repeats this count, so the two must change together.
    /// </summary>
    public const int MaxPlanningEmptyAttempts = 2;
    public const string EmptyPlanExhaustedReason = "Planning produced no phases after 2 attempts";

    /// <summary>
    /// Any earlier orphan attempt rules out auto-start, even for a feature in Planning status that
    /// nobody is planning now.
    /// </summary>
    public static bool ShouldAutoStartPlanning(FeatureStatus status, int orphanAttempts, bool isCurrentlyPlanning) =>
        status == FeatureStatus.Planning && !isCurrentlyPlanning && orphanAttempts == 0;

    public static bool ShouldRetryEmptyPlan(int emptyAttempts) => emptyAttempts < MaxPlanningEmptyAttempts;

    /// <summary>
    /// Backlog-only wins over auto-approve: with both true the result is PlanApproved, not Queued,
    /// which matches ShouldAutoQueueOnPlanReady returning false.
    /// </summary>
    public static FeatureStatus ResolvePlanReadyStatus(bool backlogOnly, bool autoApprove)
    {
        if (backlogOnly) return FeatureStatus.PlanApproved;
        return autoApprove ? FeatureStatus.Queued : FeatureStatus.PlanReady;
    }

    public static bool ShouldAutoQueueOnPlanReady(bool backlogOnly, bool autoApprove) => autoApprove && !backlogOnly;

    /// <summary>
    /// Epics, sub-tasks (ParentId set) and features awaiting triage may be queued without phases;
    /// only plain top-level features are rejected.
    /// </summary>
    public static bool RejectsQueueWithoutPlan(BacklogFeature f) =>
        f.Phases.Count == 0 && !f.IsEpic && f.ParentId is null && !f.NeedsTriage;

    public const int MaxUnplannedRequeueAttempts = 1;
    public const string UnplannedQueuedExhaustedReason =
        "Queued with no plan: automatic re-planning was already tried once and the task still has no phases. " +
        "Retry planning or cancel.";
    public const string UnplannedQueuedNoSpecReason =
        "Queued with no plan and no specification to plan from — re-create the task with its spec, or cancel.";

    /// <summary>
    /// `is` binds tighter than `&amp;&amp;`, so this reads as (Queued or PlanApproved) and the same
    /// top-level, no-phase conditions as RejectsQueueWithoutPlan.
    /// </summary>
    public static bool IsUnplannedQueued(BacklogFeature f) =>
        f.Status is FeatureStatus.Queued or FeatureStatus.PlanApproved &&
        !f.IsEpic && f.ParentId is null && !f.NeedsTriage && f.Phases.Count == 0;

    public enum UnplannedQueuedDecision { Ignore, Replan, Park }

    /// <summary>
    /// A missing spec parks at once, whatever the attempt count; otherwise one replan is allowed (0
    /// attempts → Replan, 1 → Park). The counter is not incremented here.
    /// </summary>
    public static UnplannedQueuedDecision DecideUnplannedQueued(BacklogFeature f)
    {
        if (!IsUnplannedQueued(f)) return UnplannedQueuedDecision.Ignore;
        if (string.IsNullOrWhiteSpace(f.RawIdea)) return UnplannedQueuedDecision.Park;
        if (f.UnplannedRequeueAttempts >= MaxUnplannedRequeueAttempts) return UnplannedQueuedDecision.Park;
        return UnplannedQueuedDecision.Replan;
    }

    public static List<BacklogFeature> SelectFeaturesToPlan(
        IEnumerable<BacklogFeature> allFeatures,
        Func<string, bool> isCurrentlyPlanning)
    {
        // The sequence is materialized once because it is walked again by AutoPlanCandidates and
        // by every UnplannedDependencies lookup.
        var all = allFeatures as IReadOnlyCollection<BacklogFeature> ?? allFeatures.ToList();
        // OrderBy is stable, so features with equal Priority keep their input order.
        return AutoPlanCandidates(all, isCurrentlyPlanning)
            .Where(f => UnplannedDependencies(f, all).Count == 0)
            .OrderBy(f => f.Priority)
            .ToList();
    }

    private static IEnumerable<BacklogFeature> AutoPlanCandidates(
        IReadOnlyCollection<BacklogFeature> all,
        Func<string, bool> isCurrentlyPlanning) =>
        all.Where(f => !f.NeedsTriage)
           .Where(f => ShouldAutoStartPlanning(f.Status, f.PlanningOrphanAttempts, isCurrentlyPlanning(f.Id)))
           .Where(f => !string.IsNullOrEmpty(f.ProjectPath));

    /// <summary>
    /// Returns exactly the candidates that SelectFeaturesToPlan drops, each with the dependency ids
    /// that block it.
    /// </summary>
    public static List<(BacklogFeature Feature, IReadOnlyList<string> Blockers)> HeldBackByDependencies(
        IEnumerable<BacklogFeature> allFeatures,
        Func<string, bool> isCurrentlyPlanning)
    {
        var all = allFeatures as IReadOnlyCollection<BacklogFeature> ?? allFeatures.ToList();
        var held = new List<(BacklogFeature, IReadOnlyList<string>)>();
        foreach (var feature in AutoPlanCandidates(all, isCurrentlyPlanning))
        {
            var blockers = UnplannedDependencies(feature, all);
            if (blockers.Count > 0) held.Add((feature, blockers));
        }
        return held;
    }

    /// <summary>
    /// Paths that differ only in case count as one, and the first spelling seen is kept.
    /// </summary>
    public static List<string> DistinctProjectPaths(IEnumerable<BacklogFeature> allFeatures) =>
        allFeatures
            .Select(f => f.ProjectPath)
            .Where(p => !string.IsNullOrEmpty(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Phases are matched first by trimmed, case-insensitive title and then by Order, and each
    /// existing phase can be claimed only once. For example, with existing [A id1 order 1, B id2
    /// order 2] and new [b order 5, C order 2], b takes id2 by title, and C stays new because B is
    /// already claimed. Only the Id carries over.
    /// </summary>
    public static void ApplyPlanPhases(BacklogFeature f, List<BacklogPhase> phases)
    {
        var existing = f.Phases;
        if (existing is { Count: > 0 } && phases is { Count: > 0 })
        {
            // Indexed in step with phases and holds the existing phase chosen for each new one.
            var matched = new BacklogPhase?[phases.Count];
            var claimed = new HashSet<string>(StringComparer.Ordinal);

            void Assign(int i, BacklogPhase? match)
            {
                if (match is null) return;
                matched[i] = match;
                claimed.Add(match.Id);
            }

            for (var i = 0; i < phases.Count; i++)
            {
                var title = phases[i].Title?.Trim();
                // A blank title skips the title pass, but the phase can still match by Order
                // below.
                if (string.IsNullOrEmpty(title)) continue;
                Assign(i, existing.FirstOrDefault(e =>
                    !string.IsNullOrEmpty(e.Id) && !claimed.Contains(e.Id)
                    && string.Equals(e.Title?.Trim(), title, StringComparison.OrdinalIgnoreCase)));
            }

            for (var i = 0; i < phases.Count; i++)
            {
                if (matched[i] is null)
                    Assign(i, existing.FirstOrDefault(e =>
                        !string.IsNullOrEmpty(e.Id) && !claimed.Contains(e.Id) && e.Order == phases[i].Order));
            }

            for (var i = 0; i < phases.Count; i++)
            {
                var prev = matched[i];
                if (prev is null || phases[i].Id == prev.Id) continue; // brand-new phase or unchanged id
                CoreDiagnostics.Log("PHASE_ID_PRESERVED",
                    $"Feature {f.Id}: re-applied plan would have re-minted phase \"{phases[i].Title}\" " +
                    $"(order {phases[i].Order}) as {phases[i].Id}; keeping the existing id {prev.Id} " +
                    $"(previous status {prev.Status}) so in-flight writes still land.");
                // This changes the caller's phase objects in place; that same list then becomes
                // f.Phases.
                phases[i].Id = prev.Id;
            }
        }

        f.Phases = phases;
    }

    private enum PlanningEdge { Blocking, SatisfiedByPlan, SatisfiedTerminal, SatisfiedByWaiver }

    /// <summary>
    /// A dependency that is not in the same-project lookup counts as waived, not blocking. Done or
    /// archived features are terminal, Cancelled or PlanningFailed ones are waived, and any other
    /// status blocks unless the feature has phases or is an epic that carries a plan.
    /// </summary>
    private static PlanningEdge EvaluatePlanningEdge(
        BacklogFeature? target,
        IReadOnlyDictionary<string, BacklogFeature> lookup)
    {
        if (target is null) return PlanningEdge.SatisfiedByWaiver;
        if (target.Phases.Count > 0) return PlanningEdge.SatisfiedByPlan;
        if (target.IsEpic && EpicCarriesPlan(target, lookup)) return PlanningEdge.SatisfiedByPlan;

        return target.Status switch
        {
            FeatureStatus.Done => PlanningEdge.SatisfiedTerminal,
            FeatureStatus.Cancelled => PlanningEdge.SatisfiedByWaiver,
            FeatureStatus.PlanningFailed => PlanningEdge.SatisfiedByWaiver,
            _ => target.ArchivedAt.HasValue ? PlanningEdge.SatisfiedTerminal : PlanningEdge.Blocking
        };
    }

    /// <summary>
    /// Pending sub-tasks, or any feature in the lookup whose ParentId is this epic, count as a
    /// plan. The lookup holds only features from the same project.
    /// </summary>
    private static bool EpicCarriesPlan(BacklogFeature container, IReadOnlyDictionary<string, BacklogFeature> lookup)
    {
        if (container.PendingSubTasks.Count > 0) return true;
        foreach (var child in lookup.Values)
        {
            if (!string.Equals(child.ParentId, container.Id, StringComparison.Ordinal)) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// For a sub-task, the parent's DependsOn is used. If the parent is not found, the result is
    /// null and callers return an empty list. TryAdd keeps the first feature for each duplicate id.
    /// </summary>
    private static (BacklogFeature? Subject, Dictionary<string, BacklogFeature> Lookup) ResolveSubject(
        BacklogFeature subject,
        IReadOnlyCollection<BacklogFeature> allFeatures)
    {
        BacklogFeature? effective = subject;
        if (!string.IsNullOrEmpty(subject.ParentId))
        {
            effective = allFeatures.FirstOrDefault(x => string.Equals(x.Id, subject.ParentId, StringComparison.Ordinal));
            if (effective is null)
                return (null, new Dictionary<string, BacklogFeature>(StringComparer.Ordinal));
        }

        var lookup = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
        foreach (var f in allFeatures)
        {
            if (PathHelper.PathEqualsSafe(f.ProjectPath, effective.ProjectPath))
                lookup.TryAdd(f.Id, f);
        }
        return (effective, lookup);
    }

    /// <summary>
    /// Ids come back in DependsOn order, and a repeated id is listed again.
    /// </summary>
    public static IReadOnlyList<string> UnplannedDependencies(BacklogFeature subject, IReadOnlyCollection<BacklogFeature> allFeatures)
    {
        var (effectiveSubject, lookup) = ResolveSubject(subject, allFeatures);
        if (effectiveSubject is null) return Array.Empty<string>();

        var blocking = new List<string>();
        foreach (var depId in effectiveSubject.DependsOn)
        {
            if (!lookup.TryGetValue(depId, out var target)) target = null;
            if (EvaluatePlanningEdge(target, lookup) == PlanningEdge.Blocking)
                blocking.Add(depId);
        }
        return blocking;
    }

    /// <summary>
    /// Mirrors UnplannedDependencies for waived edges; ids that are satisfied by a plan or by a
    /// terminal state appear in neither list.
    /// </summary>
    public static IReadOnlyList<string> WaivedDependencies(BacklogFeature subject, IReadOnlyCollection<BacklogFeature> allFeatures)
    {
        var (effectiveSubject, lookup) = ResolveSubject(subject, allFeatures);
        if (effectiveSubject is null) return Array.Empty<string>();

        var waived = new List<string>();
        foreach (var depId in effectiveSubject.DependsOn)
        {
            if (!lookup.TryGetValue(depId, out var target)) target = null;
            if (EvaluatePlanningEdge(target, lookup) == PlanningEdge.SatisfiedByWaiver)
                waived.Add(depId);
        }
        return waived;
    }
}

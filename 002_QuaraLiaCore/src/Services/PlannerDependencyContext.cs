using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Names a planner subject's <see cref="BacklogFeature.DependsOn"/> upstreams — pending,
/// cancelled, planning-failed leaders included — so the planner references
/// the upstream definitions instead of improvising.
/// </summary>
public static class PlannerDependencyContext {
    private const string Header = "## Context from tasks this one depends on";
    private const string ClipNotice = "(dependency context clipped to fit)";
    /// <summary>
    /// Combined context-budget for the dependency block.
    /// </summary>
    private const int TotalContextBudget = 6300;

    /// <summary>
    /// Build the dependency context block for <paramref name="subject"/>.
    /// Empty when the subject (or its parent) has no <see cref="BacklogFeature.DependsOn"/>;
    /// leader ids missing from <paramref name="allFeatures"/> render as a
    /// "not found" line so missing definitions are visible explicitly.
    /// </summary>
    public static string Build(BacklogFeature? subject, IReadOnlyCollection<BacklogFeature>? allFeatures) {
        if (subject is null || allFeatures is null)
            return string.Empty;
        // DependsOn is kept on the parent feature: subtasks carry none.
        // Resolve to the parent so a planning chat sees its upstreams
        // rather than an empty list.
        var anchor = subject;
        if (!string.IsNullOrEmpty(subject.ParentId)) {
            // The parent is looked up across all features, not just the same project. If the
            // parent is missing, the result is empty rather than the subtask's own list.
            anchor = allFeatures.FirstOrDefault(x => string.Equals(x.Id, subject.ParentId, StringComparison.Ordinal));
            if (anchor is null) return string.Empty;
        }
        if (anchor.DependsOn.Count == 0)
            return string.Empty;

        // Only features from the anchor's project are indexed, so a dependency in another project
        // renders as "not found". On duplicate ids the first feature wins.
        var byId = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
        foreach (var f in allFeatures)
            if (PathHelper.PathEqualsSafe(f.ProjectPath, anchor.ProjectPath))
                byId.TryAdd(f.Id, f);
        var fragments = new List<string>();
        // There is one fragment per DependsOn entry, in list order. A repeated id produces a
        // repeated fragment.
        foreach (var id in anchor.DependsOn) {
            byId.TryGetValue(id, out var target);
            fragments.Add(BuildLeaderFragment(id, target));
        }
        var combined = string.Join("\n\n", fragments);
        // Length is tested before clipping, so the notice appears only when text was actually cut.
        var clipped = combined.Length > TotalContextBudget;
        if (clipped)
            combined = TeamTaskLimits.ClipForPrompt(combined, TotalContextBudget);
        var sb = new System.Text.StringBuilder();
        sb.Append(Header).Append('\n').Append(combined);
        if (clipped) sb.Append('\n').Append(ClipNotice);
        return sb.ToString();
    }

    private static string BuildLeaderFragment(string depId, BacklogFeature? target) {
        if (target is null)
            return $"- {depId}: not found in this project — substrate may be absent (proceeding under a waiver).";
        if (target.Status == FeatureStatus.Cancelled)
            return $"- {TeamTaskLimits.OneLineTitle(target)}: cancelled — substrate may be absent (proceeding under a waiver).";
        if (target.Status == FeatureStatus.PlanningFailed)
            return $"- {TeamTaskLimits.OneLineTitle(target)}: planning failed — substrate may be absent (proceeding under a waiver).";
        // A Done feature lists only the phases whose own status is terminal.
        return target.Status == FeatureStatus.Done ? BuildDoneFragment(target) : BuildPendingFragment(target);
    }

    private static string BuildDoneFragment(BacklogFeature target) {
        var sb = new System.Text.StringBuilder();
        sb.Append("### ").Append(TeamTaskLimits.OneLineTitle(target)).Append(" (done)");
        var donePhases = target.Phases
            .Where(p => BacklogPhase.IsTerminalStatus(p.Status))
            .OrderBy(p => p.Order)
            .ToList();
        if (donePhases.Count > 0) {
            sb.Append("\nCompleted phases:");
            foreach (var p in donePhases)
                sb.Append("\n- ").Append(TeamTaskLimits.ClipForPrompt(p.Title, 120)).Append(" [").Append(p.Status).Append(']');
        }
        var changed = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Changed files come from every phase, not just terminal ones, in phase order. They are
        // deduplicated ordinally, and empty names or null lists are skipped.
        foreach (var p in target.Phases.OrderBy(p => p.Order))
            foreach (var f in p.ChangedFiles ?? new List<string>())
                if (!string.IsNullOrEmpty(f) && seen.Add(f))
                    changed.Add(f);
        if (changed.Count > 0) {
            sb.Append("\nChanged files:");
            foreach (var f in changed)
                sb.Append("\n- ").Append(f);
        }
        // The handoff text is not clipped here. Only the overall budget bounds it.
        if (!string.IsNullOrWhiteSpace(target.HandoffInstructions))
            sb.Append("\nHandoff: ").Append(target.HandoffInstructions);
        return sb.ToString();
    }

    private static string BuildPendingFragment(BacklogFeature target) {
        var sb = new System.Text.StringBuilder();
        sb.Append("### ").Append(TeamTaskLimits.OneLineTitle(target));
        var idea = TeamTaskLimits.ClipForPrompt(target.RawIdea, 120);
        if (!string.IsNullOrWhiteSpace(idea))
            sb.Append("\nIdea: ").Append(idea);
        var phases = target.Phases.OrderBy(p => p.Order).ToList();
        if (phases.Count > 0) {
            sb.Append("\nPlan:");
            foreach (var p in phases)
                sb.Append("\n- ").Append(TeamTaskLimits.ClipForPrompt(p.Title, 120)).Append(": ").Append(TeamTaskLimits.ClipForPrompt(p.Plan, 3150));
        }
        return sb.ToString();
    }
}

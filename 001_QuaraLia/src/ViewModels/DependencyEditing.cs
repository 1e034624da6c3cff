using System;
using System.Collections.Generic;
using System.Linq;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// The outcome the editor announces for a change it asked for. <see cref="Success"/> false
/// carries the reason nothing changed and the features involved.
/// </summary>
public sealed record DependencyEditResult(bool Success, string? Reason, IReadOnlyList<string> OffendingIds)
{
    /// <summary>
    /// An empty array rather than null, so OffendingIds can be enumerated without a check.
    /// </summary>
    public static DependencyEditResult Ok() =>
        new(true, null, Array.Empty<string>());

    /// <summary>
    /// MapResult passes the whole proposed list, so these ids are not narrowed to the ones at
    /// fault.
    /// </summary>
    public static DependencyEditResult Refused(string reason, IReadOnlyList<string> offendingIds) =>
        new(false, reason, offendingIds);
}

/// <summary>
/// The pure core of the dependency editor, testable without a window or a hosted browser.
/// </summary>
public static class DependencyEditing
{
    /// <summary>
    /// The switchable candidates for <paramref name="self"/>: every other top-level feature of
    /// the same project, each with its id, its title, its status word, and whether it is "on"
    /// right now.
    /// </summary>
    public static IReadOnlyList<DependencyCandidate> BuildCandidates(
        IEnumerable<BacklogFeature> features,
        BacklogFeature self)
    {
        // Ordinal matching treats ids differing only in case as different; duplicate DependsOn
        // entries collapse.
        HashSet<string> current = new(self.DependsOn, StringComparer.Ordinal);

        // Self is dropped both as the same object and by an ordinal id match, so a separate copy
        // of it never lists itself. Only features with a null or empty ParentId and the same
        // project path remain, in input order.
        List<BacklogFeature> tops = features
            .Where(o => !ReferenceEquals(o, self)
                        && !string.Equals(o.Id, self.Id, StringComparison.Ordinal)
                        && string.IsNullOrEmpty(o.ParentId)
                        && PathHelper.PathEqualsSafe(self.ProjectPath, o.ProjectPath))
            .ToList();

        // An existing dependency on a feature filtered out above, such as a subtask, gets no
        // switch here.
        return tops
            .Select(o => new DependencyCandidate(
                o.Id,
                TeamTaskLimits.OneLineTitle(o),
                StatusLabel(o.Status),
                current.Contains(o.Id)))
            .ToList();
    }

    /// <summary>
    /// An accepted change maps to success; a refused one carries the refusal's own reason (or a
    /// generic one) and the proposed ids.
    /// </summary>
    public static DependencyEditResult MapResult(SetDependenciesResult result, IReadOnlyList<string> proposed) =>
        result.Accepted
            ? DependencyEditResult.Ok()
            : DependencyEditResult.Refused(result.Reason ?? "The dependency change was refused.", proposed);

    /// <summary>
    /// Status wording shown next to each candidate.
    /// </summary>
    public static string StatusLabel(FeatureStatus status) => status switch
    {
        FeatureStatus.Planning => "Planning",
        FeatureStatus.PlanningFailed => "Planning failed",
        FeatureStatus.AwaitingUser => "Awaiting input",
        FeatureStatus.PlanReady => "Plan ready",
        FeatureStatus.PlanApproved => "Backlog",
        FeatureStatus.Queued => "Queued",
        FeatureStatus.InProgress => "In progress",
        FeatureStatus.Done => "Done",
        FeatureStatus.Cancelled => "Cancelled",
        FeatureStatus.Paused => "Paused",
        _ => status.ToString(),
    };
}

using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>A backlog feature as the team board lists it.</summary>
public class BacklogFeatureVM : ViewModelBase
{
    public BacklogFeatureVM(BacklogFeature feature) => Feature = feature;

    public BacklogFeature Feature { get; }

    public string Id => Feature.Id;

    /// <summary>The feature's title, or its raw idea while it has none.</summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Feature.Title) ? Feature.RawIdea : Feature.Title;

    /// <summary>How many of the phases have reached a terminal status, out of all of them.</summary>
    public static (int Completed, int Total) ComputeActivePhaseProgress(IReadOnlyList<BacklogPhase>? phases)
        => phases == null ? (0, 0) : (phases.Count(p => BacklogPhase.IsTerminalStatus(p.Status)), phases.Count);
}

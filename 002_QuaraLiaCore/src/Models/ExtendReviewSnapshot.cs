namespace QuaraLia.Core.Models;

/// <summary>
/// Immutable render snapshot consumed by a rich extend‑review editor. Binding
/// the editor to live <see cref="BacklogFeature"/> state would let backlog
/// updates mutate phase titles / plans under the user mid‑edit, and would let
/// two opened editors for the same feature share edits. The snapshot freezes
/// the renderable fields at open time.
/// </summary>
public class ExtendReviewSnapshot
{
    /// <summary>
    /// Required members must be set in the object initializer, so the compiler rejects a snapshot
    /// that leaves out any of them.
    /// </summary>
    public required string FeatureTitle { get; init; }
    public required FeatureStatus FeatureStatus { get; init; }
    public required string PhaseTitle { get; init; }
    public required string PhasePlan { get; init; }
    public string? AcceptanceCriteria { get; init; }
    public required PhaseStatus PhaseStatus { get; init; }
    /// <summary>
    /// Not required, so a snapshot built without it reports zero completed rounds.
    /// </summary>
    public int ReviewRoundsCompleted { get; init; }
    public required List<string> ChangedFiles { get; init; }
}

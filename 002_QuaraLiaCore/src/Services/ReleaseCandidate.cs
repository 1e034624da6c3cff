/*
 * Holds one feature's inputs for SelectiveReleasePolicy.SelectOne ranking.
 */
namespace QuaraLia.Core.Services;
/// <summary>
/// RemainingPhases counts only when neither next unit is a review; ties fall to ordinal FeatureId.
/// </summary>
public readonly record struct ReleaseCandidate(
    string FeatureId,
    bool NextUnitIsReview,
    int RemainingPhases);

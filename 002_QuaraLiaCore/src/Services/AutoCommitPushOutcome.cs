/*
 * Pairs the per-repository commit results with one overall summary string.
 */
namespace QuaraLia.Core.Services;

public sealed record AutoCommitPushOutcome(IReadOnlyList<RepoCommitResult> Results, string Summary);

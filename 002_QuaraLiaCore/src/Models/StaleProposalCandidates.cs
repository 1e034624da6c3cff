namespace QuaraLia.Core.Models;

/// <summary>
/// One open secretary proposal and the existing tasks that may already cover it, strongest first.
/// <paramref name="Vanished"/>: the proposal's materialized item is gone, cancelled or promoted,
/// so the staleness pass stands down for it; <paramref name="Truncated"/>: candidates were cut to
/// the count or text budget.
/// </summary>
public sealed record StaleProposalCandidates(
    SecretaryFinding Proposal,
    IReadOnlyList<StaleTaskCandidate> Candidates,
    bool Vanished,
    bool Truncated)
{
    /// <summary>The staleness pass's name for <see cref="Vanished"/>.</summary>
    public bool StandDown => Vanished;
}

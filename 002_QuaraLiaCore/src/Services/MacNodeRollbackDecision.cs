/*
 * Holds the outcome of MacNodeRollbackDecider.Decide: a rollback flag, its verdict and a readable
 * reason.
 */
namespace QuaraLia.Core.Services;

/// <summary>The outcome of <see cref="MacNodeRollbackDecider.Decide"/>.</summary>
public sealed record MacNodeRollbackDecision
{
    /// <summary>
    /// Decide sets this true only together with the RollBack verdict.
    /// </summary>
    public bool ShouldRollBack { get; init; }
    public MacRollbackVerdict Verdict { get; init; }
    public string Reason { get; init; } = "";
}

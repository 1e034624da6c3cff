namespace QuaraLia.Core.Services;

using QuaraLia.Core.Models;

/// <summary>
/// Outcome of a <see cref="ModelFailoverService.FindLiveFallbackAsync"/> decision.
///
/// <para>Terminal states are modelled as flyweight singletons so call sites
/// can use reference equality (<c>ReferenceEquals(result, FailoverResult.AllDead)</c>)
/// instead of pattern-matching a record:</para>
/// <list type="bullet">
///   <item><see cref="AllDead"/> — no rung below the current model probed
///         Live. Fatal-path caller falls through to its existing behaviour.</item>
///   <item><see cref="NoMatch"/> — the current model does not resolve to
///         any ladder rung (user-defined alias, future model value, empty
///         string). Caller bails to existing behaviour immediately.</item>
///   <item><see cref="Capped"/> — the attempts-per-incident cap is exhausted.</item>
///   <item>Any other instance — a real switch with the chosen
///         <see cref="ModelRung"/> as <see cref="Target"/>.</item>
/// </list>
/// </summary>
public sealed record FailoverResult(
    FailoverOutcome Outcome,
    ModelRung? Target)
{
    /// <summary>Singleton — call sites compare with <see cref="ReferenceEquals"/>.</summary>
    public static readonly FailoverResult AllDead = new(FailoverOutcome.AllModelsDead, null);

    /// <summary>Singleton — current model does not resolve to a ladder rung.</summary>
    public static readonly FailoverResult NoMatch = new(FailoverOutcome.NoLadderMatch, null);

    /// <summary>Singleton — attempts-per-incident cap already exhausted; no probe performed.</summary>
    public static readonly FailoverResult Capped = new(FailoverOutcome.CapReached, null);

    /// <summary>
    /// Switched results are fresh instances, so callers test Outcome or Target rather than
    /// reference equality; Target is non-null only here, and the three terminal singletons always
    /// carry a null Target.
    /// </summary>
    public static FailoverResult Switch(ModelRung target) =>
        new(FailoverOutcome.Switched, target);
}

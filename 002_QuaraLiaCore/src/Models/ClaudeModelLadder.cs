namespace QuaraLia.Core.Models;

/// <summary>
/// The Claude model families in strength order. A model value resolves to a rung by its family
/// name (an alias such as <c>sonnet</c> or a full id such as <c>claude-sonnet-4-5</c>); failover
/// walks down the ladder, upgrades walk back up.
/// </summary>
public static class ClaudeModelLadder
{
    /// <summary>The family rungs, strongest first; each is its family's representative.</summary>
    public static IReadOnlyList<ModelRung> Rungs { get; } = new[]
    {
        new ModelRung("opus", 3),
        new ModelRung("sonnet", 2),
        new ModelRung("haiku", 1),
    };

    /// <summary>The rung a model value belongs to, or null when it names no known family.</summary>
    public static ModelRung? TryResolve(string? cliValueOrModel)
    {
        if (string.IsNullOrWhiteSpace(cliValueOrModel)) return null;
        var value = cliValueOrModel.Trim();
        foreach (var family in Rungs)
        {
            if (value.Contains(family.CliValue, StringComparison.OrdinalIgnoreCase))
                return string.Equals(value, family.CliValue, StringComparison.OrdinalIgnoreCase)
                    ? family
                    : new ModelRung(value, family.Rank);
        }
        return null;
    }

    /// <summary>The family rung that stands for <paramref name="rung"/>.</summary>
    public static ModelRung Representative(ModelRung rung) =>
        Rungs.FirstOrDefault(r => r.Rank == rung.Rank) ?? rung;

    /// <summary>Rungs below <paramref name="current"/>, strongest first.</summary>
    public static IReadOnlyList<ModelRung> FallbacksBelow(ModelRung current) =>
        Rungs.Where(r => r.Rank < current.Rank).OrderByDescending(r => r.Rank).ToList();

    /// <summary>Rungs above <paramref name="current"/>, weakest first.</summary>
    public static IReadOnlyList<ModelRung> UpgradesAbove(ModelRung current) =>
        Rungs.Where(r => r.Rank > current.Rank).OrderBy(r => r.Rank).ToList();
}

namespace QuaraLia.Core.Services;

/// <summary>
/// MaxOutputTokens stays null when the caller leaves it out.
/// </summary>
public record RoleTarget(RoleTargetKind Kind, string? MachineId, string? Model, int? MaxOutputTokens = null)
{
    /// <summary>The ledger role of a call no role claimed (a late answer of a cognit target).</summary>
    public const string CognitRole = "cognit";
}

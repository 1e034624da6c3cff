namespace QuaraLia.Core.Services;

/// <summary>
/// MaxOutputTokens stays null when the caller leaves it out.
/// </summary>
public record RoleTarget(RoleTargetKind Kind, string? MachineId, string? Model, int? MaxOutputTokens = null);

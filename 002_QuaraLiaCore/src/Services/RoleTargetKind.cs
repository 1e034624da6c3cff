namespace QuaraLia.Core.Services;

/// <summary>Where a role's calls go.</summary>
public enum RoleTargetKind
{
    ClaudeCode,
    OpenAi,
    ConfiguredEndpointLocal,
    MeshNode,
    ClaudeCliFallback,
}

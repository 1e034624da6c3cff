namespace QuaraLia.Core.Services;

/// <summary>Names of the LLM roles the router resolves (see <see cref="LlmRoleRouter.KnownRoles"/>).</summary>
public static class RoleKind
{
    public const string Changelog = "changelog";
}

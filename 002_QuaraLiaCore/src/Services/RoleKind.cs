namespace QuaraLia.Core.Services;

/// <summary>Role names the LLM role router routes by (see <see cref="LlmRoleRouter"/>'s known roles).</summary>
public static class RoleKind
{
    /// <summary>Commit messages and changelog lines.</summary>
    public const string Changelog = "changelog";
}

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Client-side ask timeouts of the node methods that run longer than the default 120 s, used when
/// a caller (machine.call, the pipe API, the machines window) names no timeout of its own.
/// </summary>
public static class NodeMethods
{
    public const string InstallDependency = "node.installDependency";

    /// <summary>The node downloads and runs the CLI installer before it answers.</summary>
    public static readonly TimeSpan InstallDependencyClientBudget = TimeSpan.FromMinutes(10);

    public static bool TryGetClientBudget(string method, out TimeSpan budget)
    {
        if (MeshGitService.TryGetClientBudget(method, out budget)) return true;
        if (string.Equals(method, InstallDependency, StringComparison.OrdinalIgnoreCase))
        {
            budget = InstallDependencyClientBudget;
            return true;
        }
        budget = default;
        return false;
    }
}

using System.Collections.Concurrent;
using System.Reflection;

namespace QuaraLia.Core.Services;

/// <summary>
/// Loads role-specific system prompts from embedded resources.
/// 
/// System prompts are stored as .md files under `Roles/` in the Core project:
///   Brain.md, Fixer.md, AppDeveloper.md, Tester.md, etc.
/// 
/// Requirements:
/// - Each agent type MUST have a matching .md file (strict validation)
/// - Quality standards change over time → just edit the .md file, reinforce manifest
/// 
/// Prompts are loaded once and cached.
/// </summary>
public class RolePromptService
{
    private const string ResourcePrefix = "QuaraLia.Core.Roles.";
    private readonly ConcurrentDictionary<string, string> _cache = new();
    private readonly Assembly _assembly = typeof(RolePromptService).Assembly;

    /// <summary>
    /// Gets the system prompt for a role. Throws if the role doesn't exist.
    /// </summary>
    public string GetPrompt(string roleName)
    {
        // GetOrAdd may run this factory more than once when threads race on the same role, but
        // only one result is kept. A throw caches nothing, so a missing role throws again on every
        // call.
        return _cache.GetOrAdd(roleName, name =>
        {
            // Lookup is case-sensitive, e.g. "Brain" maps to "QuaraLia.Core.Roles.Brain.md".
            var resourceName = ResourcePrefix + name + ".md";
            using var stream = _assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException(
                    $"Role prompt resource '{resourceName}' not found. " +
                    $"Available: {string.Join(", ", GetAvailableRoles())}");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        });
    }

    /// <summary>
    /// Validates that all expected roles have matching .md files.
    /// Call on startup to fail-fast on misconfiguration.
    /// </summary>
    public void ValidateRoles(params string[] expectedRoles)
    {
        // The default comparer is ordinal and case-sensitive, matching GetPrompt's lookup. An
        // empty expectedRoles always passes.
        var available = new HashSet<string>(GetAvailableRoles());
        var missing = expectedRoles.Where(r => !available.Contains(r)).ToList();
        if (missing.Count > 0)
        {
            throw new InvalidOperationException(
                $"Missing role prompt resources: {string.Join(", ", missing)}. " +
                $"Available: {string.Join(", ", available)}");
        }
    }

    /// <summary>
    /// Lists all available role names (from embedded resources).
    /// </summary>
    public IReadOnlyList<string> GetAvailableRoles()
    {
        // A file in a subfolder under Roles/ appears with dots, e.g. "Sub.Brain".
        return _assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix) && n.EndsWith(".md"))
            .Select(n => n[(ResourcePrefix.Length)..^3]) // strip prefix + ".md"
            .ToList();
    }
}

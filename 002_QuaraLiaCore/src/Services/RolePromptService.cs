using System.Collections.Concurrent;
using System.Reflection;

namespace QuaraLia.Core.Services;

/// <summary>
/// Loads role prompt .md files from embedded assembly resources.
/// </summary>
public class RolePromptService
{
  /// <summary>
  /// The cache is per instance and uses the default ordinal comparer, so role names are matched
  /// case-sensitively.
  /// </summary>
  private readonly ConcurrentDictionary<string, string> _cache = new();
  private readonly Assembly _assembly = typeof(RolePromptService).Assembly;
  private const string ResourcePrefix = "QuaraLia.Core.Roles.";

  /// <summary>
  /// Returns the prompt text for a role.
  /// </summary>
  public string GetPrompt(string roleName)
  {
    // A missing resource throws from the factory, so nothing is cached and the next call tries
    // again. Under a race the factory may run twice, but only one text is kept.
    return _cache.GetOrAdd(roleName, static (name, self) =>
    {
      var resourceName = ResourcePrefix + name + ".md";
      using var stream = self._assembly.GetManifestResourceStream(resourceName)
        ?? throw new InvalidOperationException($"Role prompt resource '{resourceName}' not found. " +
          $"Available: {string.Join(", ", self.GetAvailableRoles())}");
      using var reader = new StreamReader(stream);
      return reader.ReadToEnd();
    }, this);
  }

  /// <summary>
  /// Validates that the expected role prompts exist as embedded resources.
  /// Throws if deployment has dropped any role files.
  /// </summary>
  public void ValidateRoles(params string[] expectedRoles)
  {
    // Names are compared case-sensitively here too, and an empty expectedRoles list never throws.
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
  /// Lists all available role prompt names from embedded resources.
  /// </summary>
  public IReadOnlyList<string> GetAvailableRoles()
  {
    // A name of the form "QuaraLia.Core.Roles.<name>.md" yields <name>; ^3 strips the ".md"
    // suffix.
    return _assembly.GetManifestResourceNames()
      .Where(n => n.StartsWith(ResourcePrefix) && n.EndsWith(".md"))
      .Select(n => n[ResourcePrefix.Length..^3])
      .ToList();
  }
}

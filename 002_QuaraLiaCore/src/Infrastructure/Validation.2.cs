using System.Text.RegularExpressions;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// ChatIdPattern is anchored at both ends and allows hyphens anywhere, including a string made only
/// of hyphens.
/// </summary>
public static class Validation
{
    /// <summary>
    /// Compiled regex for validating chat IDs (1 to 64 hex digits and hyphens).
    /// </summary>
    public static readonly Regex ChatIdPattern = new("^[0-9a-fA-F\\-]{1,64}$", RegexOptions.Compiled);
}

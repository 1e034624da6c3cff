using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services;

public static partial class MediaMarkerParser
{
    [GeneratedRegex(@"media://([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})", RegexOptions.Compiled)]
    private static partial Regex MarkerRegex();

    public static IReadOnlyList<Guid> FindMediaIds(string? text)
    {
        // The plain substring test skips the regex for text with no marker, and every empty result
        // shares one empty array.
        if (string.IsNullOrEmpty(text) || !text.Contains("media://", StringComparison.Ordinal))
            return Array.Empty<Guid>();

        List<Guid>? found = null;
        foreach (Match m in MarkerRegex().Matches(text))
        {
            if (Guid.TryParse(m.Groups[1].Value, out var id))
            {
                found ??= new List<Guid>();
                if (!found.Contains(id)) found.Add(id);
            }
        }
        return found ?? (IReadOnlyList<Guid>)Array.Empty<Guid>();
    }
}

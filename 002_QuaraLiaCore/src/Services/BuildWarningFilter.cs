using System;
using System.Collections.Generic;

namespace QuaraLia.Core.Services;

/// <summary>
/// Matches MSBuild/NuGet warning codes against an ignore-pattern list. Pure and
/// deterministic.
/// </summary>
public static class BuildWarningFilter
{
    /// <summary>
    /// True when <paramref name="code"/> matches any entry in <paramref name="patterns"/>
    /// (case-insensitive). An entry ending in '*' matches by code prefix. A blank code or an
    /// empty or null pattern list never matches; blank entries are skipped.
    /// </summary>
    public static bool IsIgnored(string code, IReadOnlyList<string> patterns)
    {
        // Only the list is checked for emptiness here. A list holding only blank entries falls
        // through the loop and returns false.
        if (string.IsNullOrWhiteSpace(code) || patterns == null || patterns.Count == 0)
        {
            return false;
        }

        foreach (var raw in patterns)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var pattern = raw.Trim();
            if (pattern.EndsWith('*'))
            {
                // A lone "*" leaves an empty prefix and matches every non-blank code. "CS06*"
                // matches CS0618 in any case.
                var prefix = pattern.Substring(0, pattern.Length - 1);
                if (code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else if (string.Equals(code, pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

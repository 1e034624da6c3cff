#nullable enable

using System;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Helpers for headless server version strings.
/// </summary>
public static class HeadlessVersion
{
    /// <summary>
    /// Strips the SemVer build-metadata suffix (the <c>+...</c> tail) off a version string.
    /// Returns <c>null</c> on a null/empty input and when nothing remains before the <c>+</c>.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return null;
        // Only the text before the first '+' is kept: "1.2.3+abc" gives "1.2.3", and "+abc" gives
        // null.
        string core = raw.Split('+')[0];
        return string.IsNullOrEmpty(core) ? null : core;
    }
}

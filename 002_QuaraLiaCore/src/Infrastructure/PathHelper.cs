namespace QuaraLia.Core.Infrastructure;

public static class PathHelper
{
    /// <summary>Sidebar label for unnumbered one-time tabs.</summary>
    public const string OneTimeDisplayLabel = "One-time";

    /// <summary>
    /// Computed on every access, not cached.
    /// </summary>
    public static string ScratchFolderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaraLia", "Scratch");

    /// <summary>The shared Documents project when no override is set: "QuaraLia Documents" in the user's Documents folder.</summary>
    public static string DefaultDocumentsProjectPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuaraLia Documents");

    /// <summary>
    /// The folder new projects go in when none is configured: "QuaraLia Projects" in the user's Documents folder,
    /// named even where that folder does not exist yet, so the path is always absolute.
    /// </summary>
    public static string DefaultNewProjectsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "QuaraLia Projects");

    /// <summary>The configured new-projects folder, or the default when none is set.</summary>
    public static string EffectiveNewProjectsRoot(string? configured) =>
        string.IsNullOrWhiteSpace(configured) ? DefaultNewProjectsRoot : configured;

    /// <summary>
    /// Checks a NewProjectsRoot value. Blank means "use the default" (ok, normalized null);
    /// otherwise it must be a fully qualified, non-UNC path outside the protected system folders,
    /// and the normalized form is its full path without a trailing separator.
    /// </summary>
    public static (bool Ok, string? Normalized, string? Error) ValidateNewProjectsRoot(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return (true, null, null);
        var trimmed = value.Trim();
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal))
            return (false, null, "NewProjectsRoot must not be a UNC path");
        if (!Path.IsPathFullyQualified(trimmed))
            return (false, null, "NewProjectsRoot must be an absolute path");
        string full;
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return (false, null, "NewProjectsRoot is not a valid path: " + ex.Message);
        }
        return ProjectPathPolicy.IsDeniedRoot(full)
            ? (false, null, "NewProjectsRoot must not be inside a system folder")
            : (true, full, null);
    }

    public static string CreateOneTimeWorkFolder()
    {
        // A new random folder on each call, so two one-time chats never share a work folder.
        var path = Path.Combine(ScratchFolderPath, "one-time-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Returns true if the path is the Scratch folder itself or inside it
    /// (e.g. temp upload subfolders).
    /// </summary>
    public static bool IsScratchPath(this string path) =>
        !string.IsNullOrEmpty(path) && (path.PathEqualsSafe(ScratchFolderPath) || path.IsSubPathOfSafe(ScratchFolderPath));

    /// <summary>
    /// Removes every trailing separator; a bare root such as "C:\" becomes "C:".
    /// </summary>
    public static string NormalizePath(this string path) => path.TrimEnd('\\', '/');

    /// <summary>
    /// Comparison is case-insensitive and treats '/' and '\' alike after full-path expansion.
    /// </summary>
    public static bool PathEquals(this string path, string other) =>
        string.Equals(
            Path.GetFullPath(path).Replace('/', '\\').NormalizePath(),
            Path.GetFullPath(other).Replace('/', '\\').NormalizePath(),
            StringComparison.OrdinalIgnoreCase);

    public static bool PathEqualsSafe(this string path, string other)
    {
        try { return path.PathEquals(other); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException or System.Security.SecurityException)
        {
            // Falls back to a raw case-insensitive string comparison when the path cannot be
            // expanded.
            return string.Equals(path, other, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static bool IsSubPathOf(this string path, string parent)
    {
        // The appended separator stops "C:\ab" from counting as inside "C:\a".
        var normalizedPath = Path.GetFullPath(path).Replace('/', '\\').NormalizePath() + '\\';
        var normalizedParent = Path.GetFullPath(parent).Replace('/', '\\').NormalizePath() + '\\';
        // A path equal to its parent is not a sub-path.
        return normalizedPath.StartsWith(normalizedParent, StringComparison.OrdinalIgnoreCase) && !normalizedPath.Equals(normalizedParent, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSubPathOfSafe(this string path, string parent)
    {
        try { return path.IsSubPathOf(parent); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException or System.Security.SecurityException)
        {
            // An unparseable path counts as outside the parent.
            return false;
        }
    }

    /// <summary>
    /// One key for every spelling of a path that <see cref="PathEquals"/> counts as equal (case,
    /// '/' or '\', trailing separators); a path that cannot be expanded keys by its raw text.
    /// </summary>
    public static string CanonicalPathKeySafe(string path)
    {
        try { return Path.GetFullPath(path).Replace('/', '\\').NormalizePath().ToUpperInvariant(); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException or System.Security.SecurityException)
        {
            return path.ToUpperInvariant();
        }
    }
}

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// The folders a project may not live in: the Windows folder, the program-files folders and the
/// program's own local data folder (and anything under them). Folders the OS does not have
/// (off Windows) are skipped, so they never deny every path.
/// </summary>
public static class ProjectPathPolicy
{
    private static IEnumerable<string> DeniedRoots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Path.Combine(AppPaths.LocalStateRoot, "QuaraLia");
    }

    /// <summary>True when <paramref name="finalPath"/> (already resolved through its links) is a denied folder or under one.</summary>
    public static bool IsDeniedRoot(string finalPath)
    {
        var path = finalPath.NormalizePath();
        foreach (var root in DeniedRoots())
        {
            if (string.IsNullOrEmpty(root) || !Path.IsPathFullyQualified(root)) continue;
            if (path.IsSubPathOfSafe(root.NormalizePath()) || path.PathEqualsSafe(root.NormalizePath()))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Resolves <paramref name="path"/> through its links (as far as it exists) and tells whether
    /// the result lies in a denied folder; <paramref name="resolved"/> is the path judged.
    /// </summary>
    public static bool IsDeniedTarget(string path, out string resolved)
    {
        var full = Path.GetFullPath(path);
        resolved = Win32Path.GetFinalPath(full) ?? full;
        return IsDeniedRoot(resolved);
    }
}

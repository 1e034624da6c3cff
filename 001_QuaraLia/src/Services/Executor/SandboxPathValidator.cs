/*
 * Decides whether a path supplied by a caller stays inside a project root and, if so, returns its
 * full canonical path. Checks run in order and the first to fail returns its reason: simple string
 * rejections, Unicode normalization, containment after both root and path are made full, a ban on
 * any .git segment, a walk over each existing segment that follows symlinks and junctions, and on
 * Windows a check for alternate data streams.
 */
using System.IO;
using System.Text;

namespace QuaraLia.Services.Executor;

public static class SandboxPathValidator
{
    /// <summary>
    /// Validates that <paramref name="path"/> resolves within <paramref name="projectRoot"/>.
    /// Returns (true, canonicalPath, null) on success, (false, null, reason) on failure.
    /// </summary>
    public static (bool ok, string? canonicalPath, string? denyReason) Validate(string? path, string projectRoot)
    {
        // A relative root is a caller error and throws, unlike bad input paths, which return a
        // reason.
        if (!Path.IsPathRooted(projectRoot))
            throw new ArgumentException("projectRoot must be an absolute path.");

        if (path == null)
            return (false, null, "Path is null.");

        if (string.IsNullOrWhiteSpace(path))
            return (false, null, "Path is empty or whitespace.");

        if (path.Contains('\0'))
            return (false, null, "Path contains null byte.");

        try
        {
            // Both strings use composed form so prefix checks match; an e followed by a combining
            // accent becomes the single character é.
            path = path.Normalize(NormalizationForm.FormC);
            projectRoot = projectRoot.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return (false, null, "Path contains invalid Unicode and cannot be normalized.");
        }

        // Paths starting with two slashes of either kind are rejected before GetFullPath can treat
        // them as network or device paths.
        if (path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            return (false, null, "UNC/device paths are not allowed.");

        // Trailing separators are trimmed so that both "/proj/" and "/proj" give the same root.
        var fullProjectRoot = Path.GetFullPath(projectRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        try
        {
            if (Directory.Exists(fullProjectRoot))
            {
                var rootInfo = new DirectoryInfo(fullProjectRoot);
                // If the root itself is a link, containment is measured against its final target;
                // any error here leaves the unresolved root in place.
                var rootTarget = rootInfo.ResolveLinkTarget(returnFinalTarget: true);
                if (rootTarget != null)
                {
                    fullProjectRoot = rootTarget.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
            }
        }
        catch
        {
            // best-effort; root resolution failure doesn't break containment
        }

        // The extra separator stops a root of "/proj" from matching a sibling such as "/proj2/x".
        var projectRootSlash = fullProjectRoot + Path.DirectorySeparatorChar;

        var pathComparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        string fullPath;
        try
        {
            // GetFullPath collapses "..", so "a/../../etc" under "/proj" becomes "/etc" and is
            // rejected by the prefix check below.
            fullPath = Path.IsPathFullyQualified(path) ? Path.GetFullPath(path) : Path.GetFullPath(Path.Combine(fullProjectRoot, path));
        }
        catch (Exception ex)
        {
            return (false, null, $"Invalid path: {ex.Message}");
        }

        // The root itself is accepted as well as anything below it.
        if (!string.Equals(fullPath, fullProjectRoot, pathComparison) && !fullPath.StartsWith(projectRootSlash, pathComparison))
            return (false, null, "Path is outside the project sandbox.");

        var relative = Path.GetRelativePath(fullProjectRoot, fullPath);
        // Only whole segments named .git are blocked, case-insensitively on Windows, so
        // ".gitignore" passes.
        var segments = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            if (segment.Equals(".git", pathComparison))
                return (false, null, "Access to .git directory is forbidden.");
        }

        // Each prefix (root/a, root/a/b, ...) is checked, so a link in any ancestor is caught, not
        // only one at the leaf.
        var checkPath = fullProjectRoot;
        foreach (var segment in segments)
        {
            checkPath = Path.Combine(checkPath, segment);

            try
            {
                if (Directory.Exists(checkPath))
                {
                    // Follows the whole link chain; null means the directory is not a link.
                    var dirInfo = Directory.ResolveLinkTarget(checkPath, returnFinalTarget: true);
                    if (dirInfo == null)
                        continue;
                    var target = dirInfo.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var targetInside = string.Equals(target, fullProjectRoot, pathComparison)
                                    || target.StartsWith(projectRootSlash, pathComparison);
                    if (!targetInside)
                        return (false, null, "Symlink/junction target escapes the project sandbox.");
                }
                else if (File.Exists(checkPath))
                {
                    var fileInfo = File.ResolveLinkTarget(checkPath, returnFinalTarget: true);
                    if (fileInfo != null)
                    {
                        var fileTarget = fileInfo.FullName;
                        var targetInside = string.Equals(fileTarget, fullProjectRoot, pathComparison)
                                        || fileTarget.StartsWith(projectRootSlash, pathComparison);
                        if (!targetInside)
                            return (false, null, "Symlink/junction target escapes the project sandbox.");
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // Segments that do not exist are skipped, so a path to a file not yet created
                // passes if its existing ancestors do.
                continue;
            }
            catch (DirectoryNotFoundException)
            {
                continue;
            }
            catch
            {
                // For any other error, only the first link hop is read; an outside target gives
                // the escape reason, and otherwise the segment is still denied below.
                try
                {
                    FileSystemInfo? linkInfo = Directory.Exists(checkPath)
                        ? Directory.ResolveLinkTarget(checkPath, returnFinalTarget: false)
                        : File.Exists(checkPath)
                            ? File.ResolveLinkTarget(checkPath, returnFinalTarget: false)
                            : null;
                    if (linkInfo != null)
                    {
                        var target = linkInfo.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        var targetInside = string.Equals(target, fullProjectRoot, pathComparison)
                                        || target.StartsWith(projectRootSlash, pathComparison);
                        if (!targetInside)
                            return (false, null, "Symlink/junction target escapes the project sandbox.");
                    }
                }
                catch
                {
                }

                // Reached even when the first hop points inside, because the final target could
                // not be confirmed.
                return (false, null, "Cannot verify path segment for symlinks.");
            }
        }

        if (OperatingSystem.IsWindows() && HasAlternateDataStream(fullPath))
            return (false, null, "NTFS alternate data streams are not allowed.");

        return (true, fullPath, null);
    }

    private static bool HasAlternateDataStream(string canonicalPath)
    {
        var parts = canonicalPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            // A leading drive part such as "C:" is skipped; in "C:\proj\a.txt:s" the part
            // "a.txt:s" still returns true.
            if (i == 0 && part.Length == 2 && part[1] == ':')
                continue;
            if (part.Contains(':'))
                return true;
        }
        return false;
    }
}

/*
 * Checks that a caller-supplied path stays inside a project root and returns its full form. Both
 * strings are NFC-normalised and simple malformed inputs are rejected. The root is made absolute
 * and, if it is a link, replaced by its final target. The path is then resolved lexically and must
 * equal the root or lie under it, must contain no .git segment, and must not pass through any
 * existing link that points outside the root. The first failed check returns false with a message.
 */
using System.IO;
using System.Text;

namespace QuaraLia.Services.Executor;

/// <summary>
/// Sandbox-Pfad-Validierung für Executor-Tools.
/// Alle Pfade müssen innerhalb des aktiven Projektverzeichnisses liegen.
/// Zugriff auf .git wird ausdrücklich verweigert.
/// </summary>
public static class SandboxPathValidator
{
    /// <summary>
    /// Validiert einen Pfad gegen das Projekt-Sandbox-Verzeichnis.
    /// </summary>
    /// <param name="path">Relativer oder absoluter Pfad.</param>
    /// <param name="projectRoot">Absoluter Pfad des aktiven Projektverzeichnisses.</param>
    /// <returns>(valid, normalizedPath, error).</returns>
    public static (bool valid, string? normalizedPath, string? error) Validate(string path, string projectRoot)
    {
        // The root must be absolute; a relative one counts as a caller error and throws, instead
        // of returning a failure tuple.
        if (!Path.IsPathRooted(projectRoot))
            throw new ArgumentException("projectRoot must be an absolute path.");

        // Unicode-NFC-Normalisierung gegen NFD-Homoglyph-Angriffe (z.B. é = e + ◌́ vs. é)
        path = path.Normalize(NormalizationForm.FormC);
        projectRoot = projectRoot.Normalize(NormalizationForm.FormC);

        // 1. Null-Byte-Check
        if (path.Contains('\0'))
            return (false, null, "Path contains null byte.");

        // 2. Leerer / whitespace-Check
        if (string.IsNullOrWhiteSpace(path))
            return (false, null, "Path is empty or whitespace.");

        // 3. UNC/Device-Pfad-Check
        if (path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal))
            return (false, null, "UNC/device paths are not allowed.");

        // 4. projectRoot normalisieren (Junction/Symlink des Root selbst auflösen)
        var resolvedRoot = Path.GetFullPath(projectRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        try
        {
            // If the root itself is a symlink or junction, it is replaced by its final target so
            // that later prefix checks compare against the real directory; any failure here keeps
            // the GetFullPath result.
            if (Directory.Exists(resolvedRoot))
            {
                var dirInfo = new DirectoryInfo(resolvedRoot);
                var linkTarget = dirInfo.ResolveLinkTarget(returnFinalTarget: true);
                if (linkTarget != null)
                {
                    resolvedRoot = linkTarget.FullName
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
            }
        }
        catch
        {
            // Root-Link-Auflösung fehlgeschlagen, verwende bisherigen Pfad
        }

        // The trailing separator makes the prefix check match whole names: with root /proj, the
        // target /proj2/x starts with /proj but not with /proj/, so it is rejected.
        var resolvedRootWithSep = resolvedRoot + Path.DirectorySeparatorChar;
        // Windows compares paths case-insensitively and other systems compare them exactly; the
        // .git check below uses the same comparison.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // 5. Pfad kombinieren / absoluter Pfad
        string resolvedTarget;
        try
        {
            // GetFullPath collapses .. segments, so root /proj with sub/../../etc becomes /etc and
            // fails the root check. Path.Combine returns a rooted second argument unchanged, so
            // rooted inputs that are not fully qualified still go through that check.
            resolvedTarget = Path.IsPathFullyQualified(path)
                ? Path.GetFullPath(path)
                : Path.GetFullPath(Path.Combine(resolvedRoot, path));
        }
        catch (Exception ex)
        {
            return (false, null, $"Invalid path: {ex.Message}");
        }

        // 6. Root-Prüfung
        if (!string.Equals(resolvedTarget, resolvedRoot, comparison) &&
            !resolvedTarget.StartsWith(resolvedRootWithSep, comparison))
        {
            return (false, null, "Path is outside the project sandbox.");
        }

        // 7. .git-Verweigerung
        var relativeTarget = Path.GetRelativePath(resolvedRoot, resolvedTarget);
        // Splitting the path relative to the root catches .git at any depth, as in
        // src/.git/config, while a name like x.git passes because whole segments are compared.
        var segments = relativeTarget.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var seg in segments)
        {
            if (seg.Equals(".git", comparison))
                return (false, null, "Access to .git directory is forbidden.");
        }

        // 8. Symlink-/Junction-Prüfung
        // Jedes Segment wird über ResolveLinkTarget aufgelöst.
        var currentPath = resolvedRoot;
        // Walks the same segments outward from the root one level at a time, so a link in any
        // parent directory is checked, not only one in the last segment. Segments that do not
        // exist match neither branch and are passed over.
        foreach (var seg in segments)
        {
            currentPath = Path.Combine(currentPath, seg);
            try
            {
                // Symlink/Junction auflösen
                if (Directory.Exists(currentPath))
                {
                    var linkTarget = Directory.ResolveLinkTarget(currentPath, returnFinalTarget: true);
                    if (linkTarget != null)
                    {
                        var target = linkTarget.FullName
                            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        if (!string.Equals(target, resolvedRoot, comparison) &&
                            !target.StartsWith(resolvedRootWithSep, comparison))
                        {
                            return (false, null, "Symlink/junction target escapes the project sandbox.");
                        }
                    }
                }
                else if (File.Exists(currentPath))
                {
                    var linkTarget = File.ResolveLinkTarget(currentPath, returnFinalTarget: true);
                    if (linkTarget != null)
                    {
                        var target = linkTarget.FullName;
                        if (!string.Equals(target, resolvedRoot, comparison) &&
                            !target.StartsWith(resolvedRootWithSep, comparison))
                        {
                            return (false, null, "Symlink/junction target escapes the project sandbox.");
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // File existiert nicht — kein Symlink möglich, OK
                continue;
            }
            catch (DirectoryNotFoundException)
            {
                continue;
            }
            catch (Exception)
            {
                // Any other error while inspecting a segment rejects the path, because the link
                // check could not be completed.
                return (false, null, "Cannot verify path segment for symlinks.");
            }
        }

        // The returned path is the lexical full path, not the link-resolved one.
        return (true, resolvedTarget, null);
    }
}

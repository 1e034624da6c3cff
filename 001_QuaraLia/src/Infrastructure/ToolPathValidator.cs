using System.Text.Json;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Path-safety primitives shared by path-taking tools that open, walk, or
/// mutate files. Centralising the root canonicalisation, reparse-point and
/// traversal predicates here means a change propagates to every call site
/// in a single edit.
/// </summary>
internal static class ToolPathValidator
{
    /// <summary>
    /// Canonicalise a directory into its full path with exactly one trailing
    /// separator, so a StartsWith prefix check cannot match a sibling
    /// directory that merely shares the same name prefix. A filesystem root
    /// like <c>C:\</c> round-trips unchanged.
    /// </summary>
    internal static string BuildSafeRoot(string directory)
    {
        // GetFullPath resolves relative input against the current directory and collapses "." and
        // ".." segments.
        var fullPath = System.IO.Path.GetFullPath(directory);
        var trimmed = fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        // For example, C:\work and C:\work\ both become C:\work\, so C:\workspace\x fails the
        // prefix test. C:\ trims to C: and gets its separator back.
        return string.Concat(trimmed, System.IO.Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// True when the given tool name is one of the read-only tools (Read,
    /// Glob, Grep) — i.e. tools that cannot mutate filesystem state.
    /// </summary>
    internal static bool IsReadOnlyTool(string toolName) =>
        toolName.Equals("Read", StringComparison.OrdinalIgnoreCase)
        || toolName.Equals("Glob", StringComparison.OrdinalIgnoreCase)
        || toolName.Equals("Grep", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolve a tool-input path against <paramref name="safeRoot"/> and
    /// confirm it stays inside, has no reparse-point ancestor/target, and
    /// contains no <c>..</c> segments in Glob / Grep patterns. Read tool
    /// inputs carry a <c>file_path</c> property; Glob / Grep carry a
    /// <c>path</c> property. Returns false on any escape attempt so the
    /// caller can deny the tool call. Also rejects paths whose
    /// <see cref="System.IO.File.GetAttributes"/> report
    /// <c>FileAttributes.ReparsePoint</c> on the target OR on any parent
    /// directory below <paramref name="safeRoot"/> — symlinks, junctions,
    /// and other reparse points are the canonical vector for escaping the
    /// sandboxed working directory through a hop outside the safe root.
    /// </summary>
    internal static bool IsPathSafe(string safeRoot, string toolName, JsonElement input)
    {
        // Read names its path file_path, and every other tool uses path.
        var pathKey = toolName.Equals("Read", StringComparison.OrdinalIgnoreCase)
            ? "file_path"
            : "path";
        // A call without a path property skips the path checks and goes on to the pattern check.
        if (input.TryGetProperty(pathKey, out var pathProp))
        {
            var path = pathProp.GetString();
            if (path is not null)
            {
                try
                {
                    // Relative input resolves against safeRoot, while an absolute path keeps its
                    // own root. Either way the result must pass the prefix test. For example, ..\x
                    // under C:\work\ becomes C:\x and is denied.
                    var fullPath = System.IO.Path.GetFullPath(path, safeRoot);
                    // Case-insensitive, matching Windows path comparison. The trailing separator
                    // from BuildSafeRoot is what keeps sibling folders out.
                    if (!(fullPath + System.IO.Path.DirectorySeparatorChar).StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase))
                        return false;
                    if (HasReparsePointInPath(fullPath, safeRoot))
                        return false;
                }
                catch
                {
                    // Any exception while resolving or checking counts as unsafe.
                    return false;
                }
            }
        }
        else if (toolName.Equals("Read", StringComparison.OrdinalIgnoreCase))
        {
            // A Read tool call with no file_path property is malformed input.
            return false;
        }

        // Glob/Grep pattern-side traversal. Path-side passes through
        // Path.GetFullPath(path, safeRoot) which normalises `..` segments,
        // but the pattern can embed `..` independently — e.g.
        // pattern="../../etc/passwd" walks up and escapes the sandbox.
        // Reject any pattern carrying a literal `..` segment, and a rooted Glob
        // pattern, which searches outside the root whatever the path says.
        if (toolName.Equals("Glob", StringComparison.OrdinalIgnoreCase)
            || toolName.Equals("Grep", StringComparison.OrdinalIgnoreCase))
        {
            // Glob carries its pattern in pattern, and Grep carries it in glob.
            var patternKey = toolName.Equals("Glob", StringComparison.OrdinalIgnoreCase)
                ? "pattern"
                : "glob";
            if (input.TryGetProperty(patternKey, out var patternProp))
            {
                var pattern = patternProp.GetString();
                if (pattern is not null && (ContainsTraversal(pattern)
                    || (patternKey == "pattern" && System.IO.Path.IsPathRooted(pattern))))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true if any component of <paramref name="fullPath"/>
    /// (including the file itself) is a reparse point. The walk starts at
    /// the leaf path and goes up to, but not including,
    /// <paramref name="safeRoot"/> — the safe root itself is already a
    /// directory we trust the caller picked, so a reparse point AT the root
    /// is intentional.
    ///
    /// Cost: one attribute lookup per path component. The check uses
    /// attribute lookups only and never opens the file.
    /// </summary>
    private static bool HasReparsePointInPath(string fullPath, string safeRoot)
    {
        try
        {
            // File.Exists is false for a missing leaf, so a file not yet created passes this step.
            if (System.IO.File.Exists(fullPath)
                || (System.IO.Directory.Exists(fullPath)
                    && fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar).Length >= safeRoot.Length))
            {
                var fileAttrs = System.IO.File.GetAttributes(fullPath);
                if ((fileAttrs & System.IO.FileAttributes.ReparsePoint) != 0)
                    return true;
            }

            string? current = System.IO.Path.GetDirectoryName(fullPath);
            // The walk stops at safeRoot. With root C:\work\ (length 8), C:\work (length 7) is
            // never checked, so a reparse point at the root itself is allowed.
            while (current is not null && current.Length >= safeRoot.Length)
            {
                if (System.IO.Directory.Exists(current))
                {
                    var dirAttrs = System.IO.File.GetAttributes(current);
                    if ((dirAttrs & System.IO.FileAttributes.ReparsePoint) != 0)
                        return true;
                }

                var parent = System.IO.Path.GetDirectoryName(current);
                // GetDirectoryName returns null at a drive root, which ends the walk.
                if (parent is null || parent == current)
                    break;
                current = parent;
            }
        }
        catch (System.IO.FileNotFoundException)
        {
            // A missing leaf cannot carry a reparse attribute; allow.
        }
        catch (System.IO.DirectoryNotFoundException)
        {
            // Same rationale as the FileNotFoundException handler above —
            // a missing directory component cannot carry a reparse attribute.
        }
        catch
        {
            // Conservatively deny — if we can't stat the path, we can't
            // confirm it's not a reparse point of some unknown target.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true if <paramref name="pattern"/> contains a traversal
    /// segment via either the back-slash or forward-slash form. Naive
    /// `Contains("..")` would also match file names like `report.foo..bar`;
    /// this anchors the literal `..` to separator boundaries. Trailing-edge
    /// matches (`foo/..`) are caught by the EndsWith check.
    /// </summary>
    private static bool ContainsTraversal(string pattern)
    {
        // ".." counts only when bounded by separators or at either end of the pattern. Names like
        // a..b pass, while src/../x and ..\x are rejected.
        if (pattern == ".." || pattern.Contains("/../")
            || pattern.Contains("\\..\\") || pattern.Contains("/..\\")
            || pattern.Contains("\\../") || pattern.Contains(".." + System.IO.Path.DirectorySeparatorChar)
            || pattern.StartsWith("../") || pattern.StartsWith("..\\")
            || pattern.EndsWith("/..") || pattern.EndsWith("\\.."))
        {
            return true;
        }

        return false;
    }
}

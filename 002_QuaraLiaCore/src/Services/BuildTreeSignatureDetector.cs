using System;
using System.Collections.Generic;
using System.IO;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Path-based build-tree anomaly detection. Pure static, no I/O.
/// Each check returns exactly one finding or null.
/// Matching is directory-segment based (never file-extension based).
/// </summary>
public static class BuildTreeSignatureDetector
{
    /// <summary>Segment repeating ≥N times — the recursive-bin loop.</summary>
    public const int RepeatedSegmentThreshold = 3;

    /// <summary>Depth ceiling.</summary>
    public const int MaxDepth = 15;

    /// <summary>Standard SDK bin layout children — the only non-ignored bin children.</summary>
    internal static readonly HashSet<string> AllowedBinChildren = new(StringComparer.OrdinalIgnoreCase)
    {
        "Debug", "Release"
    };

    /// <summary>
    /// Build-output directory names that .gitignore may never exempt (defense-in-depth).
    /// Exemption is name-based.
    /// </summary>
    internal static readonly HashSet<string> NeverExemptNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", "out", "dist", "build", "publish", "artifacts", "target"
    };

    /// <summary>FINDING if any one directory-name segment under the project root appears ≥3x.</summary>
    public static ResourceLeakFinding RepeatedSegment(string projectRoot, string projectName, string directoryPath)
    {
        // A path equal to the root or outside it yields no segments, so it can never produce a
        // finding.
        var segments = RelativeSegments(projectRoot, directoryPath);
        if (segments.Length == 0)
        {
            return null;
        }

        // Counting ignores case, so "Bin" and "bin" add to the same total.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var segment in segments)
        {
            counts.TryGetValue(segment, out var n);
            n++;
            counts[segment] = n;
            // Returns at the first segment to reach the threshold, so Detail always reports
            // exactly 3. For example, bin/Debug/bin/Debug/bin reports 'bin' at the fifth segment.
            if (n >= RepeatedSegmentThreshold)
            {
                return new ResourceLeakFinding
                {
                    Signal = ResourceLeakSignal.RepeatedPathSegment,
                    ProjectPath = projectRoot,
                    ProjectName = projectName,
                    OffendingPath = directoryPath,
                    Detail = $"Segment '{segment}' repeats {n}x in path"
                };
            }
        }

        return null;
    }

    /// <summary>FINDING if path depth (relative to the project root) exceeds the ceiling.</summary>
    public static ResourceLeakFinding ExcessiveDepth(string projectRoot, string projectName, string directoryPath)
    {
        var segments = RelativeSegments(projectRoot, directoryPath);
        // Strictly greater: 15 segments pass and 16 are flagged.
        if (segments.Length > MaxDepth)
        {
            return new ResourceLeakFinding
            {
                Signal = ResourceLeakSignal.ExcessiveDepth,
                ProjectPath = projectRoot,
                ProjectName = projectName,
                OffendingPath = directoryPath,
                Detail = $"Path depth {segments.Length} exceeds {MaxDepth}"
            };
        }

        return null;
    }

    /// <summary>
    /// FINDING if the dir is under a bin/ parent and is not a standard Debug/Release child and not a
    /// directory-name match against the project's .gitignore exemptions.
    /// </summary>
    public static ResourceLeakFinding NonStandardBuildOutput(string projectRoot, string projectName, string directoryPath, IReadOnlySet<string> exemptDirectoryNames = null)
    {
        var segments = RelativeSegments(projectRoot, directoryPath);
        // A parent segment below the root is required, so a bin folder directly under the root is
        // never checked, and neither is the root itself.
        if (segments.Length < 2)
        {
            return null;
        }

        var parent = segments[segments.Length - 2];
        var self = segments[segments.Length - 1];

        // .gitignore exemption by directory name. Defense-in-depth: a build-output
        // directory name can never be exempted.
        if (exemptDirectoryNames != null && !NeverExemptNames.Contains(self) && exemptDirectoryNames.Contains(self))
        {
            return null;
        }

        // Only immediate bin children are checked. bin/Debug/net9.0 passes because its parent is
        // Debug.
        if (string.Equals(parent, "bin", StringComparison.OrdinalIgnoreCase) && !AllowedBinChildren.Contains(self))
        {
            return NonStandardFinding(projectRoot, projectName, directoryPath, parent, self);
        }

        return null;
    }

    /// <summary>
    /// Parses a .gitignore file into the set of directory-name exemptions: bare name-only lines,
    /// trailing-slash directory entries, and "**/"-prefixed names. Lines with '/' segments,
    /// a leading '/', or wildcards (except the leading **/), comments (leading #) and negations
    /// (leading !) are excluded. Name-only semantics.
    /// </summary>
    public static HashSet<string> ParseGitignoreExemptions(IEnumerable<string> lines)
    {
        var exemptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (lines == null)
        {
            // A null input gives an empty set, which exempts nothing.
            return exemptions;
        }

        foreach (var raw in lines)
        {
            if (raw == null)
            {
                continue;
            }

            var line = raw.Trim();
            // The line is trimmed first, so "  #x" and "  !x" are skipped too.
            if (line.Length == 0 || line[0] == '#' || line[0] == '!')
            {
                continue;
            }

            // Strip a leading **/ ("[**/]bin/").
            if (line.StartsWith("**/", StringComparison.Ordinal))
            {
                line = line.Substring(3).Trim();
            }

            if (line.Contains('*') || line.Contains('?') || line.Contains('['))
            {
                continue;
            }

            if (line.StartsWith('/'))
            {
                continue;
            }

            // Trailing slash marks a directory entry.
            if (line.EndsWith('/'))
            {
                // Only one trailing slash is removed. "bin//" keeps a '/' and is rejected below.
                line = line.Substring(0, line.Length - 1);
            }

            line = line.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Reject segmented entries (e.g. src/obj); keep name-only.
            if (line.Contains('/'))
            {
                continue;
            }

            exemptions.Add(line);
        }

        return exemptions;
    }

    private static ResourceLeakFinding NonStandardFinding(string projectRoot, string projectName, string directoryPath, string parent, string self)
    {
        return new ResourceLeakFinding
        {
            Signal = ResourceLeakSignal.NonStandardBuildOutput,
            ProjectPath = projectRoot,
            ProjectName = projectName,
            OffendingPath = directoryPath,
            Detail = $"Non-standard build output '{self}' under '{parent}'"
        };
    }

    /// <summary>
    /// Relative directory segments of <paramref name="directoryPath"/> below <paramref name="projectRoot"/>,
    /// or empty if the path is not under the root.
    /// </summary>
    internal static string[] RelativeSegments(string projectRoot, string directoryPath)
    {
        string relative;
        // GetRelativePath throws on a null or empty argument. Any such failure means "not under
        // the root".
        try
        {
            relative = Path.GetRelativePath(projectRoot, directoryPath);
        }
        catch
        {
            return Array.Empty<string>();
        }

        // "." means the directory is the root itself.
        if (string.IsNullOrEmpty(relative) || relative == ".")
        {
            return Array.Empty<string>();
        }

        // A rooted result means a different drive or root, and a ".." prefix means the path climbs
        // out of the root.
        if (Path.IsPathRooted(relative) || relative.StartsWith("..", StringComparison.Ordinal))
        {
            return Array.Empty<string>();
        }

        // Both separator styles are split. Empty entries from doubled or trailing separators are
        // dropped, so "bin/" counts as one segment.
        return relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
    }
}

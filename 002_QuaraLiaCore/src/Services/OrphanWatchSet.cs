using System;
using System.Collections.Generic;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Services;

/// <summary>
/// Which spawned processes the orphan-sweep watchdog treats as reapable once
/// their parent is gone: git-invoked tools running from a <c>usr\bin</c>
/// directory, and MSBuild node workers.
///
/// A min-age gate applies (<see cref="MinimumAge"/> for the git-invoked tools,
/// <see cref="MsBuildNodeMinimumAge"/> for MSBuild node workers), since a
/// freshly launched process is indistinguishable from an orphaned one.
///
/// Pure facts — the matcher is unit-testable without touching the real
/// process tree.
/// </summary>
public static class OrphanWatchSet
{
    /// <summary>Minimum age before a git-invoked tool counts as an orphan.
    /// </summary>
    public static readonly TimeSpan MinimumAge = TimeSpan.FromMinutes(30);

    /// <summary>Minimum age before an MSBuild node worker counts as an orphan;
    /// much longer than <see cref="MinimumAge"/> because worker builds can
    /// run for hours.
    /// </summary>
    public static readonly TimeSpan MsBuildNodeMinimumAge = TimeSpan.FromHours(4);

    // Path-based match for our own MSYS2/Git-for-Windows tools: a known tool
    // running from a <...>\usr\bin\ directory is one of ours. The same names
    // elsewhere fall through unmatched.
    private const string GitUsrBinSuffix = @"usr\bin";

    /// <summary>Known MSYS2 tool stems worth reaping when running from usr\bin.
    /// Kept narrow on purpose — only tools a git hook would typically spawn.</summary>
    internal static readonly System.Collections.Generic.HashSet<string> MsysToolNames =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "grep", "find", "head", "tail", "sed", "awk", "cat", "wc", "sort", "uniq", "xargs", "tee"
        };

    /// <summary>
    /// The min-age gate that applies to <paramref name="entry"/>: the longer
    /// <see cref="MsBuildNodeMinimumAge"/> for MSBuild node workers; the
    /// shorter <see cref="MinimumAge"/> for everything else.
    /// </summary>
    public static TimeSpan MinimumAgeFor(ProcessSnapshotEntry entry)
    {
        // MSBuild node status takes precedence over the path, so a node worker gets the four-hour
        // gate even if its image lives under usr\bin.
        if (entry.IsMsBuildNode) return MsBuildNodeMinimumAge;
        return MinimumAge;
    }

    /// <summary>
    /// The watch-set membership predicate: MSBuild nodes, and git-invoked tools
    /// (parent directory ending in <c>usr\bin</c> AND a known tool name from
    /// <see cref="MsysToolNames"/>). The path suffix is case-insensitive because
    /// Windows paths are; we normalize to backslashes before matching so a
    /// forward-slash captured path still anchors the check.
    /// </summary>
    public static bool Matches(ProcessSnapshotEntry entry)
    {
        // MSBuild nodes match whatever their image path is, including null.
        if (entry.IsMsBuildNode) return true;
        return IsGitUsrBinTool(entry.ImagePath);
    }

    // True when `imagePath` is `<...>\usr\bin\<KnownMsysTool>[.ext]`. Pulled out so
    // a pure-strings matcher can be tested without constructing a ProcessSnapshotEntry.
    private static bool IsGitUsrBinTool(string imagePath)
    {
        if (string.IsNullOrEmpty(imagePath)) return false;
        var normalized = imagePath.Replace('/', '\\').TrimEnd('\\');
        var lastSep = normalized.LastIndexOf('\\');
        // Rejects a bare file name with no separator, or one whose only separator is the first
        // character, since no parent directory would remain.
        if (lastSep <= 0 || lastSep >= normalized.Length - 1) return false;
        var parentDir = normalized.Substring(0, lastSep);
        var file = normalized.Substring(lastSep + 1);
        // Take the file's stem before its extension.
        var dotIndex = file.LastIndexOf('.');
        // Only the last dot counts, and a leading dot is kept. So "grep.exe" gives "grep", while
        // ".grep" stays ".grep" and never matches.
        var stem = dotIndex > 0 ? file.Substring(0, dotIndex) : file;
        if (!parentDir.EndsWith(GitUsrBinSuffix, System.StringComparison.OrdinalIgnoreCase))
            return false;
        // The set ignores case, so "GREP.EXE" matches as well.
        return MsysToolNames.Contains(stem);
    }
}

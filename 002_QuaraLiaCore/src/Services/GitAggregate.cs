using System.Text.RegularExpressions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public static class GitAggregate
{
    // Resolve candidate roots from a set of changed file paths plus the working directory.
    // Roots under the scratch path are skipped.
    public static List<string> ResolveCandidateRoots(
        IEnumerable<string> changedFiles,
        string workingDir,
        string scratchPath)
    {
        // A case-insensitive set merges roots that differ only in drive or folder casing, so one
        // repo never yields two nodes.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (changedFiles != null)
        {
            foreach (var f in changedFiles)
            {
                if (string.IsNullOrEmpty(f)) continue;
                // Only the file's parent directory is walked upward; the file itself is never
                // probed as a root.
                AddRootFromDir(Path.GetDirectoryName(f), roots, scratchPath);
            }
        }

        if (!string.IsNullOrEmpty(workingDir))
            AddRootFromDir(workingDir, roots, scratchPath);

        return roots.ToList();
    }

    // Full filter as the drawer applies it. statusProbe(root) → (branch, dirty, unpushed).
    // Keeps only roots that have a real diff (dirty>0 or unpushed>0). Everything else —
    // roots from files of OTHER repos the session merely read — is dropped so it never
    // spawns its own node.
    public static List<TouchedRepo> FilterTouchedRoots(
        IEnumerable<string> changedFiles,
        string workingDir,
        Func<string, (string branch, int dirty, int unpushed)> statusProbe,
        string scratchPath)
    {
        var candidates = ResolveCandidateRoots(changedFiles, workingDir, scratchPath);
        // This is null when the working directory is empty or is not inside a git repo, and then
        // no root is marked active.
        var activeGitRoot = string.IsNullOrEmpty(workingDir) ? null : FindGitRoot(workingDir);

        var kept = new List<TouchedRepo>();
        foreach (var root in candidates)
        {
            var (branch, dirty, unpushed) = statusProbe(root);

            // The active-repo flag is computed before the dirty/unpushed filter. The active repo
            // gets no exemption: it is dropped like any other repo when it has no diff.
            var isActiveProject = activeGitRoot != null
                && string.Equals(root, activeGitRoot, StringComparison.OrdinalIgnoreCase);

            if (dirty <= 0 && unpushed <= 0) continue;

            kept.Add(new TouchedRepo
            {
                RootPath = root,
                Branch = branch,
                DirtyCount = dirty,
                UnpushedCount = unpushed,
                IsActiveTabRepo = isActiveProject
            });
        }

        // Sort order is the active-tab repo first, then the largest dirty+unpushed total, then
        // path as a stable tiebreak. For example, totals of 5 and 2 put the 5 first.
        kept.Sort((a, b) =>
        {
            if (a.IsActiveTabRepo != b.IsActiveTabRepo)
                return a.IsActiveTabRepo ? -1 : 1;

            var sa = a.DirtyCount + a.UnpushedCount;
            var sb = b.DirtyCount + b.UnpushedCount;
            if (sa != sb)
                return sb.CompareTo(sa);

            return string.Compare(a.RootPath, b.RootPath, StringComparison.Ordinal);
        });

        return kept;
    }

    public static string BuildGitAggregateText(IReadOnlyList<TouchedRepo> repos)
    {
        // Null means no line to show. Callers must handle null rather than an empty string.
        if (repos == null || repos.Count == 0) return null;

        var affectedAreas = 0;
        var totalDirty = 0;
        var totalUnpushed = 0;
        foreach (var repo in repos)
        {
            if (!repo.IsActiveTabRepo)
                affectedAreas++;
            totalDirty += repo.DirtyCount;
            totalUnpushed += repo.UnpushedCount;
        }

        // When only the active tab's repo remains (the common single-project case),
        // no aggregate line is produced.
        if (affectedAreas == 0) return null;

        // The count covers every repo, including the active one. For example, the active repo plus
        // one other gives "2 repos".
        var areasText = repos.Count == 1 ? "1 repo" : $"{repos.Count} repos";
        // Singular wording is used only when exactly one file is dirty. Any other count, including
        // 0, reads "N changed".
        var changedText = totalDirty == 1 ? "1 change" : $"{totalDirty} changed";
        var unpushedText = $"{totalUnpushed} unpushed";

        return $"{areasText} · {changedText}, {unpushedText}";
    }

    // Open the Commit window iff there is git-backed work to commit.
    // Touching a non-git folder must NOT open a window: commit targets a git
    // repo, so a repo-less touch yields no window.
    public static bool ShouldOpenCommitWindow(IReadOnlyList<TouchedRepo> touched)
        => touched != null && touched.Count > 0;

    public static string FindGitRoot(string directory)
    {
        var cur = directory;
        while (!string.IsNullOrEmpty(cur))
        {
            // ".git" is matched both as a directory and as a file, because worktrees and
            // submodules use a .git file that points elsewhere.
            if (Directory.Exists(Path.Combine(cur, ".git")) || File.Exists(Path.Combine(cur, ".git")))
                return cur;
            var parent = Path.GetDirectoryName(cur);
            // At a filesystem root, GetDirectoryName returns null, which ends the loop through the
            // while condition. The equality check is a further stop in case a parent ever comes
            // back unchanged, so the walk cannot loop forever.
            if (parent == cur) break;
            cur = parent;
        }
        return null;
    }

    // Absolute path tokens. Catches g:/whatever, C:\X\y, \\?\g:\..., c:/... —
    // case-insensitive drive, / or \ mix. Stops at whitespace and path-string quotes
    // (`" ' `) because forms like `cd "g:/work/docs" && ls | head` would otherwise
    // swallow the opening quote. Trailing `\` `/` `.` `,` `:` `;` stripped — sloppy
    // `cd g:/X/.` and `cd g:/X/,` still resolve. Unique tokens only.
    private static readonly Regex AbsolutePathToken = new Regex(
        @"(?<![A-Za-z0-9])(?<q>[""'])?(?<path>(?:[A-Za-z]:[\\/]|/[A-Za-z]/)(?(q)[^""'\r\n]*|[^\s'""`;|&<>()*?]*))",
        RegexOptions.Compiled);

    private static void AddRootFromDir(string dir, HashSet<string> roots, string scratchPath)
    {
        if (string.IsNullOrEmpty(dir)) return;
        var root = FindGitRoot(dir);
        if (string.IsNullOrEmpty(root)) return;
        if (IsUnderScratch(root, scratchPath)) return;
        roots.Add(root);
    }

    public static List<string> ExtractAbsolutePathTokens(string command)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(command)) return tokens;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in AbsolutePathToken.Matches(command))
        {
            var raw = m.Groups["path"].Value.TrimEnd('.', ',', ':', ';', '\\', '/');
            // Anything shorter than three characters cannot hold a drive letter plus separator
            // plus a name character, so it is dropped. Example: "c:/" trims to "c:", which is too
            // short.
            if (raw.Length < 3) continue;
            // Git-Bash drive form (/c/Users/x) → 'c:/Users/x' so GitAggregate works on it.
            if (raw.Length >= 3 && raw[0] == '/' && raw[2] == '/' && char.IsLetter(raw[1]))
                raw = $"{raw[1]}:{raw.Substring(2)}";
            // Dedupe runs on the rewritten form and ignores case, so "/c/x" and "C:/x" count as
            // one token, and the first spelling seen is kept.
            if (seen.Add(raw))
                tokens.Add(raw);
        }
        return tokens;
    }

    public static List<string> ResolveBashTouchedRoots(string command, string scratchPath)
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var token in ExtractAbsolutePathTokens(command))
        {
            var root = FindGitRoot(token);
            if (string.IsNullOrEmpty(root)) continue;
            if (IsUnderScratch(root, scratchPath)) continue;
            roots.Add(root);
        }
        return roots.ToList();
    }

    public static List<ChangedFileGroup> GroupFilesByRoot(
        IEnumerable<string> files,
        Func<string, string> rootResolver,
        string preferredRoot = null)
    {
        var groups = new List<ChangedFileGroup>();
        if (files == null) return groups;

        // Root comparison ignores case, so the first spelling seen becomes the group label. This
        // matters because the labels dictionary is filled only when the root key is first created.
        var byRoot = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var unresolved = new List<string>();
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // root → first observed

        foreach (var f in files)
        {
            if (string.IsNullOrEmpty(f)) continue;
            var root = rootResolver(f);
            if (string.IsNullOrEmpty(root))
            {
                unresolved.Add(f);
                continue;
            }
            if (!byRoot.TryGetValue(root, out var list))
            {
                list = new List<string>();
                byRoot[root] = list;
                labels[root] = root;
            }
            list.Add(f);
        }

        // Preferred root first, then the rest alphabetically.
        var ordered = byRoot.Keys.ToList();
        ordered.Sort((a, b) =>
        {
            // A null preferredRoot means nothing gets pinned, and every group is sorted
            // alphabetically.
            bool ai = preferredRoot != null && string.Equals(a, preferredRoot, StringComparison.OrdinalIgnoreCase);
            bool bi = preferredRoot != null && string.Equals(b, preferredRoot, StringComparison.OrdinalIgnoreCase);
            if (ai != bi) return ai ? -1 : 1;
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        });

        foreach (var root in ordered)
        {
            groups.Add(new ChangedFileGroup
            {
                RootPath = labels[root],
                Files = byRoot[root]
            });
        }
        // Files with no resolvable root go last in a single group whose RootPath is null, so the
        // null-root group is always the final entry when present.
        if (unresolved.Count > 0)
        {
            groups.Add(new ChangedFileGroup { RootPath = null, Files = unresolved });
        }

        return groups;
    }

    private static bool IsUnderScratch(string root, string scratchPath)
    {
        if (string.IsNullOrEmpty(scratchPath)) return false;
        // Trailing slashes are trimmed on both sides so that "x\" and "x" compare equal.
        var normalizedRoot = root.TrimEnd('\\', '/');
        var normalizedScratch = scratchPath.TrimEnd('\\', '/');
        if (string.Equals(normalizedRoot, normalizedScratch, StringComparison.OrdinalIgnoreCase)) return true;
        // The separator is appended before the prefix test, so a sibling such as "scratch2" is not
        // treated as lying under "scratch". Both separator kinds are checked because paths arrive
        // with mixed slashes.
        return normalizedRoot.StartsWith(normalizedScratch + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || normalizedRoot.StartsWith(normalizedScratch + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}

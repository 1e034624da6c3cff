using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services
{
    /// <summary>
    /// Wraps git commands for commit and change detection.
    /// </summary>
    public class GitService
    {
        internal const string RevertConflictMarker = "conflict";
        internal const string RevertAbortedMarker = "aborted";

        // Log git detection failures once until the next success, so repeated
        // failures don't spam the log.
        private bool _gitFailureLogged;

        // ── Status queries ───────────────────────────────────────────────

        public async Task<(string? Branch, int DirtyCount, int UnpushedCount)> GetStatusAsync(
            string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (null, 0, 0);

            // Prints "HEAD" when detached. Null means git is missing, timed out, or this is not a
            // repo.
            var branch = await RunGitAsync("rev-parse --abbrev-ref HEAD", workingDir);
            if (branch == null)
            {
                // Git is unavailable or this directory is not a repo — log ONCE
                // with the resolved exe path so a missing git in PATH can be
                // identified without spamming the log.
                if (!_gitFailureLogged)
                {
                    // Set before the write, so a throwing log write still counts as logged and
                    // won't retry every poll.
                    _gitFailureLogged = true;
                    // Records whether a .git folder exists, to tell a missing git apart from a
                    // directory that is not a repo.
                    var hasDotGit = System.IO.Directory.Exists(System.IO.Path.Combine(workingDir, ".git"));
                    var resolvedGit = _resolvedGitExe ?? "(not resolved)";
                    var diag = $"[{DateTime.Now:HH:mm:ss}] [GIT_DETECT_FAIL] " +
                               $"workingDir={workingDir} | .git exists={hasDotGit} | gitExe={resolvedGit}";
                    try
                    {
                        var logDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "QuaraLia", "logs");
                        System.IO.Directory.CreateDirectory(logDir);
                        System.IO.File.AppendAllText(
                            Path.Combine(logDir, $"git-{DateTime.Now:yyyy-MM-dd}.log"),
                            diag + "\n");
                    }
                    catch { /* best-effort */ }
                }
                return (null, 0, 0);
            }

            // Success — reset the failure marker so a later break re-logs.
            _gitFailureLogged = false;

            var statusOutput = await RunGitAsync("status --porcelain", workingDir);
            // Porcelain prints one line per changed path, so the line count is the dirty-file
            // count.
            var dirtyCount = string.IsNullOrEmpty(statusOutput)
                ? 0
                : statusOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;

            // Unpushed count; stays 0 when there is no upstream or the count can't be read.
            var unpushedCount = 0;
            // Exits non-zero when there is no upstream. RunGitAsync then returns null and the
            // count stays 0.
            var unpushedOutput = await RunGitAsync("rev-list @{u}..HEAD --count", workingDir);
            if (unpushedOutput != null && int.TryParse(unpushedOutput.Trim(), out var unpushed))
                unpushedCount = unpushed; // has upstream, positively known count

            return (branch.Trim(), dirtyCount, unpushedCount);
        }

        /// <summary>
        /// <see cref="GetStatusAsync"/>'s figures, with null where git could not read them (not a
        /// repo, a failed status, no upstream to count unpushed commits against).
        /// </summary>
        public async Task<(string? Branch, int? DirtyCount, int? UnpushedCount, bool HasUpstream)> GetStatusDetailedAsync(string workingDir)
        {
            var branch = await RunGitAsync("rev-parse --abbrev-ref HEAD", workingDir);
            if (branch == null) return (null, null, null, false);
            var status = await RunGitAsync("status --porcelain", workingDir);
            var unpushed = await RunGitAsync("rev-list @{u}..HEAD --count", workingDir);
            int? ahead = int.TryParse(unpushed?.Trim(), out var n) ? n : null;
            return (branch.Trim(), status?.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length, ahead, ahead != null);
        }

        // ── Commit operations ────────────────────────────────────────────

        public async Task<(bool Success, string Detail)> CommitFilesAsync(
            List<string> files, string commitMessage, string workingDir, Action<string>? onWarning = null)
        {
            if (string.IsNullOrEmpty(workingDir) || files.Count == 0)
                return (false, "No files or working directory");

            // Unstage the files first so the index only contains what we
            // explicitly stage below.
            // Detect whether HEAD exists (empty repo → no HEAD → 'git reset HEAD' fails)
            var (headExitCode, _, _) = await RunGitFullAsync("rev-parse HEAD", workingDir);
            // Exit 128 from 'rev-parse HEAD' means HEAD does not resolve, as in a repo with no
            // commits. Any other failure code takes the reset path below.
            if (headExitCode == 128)
            {
                // Empty repo: use 'git rm --cached' per file to unstage without needing HEAD.
                // --ignore-unmatch keeps files that aren't in the index from failing;
                // any other error marks the operation failed.
                foreach (var p in files)
                {
                    // '--' ends option parsing, so a path that starts with '-' cannot be read as a
                    // flag.
                    var (rc, _, errTxt) = await RunGitFullAsync(
                        new[] { "rm", "--cached", "--ignore-unmatch", "--", p },
                        workingDir);
                    if (rc != 0)
                    {
                        // Stops at the first failure, so files earlier in the list may already be
                        // unstaged while later ones are untouched.
                        return (false, $"Failed to unstage {p}: {errTxt}");
                    }
                }
            }
            else
            {
                // Non-empty repo: use 'git reset HEAD' per file.
                // Failures are ignored.
                foreach (var p in files)
                {
                    // Exit codes are discarded here. A path unknown to HEAD still goes on to the
                    // add step below.
                    await RunGitFullAsync(new[] { "reset", "HEAD", "--", p }, workingDir);
                }
            }

            // Stage only the specified files; any file that fails to stage
            // (e.g. a missing pathspec) fails the commit.
            var failedPaths = new List<string>();
            // Each file gets its own git process. A long list costs one process per path, unlike
            // the batched StageFilesAsync.
            foreach (var p in files)
            {
                var result = await RunGitAsync(new[] { "add", "--", p }, workingDir);
                if (result == null)
                {
                    failedPaths.Add(p);
                }
            }
            if (failedPaths.Count > 0)
            {
                return (false, $"Failed to stage {failedPaths.Count} file(s): {string.Join(", ", failedPaths)}");
            }

            return await CommitAllStagedAsync(workingDir, commitMessage, onWarning);
        }

        /// <summary>
        /// Commits what is staged now. Whatever git writes to stderr on a successful commit (line
        /// ending notices, hook output) goes to <paramref name="onWarning"/>.
        /// </summary>
        public async Task<(bool Success, string Detail)> CommitAllStagedAsync(
            string workingDir, string commitMessage, Action<string>? onWarning = null)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");

            // Check if there are actually staged changes to commit.
            var diffCheck = await RunGitAsync("diff --cached --name-only", workingDir);
            // Blank output means the index matches HEAD after staging. Committing then would make
            // git fail with "nothing to commit".
            if (string.IsNullOrWhiteSpace(diffCheck))
            {
                return (false, "No changes to commit (files may already be committed)");
            }

            // Commit with message from temp file — use mutable variable so cleanup always works
            string? tempFile = null;
            try
            {
                // The message goes through a file with -F so that newlines, quotes and leading
                // dashes reach git unchanged, with no argument escaping.
                tempFile = Path.GetTempFileName();
                File.WriteAllText(tempFile, commitMessage);
                var (commitExit, _, commitErr) = await RunGitFullAsync(new[] { "commit", "-F", tempFile }, workingDir);
                if (commitExit != 0)
                    return (false, "Git commit failed");
                if (!string.IsNullOrWhiteSpace(commitErr))
                    onWarning?.Invoke(commitErr.Trim());
            }
            finally
            {
                // Runs whether or not the commit succeeded or threw, so temp files never pile up.
                // tempFile stays null if GetTempFileName itself threw.
                if (tempFile != null && File.Exists(tempFile))
                    File.Delete(tempFile);
            }

            // Detail is best-effort — commit already succeeded at this point.
            // If rev-parse fails, the detail is "unknown".
            var detail = (await RunGitAsync("rev-parse --short HEAD", workingDir))?.Trim() ?? "unknown";
            return (true, detail);
        }

        /// <summary>
        /// The paths <c>git add -A</c> would sweep, relative to the repo and as git status writes
        /// them (a rename keeps its "old -> new" form). Null when the work tree could not be read,
        /// which differs from an empty list for a clean tree.
        /// </summary>
        public async Task<IReadOnlyList<string>?> GetDirtyFilePathsAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return null;
            var (exitCode, output, _) = await RunGitFullAsync(
                new[] { "status", "--porcelain", "--untracked-files=all" }, workingDir);
            if (exitCode != 0)
                return null;
            return output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.Length >= 4)
                .Select(line => line.Substring(3).Trim().Trim('"'))
                .ToList();
        }

        public async Task<List<string>> GetChangedFilesAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return new List<string>();

            // Porcelain status with -z: one "XY PATH" entry per NUL, the path neither quoted nor
            // escaped.
            var output = await RunGitAsync("status --porcelain -z", workingDir);
            if (string.IsNullOrEmpty(output))
                return new List<string>();

            var result = new List<string>();
            var entries = output.Split('\0', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length; i++)
            {
                var line = entries[i];
                // A valid entry is at least "XY " plus one path character.
                if (line.Length < 4)
                    continue;

                // Format: XY PATH; a rename or copy gives its new path here and its old path as
                // the next entry, which is skipped.
                var filePart = line.Substring(3);
                if (line[0] is 'R' or 'C')
                    i++;

                // Build the full path: combine workingDir + relative path.
                // path already contains forward slashes (GIT's actual format),
                // which Path.Combine handles correctly as literal '/' separators.
                var fullPath = Path.GetFullPath(Path.Combine(workingDir, filePart));
                result.Add(fullPath);
            }

            return result;
        }

        public async Task<List<GitFileChange>> GetChangedFilesWithStatusAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return new List<GitFileChange>();

            // -z leaves paths unquoted and unescaped.
            var output = await RunGitAsync("status --porcelain -z", workingDir);
            if (string.IsNullOrEmpty(output))
                return new List<GitFileChange>();

            var results = new List<GitFileChange>();

            // -z uses null as entry separator (paths can contain spaces/special chars)
            // Format: XY PATH\0 — rename/copy entries carry a second path as the next entry
            var entries = output.Split('\0', StringSplitOptions.None);

            for (int i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                if (entry.Length < 3)
                    continue;

                var xChar = entry[0];  // X index: staged status
                var yChar = entry[1];  // Y index: unstaged status
                // Index 3 skips the two status letters and the separating space. For "R  new.txt"
                // this gives "new.txt".
                var path = entry.Substring(3); // XY + space

                // For renames/copies, the next null-separated entry is the second path — skip it
                if ((xChar == 'C' || xChar == 'R') && i + 1 < entries.Length)
                    i++;

                var fullPath = Path.GetFullPath(Path.Combine(workingDir, path));
                var statusCode = entry.Substring(0, 2);

                // Unmerged entries are listed once as conflicts
                bool hasConflict = xChar == 'U' || yChar == 'U' || 
                                   (xChar == 'A' && yChar == 'A') || 
                                   (xChar == 'D' && yChar == 'D');

                if (hasConflict)
                {
                    results.Add(new GitFileChange
                    {
                        RelativePath = path,
                        AbsolutePath = fullPath,
                        StatusCode = statusCode,
                        IsStaged = false,
                        DisplayStatus = "U"
                    });
                }
                else
                {
                    // Staged entry: X index column (X != ' ' and X != '?')
                    if (xChar != ' ' && xChar != '?' && xChar != 'U')
                    {
                        results.Add(new GitFileChange
                        {
                            RelativePath = path,
                            AbsolutePath = fullPath,
                            StatusCode = statusCode,
                            IsStaged = true,
                            DisplayStatus = CharToDisplayStatus(xChar)
                        });
                    }

                    // Unstaged entry: Y column (Y != ' ') OR untracked (??)
                    // A file can appear in BOTH staged and unstaged lists
                    if (yChar != ' ' || xChar == '?')
                    {
                        results.Add(new GitFileChange
                        {
                            RelativePath = path,
                            AbsolutePath = fullPath,
                            StatusCode = statusCode,
                            IsStaged = false,
                            DisplayStatus = xChar == '?' ? "?" : CharToDisplayStatus(yChar)
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Letters other than the listed ones pass through unchanged, for example 'T' for a type
        /// change.
        /// </summary>
        private static string CharToDisplayStatus(char c) => c switch
        {
            'M' => "M",
            'A' => "A",
            'D' => "D",
            'R' => "R",
            'C' => "C",
            '?' => "?",
            _ => c.ToString()
        };

        public async Task<bool> StageFileAsync(string relativePath, string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return false;
            return await RunGitAsync(new[] { "add", "--", relativePath }, workingDir) != null;
        }

        public async Task<int> StageFilesAsync(List<string> relativePaths, string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir) || relativePaths.Count == 0)
                return 0;
            int failures = 0;
            // Batches keep each command line under the length limit. Failures are counted per
            // batch, so one bad path makes every path in its batch count as failed.
            foreach (var batch in BatchPaths(relativePaths))
            {
                var args = new List<string> { "add", "--" };
                args.AddRange(batch);
                if (await RunGitAsync(args, workingDir) == null)
                    failures += batch.Count;
            }
            return failures;
        }

        /// <summary>
        /// Stages every change of the work tree, untracked files included. Returns the number of
        /// paths that failed to stage.
        /// </summary>
        public async Task<int> StageAllAsync(string workingDir)
        {
            var unstaged = (await GetChangedFilesWithStatusAsync(workingDir))
                .Where(f => !f.IsStaged)
                .Select(f => f.RelativePath)
                .Distinct()
                .ToList();
            return await StageFilesAsync(unstaged, workingDir);
        }

        public async Task<bool> UnstageFileAsync(string relativePath, string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return false;
            // Any code other than 128 counts as HEAD existing, so a timeout (-1) takes the reset
            // path.
            var (headExitCode, _, _) = await RunGitFullAsync("rev-parse HEAD", workingDir);
            var hasHead = headExitCode != 128;
            return await UnstageFileInternalAsync(relativePath, workingDir, hasHead);
        }

        public async Task<int> UnstageFilesAsync(List<string> relativePaths, string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir) || relativePaths.Count == 0)
                return 0;
            var (headExitCode, _, _) = await RunGitFullAsync("rev-parse HEAD", workingDir);
            bool headExists = headExitCode != 128;
            int failures = 0;
            foreach (var batch in BatchPaths(relativePaths))
            {
                // A fresh list is built for each batch, so the batch paths added below never pile
                // onto an earlier command.
                List<string> argPart = !headExists
                    ? new List<string> { "rm", "--cached", "--ignore-unmatch", "--" }
                    : new List<string> { "reset", "HEAD", "--" };
                List<string> args = argPart;
                args.AddRange(batch);
                if (await RunGitAsync(args, workingDir) == null)
                    failures += batch.Count;
            }
            return failures;
        }

        /// <summary>
        /// maxCharsPerBatch bounds the rough command-line length. Each entry is costed at its
        /// length plus 3, for quotes and a space. With the default 8000, paths of 97 characters
        /// (cost 100) give batches of 80.
        /// </summary>
        private static IEnumerable<List<string>> BatchPaths(List<string> paths, int maxCharsPerBatch = 8000)
        {
            var current = new List<string>();
            int currentChars = 0;
            foreach (var p in paths)
            {
                int entryLen = p.Length + 3;
                // The Count > 0 test lets a single path longer than the limit still form its own
                // batch instead of looping forever.
                if (current.Count > 0 && currentChars + entryLen > maxCharsPerBatch)
                {
                    yield return current;
                    current = new List<string>();
                    currentChars = 0;
                }
                current.Add(p);
                currentChars += entryLen;
            }
            // Yields the final partial batch. An empty input yields nothing.
            if (current.Count > 0)
                yield return current;
        }

        private async Task<bool> UnstageFileInternalAsync(string relativePath, string workingDir,
            bool? hasHead = null)
        {
            // Detect empty repo (no HEAD) — 'git reset HEAD' fails there.
            var headExists = hasHead ?? (await RunGitFullAsync("rev-parse HEAD", workingDir)).ExitCode != 128;
            if (!headExists)
            {
                // Empty repo: unstage via 'git rm --cached --' to remove from index
                return (await RunGitAsync(new[] { "rm", "--cached", "--ignore-unmatch", "--", relativePath }, workingDir)) != null;
            }

            return (await RunGitAsync(new[] { "reset", "HEAD", "--", relativePath }, workingDir)) != null;
        }

        public async Task<string?> GetFileDiffAsync(string relativePath, bool staged, string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return null;
            IEnumerable<string> args = staged
                ? new[] { "diff", "--cached", "--", relativePath }
                : new[] { "diff", "--", relativePath };
            return await RunGitAsync(args, workingDir);
        }

        public async Task<string?> GetStagedDiffAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return null;
            return await RunGitAsync("diff --cached", workingDir);
        }

        // ── Remote sync ──────────────────────────────────────────────────

        /// <summary>Runs `git fetch --all --prune` (with `--tags` when asked). Never throws — surfaces stderr in the Detail string.</summary>
        public async Task<(bool Success, string Detail)> FetchAsync(string workingDir, bool withTags = false)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");

            var (exit, _, stderr) = await RunGitFullAsync(
                withTags ? new[] { "fetch", "--all", "--prune", "--tags" } : new[] { "fetch", "--all", "--prune" },
                workingDir, timeoutMs: 60_000);

            if (exit == 0)
                return (true, string.IsNullOrWhiteSpace(stderr) ? "Fetched" : stderr.Trim());
            return (false, string.IsNullOrWhiteSpace(stderr) ? "Fetch failed" : stderr.Trim());
        }

        /// <summary>
        /// Returns the number of commits the upstream has that we don't (i.e. "behind").
        /// 0 = up-to-date, >0 = new commits to pull, returns 0 on any error.
        /// </summary>
        public async Task<int> GetIncomingCommitsCountAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return 0;

            var (exit, stdout, _) = await RunGitFullAsync(
                "rev-list HEAD..@{u} --count",
                workingDir);
            if (exit != 0)
                return 0;

            // Exits non-zero without an upstream, which is reported as 0 incoming.
            return int.TryParse(stdout.Trim(), out var n) ? n : 0;
        }

        /// <summary>Like <see cref="GetIncomingCommitsCountAsync"/>, but null when the count can't be read.</summary>
        public async Task<int?> TryGetIncomingCommitsCountAsync(string workingDir)
        {
            var (exit, stdout, _) = await RunGitFullAsync("rev-list HEAD..@{u} --count", workingDir);
            return exit == 0 && int.TryParse(stdout.Trim(), out var n) ? n : null;
        }

        /// <summary>
        /// Clones <paramref name="remoteUrl"/> (one <paramref name="branch"/> when given) into
        /// <paramref name="targetPath"/>, run from its parent folder.
        /// </summary>
        public Task<(int ExitCode, string Stdout, string Stderr)> CloneAsync(string targetPath, string remoteUrl, string? branch)
        {
            var args = new List<string> { "clone" };
            if (!string.IsNullOrEmpty(branch)) args.AddRange(new[] { "--branch", branch });
            args.AddRange(new[] { "--", remoteUrl, targetPath });
            return RunGitFullAsync(args, Path.GetDirectoryName(Path.GetFullPath(targetPath))!, timeoutMs: 1_800_000);
        }

        /// <summary>Replaces the user-info part of every URL in <paramref name="text"/> (https://user:token@host) with ***.</summary>
        public static string? RedactUrlCredentials(string? text)
            => text is null ? null : System.Text.RegularExpressions.Regex.Replace(text, @"(?<=://)[^/\s]+@", "***@");

        /// <summary>
        /// Returns the set of files currently in the unmerged (U flag) state.
        /// Non-empty after a conflicted `git rebase` / `git merge` / `git pull --rebase` that failed.
        /// </summary>
        public async Task<List<string>> GetConflictedFilesAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return new List<string>();

            // -z with --diff-filter=U lists only unmerged paths, NUL-separated, so names with
            // spaces or newlines survive.
            var stdout = await RunGitAsync("diff --name-only -z --diff-filter=U", workingDir);
            if (string.IsNullOrWhiteSpace(stdout))
                return new List<string>();

            return stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries)
                         .Where(s => s.Length > 0)
                         .ToList();
        }

        /// <summary>
        /// Reads the stage 1 (base), 2 (ours/HEAD), or 3 (theirs/source) content
        /// for a conflicted file. Returns null when the stage doesn't exist (e.g.
        /// added-on-only-one-side conflicts where there's no common base).
        /// </summary>
        /// <param name="relativePath">Path relative to working dir (as in `git status`).</param>
        /// <param name="stage">1, 2, or 3 — see git-scm.com/docs/git-merge#_how_conflicts_are_presented</param>
        public async Task<string?> GetConflictStageAsync(string workingDir, string relativePath, int stage)
        {
            if (string.IsNullOrEmpty(workingDir))
                return null;
            // Only stages 1 to 3 exist in the index. Stage 0 is the normal resolved entry and is
            // never a conflict side.
            if (stage < 1 || stage > 3)
                throw new ArgumentOutOfRangeException(nameof(stage));

            var (exit, stdout, _) = await RunGitFullAsync(
                new[] { "show", $":{stage}:{relativePath}" },
                workingDir);
            return exit == 0 ? stdout : null;
        }

        /// <summary>
        /// Detects if a conflicted file is binary by checking git's diff output.
        /// Returns true when git marks the file as binary (shows "Binary files differ").
        /// </summary>
        public async Task<bool> IsConflictBinaryAsync(string workingDir, string relativePath)
        {
            if (string.IsNullOrEmpty(workingDir))
                return false;

            // Try numstat first — returns "-\t-\tfilename" for binary files
            var (numstatExit, numstatStdout, _) = await RunGitFullAsync(
                new[] { "diff", "--numstat", $":2:{relativePath}", $":3:{relativePath}" },
                workingDir);

            // numstat prints "-\t-\tpath" for binary pairs and counts for text. A clear text line
            // ends the check here.
            if (numstatExit == 0 && !string.IsNullOrEmpty(numstatStdout))
            {
                // Binary files appear as "-\t-\t" in numstat output
                var firstLine = numstatStdout.Split('\n', 2)[0];
                if (firstLine.StartsWith("-\t-\t", StringComparison.Ordinal)) return true;
                // A first line beginning "-\t-" without the second tab falls through to the byte
                // scan below.
                if (!firstLine.StartsWith("-\t-", StringComparison.Ordinal)) return false;
            }

            // Fallback: look for null bytes in the first 8KB of the ours stage
            var (s2Exit, s2Stdout, _) = await RunGitFullAsync(
                new[] { "show", $":2:{relativePath}" },
                workingDir);

            if (s2Exit == 0)
            {
                // The scan covers at most the first 8192 characters. Text with a NUL only beyond
                // that point is reported as not binary.
                for (int i = 0; i < Math.Min(s2Stdout.Length, 8192); i++)
                    if (s2Stdout[i] == '\0') return true;
                return false; // Has content, no null bytes
            }

            // No ours content — check theirs
            var (s3Exit, s3Stdout, _) = await RunGitFullAsync(
                new[] { "show", $":3:{relativePath}" },
                workingDir);
            if (s3Exit == 0)
            {
                for (int i = 0; i < Math.Min(s3Stdout.Length, 8192); i++)
                    if (s3Stdout[i] == '\0') return true;
                return false;
            }

            // Neither side has an index entry. True steers callers away from a text merge of
            // content that cannot be read.
            return true; // Both missing — conservative, treat as binary
        }

        /// <summary>
        /// Overwrites the working-tree file with stage 2 (ours/HEAD) or stage 3
        /// (theirs/source), then stages it — marking the file as resolved.
        /// </summary>
        /// <param name="side">"ours" or "theirs" (passed as `--ours` or `--theirs` to git checkout).</param>
        public async Task<bool> CheckoutConflictSideAsync(string workingDir, string relativePath, string side)
        {
            if (string.IsNullOrEmpty(workingDir))
                return false;
            // Whitelisting the side means the interpolated "--{side}" can only become one of the
            // two known flags.
            if (side != "ours" && side != "theirs")
                throw new ArgumentException("side must be 'ours' or 'theirs'", nameof(side));

            var (exit, _, _) = await RunGitFullAsync(
                new[] { "checkout", $"--{side}", "--", relativePath },
                workingDir);
            if (exit != 0) return false;

            // Stage only after checkout succeeded. Staging first would mark the file resolved
            // while it still holds conflict markers.
            return await StageFileAsync(relativePath, workingDir);
        }

        /// <summary>
        /// Runs `git rebase --continue` with editor suppression. Called after every
        /// conflict has been resolved and staged.
        /// </summary>
        public async Task<(bool Success, string Detail)> ContinueRebaseAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");

            // Both the -c core.editor flag AND the GIT_EDITOR / GIT_SEQUENCE_EDITOR
            // env vars are set, so no editor is opened whichever setting git honours.
            var envEditor = new Dictionary<string, string?>
            {
                ["GIT_EDITOR"] = ":",
                ["GIT_SEQUENCE_EDITOR"] = ":"
            };

            var (exit, stdout, stderr) = await RunGitFullAsync(
                new[] { "-c", "core.editor=:", "rebase", "--continue" },
                workingDir, timeoutMs: 60_000, envOverrides: envEditor);

            // git writes progress to stderr even on success, so both streams are merged into the
            // detail text.
            var combined = (stdout + "\n" + stderr).Trim();
            return exit == 0
                ? (true, combined)
                : (false, string.IsNullOrWhiteSpace(combined) ? "rebase --continue failed" : combined);
        }

        /// <summary>
        /// Completes a merge after conflict resolution by creating a merge commit.
        /// Only valid when MERGE_HEAD exists (merge in progress).
        /// </summary>
        public async Task<(bool Success, string Detail)> ContinueMergeAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");

            var envEditor = new Dictionary<string, string?>
            {
                ["GIT_EDITOR"] = ":",
                ["GIT_SEQUENCE_EDITOR"] = ":"
            };

            var (exit, stdout, stderr) = await RunGitFullAsync(
                new[] { "commit", "--no-edit" },
                workingDir, timeoutMs: 60_000, envOverrides: envEditor);

            var combined = (stdout + "\n" + stderr).Trim();
            return exit == 0
                ? (true, combined)
                : (false, string.IsNullOrWhiteSpace(combined) ? "merge commit failed" : combined);
        }

        /// <summary>
        /// Aborts a merge in progress, restoring the pre-merge state.
        /// </summary>
        public async Task<(bool Success, string Detail)> AbortMergeAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");

            var (exit, _, stderr) = await RunGitFullAsync(
                new[] { "merge", "--abort" },
                workingDir, timeoutMs: 30_000);

            return exit == 0
                ? (true, "Aborted")
                : (false, string.IsNullOrWhiteSpace(stderr) ? "merge --abort failed" : stderr.Trim());
        }

        /// <summary>
        /// Completes a cherry-pick after conflict resolution by continuing the cherry-pick.
        /// Only valid when CHERRY_PICK_HEAD exists (cherry-pick in progress).
        /// </summary>
        public async Task<(bool Success, string Detail)> ContinueCherryPickAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");

            var envEditor = new Dictionary<string, string?>
            {
                ["GIT_EDITOR"] = ":",
                ["GIT_SEQUENCE_EDITOR"] = ":"
            };

            var (exit, stdout, stderr) = await RunGitFullAsync(
                new[] { "-c", "core.editor=:", "cherry-pick", "--continue" },
                workingDir, timeoutMs: 60_000, envOverrides: envEditor);

            var combined = (stdout + "\n" + stderr).Trim();
            return exit == 0
                ? (true, combined)
                : (false, string.IsNullOrWhiteSpace(combined) ? "cherry-pick --continue failed" : combined);
        }

        /// <summary>
        /// Aborts a cherry-pick in progress, restoring the pre-cherry-pick state.
        /// </summary>
        public async Task<(bool Success, string Detail)> AbortCherryPickAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");

            var (exit, _, stderr) = await RunGitFullAsync(
                new[] { "cherry-pick", "--abort" },
                workingDir, timeoutMs: 30_000);

            return exit == 0
                ? (true, "Aborted")
                : (false, string.IsNullOrWhiteSpace(stderr) ? "cherry-pick --abort failed" : stderr.Trim());
        }

        /// <summary>
        /// The kind of conflict resolution operation currently in progress (if any):
        /// <list type="bullet">
        ///   <item><description><see cref="ConflictResolutionKind.None"/> — no conflict operation in progress.</description></item>
        ///   <item><description><see cref="ConflictResolutionKind.Rebase"/> — a git rebase is in progress.</description></item>
        ///   <item><description><see cref="ConflictResolutionKind.Merge"/> — a git merge is in progress (MERGE_HEAD).</description></item>
        ///   <item><description><see cref="ConflictResolutionKind.CherryPick"/> — a git cherry-pick is in progress.</description></item>
        /// </list>
        /// </summary>
        public enum ConflictResolutionKind
        {
            None,
            Rebase,
            Merge,
            CherryPick
        }

        /// <summary>
        /// Detects which git operation (if any) is currently in progress:
        /// rebase, merge, or cherry-pick. Returns <see cref="ConflictResolutionKind.None"/>
        /// when no conflict operation is active.
        /// </summary>
        public async Task<ConflictResolutionKind> GetConflictResolutionKindAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return ConflictResolutionKind.None;

            var gitDir = await GetGitDirAsync(workingDir);
            if (gitDir == null)
                return ConflictResolutionKind.None;

            // Check rebase first (rebase-merge or rebase-apply directories)
            if (Directory.Exists(Path.Combine(gitDir, "rebase-merge")))
                return ConflictResolutionKind.Rebase;
            if (Directory.Exists(Path.Combine(gitDir, "rebase-apply")))
                return ConflictResolutionKind.Rebase;

            // Check cherry-pick (before merge since cherry-pick also creates MERGE_HEAD)
            if (File.Exists(Path.Combine(gitDir, "CHERRY_PICK_HEAD")))
                return ConflictResolutionKind.CherryPick;

            if (File.Exists(Path.Combine(gitDir, "MERGE_HEAD")))
                return ConflictResolutionKind.Merge;

            return ConflictResolutionKind.None;
        }

        /// <summary>
        /// Whether a conflict operation (rebase, merge, or cherry-pick) is currently in progress.
        /// </summary>
        public async Task<bool> IsConflictResolutionInProgressAsync(string workingDir)
            => await GetConflictResolutionKindAsync(workingDir) != ConflictResolutionKind.None;

        /// <summary>True when a git rebase is in progress (rebase-merge or rebase-apply).</summary>
        public async Task<bool> IsRebaseInProgressAsync(string workingDir)
            => await GetConflictResolutionKindAsync(workingDir) == ConflictResolutionKind.Rebase;

        /// <summary>
        /// Resolves the absolute path of the .git directory via `git rev-parse --git-dir`.
        /// </summary>
        private async Task<string?> GetGitDirAsync(string workingDir)
        {
            var (exitCode, stdout, _) = await RunGitFullAsync(
                "rev-parse --git-dir", workingDir);
            if (exitCode != 0)
                return null;
            var rel = stdout.Trim();
            if (string.IsNullOrEmpty(rel))
                return null;
            // --git-dir may print a relative path such as ".git", which is resolved against
            // workingDir. Worktrees and submodules give an absolute path that is returned as is.
            return Path.IsPathRooted(rel) ? rel : Path.GetFullPath(Path.Combine(workingDir, rel));
        }

        /// <summary>
        /// Returns the top-of-stack entry from `git stash list` as subject + SHA,
        /// or null when the stash list is empty. Never throws — missing-repo / empty-stash
        /// both yield null.
        /// </summary>
        public async Task<(string Subject, string Sha)?> GetTopStashAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return null;

            var (exitCode, stdout, _) = await RunGitFullAsync(
                new[] { "stash", "list", "-1", "--format=%H%x1f%s" }, workingDir);
            if (exitCode != 0)
                return null;

            var line = stdout.Trim();
            if (string.IsNullOrEmpty(line))
                return null;

            // %x1f = unit separator between SHA and subject
            var parts = line.Split('\x1f', 2);
            if (parts.Length < 2 || string.IsNullOrEmpty(parts[0]))
                return null;

            return (Subject: parts[1], Sha: parts[0]);
        }

        /// <summary>
        /// Drops the top stash entry only if it matches <paramref name="expectedSha"/>.
        /// Returns false if the stash list is empty or the top entry changed — this protects
        /// against dropping an unrelated stash.
        /// </summary>
        public async Task<(bool Success, string Detail)> DropTopStashIfMatchAsync(
            string workingDir, string expectedSha)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");
            if (string.IsNullOrEmpty(expectedSha))
                return (false, "No expected stash SHA");

            // Verify the current top SHA matches before dropping — avoids dropping a
            // stash that was pushed by someone else in the meantime.
            var (shaExit, shaOut, _) = await RunGitFullAsync(
                new[] { "rev-parse", "stash@{0}" }, workingDir);
            if (shaExit != 0)
                return (false, "No stash to drop");

            var current = shaOut.Trim();
            // An ordinal, case-sensitive compare, because both values come from git as full
            // lowercase hex.
            if (!string.Equals(current, expectedSha, StringComparison.Ordinal))
            {
                // Min guards against hashes shorter than 7 characters, where Substring would
                // throw.
                var expSha = expectedSha.Substring(0, Math.Min(7, expectedSha.Length));
                var curSha = current.Substring(0, Math.Min(7, current.Length));
                return (false, $"Top stash changed (expected {expSha}, got {curSha}) — refusing to drop");
            }

            // Use `stash drop` (not `pop`) — combined with `rebase --autostash`, git has
            // already re-applied the stash at the end of the rebase. Dropping the now-
            // empty stash entry leaves the tree clean and avoids double-apply.
            var (exit, stdout, stderr) = await RunGitFullAsync(
                new[] { "stash", "drop" }, workingDir);

            var combined = (stdout + "\n" + stderr).Trim();
            return exit == 0
                ? (true, combined)
                : (false, string.IsNullOrWhiteSpace(combined) ? "stash drop failed" : combined);
        }

        /// <summary>
        /// Aborts an in-progress rebase, restoring the pre-rebase state.
        /// </summary>
        public async Task<(bool Success, string Detail)> AbortRebaseAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");

            var (exit, _, stderr) = await RunGitFullAsync(
                new[] { "rebase", "--abort" },
                workingDir, timeoutMs: 30_000);

            return exit == 0
                ? (true, "Aborted")
                : (false, string.IsNullOrWhiteSpace(stderr) ? "rebase --abort failed" : stderr.Trim());
        }

        // ── Concurrency guard ───────────────────────────────────────────

        // Per-repo pull concurrency guard keyed by directory path (OrdinalIgnoreCase).
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _activePullDirs =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rebases local commits on top of the upstream.
        /// Autostash protects uncommitted changes during the rebase.
        /// </summary>
        /// <returns>Success, HasConflict (true when pull failed due to rebase conflict), and Detail.</returns>
        public async Task<(bool Success, bool HasConflict, string Detail)> PullRebaseAsync(string workingDir, bool noAutostash = false)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, false, "No working directory");

            // Per-repo concurrency guard: only one pull per repository at a time.
            var key = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workingDir));
            // TryAdd is atomic, so two concurrent callers cannot both pass the guard.
            if (!_activePullDirs.TryAdd(key, 0))
                return (false, false, "Pull already in progress for this repository");

            try
            {
                var (exit, stdout, stderr) = await RunGitFullAsync(
                    new[] { "pull", "--rebase", noAutostash ? "--no-autostash" : "--autostash" },
                    workingDir, timeoutMs: 300_000);

                var combined = (stdout + "\n" + stderr).Trim();
                if (exit == 0)
                    return (true, false, string.IsNullOrWhiteSpace(combined) ? "Up to date" : combined);

                // A failed pull --rebase is typically a merge conflict mid-apply.
                // Detect it so the caller can report the conflict.
                var hasConflict = (await GetConflictedFilesAsync(workingDir)).Count > 0
                               || combined.Contains("CONFLICT", StringComparison.OrdinalIgnoreCase)
                               || combined.Contains("Merge conflict", StringComparison.OrdinalIgnoreCase)
                               || combined.Contains("could not apply", StringComparison.OrdinalIgnoreCase);
                return (false, hasConflict, string.IsNullOrWhiteSpace(combined) ? "Pull failed" : combined);
            }
            finally
            {
                // Always releases the key, including after exceptions, or the repo would stay
                // blocked for the life of this instance.
                _activePullDirs.TryRemove(key, out _);
            }
        }

        // ── Upstream / unpushed commits ─────────────────────────────────

        /// <summary>
        /// Returns the upstream of the current branch (e.g. "origin/main"), or null when there is none.
        /// </summary>
        public async Task<string?> GetUpstreamAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return null;

            var (exitCode, stdout, _) = await RunGitFullAsync(
                "rev-parse --abbrev-ref --symbolic-full-name @{u}", workingDir);
            if (exitCode != 0)
                return null;

            var upstream = stdout.Trim();
            return string.IsNullOrEmpty(upstream) ? null : upstream;
        }

        /// <summary>
        /// Returns local commits not yet pushed, newest first. Uses the upstream when
        /// there is one; otherwise lists commits not on any remote (empty when there are no remotes).
        /// </summary>
        public async Task<List<UnpushedCommit>> GetUnpushedCommitsAsync(string workingDir, int limit = 200)
        {
            if (string.IsNullOrEmpty(workingDir))
                return new List<UnpushedCommit>();

            // %x1f = unit separator between fields
            const string format = "--pretty=format:%H%x1f%h%x1f%s%x1f%an%x1f%aI";

            List<string> args;
            var (upstreamExit, _, _) = await RunGitFullAsync("rev-parse --abbrev-ref @{u}", workingDir);
            if (upstreamExit == 0)
            {
                // "@{u}..HEAD" lists commits reachable from HEAD but not from the upstream.
                args = new List<string> { "log", "@{u}..HEAD", format, $"-n{limit}" };
            }
            else
            {
                var remotes = await RunGitAsync("remote", workingDir);
                var hasRemotes = !string.IsNullOrWhiteSpace(remotes)
                                 && remotes.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length != 0;
                if (!hasRemotes)
                    return new List<UnpushedCommit>();

                // With no upstream, a commit is unpushed when no remote-tracking ref contains it.
                // This falls back to the log being empty when there are no remotes.
                args = new List<string> { "log", "HEAD", "--not", "--remotes", format, $"-n{limit}" };
            }

            var (exitCode, stdout, _) = await RunGitFullAsync(args, workingDir);
            if (exitCode != 0 || string.IsNullOrWhiteSpace(stdout))
                return new List<UnpushedCommit>();

            var commits = new List<UnpushedCommit>();
            foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split('\x1F');
                if (parts.Length < 5)
                    continue;

                // %aI is strict ISO 8601. TryParse yields local time, and MinValue marks a date
                // that could not be read.
                var date = DateTime.TryParse(parts[4], out var dt) ? dt : DateTime.MinValue;

                commits.Add(new UnpushedCommit
                {
                    Hash = parts[0],
                    ShortHash = parts[1],
                    Subject = parts[2],
                    Author = parts[3],
                    Date = date
                });
            }

            return commits;
        }

        // ── Push target detection ───────────────────────────────────────

        /// <summary>
        /// Pushes HEAD to <paramref name="targetBranch"/> on the current branch's remote,
        /// falling back to the first configured remote, then to "origin".
        /// </summary>
        /// <returns>
        /// Success + Detail explaining the action taken.
        /// </returns>
        public async Task<(bool Success, string Detail)> PushAsync(string workingDir, string targetBranch)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");
            // Names starting with '-' are refused so they can never be read as push options.
            if (string.IsNullOrEmpty(targetBranch) || targetBranch.StartsWith('-'))
                return (false, "No target branch specified");
            // This also rejects ':' and '+', which would otherwise change the meaning of the
            // HEAD:{target} refspec.
            if (!System.Text.RegularExpressions.Regex.IsMatch(targetBranch, @"^[\w.\-/]+$"))
                return (false, $"Invalid branch name: {targetBranch}");

            var (currentBranchExitCode, currentBranchOutput, _) = await RunGitFullAsync(
                "rev-parse --abbrev-ref HEAD", workingDir);
            var currentBranch = currentBranchOutput?.Trim();

            // Pick the remote to push to
            string remoteName;
            // A detached HEAD prints "HEAD", which has no branch.HEAD.remote config. The lookup
            // then finds nothing and the code falls back to the first remote.
            if (currentBranchExitCode == 0 && currentBranch != null)
            {
                var remoteForBranch = (await RunGitAsync(
                    new[] { "config", "--get", $"branch.{currentBranch}.remote" }, workingDir))?.Trim();
                remoteName = !string.IsNullOrEmpty(remoteForBranch) ? remoteForBranch
                             : (await RunGitAsync("remote", workingDir))?.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()
                               ?? "origin";
            }
            else
            {
                remoteName = (await RunGitAsync("remote", workingDir))?.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()
                             ?? "origin";
            }

            // Validate remote name (alphanumeric+hyphens+underscores+dots; prevents argument injection via colon form like 'w:main')
            if (!System.Text.RegularExpressions.Regex.IsMatch(remoteName, @"^[\w.\-]+$"))
                return (false, $"Cannot push: remote name contains unexpected characters: {remoteName}");

            var (exit, stdout, stderr) = await RunGitFullAsync(
                new[] { "push", remoteName, $"HEAD:{targetBranch}" }, workingDir, timeoutMs: 300_000);

            return exit == 0
                ? (true, !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim()
                           : (!string.IsNullOrWhiteSpace(stdout) ? stdout.Trim() : "Pushed successfully"))
                : (false, !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : "Git push failed");
        }

        // ── Current-branch push ────────────────────────────────────────

        /// <summary>
        /// Pushes the current branch to the remote:
        /// - If the current branch has a tracking upstream: plain push
        /// - If no upstream: pushes with -u to the branch's remote (or first remote, or origin) under the same name
        /// - Returns (Success, Detail)
        /// </summary>
        public async Task<(bool Success, string Detail)> PushAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");

            var (currentBranchExitCode, currentBranchOutput, _) = await RunGitFullAsync(
                "rev-parse --abbrev-ref HEAD", workingDir);
            var currentBranch = currentBranchOutput?.Trim();

            if (currentBranchExitCode != 0 || string.IsNullOrEmpty(currentBranch))
                return (false, "Cannot push: failed to determine current branch");

            // rev-parse --abbrev-ref prints the literal "HEAD" when detached. Pushing then would
            // have no branch name.
            if (currentBranch == "HEAD")
                return (false, "Cannot push: detached HEAD state");

            var pushArgs = new List<string> { "push" };

            var (upstreamExit, _, _) = await RunGitFullAsync(
                "rev-parse --abbrev-ref @{u}", workingDir);
            if (upstreamExit != 0)
            {
                // No upstream — find remote that tracks this branch, or fall back to origin.
                var remoteForBranch = (await RunGitAsync(
                    new[] { "config", "--get", $"branch.{currentBranch}.remote" }, workingDir))?.Trim();
                var remote = !string.IsNullOrEmpty(remoteForBranch) ? remoteForBranch
                             : (await RunGitAsync("remote", workingDir))?.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()
                             ?? "origin";
                // Validate remote name (prevents argument injection)
                if (!System.Text.RegularExpressions.Regex.IsMatch(remote, @"^[\w.\-]+$"))
                    return (false, $"Cannot push: remote name contains unexpected characters: {remote}");
                // -u records the upstream, so the next call takes the plain "push" path.
                pushArgs.AddRange(new[] { "-u", remote, currentBranch });
            }

            var (exit, stdout, stderr) = await RunGitFullAsync(pushArgs, workingDir, timeoutMs: 300_000);

            return exit == 0
                ? (true, !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim()
                           : (!string.IsNullOrWhiteSpace(stdout) ? stdout.Trim() : "Pushed successfully"))
                : (false, !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : "Git push failed");
        }

        // ── Full-process executor (exit code + output) ───────────────────

        /// <summary>
        /// Like RunGitAsync but returns the process exit code too.
        /// </summary>
        internal async Task<(int ExitCode, string Stdout, string Stderr)> RunGitFullAsync(
            string arguments, string workingDir, int timeoutMs = 15000)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (-1, "", "No working directory");

            try
            {
                var gitExe = ResolveGitExe();
                var psi = new ProcessStartInfo
                {
                    FileName = gitExe,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8,
                    CreateNoWindow = true,
                    WorkingDirectory = workingDir
                };

                return await RunGitProcessAsync(psi, arguments, workingDir, timeoutMs);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("GIT", $"Exception for: git {arguments} in {workingDir} | {ex.GetType().Name}: {ex.Message}");
                return (-1, "", ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Arg-list overload using ProcessStartInfo.ArgumentList — Windows arguments
        /// are escaped per-element rather than concatenated into a single command line.
        /// </summary>
        internal async Task<(int ExitCode, string Stdout, string Stderr)> RunGitFullAsync(
            IEnumerable<string> args, string workingDir, int timeoutMs = 15000,
            IDictionary<string, string?>? envOverrides = null)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (-1, "", "No working directory");

            var argsList = args.ToList();
            var argsDisplay = string.Join(" ", argsList);

            try
            {
                var gitExe = ResolveGitExe();
                var psi = new ProcessStartInfo
                {
                    FileName = gitExe,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8,
                    CreateNoWindow = true,
                    WorkingDirectory = workingDir
                };
                // ArgumentList quotes each element separately, so a path with spaces or quotes
                // stays a single argument.
                foreach (var a in argsList)
                    psi.ArgumentList.Add(a);

                // Apply env overrides (e.g. GIT_EDITOR=: for --continue)
                if (envOverrides != null)
                {
                    foreach (var kv in envOverrides)
                    {
                        // A null value removes the variable from the child's inherited environment
                        // instead of setting it empty.
                        if (kv.Value == null)
                            psi.Environment.Remove(kv.Key);
                        else
                            psi.Environment[kv.Key] = kv.Value;
                    }
                }

                return await RunGitProcessAsync(psi, argsDisplay, workingDir, timeoutMs);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("GIT", $"Exception for: git {argsDisplay} in {workingDir} | {ex.GetType().Name}: {ex.Message}");
                return (-1, "", ex.GetType().Name + ": " + ex.Message);
            }
        }

        // ── Shared process execution with timeout ────────────────────────

        private async Task<(int ExitCode, string Stdout, string Stderr)> RunGitProcessAsync(
            ProcessStartInfo psi, string argsDisplay, string workingDir, int timeoutMs)
        {
            using var process = Process.Start(psi);
            if (process == null)
            {
                CoreDiagnostics.Log("GIT", $"Process.Start returned null for: git {argsDisplay} in {workingDir}");
                return (-1, "", "Failed to start git process");
            }

            // Start async readers BEFORE waiting to prevent buffer deadlock.
            // For large outputs (>4096 bytes), if we only read at the end,
            // git will block writing to the full stdout/stderr pipe buffer.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            // Wait for process exit with timeout
            using var cts = new System.Threading.CancellationTokenSource(timeoutMs);
            try
            {
                // Both pipe readers must finish before the exit wait. Git blocks once a pipe
                // buffer fills, so waiting for exit first could hang until the timeout.
                await Task.WhenAll(stdoutTask, stderrTask).WaitAsync(cts.Token);
                // Reached only after both streams hit end-of-file. The same token bounds both
                // waits, so the whole command gets one shared timeout budget.
                await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Killing the whole tree also stops helper processes git has spawned. Errors are
                // swallowed because the process may already have exited between the timeout and
                // the kill.
                try { process.Kill(entireProcessTree: true); } catch { }
                CoreDiagnostics.Log("GIT", $"Timeout ({timeoutMs}ms) for: git {argsDisplay} in {workingDir}");
                // A timeout is reported as exit -1, the same code used for start failures and
                // exceptions. Callers that check only for a non-zero exit treat all of these
                // alike.
                return (-1, "", $"Git command timed out after {timeoutMs / 1000}s");
            }

            // If a reader faulted, its stream counts as empty output rather than throwing out of
            // this method.
            var stdout = stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : "";
            var stderr = stderrTask.IsCompletedSuccessfully ? stderrTask.Result : "";

            // This is git's real exit code. The value 128 is what the HEAD checks elsewhere read
            // as "no commits yet".
            return (process.ExitCode, stdout, stderr);
        }

        // ── Git exe resolution (cached) ───────────────────────────────────

        private string? _resolvedGitExe;

        private string ResolveGitExe()
        {
            // The result is cached for the instance, including a fallback "git" that may not
            // exist. Installing git later needs a new instance.
            if (_resolvedGitExe != null)
                return _resolvedGitExe;

            // 1. Try bare "git" from PATH
            try
            {
                var test = Process.Start(new ProcessStartInfo
                {
                    FileName = "git",
                    Arguments = "--version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });
                try
                {
                    if (test != null)
                    {
                        // Waits at most 5 s. Reading ExitCode before exit throws, and that
                        // exception is caught below.
                        test.WaitForExit(5000);
                        if (test.ExitCode == 0)
                        {
                            _resolvedGitExe = "git";
                            return _resolvedGitExe;
                        }
                    }
                }
                finally { test?.Dispose(); }
            }
            catch { /* git not in PATH */ }

            // 2. Try common Git for Windows install paths
            var candidates = new[]
            {
                @"C:\Program Files\Git\cmd\git.exe",
                @"C:\Program Files (x86)\Git\cmd\git.exe",
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Git", "cmd", "git.exe"),
            };

            foreach (var c in candidates)
            {
                if (File.Exists(c))
                {
                    _resolvedGitExe = c;
                    return _resolvedGitExe;
                }
            }

            // 3. Fallback to bare "git"
            _resolvedGitExe = "git";
            return _resolvedGitExe;
        }

        // ── Path quoting ─────────────────────────────────────────────────

        /// <summary>
        /// Prepares a path for use inside a quoted Windows command-line argument:
        /// strips embedded double quotes and doubles trailing backslashes so they
        /// don't escape the closing quote.
        /// </summary>
        internal static string SanitizePathForQuoting(string path)
        {
            // Strip internal double-quotes first — a path with embedded '"' at a
            // non-trailing position would produce an unbalanced-quote argument even
            // after slash doubling.
            if (path.Contains('"'))
            {
                // Counts quotes by length difference. For a"b"c this is 5 - 3 = 2.
                var count = path.Length - path.Replace("\"", "").Length;
                CoreDiagnostics.Log("GIT_PATH_SANITIZED", $"Stripped {count} quote(s) from path (len={path.Length})");
                path = path.Replace("\"", "");
            }

            // Guard against empty result after stripping
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path is empty after sanitization", nameof(path));

            // Count trailing backslashes and double them.
            var trailing = path.Length - path.TrimEnd('\\').Length;
            return trailing <= 0 ? path : path + new string('\\', trailing);
        }

        public async Task<string?> CreateWorktreeAsync(string workingDir, string worktreePath, string? commitish = null)
        {
            // Creates a detached git worktree; returns its path, or null on failure.
            if (string.IsNullOrEmpty(workingDir) || string.IsNullOrEmpty(worktreePath))
                return null;

            // --detach avoids creating or locking a branch. '--' keeps a path starting with '-'
            // from being read as an option.
            var args = new List<string> { "worktree", "add", "--detach", "--", worktreePath };
            if (!string.IsNullOrEmpty(commitish))
                args.Add(commitish);

            var (exitCode, _, stderr) = await RunGitFullAsync(args, workingDir, timeoutMs: 30_000);
            if (exitCode != 0)
            {
                CoreDiagnostics.Log("GIT_WORKTREE", $"Failed to create worktree at {worktreePath}: {stderr.Trim()}");
                return null;
            }
            return worktreePath;
        }

        public async Task RemoveWorktreeAsync(string workingDir, string worktreePath)
        {
            if (string.IsNullOrEmpty(workingDir) || string.IsNullOrEmpty(worktreePath))
                return;

            // --force removes the worktree even if it has changes.
            var (exitCode, _, stderr) = await RunGitFullAsync(
                new[] { "worktree", "remove", "--force", worktreePath }, workingDir, timeoutMs: 15_000);
            if (exitCode != 0)
            {
                CoreDiagnostics.Log("Git", $"worktree remove failed (exit {exitCode}): {stderr?.Trim()}; falling back to prune");
                // prune only clears records of worktrees whose directory is already gone. The
                // result is ignored.
                await RunGitFullAsync("worktree prune", workingDir, timeoutMs: 10_000);
            }
        }

        /// <summary>
        /// Executes a git command and returns stdout. Returns null on exit code indicating failure
        /// (non-zero). Logs the error to CoreDiagnostics on failure.
        /// </summary>
        public async Task<string?> RunGitAsync(string arguments, string workingDir,
            int timeoutMs = 15000)
        {
            var (exitCode, stdout, stderr) = await RunGitFullAsync(arguments, workingDir, timeoutMs);
            if (exitCode != 0)
            {
                CoreDiagnostics.Log("GIT", $"Exit {exitCode} for: git {arguments} in {workingDir} | stderr: {stderr.Trim()}");
                return null;
            }
            return stdout;
        }

        /// <summary>
        /// Args-list overload of RunGitAsync building ProcessStartInfo.ArgumentList.
        /// </summary>
        public async Task<string?> RunGitAsync(IEnumerable<string> args, string workingDir,
            int timeoutMs = 15000)
        {
            var argsList = args.ToList();
            var (exitCode, stdout, stderr) = await RunGitFullAsync(argsList, workingDir, timeoutMs);
            if (exitCode != 0)
            {
                var argsDisplay = string.Join(" ", argsList);
                CoreDiagnostics.Log("GIT", $"Exit {exitCode} for: git {argsDisplay} in {workingDir} | stderr: {stderr.Trim()}");
                return null;
            }
            return stdout;
        }

        // ── Branch discovery ────────────────────────────────────────────

        /// <summary>
        /// Returns a list of local branches and remote refs for a git repository.
        /// Current branch is sorted first, then the other local branches, then
        /// remote-only branches, each sorted by name.
        /// </summary>
        public async Task<List<GitBranch>> GetBranchesAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return new List<GitBranch>();

            var (exitCode, stdout, _) = await RunGitFullAsync(
                new[] { "branch", "-a", "--format=%(refname:short)|%(HEAD)" },
                workingDir);

            if (exitCode != 0 || string.IsNullOrWhiteSpace(stdout))
                return new List<GitBranch>();

            // A missing remote list gives an empty array, so every ref counts as local.
            var remoteNames = (await RunGitAsync("remote", workingDir) ?? "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(r => r.Trim())
                .Where(r => r.Length > 0)
                .ToArray();

            var localBranches = new List<GitBranch>();
            var remoteBranches = new List<GitBranch>();
            var localNames = new HashSet<string>(StringComparer.Ordinal);
            var lines = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                var parts = line.Split('|', 2);
                if (parts.Length < 2)
                    continue;

                var refName = parts[0].Trim();
                var headMark = parts[1].Trim();

                // This skips the symbolic "origin/HEAD" pointer and the "HEAD" entry shown while
                // detached.
                if (string.IsNullOrEmpty(refName) ||
                    refName.Equals("HEAD", StringComparison.Ordinal) ||
                    refName.EndsWith("/HEAD", StringComparison.Ordinal))
                    continue;

                var isCurrent = headMark == "*";
                // Remote refs are recognised by a known remote-name prefix. A local branch named
                // like "origin/x" when "origin" is a remote would be classed as remote.
                var remoteName = remoteNames.FirstOrDefault(r =>
                    refName.StartsWith($"{r}/", StringComparison.Ordinal));

                if (remoteName != null)
                {
                    var name = refName.Substring(remoteName.Length + 1);
                    if (string.IsNullOrEmpty(name))
                        continue;
                    remoteBranches.Add(new GitBranch
                    {
                        Name = name,
                        FullRefName = refName,
                        IsRemote = true,
                        IsCurrent = false
                    });
                }
                else
                {
                    localNames.Add(refName);
                    localBranches.Add(new GitBranch
                    {
                        Name = refName,
                        FullRefName = refName,
                        IsRemote = false,
                        IsCurrent = isCurrent
                    });
                }
            }

            // Deduplicate: drop remote refs whose local counterpart already exists
            remoteBranches.RemoveAll(rb => localNames.Contains(rb.Name));

            // Sort: current branch first, then alphabetical by name
            var result = new List<GitBranch>();
            // At most one local branch carries the '*' mark.
            var current = localBranches.FirstOrDefault(b => b.IsCurrent);
            if (current != null)
                result.Add(current);

            result.AddRange(localBranches.Where(b => !b.IsCurrent).OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase));
            result.AddRange(remoteBranches.OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase));

            return result;
        }

        // ── Commit log discovery ────────────────────────────────────────

        /// <summary>
        /// Returns commits on a branch, sorted by newest first.
        /// Limits to <paramref name="limit"/> commits per request.
        /// </summary>
        public async Task<List<GitCommit>> GetCommitsAsync(string workingDir, string branch, int limit = 200)
        {
            // A branch starting with '-' would be parsed by git log as an option.
            if (string.IsNullOrEmpty(workingDir) || string.IsNullOrWhiteSpace(branch) || branch.StartsWith('-'))
                return new List<GitCommit>();

            // %x1f = unit separator, %x1e = record separator — safe for multi-line messages
            var args = new List<string>
            {
                "log", branch, $"-n{limit}",
                "--pretty=format:%H%x1f%h%x1f%s%x1f%an%x1f%aI%x1f%b%x1e"
            };

            var (exitCode, stdout, _) = await RunGitFullAsync(args, workingDir);
            if (exitCode != 0 || string.IsNullOrWhiteSpace(stdout))
                return new List<GitCommit>();

            var commits = new List<GitCommit>();
            foreach (var record in stdout.Split('\x1E', StringSplitOptions.RemoveEmptyEntries))
            {
                var line = record.Trim(new[] { '\n', '\r' });
                if (string.IsNullOrEmpty(line))
                    continue;

                var parts = line.Split('\x1F');
                // The body may be empty, so only five fields are required.
                if (parts.Length < 5)
                    continue;

                var dateStr = parts[4];
                var date = DateTime.TryParse(dateStr, out var dt) ? dt : DateTime.MinValue;

                commits.Add(new GitCommit
                {
                    Hash = parts[0],
                    ShortHash = parts[1],
                    Subject = parts[2],
                    Author = parts[3],
                    Date = date,
                    Body = parts.Length > 5 ? parts[5].Trim() : string.Empty
                });
            }

            return commits;
        }

        // ── Commit diff file list ───────────────────────────────────────

        /// <summary>
        /// Returns the list of files changed in a commit, with their status letters.
        /// </summary>
        public async Task<List<GitCommitFile>> GetCommitFilesAsync(string workingDir, string commitHash)
        {
            if (string.IsNullOrEmpty(workingDir) || string.IsNullOrWhiteSpace(commitHash) || commitHash.StartsWith('-'))
                return new List<GitCommitFile>();

            var (exitCode, stdout, _) = await RunGitFullAsync(
                new[] { "diff-tree", "--root", "--no-commit-id", "-r", "-z", "--name-status", commitHash },
                workingDir);

            if (exitCode != 0 || string.IsNullOrWhiteSpace(stdout))
                return new List<GitCommitFile>();

            var files = new List<GitCommitFile>();

            // With -z every field ends in a NUL and no path is quoted or escaped: a status and its
            // path, or for a rename/copy ("R100") the old path and then the new one, which is kept.
            var fields = stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                var status = fields[i].Trim();
                if (status[0] is 'R' or 'C' && i + 2 < fields.Length)
                    i++;
                var filePath = fields[i + 1];

                files.Add(new GitCommitFile { Status = status, FilePath = filePath });
            }

            return files;
        }

        // ── Commit file diff ────────────────────────────────────────────

        /// <summary>
        /// Returns the unified diff for a specific file in a specific commit.
        /// </summary>
        public async Task<string?> GetCommitFileDiffAsync(string workingDir, string commitHash, string filePath)
        {
            if (string.IsNullOrEmpty(workingDir) || string.IsNullOrWhiteSpace(commitHash)
                || commitHash.StartsWith('-') || string.IsNullOrWhiteSpace(filePath))
                return null;

            var (exitCode, stdout, _) = await RunGitFullAsync(
                new[] { "diff-tree", "-p", "--root", "--no-commit-id", commitHash, "--", filePath },
                workingDir, timeoutMs: 30_000);

            if (exitCode != 0)
                return null;

            return stdout;
        }

        /// <summary>
        /// Checks if the working directory is a git repository.
        /// </summary>
        public async Task<bool> IsGitRepositoryAsync(string workingDir)
        {
            var output = await RunGitAsync("rev-parse --is-inside-work-tree", workingDir);
            return string.Equals(output?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Initializes a new git repository in the specified directory.
        /// </summary>
        public async Task<(bool Success, string Detail)> InitRepositoryAsync(string workingDir)
        {
            var (exitCode, stdout, stderr) = await RunGitFullAsync("init", workingDir);
            // Both streams are combined because git reports some init notices on stderr.
            return (exitCode == 0, (stdout + stderr).Trim());
        }

        /// <summary>
        /// Checks if the working directory has any uncommitted changes (staged or unstaged).
        /// </summary>
        public async Task<bool> HasUncommittedChangesAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return false;

            var (exitCode, output, _) = await RunGitFullAsync(
                new[] { "status", "--porcelain" }, workingDir);

            return exitCode == 0 && !string.IsNullOrWhiteSpace(output);
        }

        // ── Archive download ────────────────────────────────────────────

        /// <summary>
        /// Creates a zip archive of the repository at a specific commit.
        /// </summary>
        public async Task<(bool Success, string Detail)> CreateArchiveAsync(
            string workingDir, string commitHash, string outputZipPath)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");

            if (string.IsNullOrEmpty(commitHash) || commitHash.StartsWith('-'))
                return (false, "Invalid commit hash");

            // Refs with '^', '~' or ':' are refused, so only plain hashes and branch-style names
            // are accepted.
            if (!System.Text.RegularExpressions.Regex.IsMatch(commitHash, @"^[\w.\-/]+$"))
                return (false, $"Invalid commit hash: {commitHash}");

            if (string.IsNullOrEmpty(outputZipPath))
                return (false, "No output path specified");

            // git archive -o writes the zip to disk directly.
            var (exit, _, stderr) = await RunGitFullAsync(
                new[] { "archive", "--format=zip", "-o", outputZipPath, commitHash },
                workingDir, timeoutMs: 300_000);

            if (exit == 0)
                return (true, "Archive created successfully");

            var detail = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : "Git archive failed";
            return (false, detail);
        }

        // ── Revert: backup + revert ─────────────────────────────────────

        /// <summary>
        /// Creates a timestamped backup branch at the current HEAD.
        /// </summary>
        public async Task<(bool Success, string? BackupBranch, string Detail)> CreateBackupBranchAsync(string workingDir)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "", "No working directory");

            // Use timestamped branch to avoid ref collision with concurrent runs.
            // Format: backup/pre-revert-20260422-145321-789
            var branchName = $"backup/pre-revert-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}";
            var (okExit, _, stderr) = await RunGitFullAsync(
                new[] { "branch", branchName }, workingDir);

            if (okExit == 0)
                return (true, branchName, $"Backup branch created: {branchName}");

            var detail = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : "Failed to create backup branch";
            // The name is returned even on failure so the detail can be matched to the attempted
            // branch.
            return (false, branchName, detail);
        }

        /// <summary>
        /// Reverts every commit after the target commit up to HEAD, after creating a backup branch.
        /// Uses a dirty tree guard and HEAD verification.
        /// </summary>
        public async Task<(bool Success, string? BackupBranch, string Detail)> RevertToCommitAsync(
            string workingDir, string commitHash)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, null, "No working directory");

            if (string.IsNullOrEmpty(commitHash) || commitHash.StartsWith('-'))
                return (false, null, "Invalid commit hash");

            // commitHash is a user-supplied ref; validate it's a plain hash (not a ref/range/option).
            // Allow alphanumeric, hyphens, dots, underscores, and slashes (for branch-based targets).
            if (!System.Text.RegularExpressions.Regex.IsMatch(commitHash, @"^[\w.\-/]+$"))
                return (false, null, $"Invalid commit hash: {commitHash}");

            // Guard: refuse to revert when working tree has uncommitted changes
            // because `git revert --no-edit` would abort midway with a dirty index.
            if (await HasUncommittedChangesAsync(workingDir))
                return (false, null, "Working tree has uncommitted changes. Commit or stash them first.");

            // Guard: refuse to revert during an in-progress rebase/merge/cherry-pick —
            // `git revert` started mid-operation corrupts the sequencer state.
            if (await IsConflictResolutionInProgressAsync(workingDir))
                return (false, null, "A rebase/merge/cherry-pick is in progress. Complete or abort it first.");


            // Verify the target commit exists before taking a backup
            var (resolveExit, resolveOut, _) = await RunGitFullAsync(
                new[] { "rev-parse", commitHash }, workingDir);
            if (resolveExit != 0)
                return (false, null, $"Unknown commit: {commitHash}");
            // The full hash is used from here on, so the HEAD compare and the range both use the
            // resolved commit.
            var resolvedHash = resolveOut.Trim();

            // Guard: already at target
            var (headExit, headOut, _) = await RunGitFullAsync(
                new[] { "rev-parse", "HEAD" }, workingDir);
            if (headExit != 0)
                return (false, null, "Could not determine current HEAD.");
            // Compared case-insensitively since both are hex strings.
            if (headOut.Trim().Equals(resolvedHash, StringComparison.OrdinalIgnoreCase))
                return (false, null, "Already at this commit.");

            // Step 1: create a timestamped backup branch at current HEAD
            var (backupOk, backupName, backupDetail) = await CreateBackupBranchAsync(workingDir);
            if (!backupOk)
                return (false, null, $"Failed to create backup branch: {backupDetail}");

            // Step 2: perform the revert from target to HEAD
            // Suppress the interactive editor so git never waits on an editor
            // with no UI, blocking the caller for the full process timeout.
            var revertEnv = new Dictionary<string, string?>
            {
                ["GIT_EDITOR"] = ":",
                ["GIT_SEQUENCE_EDITOR"] = ":",
            };
            var (exit, _, stderr) = await RunGitFullAsync(
                new[] { "revert", "--no-edit", resolvedHash + "..HEAD" },
                workingDir, timeoutMs: 300_000, envOverrides: revertEnv);

            if (exit == 0)
                return (true, backupName, "Reverted successfully. Backup branch: " + backupName);

            // Map known git error patterns to user-friendly messages
            // (locale-dependent string matching — non-English locales fall
            // through to the raw error path)
            if (stderr.Contains(RevertConflictMarker, StringComparison.OrdinalIgnoreCase))
            {
                // Abort the revert; if the tree is clean afterwards, the backup
                // branch is no longer needed and is deleted.
                var (abortExit, _, _) = await RunGitFullAsync(
                    new[] { "revert", "--abort" }, workingDir, timeoutMs: 30_000);

                if (abortExit == 0)
                {
                    // The tree is checked after the abort. If it is still dirty, the backup branch
                    // is kept for recovery.
                    var hadDirtyTreeBeforeAbort = await HasUncommittedChangesAsync(workingDir);
                    if (hadDirtyTreeBeforeAbort)
                    {
                        return (false, backupName,
                            RevertConflictMarker);
                    }
                    // Safe to drop only because the abort returned HEAD to its pre-revert state,
                    // which the backup pointed at. The result is ignored.
                    await RunGitFullAsync(
                        new[] { "branch", "-D", backupName! }, workingDir, timeoutMs: 15_000);
                    return (false, null,
                        RevertAbortedMarker);
                }
                // The abort failed, so the repo may still be mid-revert and the backup branch is
                // kept.
                return (false, backupName,
                    RevertConflictMarker);
            }
            if (stderr.Contains("is a merge", StringComparison.OrdinalIgnoreCase))
            {
                // Merge commits in the range can't be reverted automatically.
                // The backup branch is already created — user can manually fix.
                return (false, backupName,
                    "The range contains merge commits, which cannot be reverted automatically.\n" +
                    "To revert this range manually, run 'git revert --abort' first, then revert individual commits.\n" +
                    $"Your pre-revert state is saved on branch '{backupName}'.");
            }
            // All other failures — surface raw git error (which may contain
            // actionable info like "pathspec did not match any files", etc.)
            var detail = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : "Git revert failed";
            return (false, backupName, detail);
        }

        // ── Commit counting ─────────────────────────────────────────────

        /// <summary>
        /// Returns the number of commits after the given commit up to <paramref name="toRef"/>.
        /// Useful for preview before reverting.
        /// </summary>
        public async Task<int> GetCommitCountInRangeAsync(string workingDir, string fromHash, string toRef = "HEAD")
        {
            // Guard against option injection
            if (string.IsNullOrEmpty(workingDir) || string.IsNullOrEmpty(fromHash) || fromHash.StartsWith('-'))
                return 0;

            var (exitCode, stdout, _) = await RunGitFullAsync(
                new[] { "rev-list", "--count", $"{fromHash}..{toRef}" }, workingDir);
            return exitCode == 0 && int.TryParse(stdout.Trim(), out var count) ? count : 0;
        }

        // ── Checkout ────────────────────────────────────────────────────

        /// <summary>
        /// Checks out the specified branch in the given repository.
        /// For remote branches (isRemote=true), creates/switches a local tracking branch.
        /// Guards against an in-progress rebase/merge/cherry-pick or uncommitted changes.
        /// </summary>
        public async Task<(bool Success, string Detail)> CheckoutBranchAsync(
            string workingDir, string branchName, bool isRemote = false, string? localNameHint = null)
        {
            if (string.IsNullOrEmpty(workingDir))
                return (false, "No working directory");
            if (string.IsNullOrEmpty(branchName) || branchName.StartsWith('-'))
                return (false, "Invalid branch name");
            if (!System.Text.RegularExpressions.Regex.IsMatch(branchName, @"^[\w.\-/]+$"))
                return (false, $"Invalid branch name: {branchName}");

            if (await HasUncommittedChangesAsync(workingDir))
                return (false, "Working tree has uncommitted changes. Commit or stash them first.");

            if (await IsConflictResolutionInProgressAsync(workingDir))
                return (false, "A rebase/merge/cherry-pick is in progress. Complete or abort it first.");

            if (isRemote && localNameHint == null)
                CoreDiagnostics.Log("GIT", $"CheckoutBranchAsync: no localNameHint for remote branch '{branchName}', using IndexOf fallback");

            // If a local branch with that name already exists, `git checkout -b` would
            // fail. Use a plain checkout of the existing local branch in that case.
            var localName = localNameHint ?? (isRemote ? branchName.Substring(branchName.IndexOf('/') + 1) : branchName);
            var (showOutExit, showOutput, _) = await RunGitFullAsync(
                new[] { "rev-parse", "--verify", $"refs/heads/{localName}" }, workingDir);
            // An existing local branch is switched to, because "checkout -b" would fail on a name
            // that already exists.
            if (showOutExit == 0)
            {
                var (exitCodeLocal, stdoutLocal, stderrLocal) = await RunGitFullAsync(
                    new[] { "checkout", localName }, workingDir);
                if (exitCodeLocal == 0)
                {
                    var detailLocal = !string.IsNullOrWhiteSpace(stderrLocal) ? stderrLocal.Trim()
                                      : !string.IsNullOrWhiteSpace(stdoutLocal) ? stdoutLocal.Trim()
                                      : $"Switched to branch '{localName}'";
                    return (true, detailLocal);
                }
                var detailLocalFail = !string.IsNullOrWhiteSpace(stderrLocal) ? stderrLocal.Trim() : "Git checkout failed";
                return (false, detailLocalFail);
            }

            var args = localName != branchName
                ? new[] { "checkout", "-b", localName, "--track", branchName }
                : new[] { "checkout", "-b", localName, branchName };

            var (exitCode, stdout, stderr) = await RunGitFullAsync(args, workingDir);
            if (exitCode == 0)
            {
                var detail = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim()
                             : !string.IsNullOrWhiteSpace(stdout) ? stdout.Trim()
                             : $"Switched to branch '{localName}'";
                return (true, detail);
            }
            var detailCheckoutFail = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : "Git checkout failed";
            return (false, detailCheckoutFail);
        }
    }
}

/*
 * Decides whether a deploy command string stays within its owner project by scanning it with
 * regular expressions for references to the working directory, absolute paths, other projects,
 * directory changes and git remotes. Analyze wraps AnalyzeCore, which runs five checks in order,
 * and each check reports through the local Flag helper. Flag collects distinct offending tokens
 * and reason texts, and the result counts as safe only when no reason was collected. Every pattern
 * has a 250 ms match timeout, and a timeout anywhere marks the whole command unsafe. Git remotes
 * are compared with the owner's recorded remote after NormalizeGitRemote reduces URL and SCP-like
 * forms to host/path.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
namespace QuaraLia.Core.Services;

public static class DeployScriptSafetyAnalyzer
{
    /// <summary>
    /// Shared by every regex here, including the per-call one in ContainsWholeWord, so no pattern
    /// can stall analysis of a crafted command.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// A drive letter not preceded by a letter, then a slash or backslash, then everything up to
    /// whitespace, a quote, a pipe or an angle bracket; "copy C:\tools\x.exe ." yields
    /// "C:\tools\x.exe".
    /// </summary>
    private static readonly Regex WindowsPathRegex = new(
        @"(?<![A-Za-z])[A-Za-z]:[\\/][^\s""'|<>]*",
        RegexOptions.Compiled, MatchTimeout);

    private static readonly Regex PosixPathRegex = new(
        @"(?<![A-Za-z0-9:/._-])/[A-Za-z0-9._-]+(?:/[A-Za-z0-9._-][^\s""'|<>:]*)+",
        RegexOptions.Compiled, MatchTimeout);

    /// <summary>
    /// Group 1 keeps any surrounding quotes, which Unquote strips later; an unquoted argument ends
    /// at whitespace, ';', '|' or '&amp;'.
    /// </summary>
    private static readonly Regex ChangeDirRegex = new(
        @"(?:\bcd\b|\bSet-Location\b|\bsl\b|\bpushd\b)\s+(""[^""]+""|'[^']+'|[^\s;|&]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, MatchTimeout);

    private static readonly Regex RemoteUrlRegex = new(
        @"(?:https?://|ssh://|git@)[^\s""'|<>]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, MatchTimeout);

    private static readonly Regex GitRemoteVerbRegex = new(
        @"\b(?:remote|clone|fetch|push|pull|submodule)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>
    /// Matches ":digits" only when a '/' or the end of the string follows, so "host:22/owner" loses
    /// ":22".
    /// </summary>
    private static readonly Regex PortSuffixRegex = new(
        @":\d+(?=/|$)",
        RegexOptions.Compiled, MatchTimeout);

    /// <summary>
    /// Filled lazily by ProjectNameRegex, one compiled regex per distinct project name, shared
    /// across calls and threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> ProjectNameRegexCache = new(StringComparer.Ordinal);

    public static DeployScriptSafetyResult Analyze(string command, string workingDirectory, string ownerProjectPath, IReadOnlyList<KnownProject> knownProjects)
    {
        try
        {
            // The timeout catch covers every check, so a partially built result is never returned.
            return AnalyzeCore(command, workingDirectory, ownerProjectPath, knownProjects);
        }
        catch (RegexMatchTimeoutException)
        {
            return new DeployScriptSafetyResult(false,
                new[] { "command could not be analyzed in time — treated as unsafe" },
                Array.Empty<string>());
        }
    }

    private static DeployScriptSafetyResult AnalyzeCore(string command, string workingDirectory, string ownerProjectPath, IReadOnlyList<KnownProject> knownProjects)
    {
        // The two lists are deduplicated separately, so their entries do not line up by index.
        var reasons = new List<string>();
        var externalRefs = new List<string>();

        void Flag(string token, string reason)
        {
            // Tokens are compared case-insensitively, while reasons must match exactly to be
            // dropped.
            if (!externalRefs.Contains(token, StringComparer.OrdinalIgnoreCase))
                externalRefs.Add(token);
            if (!reasons.Contains(reason))
                reasons.Add(reason);
        }

        // An empty command or missing owner path yields a safe result with empty lists.
        if (string.IsNullOrWhiteSpace(command) || string.IsNullOrWhiteSpace(ownerProjectPath))
            return new DeployScriptSafetyResult(true, reasons, externalRefs);

        knownProjects ??= Array.Empty<KnownProject>();

        // 1. Working directory
        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            // A relative directory resolves against the owner path; if resolution throws, the raw
            // text is checked unchanged.
            var workDir = ResolveAgainstOwner(workingDirectory, ownerProjectPath);
            if (!IsInsideOwner(workDir, ownerProjectPath))
                Flag(workDir, $"working directory '{workDir}' is outside project");
        }

        // 2. Absolute paths (Windows drive + POSIX)
        foreach (Match m in WindowsPathRegex.Matches(command))
        {
            // Strips punctuation the pattern swallowed, e.g. "C:\out\build)." becomes
            // "C:\out\build".
            var token = TrimTrailingPunctuation(m.Value);
            if (token.Length == 0) continue;
            if (!IsInsideOwner(token, ownerProjectPath))
                Flag(token, $"absolute path '{token}' is outside project");
        }
        foreach (Match m in PosixPathRegex.Matches(command))
        {
            var token = TrimTrailingPunctuation(m.Value);
            if (token.Length == 0) continue;
            if (!IsInsideOwner(token, ownerProjectPath))
                Flag(token, $"absolute path '{token}' is outside project");
        }

        // 3. Cross-project references (paths and folder names)
        var ownerFolderName = FolderName(ownerProjectPath);
        foreach (var p in knownProjects)
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Path)) continue;
            // The owner itself and any project nested with it, checked in both argument orders,
            // are never treated as foreign.
            if (Infrastructure.PathHelper.PathEqualsSafe(p.Path, ownerProjectPath)) continue;
            if (Infrastructure.PathHelper.IsSubPathOfSafe(ownerProjectPath, p.Path) ||
                Infrastructure.PathHelper.IsSubPathOfSafe(p.Path, ownerProjectPath)) continue;

            // A plain substring match on the full path; the continue stops the same project from
            // also being flagged by name.
            if (!string.IsNullOrWhiteSpace(p.Path) && command.Contains(p.Path, StringComparison.OrdinalIgnoreCase))
            {
                Flag(p.Path, $"references another project's path '{p.Path}'");
                continue;
            }

            // A name equal to the owner's own folder name is skipped, because it would match the
            // owner's own paths.
            if (!string.IsNullOrWhiteSpace(p.Name) &&
                !string.Equals(p.Name, ownerFolderName, StringComparison.OrdinalIgnoreCase) &&
                ContainsProjectNameReference(command, p.Name))
            {
                Flag(p.Name, $"references another project '{p.Name}'");
            }
        }

        // 4. Directory-change segments
        foreach (Match m in ChangeDirRegex.Matches(command))
        {
            var raw = Unquote(m.Groups[1].Value);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string target;
            try
            {
                // Relative targets such as "../other" resolve against the owner; with owner
                // "/src/app" that gives "/src/other", which is flagged.
                target = Path.GetFullPath(raw, ownerProjectPath);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
            {
                // An unresolvable target is reported instead of being ignored.
                Flag(raw, $"directory change to '{raw}' could not be resolved (treated as outside project)");
                continue;
            }
            if (!IsInsideOwner(target, ownerProjectPath))
                Flag(raw, $"directory change to '{raw}' leaves the project");
        }

        // 5. Git remote/clone/pull/push/fetch
        var ownerRemote = FindOwnerRemote(ownerProjectPath, knownProjects);
        // "git" must appear as a whole word and one of the remote verbs must appear anywhere in
        // the command; the two need not be adjacent.
        var hasGitVerb = ContainsWholeWord(command, "git") && HasGitRemoteVerb(command);
        foreach (Match m in RemoteUrlRegex.Matches(command))
        {
            var url = TrimTrailingPunctuation(m.Value);
            if (url.Length == 0) continue;

            var looksLikeGitRemote = url.StartsWith("git@", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase)
                || url.EndsWith(".git", StringComparison.OrdinalIgnoreCase);

            // An http(s) URL without a .git suffix only counts when the command is a git remote
            // operation, so a plain download URL is skipped.
            if (!looksLikeGitRemote && !hasGitVerb) continue;

            if (!GitRemotesMatch(url, ownerRemote))
            {
                // With no known owner remote every git URL is flagged, using a different reason
                // text.
                var reason = string.IsNullOrWhiteSpace(ownerRemote)
                    ? $"git remote '{url}' could not be verified — the project's own remote is unknown"
                    : $"git remote '{url}' is not the project's own remote";
                Flag(url, reason);
            }
        }

        // The first argument is true only when no reason was recorded.
        return new DeployScriptSafetyResult(reasons.Count == 0, reasons, externalRefs);
    }

    private static bool IsInsideOwner(string path, string ownerProjectPath)
    {
        return Infrastructure.PathHelper.PathEqualsSafe(path, ownerProjectPath)
               || Infrastructure.PathHelper.IsSubPathOfSafe(path, ownerProjectPath);
    }

    private static string ResolveAgainstOwner(string path, string ownerProjectPath)
    {
        try
        {
            // This overload throws ArgumentException when the base path is not fully qualified,
            // which the filter below catches.
            return Path.GetFullPath(path, ownerProjectPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return path;
        }
    }

    private static string FolderName(string path)
    {
        // "C:\repos\app\" becomes "C:/repos/app" and then "app".
        return Path.GetFileName(path.Replace('\\', '/').TrimEnd('/'));
    }

    private static string TrimTrailingPunctuation(string token)
    {
        return token.TrimEnd('.', ',', ';', ':', ')', ']', '}', '"', '\'', ' ');
    }

    private static string Unquote(string s)
    {
        s = s.Trim();
        if (s.Length >= 2 &&
            ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
            return s[1..^1];
        return s;
    }

    private static bool ContainsWholeWord(string haystack, string word)
    {
        if (string.IsNullOrEmpty(word)) return false;
        // The pattern is built on each call rather than cached, and it still uses the shared
        // timeout.
        return Regex.IsMatch(
            haystack,
            @"\b" + Regex.Escape(word) + @"\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchTimeout);
    }

    private static bool ContainsProjectNameReference(string command, string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        return ProjectNameRegex(name).IsMatch(command);
    }

    /// <summary>
    /// Cached per distinct project name — the pattern embeds the name, so the cache can never serve a
    /// regex built for a different name.
    /// </summary>
    private static Regex ProjectNameRegex(string name)
    {
        return ProjectNameRegexCache.GetOrAdd(name, n =>
        {
            var escaped = Regex.Escape(n);
            // With name "api", "../api/run" and "api.dll" match, but a bare "api" or "myapi/" does
            // not.
            var pattern = $@"(?:[\\/]{escaped}(?![A-Za-z0-9_]))|(?:(?<![A-Za-z0-9_-]){escaped}[\\/.])";
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout);
        });
    }

    private static bool HasGitRemoteVerb(string command)
    {
        return GitRemoteVerbRegex.IsMatch(command);
    }

    private static string? FindOwnerRemote(string ownerProjectPath, IReadOnlyList<KnownProject> knownProjects)
    {
        foreach (var p in knownProjects)
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Path)) continue;
            // The first known project whose path equals the owner supplies the remote, which may
            // itself be null.
            if (Infrastructure.PathHelper.PathEqualsSafe(p.Path, ownerProjectPath))
                return p.GitRemoteUrl;
        }
        return null;
    }

    private static bool GitRemotesMatch(string url, string? ownerRemote)
    {
        if (string.IsNullOrWhiteSpace(ownerRemote)) return false;
        var a = NormalizeGitRemote(url);
        var b = NormalizeGitRemote(ownerRemote);
        // An URL that normalizes to empty never matches, even against an empty owner remote.
        return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeGitRemote(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var s = raw.Trim();

        var isUrlScheme = false;
        var schemeIdx = s.IndexOf("://", StringComparison.Ordinal);
        if (schemeIdx >= 0)
        {
            s = s[(schemeIdx + 3)..];
            isUrlScheme = true;
        }
        else if (s.StartsWith("git@", StringComparison.OrdinalIgnoreCase))
        {
            // "git@host:owner/repo.git" becomes "host:owner/repo.git".
            s = s[4..];
            // SCP-like form: host:owner/name.git — first ':' separates host from path.
        }

        // Drops user info, so "host:22/owner/repo.git" is all that remains of the ssh example.
        var atIdx = s.IndexOf('@');
        if (atIdx >= 0)
            s = s[(atIdx + 1)..];

        if (isUrlScheme)
        {
            // Drop an explicit ":port" on the host segment (host:NNNNN/... in ssh://host:port/path).
            s = PortSuffixRegex.Replace(s, string.Empty);
        }
        else
        {
            // For git@host:owner/name, the colon is a path separator, not a port.
            s = s.Replace(':', '/');
        }

        // Collapses repeated slashes until none remain, so "host//owner" and "host/owner" compare
        // equal.
        while (s.Contains("//", StringComparison.Ordinal))
            s = s.Replace("//", "/");
        s = s.TrimEnd('/');

        // The ssh, SCP-like and https forms of the same repository all end here as
        // "host/owner/repo".
        if (s.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            s = s[..^4];

        return s.TrimEnd('/');
    }
}

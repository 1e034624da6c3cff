using QuaraLia.Core.Models;
using QuaraLia.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Services.Executor;

/// <summary>
/// Executor-side preamble filter.
///
/// Operates on the Manager-facing <see cref="ChatSessionViewModel.OpenAiPreambleSections"/>
/// record and produces its executor-tailored counterpart. Lives in its own file
/// so the ViewModel doesn't bloat.
///
/// DROPPED (2 fields)
/// - SecretVaultSection (real terminal passwords — Manager-only)
/// - ClaudeMdGlobal (internal standards — Manager-only)
///
/// REPLACED (2 fields)
/// - ProjectRegistrySection (filtered to executor's project root only)
/// - ProcessCharterSection (executor's own charter file, else null)
/// </summary>
internal static class ExecutorPreambleFilter
{
    /// <summary>
    /// Returns an executor-tailored preamble record. Drops Manager-only fields,
    /// filters <see cref="ChatSessionViewModel.OpenAiPreambleSections.ProjectRegistrySection"/>
    /// to the executor's project root, and replaces
    /// <see cref="ChatSessionViewModel.OpenAiPreambleSections.ProcessCharterSection"/>
    /// with the executor's own file (null when none exists).
    /// </summary>
    public static ChatSessionViewModel.OpenAiPreambleSections FilterForExecutor(
        ChatSessionViewModel.OpenAiPreambleSections managerSections,
        ExecutorToolScope scope,
        TrustProfile profile)
    {
        // The with-expression copies every other section unchanged from the manager record.
        var executorSections = managerSections with
        {
            // Drop Manager-only secret data — it does not flow into executor context.
            SecretVaultSection = null,

            // Filter project-registry to the executor's project root —
            // cross-project contamination would create false assumptions.
            ProjectRegistrySection = FilterProjectRegistry(
                managerSections.ProjectRegistrySection,
                scope.ProjectRoot),

            // Executor-side process charter — builder-side workflow rules.
            // Null when no executor file exists.
            ProcessCharterSection = LoadExecutorCharter(scope.ProjectRoot),

            // Internal standards do not belong in a generic executor prompt.
            ClaudeMdGlobal = null,
        };
        return executorSections;
    }

    /// <summary>
    /// Filters the project registry markdown to keep only the rows whose root
    /// path matches the executor's project. Null result when no match.
    ///
    /// <para>Pure C# substring matching — no LLM authorship of regex / parser
    /// logic. Detection is by path containment ("which rows reference THIS
    /// project?"), not by row-marker syntax which is fragile to LLM
    /// paraphrase.</para>
    ///
    /// <para>Match forms (case-insensitive, runtime resolution):</para>
    /// <list type="bullet">
    ///   <item><description>Absolute path followed by a closing backtick:
    ///   <c>{projectRoot}`</c></description></item>
    ///   <item><description>Forward-slash form (for <c>file://</c> URLs and
    ///   cross-platform tolerance):
    ///   <c>{projectRoot with "/" separators}`</c></description></item>
    ///   <item><description>Any sub-path containment:
    ///   <c>{projectRoot}\</c> + <c>{projectRoot}/</c></description></item>
    /// </list>
    /// </summary>
    internal static string? FilterProjectRegistry(string? registrySection, string projectRoot)
    {
        if (string.IsNullOrEmpty(registrySection))
            return null;

        // Extract the inner project-registry block.
        const string openTag  = "<project-registry>";
        const string closeTag = "</project-registry>";
        var openIdx  = registrySection.IndexOf(openTag,  StringComparison.OrdinalIgnoreCase);
        var closeIdx = registrySection.IndexOf(closeTag, StringComparison.OrdinalIgnoreCase);
        // A section missing either tag yields no registry at all, rather than being passed through
        // unfiltered.
        if (openIdx < 0 || closeIdx < 0)
            return null; // not a registry section

        var bodyStart = openIdx + openTag.Length;
        // Assumes the close tag comes after the open tag; only the body between them is filtered
        // and the tags are rebuilt around the kept lines.
        var body      = registrySection.Substring(bodyStart, closeIdx - bodyStart);
        var lines     = body.Split('\n');

        // Build matchers from projectRoot (normalized to absolute, no trailing
        // separator).
        var normalized = Path.GetFullPath(projectRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The backtick forms match the root itself written inside a code span, for example
        // `C:\Proj`.
        var backtickBackslashForm = $"{normalized}`";
        var backtickForwardForm   = $"{normalized.Replace('\\', '/')}`";
        // A trailing separator keeps a sibling such as C:\Proj2 from matching root C:\Proj; the
        // bare-root match needs the closing backtick.
        var prefixBackslashForm   = normalized + Path.DirectorySeparatorChar;
        // On Windows the backslash is replaced so paths written with forward slashes also match;
        // elsewhere the root already has "/" and the two forms coincide.
        var prefixForwardForm     = normalized.Replace('\\', '/') + "/";

        // Walk lines. A row-line (starts with "- ") is kept iff it contains
        // a matcher; subsequent indented detail lines are kept iff the most
        // recent row-line was kept (this preserves the row's metadata).
        var kept              = new List<string>();
        // Tracks whether detail lines belong to a kept row; false at the start, so indented lines
        // before any row are dropped.
        var lastRowMatched    = false;

        foreach (var line in lines)
        {
            var trimmed = line.TrimStart();
            // Row detection uses the trimmed line, so an indented "- " bullet is also treated as a
            // row and tested on its own.
            if (trimmed.StartsWith("- "))
            {
                // Row-line. Test for any root-matcher.
                var match =
                    line.Contains(backtickBackslashForm, StringComparison.OrdinalIgnoreCase) ||
                    line.Contains(backtickForwardForm,   StringComparison.OrdinalIgnoreCase) ||
                    line.Contains(prefixBackslashForm,   StringComparison.OrdinalIgnoreCase) ||
                    line.Contains(prefixForwardForm,     StringComparison.OrdinalIgnoreCase);
                lastRowMatched = match;
                if (match) kept.Add(line);
            }
            else if (lastRowMatched && line.StartsWith("  "))
            {
                // Indented detail line under a matched row — keep so the
                // row's metadata travels with it.
                kept.Add(line);
            }
            else
            {
                // Either:
                //   - blank line (between rows) → drop
                //   - indented line under a NON-matched row → drop
                //   - non-blank non-indented line (e.g., a top-level comment)
                //     after a matched row → break the sequence so the comment
                //     isn't silently appended to the previous row's block.
                lastRowMatched = false;
            }
        }

        if (kept.Count == 0) return null;
        // Lines keep any trailing '\r' from the split, since only '\n' separates lines.
        return $"{openTag}\n{string.Join("\n", kept)}\n{closeTag}";
    }

    /// <summary>
    /// Reads <c>{projectRoot}/memory/process/_charter-executor.md</c> if it
    /// exists, returns the trimmed content. Returns null when the file is
    /// missing, empty or unreadable — caller treats it as no section.
    /// </summary>
    internal static string? LoadExecutorCharter(string projectRoot)
    {
        try
        {
            // Path.Combine uses the platform separator, so the same relative location works on
            // Windows and Unix roots.
            var charterPath = Path.Combine(projectRoot, "memory", "process", "_charter-executor.md");
            if (!File.Exists(charterPath)) return null;
            var content = File.ReadAllText(charterPath);
            if (string.IsNullOrEmpty(content)) return null;

            // Defensive bound — 8 KB cap.
            const int maxLen = 8192;
            // Example: a 10,000-char file keeps 8,192 chars, or 8,191 if that cut would split a
            // surrogate pair, plus the truncation marker.
            if (content.Length > maxLen)
            {
                int cutLen = maxLen;
                if (char.IsHighSurrogate(content[cutLen - 1])) cutLen--;
                content = content.Substring(0, cutLen) + "\n[...truncated]";
            }

            // Content of only whitespace passes the empty check above and comes back as an empty
            // string, not null.
            return content.Trim();
        }
        catch
        {
            // Any I/O, permission or path error yields no charter instead of failing the whole
            // preamble build.
            return null; // Caller treats as no section
        }
    }
}

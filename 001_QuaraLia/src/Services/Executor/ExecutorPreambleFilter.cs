using System;
using System.IO;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Services.Executor;

/// <summary>
/// Trust-profile filter applied to the OpenAI preamble AFTER the Manager-shaped
/// preamble has been built. Restricts the project registry section to the
/// Executor's project root and substitutes the executor charter for the
/// process charter.
///
/// The redaction does NOT alter the on-disk registry; this filter only
/// affects what string is delivered to the model on this request.
/// </summary>
internal static class ExecutorPreambleFilter
{
    /// <summary>
    /// Drops the secret vault and global CLAUDE.md sections, narrows the registry to
    /// scope.ProjectRoot, and swaps in the executor charter, which may be null.
    /// </summary>
    public static ChatSessionViewModel.OpenAiPreambleSections FilterForExecutor(
        ChatSessionViewModel.OpenAiPreambleSections managerSections,
        ExecutorToolScope scope,
        TrustProfile profile)
    {
        var filtered = managerSections;

        // Redact the Secret Vault section.
        filtered.SecretVaultSection = null;

        // Redact the global CLAUDE.md section.
        filtered.ClaudeMdGlobal = null;

        // Filter registry to the executor's project root.
        filtered.ProjectRegistrySection = FilterProjectRegistry(managerSections.ProjectRegistrySection, scope.ProjectRoot);

        // Replace charter section: Executor charter, not Manager charter.
        filtered.ProcessCharterSection = LoadExecutorCharter(scope.ProjectRoot);

        return filtered;
    }

    /// <summary>
    /// Restrict the registry section to the entries belonging to
    /// <paramref name="projectRoot"/>, via
    /// <see cref="ExecutorRegistryFilter.FilterProjectRegistry"/>.
    /// </summary>
    internal static string? FilterProjectRegistry(string? registrySection, string projectRoot)
    {
        return ExecutorRegistryFilter.FilterProjectRegistry(registrySection, projectRoot);
    }

    /// <summary>
    /// Load the Executor-brain charter from <c>{projectRoot}/memory/process/_charter-executor.md</c>.
    /// Returns null if the file is absent, empty or unreadable — the caller falls back
    /// to no charter section rather than substituting the Manager charter.
    /// </summary>
    internal static string? LoadExecutorCharter(string projectRoot)
    {
        try
        {
            string path = System.IO.Path.Combine(projectRoot, "memory", "process", "_charter-executor.md");
            if (!System.IO.File.Exists(path)) return null;
            string text = System.IO.File.ReadAllText(path);
            if (string.IsNullOrEmpty(text)) return null;
            // Caps the charter at 8192 characters, stepping back one if that would split a
            // surrogate pair. A 10000-character file becomes its first 8192 characters plus the
            // marker.
            if (text.Length > 8192)
            {
                int n = 8192;
                if (char.IsHighSurrogate(text[n - 1])) n--;
                text = text[..n] + "\n[...truncated]";
            }
            // Trimming runs after the cap, so a whitespace-only file returns an empty string
            // rather than null.
            return text.Trim();
        }
        catch { return null; }
    }
}

using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Owns the lifecycle of QuaraLia's always-on "Documents" project.
///
/// Documents is a real folder — the default <see cref="PathHelper.DefaultDocumentsProjectPath"/>, or an override
/// via <see cref="AppSettings.DocumentsProjectPath"/> — that is classified <see cref="ProjectType.Documents"/> and
/// auto-onboarded. This service owns provisioning and ensures the persistent <see cref="ProjectRecord"/> exists.
/// </summary>
public class DocumentsProjectService
{
    private readonly AppSettings _settings;
    private readonly ProjectRegistryService _registry;

    public DocumentsProjectService(AppSettings settings, ProjectRegistryService registry)
    {
        _settings = settings;
        _registry = registry;
    }

    /// <summary>
    /// The resolved Documents root: <see cref="AppSettings.DocumentsProjectPath"/> when set, otherwise
    /// <see cref="PathHelper.DefaultDocumentsProjectPath"/>.
    /// </summary>
    public string EffectivePath
        => !string.IsNullOrWhiteSpace(_settings.DocumentsProjectPath)
            ? _settings.DocumentsProjectPath!
            : PathHelper.DefaultDocumentsProjectPath;

    /// <summary>
    /// True when <paramref name="path"/> refers to the (possibly overridden) Documents project — by having been
    /// classified <see cref="ProjectType.Documents"/>, or by equalling the current <see cref="EffectivePath"/>.
    /// </summary>
    public bool IsDocumentsProject(string path)
    {
        // An empty path returns false before the registry is queried.
        if (string.IsNullOrEmpty(path)) return false;
        // The recorded type is checked first, so a folder classified Documents under an earlier
        // override still counts after the override setting changes. The path comparison covers the
        // current root even before it has been registered.
        if (_registry.GetProject(path)?.Type == ProjectType.Documents) return true;
        return PathHelper.PathEqualsSafe(path, EffectivePath);
    }

    /// <summary>
    /// Idempotently provisions the Documents project at <see cref="EffectivePath"/> (resolved at call time).
    /// Seeds the folder with <c>CONTEXT.md</c> and <c>README.md</c>, ensures the persistent
    /// <see cref="ProjectRecord"/> exists, and stamps it <see cref="ProjectType.Documents"/> +
    /// <see cref="OnboardingStatus.Skipped"/>.
    ///
    /// <para>A provisioning failure is logged and swallowed so an unwritable folder cannot break boot.</para>
    /// </summary>
    public async Task<string> EnsureProvisionedAsync(GitService? git)
    {
        // The path is read once, so the seeded folder, the registry calls and the returned value
        // all use the same root even if the setting changes during the await.
        var path = EffectivePath;
        try
        {
            Directory.CreateDirectory(path);
            // Don't clobber user edits — only seed files that are missing.
            SeedFileIfAbsent(Path.Combine(path, "CONTEXT.md"), GetContextTemplate());
            SeedFileIfAbsent(Path.Combine(path, "README.md"), GetReadmeTemplate());

            // These three calls run on every provisioning, so an existing record is stamped
            // Documents and Skipped again each time.
            await _registry.RegisterProjectAsync(path, git);
            _registry.UpdateProjectType(path, ProjectType.Documents);
            _registry.UpdateOnboardingStatus(path, OnboardingStatus.Skipped);
        }
        catch (Exception ex)
        {
            // Registry failures land here too. The path is still returned, so callers get a root
            // even when the folder or its record could not be set up.
            CoreDiagnostics.Log("DOCUMENTS", $"Provisioning failed for '{path}': {ex.GetType().Name}: {ex.Message}");
        }

        return path;
    }

    /// <summary>Writes <paramref name="content"/> to <paramref name="filePath"/> only when it does not already exist.</summary>
    private static void SeedFileIfAbsent(string filePath, string content)
    {
        // Only I/O, security and access errors are caught here, so one missing seed does not stop
        // the other. Any other exception reaches the caller's catch and skips registration.
        try
        {
            if (!File.Exists(filePath))
                File.WriteAllText(filePath, content);
        }
        catch (Exception ex) when (ex is IOException or System.Security.SecurityException or UnauthorizedAccessException)
        {
            CoreDiagnostics.Log("DOCUMENTS", $"Could not seed '{filePath}': {ex.GetType().Name}");
        }
    }

    /// <summary>The Documents <c>CONTEXT.md</c> seed: explains the folder's role and lightweight conventions.</summary>
    public static string GetContextTemplate() => """
        # Context

        This is the shared **Documents** project — a home for document-style work (notes, drafts,
        research, plans) rather than source code.

        Use this space when a task is about writing or organizing documents instead of building software.
        Files you create here live alongside this CONTEXT.md so they are easy to find and reuse later.

        ## Conventions

        - Keep documents in Markdown where practical.
        - Group related material into subfolders.
        - This file is safe to edit — it will never be overwritten by QuaraLia.
        """;

    /// <summary>The Documents <c>README.md</c> seed.</summary>
    public static string GetReadmeTemplate() => """
        # QuaraLia Documents

        This folder is the shared Documents project created by QuaraLia. It is a regular folder you can
        open, sync, and back up like any other — there is nothing special about it on disk.

        Put document-oriented tasks and their outputs here. See `CONTEXT.md` for conventions.
        """;
}

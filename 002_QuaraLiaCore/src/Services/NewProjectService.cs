using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// On success Path is set and Error is null. On failure it is the reverse.
/// </summary>
public readonly record struct NewProjectResult(bool Success, string? Path, string? Error)
{
    public static NewProjectResult Ok(string path) => new(true, path, null);
    public static NewProjectResult Failure(string error) => new(false, null, error);
}

/// <summary>
/// Only ever touches a project folder that did not exist before — the exact opposite
/// of <see cref="ProjectInitializationService"/>, which exists for adopting folders
/// that already have real content.
/// </summary>
public class NewProjectService
{
    private const string LogCategory = "NEWPROJECT";

    private readonly ProjectRegistryService _registry;

    public NewProjectService(ProjectRegistryService registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// Failure is a normal outcome here (a user-triggered call that can
    /// legitimately fail), so it is a result rather than an exception, following
    /// the same recommendation the throw-contract audit made about
    /// <see cref="ProjectInitializationService"/>. A git-init failure still leaves
    /// the folder on disk — the folder stands either way, and the caller can
    /// retry just the git step from there without rebuilding.
    /// </summary>
    public async Task<NewProjectResult> CreateProjectAsync(
        string name, string root, bool initGit, bool seedClaudeMd, GitService git)
    {
        // Validation accepts a missing or empty target folder, so an existing empty folder is
        // reused rather than rejected.
        var verdict = ValidateName(name, root);
        if (!verdict.IsValid)
        {
            CoreDiagnostics.Log(LogCategory, $"Rejected name '{name}': {verdict.Message}");
            return NewProjectResult.Failure(verdict.Message!);
        }

        var target = Path.Combine(root, name);
        try
        {
            // The root is created as well, so a missing parent does not fail the call. Both calls
            // do nothing when the folder already exists.
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(target);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, $"Failed to create folder '{target}': {ex.GetType().Name}: {ex.Message}");
            return NewProjectResult.Failure("Could not create the project folder: " + ex.Message);
        }

        // Every later step fails the whole call but leaves what earlier steps created on disk.
        // There is no cleanup.
        if (initGit)
        {
            try
            {
                var (gitSuccess, gitOutput) = await git.InitRepositoryAsync(target);
                if (!gitSuccess)
                {
                    CoreDiagnostics.Log(LogCategory, $"git init failed in '{target}': {gitOutput}");
                    return NewProjectResult.Failure("git init failed: " + gitOutput);
                }
            }
            catch (Exception ex)
            {
                // GitExecutor.RunAsync throws rather than returning (False, msg)
                // on some failures — the throw-contract audit's decision, out of scope to change here:
                // it rethrows OperationCanceledException and raises TimeoutException
                // without returning normally. The folder still stands and can be
                // retried directly, so degrade the same way as the non-throwing
                // failure path above instead of letting this escape to the caller.
                CoreDiagnostics.Log(LogCategory, $"git init threw in '{target}': {ex.GetType().Name}: {ex.Message}");
                return NewProjectResult.Failure("git init failed: " + ex.Message);
            }
        }

        // An existing CLAUDE.md is left untouched and counts as success. The file is written after
        // git init and is not committed.
        if (seedClaudeMd
            && !SeedFileIfAbsent(Path.Combine(target, "CLAUDE.md"), GetClaudeMdTemplate(name)))
        {
            return NewProjectResult.Failure("Could not write CLAUDE.md into the new project folder.");
        }

        try
        {
            // Registration runs last, so only a folder that got through git init and seeding is
            // registered. Onboarding is marked Skipped for the new folder.
            await _registry.RegisterProjectAsync(target, git);
            _registry.UpdateOnboardingStatus(target, OnboardingStatus.Skipped);
        }
        catch (Exception ex)
        {
            // The folder exists by now but registration failed (e.g. the registry
            // file could not be opened for write) — degrade gracefully like the
            // git/seed failure paths above rather than letting this escape to the
            // caller, which only catches around the whole call.
            CoreDiagnostics.Log(LogCategory, $"Registration failed for '{target}': {ex.GetType().Name}: {ex.Message}");
            return NewProjectResult.Failure("The folder was created but could not be registered: " + ex.Message);
        }

        return NewProjectResult.Ok(target);
    }

    /// <summary>
    /// True both when the file is written and when it already exists. Only IO, access and security
    /// errors turn into false; other exceptions propagate.
    /// </summary>
    private static bool SeedFileIfAbsent(string filePath, string content)
    {
        try
        {
            if (!File.Exists(filePath))
                File.WriteAllText(filePath, content);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            CoreDiagnostics.Log(LogCategory, $"Could not seed '{filePath}': {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The name goes into the heading unescaped. Lines end in "\n" on every platform.
    /// </summary>
    public static string GetClaudeMdTemplate(string name) =>
        $"# {name}\n\n" +
        "This is a fresh project created with QuaraLia. Its tech stack, structure, and coding\n" +
        "conventions are not established yet — decide them as the project takes shape.\n\n" +
        "## Conventions\n\n" +
        "_None established yet._ Capture decisions here as you make them so future sessions have\n" +
        "the context they need. This file is safe to edit — QuaraLia will never overwrite it.";

    /// <summary>Syntax-only; composable with any base path and leaves no side
    /// effect behind. Every rule below deliberately errs toward rejection —
    /// this is a new-project flow with no need for a permissive edge case, and
    /// no session-naming consumer to stay compatible with.</summary>
    public static NameValidationResult ValidateNameSyntax(string name)
    {
        // Rules run in order and the first failure's message is returned. Rejecting a blank name
        // first also keeps name[^1] below in range.
        if (string.IsNullOrWhiteSpace(name))
            return NameValidationResult.Invalid("Enter a project name.");
        // Windows drops a trailing space or dot from folder names, so the folder would not match
        // the typed name.
        if (name[^1] is ' ' or '.')
            return NameValidationResult.Invalid("The name cannot end with a space or a dot.");
        // Both separators are rejected on every platform, so the name can never reach into a
        // subfolder or another root.
        if (name.Contains('/') || name.Contains('\\'))
            return NameValidationResult.Invalid("The name cannot contain slashes — enter just the folder name.");
        if (FileNameRules.ContainsInvalidChar(name))
            return NameValidationResult.Invalid("The name contains characters that are not allowed in a folder name.");
        // Reserved device names are rejected on every platform, not only on Windows.
        if (FileNameRules.IsReservedDeviceName(name))
            return NameValidationResult.Invalid($"\"{name}\" is a reserved name on Windows.");
        return NameValidationResult.Valid();
    }

    /// <summary>Syntax checks plus a read-only probe of the target.
    /// Rejects an existing non-empty folder; allows a missing path and an empty
    /// existing folder (CreateProjectAsync's Directory.CreateDirectory no-ops on
    /// the latter).</summary>
    public static NameValidationResult ValidateName(string name, string root)
    {
        var syntax = ValidateNameSyntax(name);
        if (!syntax.IsValid)
            return syntax;

        try
        {
            var target = Path.Combine(root, name);
            // Any() stops at the first entry, so a large folder is never fully listed.
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
                return NameValidationResult.Invalid("A folder with this name already exists and is not empty.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A target that cannot be inspected is treated as invalid rather than assumed empty.
            return NameValidationResult.Invalid("The target location could not be inspected.");
        }

        return NameValidationResult.Valid();
    }
}

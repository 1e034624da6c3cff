using System.IO;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Services;
using QuaraLia.Models;

namespace QuaraLia.Services;

/// <summary>
/// Manages deploy script definitions: loads/saves from tasks.json,
/// provides default scripts, and handles merge-on-save for concurrent edits.
///
/// Takes paths as constructor params so it can be used without the UI.
/// </summary>
public class DeployScriptService
{
    /// <summary>
    /// Number of days since the last run within which a script counts as recent.
    /// </summary>
    public const int RecencyWindowDays = 30;

    /// <summary>
    /// Folder holding tasks.json; LoadRawJson and SaveRawJson create it before touching the file.
    /// </summary>
    private readonly string _deployScriptsDir;
    private readonly string _deployScriptsPath;

    /// <summary>
    /// True when the last LoadDeployScripts call could not read or parse tasks.json.
    /// </summary>
    private bool _lastLoadFailed;

    /// <summary>
    /// Creates a service that manages deploy scripts.
    /// </summary>
    /// <param name="tasksDirOverride">
    /// Override the directory for tasks.json (for testing).
    /// If null, uses %APPDATA%/QuaraLia/.
    /// </param>
    public DeployScriptService(string? tasksDirOverride = null)
    {
        // A null override falls back to the per-user roaming AppData folder.
        _deployScriptsDir = tasksDirOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaraLia");
        _deployScriptsPath = Path.Combine(_deployScriptsDir, "tasks.json");
    }

    /// <summary>
    /// True when the script has never been stamped or ran within the recency window.
    /// </summary>
    public static bool IsRecent(DateTime? lastRunUtc, DateTime nowUtc)
    {
        // The boundary is inclusive: a run exactly 30.0 days ago is recent, one 30.5 days ago is
        // not. A timestamp later than nowUtc gives a negative span and also counts as recent.
        if (lastRunUtc.HasValue)
            return (nowUtc - lastRunUtc.Value).TotalDays <= RecencyWindowDays;
        // An unstamped script counts as recent, so it is never aged out before its first stamp.
        return true;
    }

    /// <summary>
    /// Load deploy scripts from tasks.json. Creates default if file doesn't exist.
    /// Scripts without a LastRunUtc are stamped with the current time and persisted.
    /// </summary>
    public List<DeployScriptDefinition> LoadDeployScripts()
    {
        // On first use the defaults are written out before returning, so later loads read them
        // from disk.
        _lastLoadFailed = false;
        if (!File.Exists(_deployScriptsPath))
        {
            var defaults = GetDefaultDeployScripts();
            SaveDeployScripts(defaults);
            return defaults;
        }

        List<DeployScriptDefinition> scripts;
        try
        {
            var json = File.ReadAllText(_deployScriptsPath);
            scripts = JsonSerializer.Deserialize<List<DeployScriptDefinition>>(json, JsonDefaults.Options)
                          ?? new();
        }
        catch
        {
            // Unreadable or malformed JSON yields an empty list and leaves the file as it is.
            _lastLoadFailed = true;
            return new();
        }

        var changed = false;
        // All backfilled scripts share one timestamp, so they age out of the recency window
        // together.
        var now = DateTime.UtcNow;
        foreach (var script in scripts)
        {
            if (!script.LastRunUtc.HasValue)
            {
                script.LastRunUtc = now;
                changed = true;
            }
        }

        if (changed)
        {
            try
            {
                // If this write fails, the stamps still reach the caller in memory, and the next
                // load backfills again with a later time.
                SaveDeployScripts(scripts);
            }
            catch
            {
                // best-effort backfill
            }
        }

        return scripts;
    }

    /// <summary>
    /// Replace the entire script list and persist to disk.
    /// </summary>
    public void SaveDeployScripts(List<DeployScriptDefinition> scripts)
    {
        var json = JsonSerializer.Serialize(scripts, JsonDefaults.Options);
        // Replaces the whole file with this list; no merge with the file's current contents
        // happens here.
        FileHelper.AtomicWrite(_deployScriptsPath, json);
    }

    /// <summary>
    /// Stamp LastRunUtc = now for the script matching name+project and persist.
    /// Reloads from disk before writing to avoid clobbering concurrent edits.
    /// Silent no-op if the script isn't found.
    /// </summary>
    public void MarkScriptRun(string name, string project)
    {
        try
        {
            var scripts = LoadDeployScripts();
            // Match key is "name|project", compared case-insensitively. A null Project
            // concatenates as empty, giving "Build|". Only the first match is stamped.
            var key = name + "|" + project;
            var script = scripts.FirstOrDefault(s =>
                string.Equals(s.Name + "|" + s.Project, key, StringComparison.OrdinalIgnoreCase));
            if (script == null) return;
            script.LastRunUtc = DateTime.UtcNow;
            SaveDeployScripts(scripts);
        }
        catch
        {
            // ignore — stamp is best-effort.
        }
    }

    /// <summary>
    /// Determines whether running this script requires a confirmation modal showing the
    /// resolved command first. True for any AI-generated script that hasn't been marked
    /// Verified by the user yet. Manually-added scripts (AiGenerated == false) always return false.
    /// </summary>
    public static bool RequiresPreview(DeployScriptDefinition script)
        => script != null && script.AiGenerated && !script.Verified;

    /// <summary>
    /// Mark the script matching name+project as Verified. Reloads from disk first so a
    /// concurrent edit isn't clobbered. Silent no-op if the script isn't found.
    /// </summary>
    public void SetVerified(string name, string project)
    {
        // Unlike MarkScriptRun, load or save exceptions reach the caller here.
        var scripts = LoadDeployScripts();
        var key = name + "|" + project;
        var script = scripts.FirstOrDefault(s =>
            string.Equals(s.Name + "|" + s.Project, key, StringComparison.OrdinalIgnoreCase));
        if (script == null) return;
        script.Verified = true;
        SaveDeployScripts(scripts);
    }

    /// <summary>
    /// Remove the script matching name+project and persist. Returns true if a row was removed.
    /// </summary>
    public bool RemoveScript(string name, string project)
    {
        var scripts = LoadDeployScripts();
        var key = name + "|" + project;
        // RemoveAll drops every case-insensitive match, so duplicate rows all go in one call.
        var removed = scripts.RemoveAll(s =>
            string.Equals(s.Name + "|" + s.Project, key, StringComparison.OrdinalIgnoreCase));
        // Nothing matched, so the file is not rewritten.
        if (removed == 0) return false;
        SaveDeployScripts(scripts);
        return true;
    }

    /// <summary>
    /// Absolute project folder to anchor path-arg safety checks against.
    ///
    /// Prefers the known-projects registry entry matching <see cref="DeployScriptDefinition.Project"/>.
    /// Falls back to the script's own <see cref="DeployScriptDefinition.WorkingDirectory"/> when the name
    /// isn't registered, and to null when the script carries no WorkingDirectory.
    /// </summary>
    public static string? ResolveOwnerProjectPath(
        DeployScriptDefinition script,
        IReadOnlyList<KnownProject> knownProjects)
    {
        if (script == null) return null;
        // A null registry behaves like an empty one.
        knownProjects ??= Array.Empty<KnownProject>();

        if (!string.IsNullOrWhiteSpace(script.Project))
        {
            // The first registry entry whose name matches wins. A matching entry with a blank Path
            // falls through to WorkingDirectory.
            var path = knownProjects.FirstOrDefault(p =>
                p != null && string.Equals(p.Name, script.Project, StringComparison.OrdinalIgnoreCase))?.Path;
            if (!string.IsNullOrWhiteSpace(path)) return path;
        }

        if (string.IsNullOrWhiteSpace(script.WorkingDirectory)) return null;
        return script.WorkingDirectory;
    }

    /// <summary>
    /// Classify one AI-generated script as safe or as a retro-scan candidate.
    /// Uses <see cref="DeployScriptSafetyAnalyzer"/>. Pure function; no I/O, no side effects.
    /// </summary>
    public static RetroScanResult ClassifyRetro(
        DeployScriptDefinition script,
        IReadOnlyList<KnownProject> knownProjects)
    {
        // Manually added scripts are never flagged, whatever their command.
        if (script == null || !script.AiGenerated)
            return new RetroScanResult(false, Array.Empty<string>());

        knownProjects ??= Array.Empty<KnownProject>();
        var ownerProject = ResolveOwnerProjectPath(script, knownProjects);
        // The analyzer is skipped entirely when there is no owner path to check against.
        if (string.IsNullOrWhiteSpace(ownerProject))
        {
            // Unresolvable owner project = effectively unsafe. Flag it so the user sees why.
            return new RetroScanResult(
                true,
                new[] { "owner project could not be resolved — cannot verify this AI-generated script stays inside a project" });
        }

        var result = DeployScriptSafetyAnalyzer.Analyze(
            script.Command,
            script.WorkingDirectory,
            ownerProject,
            knownProjects);

        return result.IsSafe
            ? new RetroScanResult(false, Array.Empty<string>())
            : new RetroScanResult(true, result.Reasons);
    }

    /// <summary>
    /// Merge scripts discovered by scan into the existing list, skipping
    /// any that already exist (matched by Name+Project). Returns count of new scripts added.
    /// </summary>
    public int MergeDeployScripts(List<DeployScriptDefinition> newScripts)
    {
        var existing = LoadDeployScripts();
        if (_lastLoadFailed)
            throw new InvalidDataException("tasks.json could not be read or parsed; it was left unchanged.");
        // Keys match case-insensitively, so "Build|Api" and "build|api" count as the same script.
        var existingKeys = new HashSet<string>(
            existing.Select(t => t.Name + "|" + t.Project),
            StringComparer.OrdinalIgnoreCase);

        int added = 0;
        foreach (var script in newScripts)
        {
            // Scripts with no name are dropped and not counted.
            if (string.IsNullOrEmpty(script.Name)) continue;
            var key = script.Name + "|" + script.Project;
            if (!existingKeys.Contains(key))
            {
                existing.Add(script);
                // Adding the key here also drops later duplicates within newScripts; the first one
                // wins. Existing entries are never overwritten.
                existingKeys.Add(key);
                added++;
            }
        }

        // No write when nothing was added.
        if (added > 0)
            SaveDeployScripts(existing);

        return added;
    }

    /// <summary>
    /// Merge onboarding-prepass scripts into the existing list, but
    /// stamp each returned script's WorkingDirectory with the owner project path and Project with the owner project name
    /// before the merge. No other fields are touched.
    /// </summary>
    public int MergeOnboardingScripts(
        string ownerProjectPath,
        string ownerProjectName,
        List<DeployScriptDefinition> scripts)
    {
        // This changes the caller's objects, including ones MergeDeployScripts then skips as
        // duplicates.
        foreach (var script in scripts)
        {
            script.Project = ownerProjectName;
            script.WorkingDirectory = ownerProjectPath;
        }
        return MergeDeployScripts(scripts);
    }

    /// <summary>
    /// Get deploy scripts matching a working directory.
    /// Matches by Project field (folder name) or WorkingDirectory prefix.
    /// </summary>
    public List<DeployScriptDefinition> GetDeployScriptsForProject(string workingDirectory)
    {
        if (string.IsNullOrEmpty(workingDirectory)) return new();

        var normalized = PathHelper.NormalizePath(workingDirectory);
        // The project name is the last folder segment, e.g. "api" for C:\src\api.
        var projectName = Path.GetFileName(normalized)!;
        var scripts = LoadDeployScripts();

        return scripts.Where(t =>
        {
            // A Project match alone is enough, even when the script's WorkingDirectory points
            // somewhere else.
            if (!string.IsNullOrEmpty(t.Project) &&
                string.Equals(t.Project, projectName, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrEmpty(t.WorkingDirectory))
            {
                if (PathHelper.PathEqualsSafe(t.WorkingDirectory, normalized) ||
                    PathHelper.IsSubPathOfSafe(normalized, t.WorkingDirectory))
                    return true;
            }
            return false;
        }).ToList();
    }

    /// <summary>
    /// Returns the last-write timestamp of tasks.json (UTC), or DateTime.MinValue if the file doesn't exist.
    /// </summary>
    public DateTime GetScriptsLastWriteTimeUtc()
    {
        // MinValue stands in for "no file", so it compares older than any real write time.
        return File.Exists(_deployScriptsPath) ? File.GetLastWriteTimeUtc(_deployScriptsPath) : DateTime.MinValue;
    }

    /// <summary>
    /// Load raw JSON text of tasks.json. Creates default if file doesn't exist.
    /// </summary>
    public string LoadRawJson()
    {
        Directory.CreateDirectory(_deployScriptsDir);
        if (!File.Exists(_deployScriptsPath))
            SaveDeployScripts(GetDefaultDeployScripts());
        // Text is returned as stored, with no parsing and no LastRunUtc backfill.
        return File.ReadAllText(_deployScriptsPath);
    }

    /// <summary>
    /// Save raw JSON text directly to tasks.json. Caller is responsible for validation.
    /// </summary>
    public void SaveRawJson(string json)
    {
        Directory.CreateDirectory(_deployScriptsDir);
        // No parsing happens here; if the text is not a valid script list, LoadDeployScripts later
        // returns an empty list.
        FileHelper.AtomicWrite(_deployScriptsPath, json);
    }

    /// <summary>
    /// Default sample scripts for first-time use. Returns a single
    /// minimal echo demo — users should replace with their own scripts.
    /// </summary>
    private static List<DeployScriptDefinition> GetDefaultDeployScripts()
    {
        return new List<DeployScriptDefinition>
        {
            new DeployScriptDefinition
            {
                // Has no Project and no WorkingDirectory, so GetDeployScriptsForProject never
                // returns it and its key is "Hello Script|".
                Name = "Hello Script",
                Command = "echo Scripts are working! You can add your own scripts such as " +
                    "deploy commands, build scripts, or git workflows. Go to " +
                    "Deploy Scripts > Edit Scripts... or ask Claude to add a script for you.",
                ConfirmBeforeRun = false
            }
        };
    }
}

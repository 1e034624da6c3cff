using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The registry of the user's projects (projects.json): what each folder is, when it was last
/// opened, its onboarding and home-machine state, and the folders never to register again
/// (the auto-register blacklist). Saved on every change; reloaded when another process wrote it.
/// </summary>
public class ProjectRegistryService
{
    private sealed class RegistryDocument
    {
        public List<ProjectInfo> Projects { get; set; } = new();
        public List<string> AutoRegisterBlacklist { get; set; } = new();
    }

    private readonly Lock _lock = new();
    private readonly string _path;
    private RegistryDocument _doc = new();
    private DateTime _loadedWriteTime;

    public ProjectRegistryService(string? pathOverride = null)
    {
        _path = pathOverride ?? Path.Combine(AppPaths.StateRoot, "QuaraLia", "projects.json");
        Load();
    }

    private void Load()
    {
        lock (_lock)
        {
            _doc = File.Exists(_path)
                ? JsonSerializer.Deserialize<RegistryDocument>(File.ReadAllText(_path), JsonDefaults.ReadOptions) ?? new RegistryDocument()
                : new RegistryDocument();
            _loadedWriteTime = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
        }
    }

    private void SaveLocked()
    {
        FileHelper.AtomicWrite(_path, JsonSerializer.Serialize(_doc, JsonDefaults.Options));
        _loadedWriteTime = File.GetLastWriteTimeUtc(_path);
    }

    /// <summary>Reloads the registry when the file changed on disk since it was last read or written.</summary>
    public void ReloadIfChanged()
    {
        var stamp = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
        if (stamp != _loadedWriteTime) Load();
    }

    private ProjectInfo? FindLocked(string path) =>
        _doc.Projects.FirstOrDefault(p => PathHelper.PathEqualsSafe(p.Path, path));

    /// <summary>A snapshot of every registered project, most recently opened first.</summary>
    public IReadOnlyList<ProjectInfo> Projects
    {
        get { lock (_lock) return _doc.Projects.OrderByDescending(p => p.LastOpened).ToList(); }
    }

    public ProjectInfo? GetProject(string path)
    {
        lock (_lock) return FindLocked(path);
    }

    public IReadOnlyList<ProjectInfo> GetMostRecentProjects(int count) => Projects.Take(count).ToList();

    /// <summary>
    /// The quick list: the current project first (when registered), then the most recently opened
    /// ones, leaving out blacklisted folders, up to <paramref name="count"/>.
    /// </summary>
    public List<ProjectInfo> GetFilteredProjects(int count, string? currentWorkingDirectory)
    {
        var blacklist = GetAutoRegisterBlacklist();
        var all = Projects.Where(p => !blacklist.Any(b => PathHelper.PathEqualsSafe(b, p.Path))).ToList();
        var current = currentWorkingDirectory == null ? null : all.FirstOrDefault(p => PathHelper.PathEqualsSafe(p.Path, currentWorkingDirectory));
        var list = new List<ProjectInfo>();
        if (current != null) list.Add(current);
        list.AddRange(all.Where(p => !ReferenceEquals(p, current)));
        return list.Take(count).ToList();
    }

    /// <summary>Projects whose name, path, description, stack or notes contain every word of the query.</summary>
    public List<ProjectInfo> SearchProjects(string query)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return Projects.Where(p =>
        {
            var text = string.Join(' ', p.Name, p.Path, p.Description, p.TechStack, p.Notes);
            return words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
        }).ToList();
    }

    /// <summary>
    /// Registers a folder (or marks an already registered one as just opened), filling the git
    /// remote from the repository.
    /// </summary>
    public async Task<ProjectInfo> RegisterProjectAsync(string path, GitService git)
    {
        string? remote = null;
        try { remote = (await git.RunGitAsync("remote get-url origin", path))?.Trim(); }
        catch (Exception ex) { CoreDiagnostics.Log("PROJECTS", $"remote lookup failed in '{path}': {ex.Message}"); }
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var project = FindLocked(path);
            if (project == null)
            {
                project = new ProjectInfo
                {
                    Path = path.NormalizePath(),
                    Name = Path.GetFileName(path.NormalizePath()),
                    RegisteredAt = now,
                };
                _doc.Projects.Add(project);
            }
            project.LastOpened = now;
            if (!string.IsNullOrEmpty(remote)) project.GitRemoteUrl = remote;
            _doc.AutoRegisterBlacklist.RemoveAll(b => PathHelper.PathEqualsSafe(b, path));
            SaveLocked();
            return project;
        }
    }

    private bool UpdateLocked(string path, Action<ProjectInfo> edit)
    {
        var project = FindLocked(path);
        if (project == null) return false;
        edit(project);
        SaveLocked();
        return true;
    }

    public bool UpdateOnboardingStatus(string path, OnboardingStatus status)
    {
        lock (_lock) return UpdateLocked(path, p =>
        {
            p.OnboardingStatus = status;
            if (status is OnboardingStatus.Completed or OnboardingStatus.Skipped) p.OnboardingCompletedAt ??= DateTime.UtcNow;
        });
    }

    public bool UpdateProjectType(string path, ProjectType type)
    {
        lock (_lock) return UpdateLocked(path, p => p.Type = type);
    }

    public bool RemoveProject(string path)
    {
        lock (_lock)
        {
            var removed = _doc.Projects.RemoveAll(p => PathHelper.PathEqualsSafe(p.Path, path)) > 0;
            if (removed) SaveLocked();
            return removed;
        }
    }

    public void AddToAutoRegisterBlacklist(string path)
    {
        lock (_lock)
        {
            if (_doc.AutoRegisterBlacklist.Any(b => PathHelper.PathEqualsSafe(b, path))) return;
            _doc.AutoRegisterBlacklist.Add(path.NormalizePath());
            SaveLocked();
        }
    }

    public IReadOnlyList<string> GetAutoRegisterBlacklist()
    {
        lock (_lock) return _doc.AutoRegisterBlacklist.ToList();
    }

    /// <summary>
    /// Binds the project to a home machine. Another machine's binding is replaced only with
    /// <paramref name="force"/>; an unregistered project is refused.
    /// </summary>
    public SetHomeResult SetHome(string projectPath, string machineId, string machineName, bool force)
    {
        lock (_lock)
        {
            var p = FindLocked(projectPath);
            if (p == null) return SetHomeResult.RefusedUnknown;
            if (string.Equals(p.HomeMachineId, machineId, StringComparison.Ordinal))
                return new SetHomeResult(SetHomeOutcome.Unchanged, false, p.HomeMachineId, p.HomeMachineName, p.HomeAssignedAtUtc);
            if (!string.IsNullOrEmpty(p.HomeMachineId) && !force)
                return new SetHomeResult(SetHomeOutcome.RefusedConflict, false, p.HomeMachineId, p.HomeMachineName, p.HomeAssignedAtUtc);
            p.HomeMachineId = machineId;
            p.HomeMachineName = machineName;
            p.HomeAssignedAtUtc = DateTime.UtcNow;
            SaveLocked();
            return new SetHomeResult(SetHomeOutcome.Ok, true, p.HomeMachineId, p.HomeMachineName, p.HomeAssignedAtUtc);
        }
    }

    /// <summary>
    /// The registry as the chat preamble lists it: one <c>- </c> line per project with its
    /// backticked path, the current project first, with its description and stack indented below.
    /// Null when nothing is registered.
    /// </summary>
    public string? BuildLazyRegistrySummary(string? workingDirectory)
    {
        var projects = GetFilteredProjects(int.MaxValue, workingDirectory)
            .Where(p => !p.Path.IsScratchPath()).ToList();
        if (projects.Count == 0) return null;
        var sb = new StringBuilder();
        foreach (var p in projects)
        {
            sb.Append("- ").Append(p.Name).Append(": `").Append(p.Path).Append('`');
            if (workingDirectory != null && PathHelper.PathEqualsSafe(p.Path, workingDirectory)) sb.Append(" (current)");
            sb.AppendLine();
            if (!string.IsNullOrWhiteSpace(p.Description)) sb.Append("  ").AppendLine(p.Description.Trim());
            if (!string.IsNullOrWhiteSpace(p.TechStack)) sb.Append("  Stack: ").AppendLine(p.TechStack.Trim());
        }
        return sb.ToString().TrimEnd();
    }
}

namespace QuaraLia.Core.Models;

/// <summary>
/// A 'Workspace' is a named set of local git-repo paths the user works on as one task. It holds any number of
/// repos as a flat path list; PrimaryProjectPath names the one repo that single-repo actions resolve to.
/// </summary>
public class Workspace
{
    /// <summary>
    /// Id is a 32-character hex string without hyphens ("N" format), so it can be used as a key
    /// without escaping.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    private List<WorkspaceProject> _projects = new();

    // The list is never null (the setter coerces a null).
    public List<WorkspaceProject> Projects
    {
        get => _projects;
        set => _projects = value ?? new();
    }

    /// <summary>
    /// Nothing here checks this against Projects. It may be null, or may name a path that is not in
    /// the list.
    /// </summary>
    public string? PrimaryProjectPath { get; set; }
    /// <summary>
    /// Both timestamps are UTC. Convert them before showing local times.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastOpenedAt { get; set; } = DateTime.UtcNow;

    /// <summary>A deep copy whose Projects list is independent of the source, so the copy shares no mutable
    /// state with the original instance.</summary>
    public Workspace Clone() => new()
    {
        Id = Id,
        Name = Name,
        PrimaryProjectPath = PrimaryProjectPath,
        CreatedAt = CreatedAt,
        LastOpenedAt = LastOpenedAt,
        Projects = Projects.Select(p => new WorkspaceProject { Path = p.Path, Role = p.Role }).ToList()
    };
}

/// <summary>One repo path entry inside a <see cref="Workspace"/>'s flat <c>Projects[]</c> list.</summary>
public class WorkspaceProject
{
    public string Path { get; set; } = "";
    public string? Role { get; set; }
}

/*
 * Models a named workspace holding project paths with optional roles, its creation and last-opened
 * times and an optional primary project path.
 */
namespace QuaraLia.Core.Models;

public class Workspace
{
	public string Id { get; set; } = Guid.NewGuid().ToString("N");
	public string Name { get; set; } = "";
	public List<WorkspaceProject> Projects { get; set; } = [];
	public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
	public DateTime LastOpenedAt { get; set; } = DateTime.UtcNow;
	public string? PrimaryProjectPath { get; set; }

	/// <summary>
	/// Builds new WorkspaceProject objects, so edits to the copy's projects do not reach the
	/// original; a null Projects list or a null entry makes this throw.
	/// </summary>
	public Workspace Clone() => new()
	{
		Id = Id,
		Name = Name,
		CreatedAt = CreatedAt,
		LastOpenedAt = LastOpenedAt,
		PrimaryProjectPath = PrimaryProjectPath,
		Projects = Projects.Select(p => new WorkspaceProject { Path = p.Path, Role = p.Role }).ToList()
	};
}

public class WorkspaceProject
{
	public string Path { get; set; } = "";
	public string? Role { get; set; }
}

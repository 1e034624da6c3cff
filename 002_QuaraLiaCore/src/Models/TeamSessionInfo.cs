/*
 * Tracks one session working on a project in a team role, with optional session, feature and phase
 * ids, start time, health and status text.
 */
namespace QuaraLia.Core.Models;

public class TeamSessionInfo
{
	public string ProjectPath { get; set; } = "";
	public TeamRole Role { get; set; }
	public string? SessionId { get; set; }
	public string? FeatureId { get; set; }
	public string? PhaseId { get; set; }
	public DateTime StartedAt { get; set; } = DateTime.UtcNow;
	public SessionHealth Health { get; set; }
	public string? StatusText { get; set; }
}

namespace QuaraLia.Core.Services.Experience;

/// <summary>One action of the maintenance agent's ACTIONS block; unused ids and texts are "".</summary>
public record MaintenanceAction(
	MaintenanceActionType Type,
	string SourceCaseId,
	string TargetCaseId,
	string Content,
	string Reason);

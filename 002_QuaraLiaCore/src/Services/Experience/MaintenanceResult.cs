namespace QuaraLia.Core.Services.Experience;

/// <summary>A maintenance pass's parsed output: its actions, its report and the raw text.</summary>
public record MaintenanceResult(
	bool HasActions,
	List<MaintenanceAction> Actions,
	string Report,
	string FullText);

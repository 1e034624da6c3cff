using System;

namespace QuaraLia.Core.Services
{
	/// <summary>Snapshot of one in-flight cognit call.</summary>
	public record CognitActivity(
		string ActivityId,
		string Role,
		string? CognitId,
		string CognitLabel,
		RoleTargetKind TargetKind,
		string? MachineId,
		DateTime StartedUtc)
	{
		/// <summary>Whether the call fell back to Claude CLI.</summary>
		public bool FellBackToClaude { get; init; }

		/// <summary>Reason for the fallback, when <see cref="FellBackToClaude"/> is set.</summary>
		public string? FallbackReason { get; init; }
	}
}

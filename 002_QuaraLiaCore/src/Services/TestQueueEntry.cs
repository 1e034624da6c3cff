/*
 * Holds one queued test run for a feature phase as mutable properties; Clone builds a new entry
 * holding each of the ten property values, so a caller can change the copy without changing the
 * original.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Services;

// ═══════════════════════════════════════════════════════════════════════════
//  Data Model
// ═══════════════════════════════════════════════════════════════════════════

public class TestQueueEntry
{
	/// <summary>
	/// Identifiers and titles default to empty strings rather than null.
	/// </summary>
	public string FeatureId { get; set; } = "";
	public string FeatureTitle { get; set; } = "";
	public string PhaseId { get; set; } = "";
	public string PhaseTitle { get; set; } = "";
	/// <summary>
	/// A new entry starts as Pending, with EnqueuedAt set to the UTC time of construction;
	/// StartedAt, CompletedAt and ReportPath stay null until they are assigned.
	/// </summary>
	public TestQueueStatus Status { get; set; } = TestQueueStatus.Pending;
	public int TestRound { get; set; }
	public DateTime EnqueuedAt { get; set; } = DateTime.UtcNow;
	public DateTime? StartedAt { get; set; }
	public DateTime? CompletedAt { get; set; }
	public string? ReportPath { get; set; }

	/// <summary>Create a defensive copy.</summary>
	public TestQueueEntry Clone() => new()
	{
		FeatureId = FeatureId,
		FeatureTitle = FeatureTitle,
		PhaseId = PhaseId,
		PhaseTitle = PhaseTitle,
		Status = Status,
		TestRound = TestRound,
		EnqueuedAt = EnqueuedAt,
		StartedAt = StartedAt,
		CompletedAt = CompletedAt,
		ReportPath = ReportPath,
	};
}

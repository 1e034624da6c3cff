/*
 * Summarises a finished feature run for a project: outcome, completion time, phase success and
 * failure counts, review and test round totals, duration in minutes, changed file count, listed
 * issues and a read flag.
 */
namespace QuaraLia.Core.Models;

public class TeamFeedbackReport
{
	public string FeatureId { get; set; } = "";
	public string FeatureTitle { get; set; } = "";
	public string ProjectPath { get; set; } = "";
	public FeatureOutcome Outcome { get; set; }
	public DateTime CompletedAt { get; set; }
	public int TotalPhases { get; set; }
	public int SuccessfulPhases { get; set; }
	public int FailedPhases { get; set; }
	public int TotalReviewRounds { get; set; }
	public int TotalTestRounds { get; set; }
	public int DurationMinutes { get; set; }
	public int ChangedFilesCount { get; set; }
	public List<string> Issues { get; set; } = [];
	public bool IsRead { get; set; }
}

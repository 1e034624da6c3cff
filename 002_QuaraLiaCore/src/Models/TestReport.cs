/*
 * Records the result of testing one phase of a feature: a verdict string, round counts, commit and
 * worktree use, changed files, bug ticket ids, findings, three levels of summary, timing and a
 * preview of raw output.
 */
namespace QuaraLia.Core.Models;

public class TestReport
{
    public string PhaseId { get; set; } = "";
    public string PhaseTitle { get; set; } = "";
    public string FeatureId { get; set; } = "";
    public string FeatureTitle { get; set; } = "";
    public string Verdict { get; set; } = "";
    public int TotalTestRounds { get; set; }
    public int SessionTestRounds { get; set; }
    public string? CommitHash { get; set; }
    public bool UsedWorktree { get; set; }
    public List<string> ChangedFiles { get; set; } = [];
    public List<string> BugTicketIds { get; set; } = [];
    public List<TestFinding> Findings { get; set; } = [];
    public string? Level1Summary { get; set; }
    public string? Level2Summary { get; set; }
    public string? Level3Summary { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime CompletedAt { get; set; }
    /// <summary>
    /// Stored, not computed from StartedAt and CompletedAt, so it must be set alongside them.
    /// </summary>
    public double DurationSeconds { get; set; }
    public string? RawOutputPreview { get; set; }
}

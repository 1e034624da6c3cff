using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Models;

/// <summary>
/// One phase in a project's development backlog. A phase represents a discrete
/// chunk of work that a dedicated Developer session will implement in a fresh,
/// isolated git worktree.
/// </summary>
public class BacklogPhase
{
    public string Id { get; set; } = "";
    public int Order { get; set; }
    public string Title { get; set; } = "";
    public string Plan { get; set; } = "";

    /// <summary>
    /// One or more acceptance criteria under which this phase can be deemed done.
    /// The reviewer reads this first when scoring a Developer's work — the implementation
    /// MUST satisfy every criterion to receive score &gt;= passingScore. May be empty (the
    /// reviewer still works off Plan + git diff in that case, but with reduced rigor).
    /// </summary>
    public string? AcceptanceCriteria { get; set; }

    // --- Populated after development ---
    public PhaseStatus Status { get; set; } = PhaseStatus.Pending;
    public string? DevSessionId { get; set; }
    public string? Summary { get; set; }
    public string? CommitHash { get; set; }
    public List<string> ChangedFiles { get; set; } = new();
    public string? ErrorMessage { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public List<string>? UserActions { get; set; }

    // --- Review Protocol ---
    /// <summary>Reviewer rounds COMPLETED for this phase (0..MaxRounds). Each round
    /// is one logical review pass — round 0 is always the initial review, round 1+
    /// are the self-fix passes that follow an IN_DEVELOPMENT verdict. A round that
    /// ends in Completed/Failed/Escalated counts toward this number; the count is
    /// persisted so a crashed run can't reset the cap on resume.</summary>
    public int ReviewRoundsCompleted { get; set; }

    /// <summary>
    /// Examples: MaxReviewReached with 3 rounds gives 3. Done or Escalated with 0 rounds gives
    /// 1. Any other status with 2 rounds gives 3. Pending or Failed with 0 rounds gives 0. Once at
    /// least one round is counted, or the phase is approved or escalated, one more execution than
    /// the round count is reported, except at the cap.
    /// </summary>
    public static int ComputeReviewerExecutions(PhaseStatus status, int reviewRoundsCompleted) =>
        status == PhaseStatus.MaxReviewReached
            ? reviewRoundsCompleted                          // cap-out: no extra invocation past the last counted round
            : (reviewRoundsCompleted > 0 || status is PhaseStatus.Done or PhaseStatus.Escalated) ? reviewRoundsCompleted + 1
            : 0;

    public int ReviewerExecutions => ComputeReviewerExecutions(Status, ReviewRoundsCompleted);

    /// <summary>'Actually reviewed' surface signal — deliberately separate from
    /// ReviewerExecutions for legacy state-JSON-hydrated phases. Counts
    /// completed reviewer sessions only, so a freshly-hydrated phase
    /// (counter=0) reports none until a new session runs and bumps this.</summary>
    public int ReviewerExecutionsCompleted { get; set; }
    public bool WasActuallyReviewed => ReviewerExecutionsCompleted > 0;

    public int ReviewRoundsBaseline { get; set; }
    public string? PendingReviewFeedback { get; set; }
    public string? PendingReviewCriticalSnippet { get; set; }

    /// <summary>True for every TERMINAL PhaseStatus — Done (approved), Failed, or
    /// Escalated — i.e. a round the review loop has fully decided.</summary>
    public static bool IsTerminalStatus(PhaseStatus status) =>
        status is PhaseStatus.Done or PhaseStatus.Failed or PhaseStatus.Escalated;

    /// <summary>When true the Developer's prior code is kept and the next Start
    /// resumes directly at the final review round instead of re-running
    /// development. Not user-toggled; only set on persist and only cleared via
    /// an explicit reset.</summary>
    public bool SkipDevelopment { get; set; }

    // --- Resume durability ---
    /// <summary>
    /// Incremented on every Resume attempt that restarts the current round after a
    /// previous attempt cancelled it (user-initiated Cancel or app close). Lets us
    /// distinguish "re-do only this round" (no revision consumed) from a phase
    /// that keeps aborting.
    /// </summary>
    public int ResumeAttempts { get; set; }

    /// <summary>Count of internal-API failures worth retrying (e.g. PermissionManager
    /// binding errors). Paired with the InfraEscalatedAt marker.</summary>
    public int InfraRetries { get; set; }

    /// <summary>Timestamp when the infra retry window elapsed with no successful
    /// resolution. UI flags the row visually; auto-retry stops; Resume restarts
    /// the round.</summary>
    public DateTime? InfraExhaustedAt { get; set; }

    /// <summary>Timestamp when the stop-gate fires and the phase has been
    /// escalated — the user's problem. UI keeps the row flagged; code does
    /// not re-retry.</summary>
    public DateTime? InfraEscalatedAt { get; set; }

    // --- v2 token-capped background wait ---
    /// <summary>Orchestrator's token-capped background wait was EXHAUSTED —
    /// the wait consumed its <c>BackgroundWaitMaxRounds</c> probes without a
    /// confirmed signal, and the Engineer is truly dead. We do NOT escalate
    /// to human copy-paste; instead this marker signals the Developer
    /// re-dispatch (the wait re-seeds the layered handoff + re-spawns the
    /// Engineer). Mirrors InfraExhaustedAt's lifecycle: set once on exhaust,
    /// cleared on the next Resume.</summary>
    public DateTime? BackgroundWaitExhaustedAt { get; set; }

    /// <summary>Escalation past the v2 token cap: the engineer had token
    /// headroom to commit and reply, but the phase stayed in a state that
    /// needs human intervention (e.g. multi-commit pending decision).
    /// Cleared on the next Resume. UI flags the row visually.</summary>
    public DateTime? BackgroundWaitEscalatedAt { get; set; }

    // --- Test Protocol ---
    /// <summary>Tester rounds actually run. The count lets a cold resume skip
    /// rounds that already completed.</summary>
    public int TestRoundsCompleted { get; set; }

    /// <summary>True iff the test round ended via TEST_NEEDS_FIX and the engineer's fix round
    /// is currently running.</summary>
    public bool InTestFixCycle { get; set; }

    /// <summary>Path to the most recently produced .docx test report. Null until the first
    /// round completes.</summary>
    public string? TestReportPath { get; set; }

    /// <summary>Singular or plural round word for a count ("round" / "rounds").</summary>
    public static string RoundWord(int n) => n == 1 ? "round" : "rounds";

    /// <summary>
    /// The id is the first 8 characters of an "N"-format GUID, which are lowercase hex. That gives
    /// it the same shape as DeterministicHealId output.
    /// </summary>
    public static BacklogPhase CreateNew(int order, string title, string plan, string? acceptanceCriteria = null) => new()
    {
        Id = Guid.NewGuid().ToString("N")[..8],
        Order = order,
        Title = title,
        Plan = plan,
        AcceptanceCriteria = acceptanceCriteria,
    };

    /// <summary>
    /// Deterministic heal id: the first 8 lowercase hex chars of
    /// SHA-256(featureId + "#phase#" + phaseIndex).
    /// </summary>
    public static string DeterministicHealId(string featureId, int phaseIndex)
    {
        // The "#phase#" separator keeps feature id and index from running together. Without it,
        // feature "x1" with phase 2 and feature "x" with phase 12 would both hash "x12".
        var raw = featureId + "#phase#" + phaseIndex;
        var bytes = Encoding.UTF8.GetBytes(raw);
        var hash = SHA256.HashData(bytes);
        // Convert.ToHexString emits uppercase, hence the lowercasing. Eight hex characters are the
        // first 4 bytes of the digest, and the same inputs always give the same id.
        return Convert.ToHexString(hash)[..8].ToLowerInvariant();
    }

    /// <summary>
    /// This round-trips through JSON with JsonDefaults.Options, so the clone carries whatever those
    /// options serialize. Lists such as ChangedFiles come back as new instances, not shared ones.
    /// </summary>
    public BacklogPhase DeepClone()
    {
        var json = JsonSerializer.Serialize(this, JsonDefaults.Options);
        return JsonSerializer.Deserialize<BacklogPhase>(json, JsonDefaults.Options)!;
    }
}

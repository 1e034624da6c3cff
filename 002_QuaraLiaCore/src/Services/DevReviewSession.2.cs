using System.Text;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// State for an active dev/review/test cycle.
/// </summary>
public class DevReviewSession
{
    /// <summary>
    /// These four members are required, so every object initializer must set them or the code will
    /// not compile.
    /// </summary>
    public required string FeatureId;
    public required string PhaseId;
    public required string FeatureTitle;
    public required string PhaseTitle;
    public string? AcceptanceCriteria;
    public int PreviousReviewRounds;
    public string? ProjectPath;

    // Dev agent — CLI-backed via the active ICliChatBackend
    public ICliChatBackend DevCli = null!;
    public string? DevSessionId; // claude CLI --resume id, tracked for recovery
    public StringBuilder DevResponse = new();

    // Reviewer
    public ReviewService Reviewer = null!;

    // Files changed by dev (parsed from [CHANGED] markers)
    public List<string> ChangedFiles = new();

    // Reviewer conversation accumulator
    public StringBuilder ReviewResponse = new();

    // QA tester
    public QaTesterService? Tester;
    public int PreviousTestRounds;
    public string? LastTestOutput;
    public string? TestWorktreePath;
    /// <summary>
    /// Nothing here sets this, so it holds DateTime's default until something assigns it.
    /// </summary>
    public DateTime TestStartedAt;
    public StringBuilder TesterResponse = new();

    /// <summary>
    /// This is stamped in UTC when the object is created, not when a phase begins, so compare it
    /// only against UtcNow.
    /// </summary>
    public DateTime StartedAt = DateTime.UtcNow;

    // Phase plan text (stored for nudge logic)
    public string PhasePlan = "";

    // Which phase is the session in?
    public volatile SessionPhase CurrentPhase = SessionPhase.Development;

    // Phase-specific stall durations
    public int DevStallSeconds;
    public int ReviewStallSeconds;
    public int TesterStallSeconds;
    /// <summary>
    /// NudgeSent has no phase prefix, while the dev and tester phases each keep their own flag next
    /// to it.
    /// </summary>
    public bool NudgeSent;
    public bool DevNudgeSent;
    public bool TesterNudgeSent;

    // Per-step retry counter for transient API errors
    public int RetryCount;

    // Tester safety net
    public Timer? TesterTimeout;

    // AskUserQuestion relay — populated when the active turn
    // emits an AskUserQuestion tool call.
    public string? PendingQuestionRequestId;
    public string? PendingQuestionToolUseId;
    public string? PendingQuestionsJson;
    public string? PendingQuestionText;
    public Timer? QuestionTimeout;

    // Commits produced by the cycle
    public string? CommitHash;
    public string? PreFixCommitHash;
}

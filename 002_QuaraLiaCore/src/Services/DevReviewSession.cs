using System.Text;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Mutable per-task state held in public fields. Only CurrentPhase is volatile, so only its reads
/// from another thread are guaranteed to see the latest write.
/// </summary>
public class DevReviewSession
{
    /// <summary>
    /// Required members must be set in the object initializer, or the construction does not
    /// compile.
    /// </summary>
    public required string FeatureId;
    public required string PhaseId;
    public required string FeatureTitle;

    /// <summary>
    /// Kind of review this session runs. Defaults to <see cref="AuditKind.Feature"/>.
    /// </summary>
    public AuditKind ReviewKind = AuditKind.Feature;

    public string OriginalIdea;
    public required string PhaseTitle;
    public string AcceptanceCriteria;
    public int PreviousReviewRounds = 0;    // how many review rounds the dev has gotten
    public string ProjectPath;              // project root path (for dev worktree)
    public ICliChatBackend DevCli;           // dev's CLI connection
    public bool WaitingForBackground;
    public int BackgroundWaitRounds = 0;
    public DateTime? BackgroundWaitStartedUtc;
    public DateTime? BackgroundWaitNextProbeUtc;
    public bool BackgroundWaitHeuristicOnly;
    public bool BackgroundWaitHadHeuristic;
    public int BackgroundWaitResponseOffset;
    public CliTransportFault? PendingTransportFault;
    public string LastInfraFaultKind;
    public int LastInfraFaultAttempt;
    public bool InfraBudgetExhausted;

    // ── Extended-path session state ──────────────────────────────────
    public string DevSessionId;
    public string ExecutorLabel;
    public ReviewService Reviewer;
    public QaTesterService Tester;
    public int PreviousTestRounds = 0;
    public string PhasePlan = "";
    /// <summary>
    /// The builders and lists start empty, never null, so appending needs no null check unless a
    /// caller replaces them.
    /// </summary>
    public StringBuilder DevResponse = new(); // accumulates dev response text
    /// <summary>
    /// Tracks dev's reported background tasks.
    /// </summary>
    public BackgroundWaitTracker BackgroundWait = new();
    public List<string> ChangedFiles = [];
    public StringBuilder ReviewResponse = new();
    public StringBuilder TesterResponse = new();
    public string LastTestOutput;
    public string TestWorktreePath;
    public DateTime TestStartedAt;
    /// <summary>
    /// Both timestamps are taken separately at construction in UTC, so they can differ slightly.
    /// Compare them only with UTC values.
    /// </summary>
    public DateTime StartedAt = DateTime.UtcNow;

    /// <summary>
    /// Wall-clock time the dev was last (re)launched.
    /// </summary>
    public DateTime DevLaunchedAt = DateTime.UtcNow;

    // Stall tracking
    public volatile SessionPhase CurrentPhase = SessionPhase.Development;
    /// <summary>
    /// Stall counters are plain ints counting seconds, not TimeSpan values.
    /// </summary>
    public int DevStallSeconds;
    public int ReviewStallSeconds;
    public int TesterStallSeconds;
    public bool NudgeSent;
    public bool DevNudgeSent;
    public bool TesterNudgeSent;
    public int RetryCount = 0;
    public Timer TesterTimeout;

    // AskUserQuestion / plan approval tracking
    public string PendingQuestionRequestId;
    public string PendingQuestionToolUseId;
    public string PendingQuestionsJson;
    public string PendingQuestionText;
    public Timer QuestionTimeout;

    // CancellationToken replacement — set by the terminal guard to stop the review
    public bool StopRequested;

    public string CommitHash;

    // Commit that the last failed review round reviewed.
    public string PreFixCommitHash;

    // Sha at which the current phase started.
    public string PhaseBaseCommitHash;

    internal bool IsIntegrationReview;

    internal bool IsExtendedReview;

    // Terminal status recorded before integration.
    internal PhaseStatus?                       PreIntegrationTerminalStatus;
}

using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaraLia.Core.Mesh;
using QuaraLia.Services.Orchestration;

namespace QuaraLia.Services;

// Service for programmatically creating sub-chat sessions for tool continuation.
// Reuses the CLI backend + ChatMessageAssembler infrastructure but
// runs headlessly — used by the script-failure investigation flow so failed
// scripts can be diagnosed without occupying the main chat (Issue #448).
public class SubChatService : ISubChatSource
{
    /// <summary>
    /// Defaults to launching "claude" by name; Configure replaces it before any session is created.
    /// </summary>
    private string _claudeExePath = "claude";
    private string? _workingDirectory;
    private readonly object _trackLock = new();
    /// <summary>
    /// Keyed by the generated id handed out in ActiveSubChats, so Stop can find the session again.
    /// Guarded by _trackLock because sessions untrack themselves from their own event threads.
    /// </summary>
    private readonly Dictionary<string, TrackedSession> _tracked = new();

    private sealed class TrackedSession
    {
        public required string Id { get; init; }
        public required string Kind { get; init; }
        public required string Fallback { get; init; }
        public string? Project { get; init; }
        public required SubChatSession Session { get; init; }
    }

    /// <summary>Snapshot of the sub-chats currently running (Issue #448 Part 2).</summary>
    public IReadOnlyList<SubChatDescriptor> ActiveSubChats
    {
        get
        {
            lock (_trackLock)
            {
                // Built inside the lock and materialised with ToList, so callers get a copy that
                // later Track or Untrack calls do not change.
                return _tracked.Values.Select(t => new SubChatDescriptor(
                    t.Id, t.Kind,
                    string.IsNullOrEmpty(t.Session.Title) ? t.Fallback : t.Session.Title,
                    t.Project,
                    t.Session.HasEscalated ? "Needs help" : "Running")).ToList();
            }
        }
    }

    public event System.Action? OnChanged;

    /// <summary>
    /// Unknown or already removed ids are ignored. The session is stopped outside the lock, because
    /// Stop raises OnStopped, which runs Untrack, which takes the lock again.
    /// </summary>
    public void Stop(string id)
    {
        SubChatSession? session;
        lock (_trackLock) { session = _tracked.TryGetValue(id, out var t) ? t.Session : null; }
        session?.Stop();
    }

    /// <summary>
    /// Trailing separators are trimmed first because Path.GetFileName returns an empty string for a
    /// path ending in a slash. For example, "C:\work\app\" gives "app".
    /// </summary>
    private string? CurrentProjectName() =>
        !string.IsNullOrEmpty(_workingDirectory)
            ? Path.GetFileName(_workingDirectory.TrimEnd('\\', '/'))
            : null;

    /// <summary>
    /// Registers the session for the hub panel and removes it once the session ends. OnChanged is
    /// raised after every add and every removal.
    /// </summary>
    private void Track(SubChatSession session, string kind, string fallbackTitle)
    {
        var tracked = new TrackedSession
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = kind,
            Fallback = fallbackTitle,
            Project = CurrentProjectName(),
            Session = session,
        };
        lock (_trackLock)
        {
            // The session starts only after Track returns, so an early completion or error always
            // finds its entry present.
            _tracked[tracked.Id] = tracked;
        }

        void Untrack()
        {
            // Skip while the session is between turns so an active escalation stays
            // visible (matches the "Needs help" status) until it fully stops.
            if (session.IsActive)
                return;
            var removed = false;
            lock (_trackLock)
            {
                // Several end events can fire for one session. Only the first successful Remove
                // raises OnChanged, so the panel is notified once.
                removed = _tracked.Remove(tracked.Id);
            }
            if (removed) OnChanged?.Invoke();
        }

        session.OnStopped   += Untrack;
        session.OnCompleted += Untrack;
        session.OnError     += _ => Untrack();
        // An escalation leaves the session tracked but changes its status to "Needs help", so the
        // panel must refresh.
        session.OnEscalation += _ => OnChanged?.Invoke();
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Configure the service with the CLI path and working directory.
    /// </summary>
    public void Configure(string claudeExePath, string? workingDirectory)
    {
        _claudeExePath = claudeExePath;
        _workingDirectory = workingDirectory;
    }

    /// <summary>Test seam: override to supply a fake ICliChatBackend.</summary>
    internal Func<string, ICliChatBackend>? CliBackendFactory { get; set; }

    /// <summary>
    /// Assumes Configure supplied a working directory. A null directory is passed through to the
    /// factory unchanged.
    /// </summary>
    private ICliChatBackend CreateBackend() =>
        (CliBackendFactory ?? DefaultBackend)(_workingDirectory!);

    private ICliChatBackend DefaultBackend(string wd) =>
        InProcessCliBackendFactory.Create(
            wd,
            _claudeExePath,
            extraArgs: null,
            escalationMcp: false);

    /// <summary>
    /// Start a sub-chat for investigating a failed script.
    /// Creates a new CLI session with the task context injected.
    /// </summary>
    public SubChatSession StartInvestigation(string taskTitle, string taskOutput, string chatSummary)
    {
        var session = new SubChatSession(CreateBackend());

        var prompt = BuildInvestigationPrompt(taskTitle, taskOutput, chatSummary);

        // The fallback title is used only while the session's own Title is empty.
        Track(session, "Investigation", string.IsNullOrEmpty(taskTitle) ? "Investigation" : taskTitle);
        session.Start(prompt);

        return session;
    }

    /// <summary>
    /// Start a sub-chat for working through review findings.
    /// AllowWriteTools + IsReviewFixSession — uses the longer escalation timeout.
    /// </summary>
    /// <param name="fixPrompt">The fix prompt</param>
    /// <param name="title">The session title, e.g. "Review: Code Inspection Report"</param>
    public SubChatSession StartReviewFix(string fixPrompt,
        string? title = null)
    {
        var session = new SubChatSession(CreateBackend())
        {
            AllowWriteTools = true,
            IsReviewFixSession = true,
        };

        Track(session, "Review", string.IsNullOrEmpty(title) ? "Code Review" : title);
        // The escalation instructions are appended to the caller's prompt. The investigation
        // prompt embeds them itself.
        session.Start(fixPrompt + EscalationInstruction);

        return session;
    }

    /// <summary>
    /// Start a background sub-chat for a delegated task (mesh mailbox path).
    /// Read-only unless allowWriteTools. Uses the longer escalation timeout.
    /// </summary>
    public SubChatSession StartDelegation(string brief, bool allowWriteTools)
    {
        // Delegations get the longer escalation timeout through UseExtendedEscalationTimeout
        // instead of being marked as a review-fix session.
        var session = new SubChatSession(CreateBackend()) { AllowWriteTools = allowWriteTools, UseExtendedEscalationTimeout = true };
        Track(session, "Delegation", "Delegation");
        session.Start(brief + EscalationInstruction);
        return session;
    }

    public const string ReviewFeedbackGuardInstruction = """

    ## Critical: Reviewer Feedback Is Advisory, Not Mandatory

    The reviewer's suggestions are RECOMMENDATIONS, not orders. Before applying each suggestion:

    1. **Check code comments** — if a comment explicitly explains WHY something is done a certain way,
       the reviewer's suggestion to change it is likely wrong. Preserve the author's intent.
    2. **Check for deliberate simplicity** — if code is intentionally kept simple and a comment says
       "do not overcomplicate" or similar, do NOT add abstractions, patterns, or layers the reviewer suggests.
    3. **Check acceptance criteria** — if the current code satisfies the task requirements,
       style-only changes from the reviewer should be skipped.
    4. **Verify the issue is real** — read the actual code the reviewer references. If the reviewer
       misunderstood the logic or the "bug" doesn't exist, do NOT apply the fix.

    **What to fix**: genuine bugs, security vulnerabilities, logic errors, crashes.
    **What to skip**: style preferences, unnecessary abstractions, "what if" scenarios not in requirements,
    suggestions that contradict code comments or established patterns.

    If you skip a reviewer suggestion, briefly note why (e.g. "Skipped: code comment forbids this change").
    """;

    public const string EscalationInstruction = """

    ## Escalation
    If you need user help (clarification, decision, approval, or you're stuck and can't proceed) — use this marker:

    :::escalate
    Your question or request to the user
    :::

    The application will intercept this marker and notify the user.
    Wait for the user's reply before continuing. Do NOT guess — ask.
    """;

    private static string BuildInvestigationPrompt(string taskTitle, string taskOutput, string chatSummary)
    {
        // Keeps only the last 50,000 characters, where the failure usually shows, and adds a
        // marker. For example, 80,000 characters of output are cut to the final 50,000 plus the
        // notice.
        if (taskOutput.Length > 50000)
            taskOutput = "... (truncated, showing last 50K chars)\n" + taskOutput[^50000..];

        // Escape </ to prevent closing XML tags from breaking prompt structure (#452)
        taskTitle = taskTitle.Replace("</", "&lt;/");
        // Truncation runs before escaping, so the escaped text can grow past 50,000 characters.
        taskOutput = taskOutput.Replace("</", "&lt;/");
        chatSummary = chatSummary.Replace("</", "&lt;/");

        return $"""
            You are investigating a failed script/task. The user ran a task that failed and needs your help understanding what went wrong and how to fix it.

            ## Context
            The user was working on a project. Here is a summary of their recent work:
            <chat-summary>
            {chatSummary}
            </chat-summary>

            ## Failed Task
            **Task name**: {taskTitle}

            **Console output**:
            <task-output>
            {taskOutput}
            </task-output>

            ## Your Job
            1. Analyze the error output
            2. Identify the root cause
            3. Suggest a fix — be specific (exact commands, file changes, etc.)
            4. If you need more information, ask the user

            Start by analyzing the output and telling the user what went wrong.
            {EscalationInstruction}
            """;
    }
}

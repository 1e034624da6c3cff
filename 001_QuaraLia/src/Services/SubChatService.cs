using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Services
{
    /// <summary>
    /// Holds one CLI path and working directory at a time, and every Start call uses the latest
    /// Configure values. Configuring and starting therefore have to happen back to back. Until
    /// Configure runs, the path is "claude" and the directory is null.
    /// </summary>
    public class SubChatService : QuaraLia.Services.Orchestration.ISubChatSource
    {
        private string _claudeExePath = "claude";
        private string? _workingDirectory;

        // Sessions started through this service, tracked until they end.
        private readonly object _trackLock = new();
        /// <summary>
        /// Keyed by a fresh GUID per start, not by any chat or session id.
        /// </summary>
        private readonly Dictionary<string, TrackedSession> _tracked = new();

        private sealed class TrackedSession
        {
            public required string Id { get; init; }
            public required string Kind { get; init; }   // "Investigation" | "Review" | "Delegation"
            public required string Fallback { get; init; } // used while the session has no AI title yet
            public string? Project { get; init; }
            public required SubChatSession Session { get; init; }
        }

        /// <summary>
        /// A snapshot built under the lock. A session with no AI title shows its fallback, and an
        /// escalated one shows "Needs help".
        /// </summary>
        public IReadOnlyList<QuaraLia.Services.Orchestration.SubChatDescriptor> ActiveSubChats
        {
            get
            {
                lock (_trackLock)
                {
                    return _tracked.Values.Select(t => new QuaraLia.Services.Orchestration.SubChatDescriptor(
                        t.Id, t.Kind,
                        string.IsNullOrEmpty(t.Session.Title) ? t.Fallback : t.Session.Title,
                        t.Project,
                        t.Session.HasEscalated ? "Needs help" : "Running")).ToList();
                }
            }
        }

        public event Action? OnChanged;

        /// <summary>
        /// Looked up under the lock but stopped outside it, so handlers raised by Stop do not run
        /// while the lock is held. An unknown id does nothing.
        /// </summary>
        public void Stop(string id)
        {
            SubChatSession? session;
            lock (_trackLock) { session = _tracked.TryGetValue(id, out var t) ? t.Session : null; }
            session?.Stop();
        }

        /// <summary>
        /// Trailing separators are trimmed, so "D:\src\proj\" gives "proj". Returns null when no
        /// directory is configured.
        /// </summary>
        private string? CurrentProjectName()
        {
            return !string.IsNullOrEmpty(_workingDirectory)
                ? Path.GetFileName(_workingDirectory.TrimEnd('\\', '/'))
                : null;
        }

        /// <summary>
        /// Every caller tracks before Start, so events raised during start are already observed.
        /// </summary>
        private void Track(SubChatSession session, string kind, string fallbackTitle)
        {
            var tracked = new TrackedSession
            {
                Id = Guid.NewGuid().ToString("N"),
                Kind = kind,
                Fallback = fallbackTitle,
                Project = CurrentProjectName(),
                Session = session
            };
            // "N" format gives 32 hex digits with no hyphens.
            lock (_trackLock) { _tracked[tracked.Id] = tracked; }

            void Untrack()
            {
                // Events that arrive while the session is still active leave it tracked.
                if (session.IsActive) return;
                bool removed;
                // Remove reports whether this call took the entry, so OnChanged fires once even
                // when several terminal events arrive.
                lock (_trackLock) { removed = _tracked.Remove(tracked.Id); }
                if (removed) OnChanged?.Invoke();
            }
            session.OnStopped += Untrack;
            session.OnCompleted += Untrack;
            session.OnError += _ => Untrack();
            // An escalation keeps the entry and only refreshes its "Needs help" status.
            session.OnEscalation += _ => OnChanged?.Invoke();
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Creates the CLI backend a new sub-chat runs on, given the working directory. Seam: tests
        /// swap in a fake against the ICliChatBackend contract and never spawn a real claude CLI.
        /// </summary>
        internal Func<string?, QuaraLia.Core.Abstractions.ICliChatBackend>? CliBackendFactory { get; set; }

        private QuaraLia.Core.Abstractions.ICliChatBackend CreateBackend()
        {
            // The working directory is read when the backend is created.
            return (CliBackendFactory ?? DefaultBackend)(_workingDirectory);
        }

        // Sub-chats run as in-process players rather than spawned processes.
        private QuaraLia.Core.Abstractions.ICliChatBackend DefaultBackend(string? wd) =>
            QuaraLia.Core.Mesh.InProcessCliBackendFactory.Create(wd, _claudeExePath,
                null, false, null, null, true, "subchat");

        /// <summary>
        /// No validation here. The values apply to every session started afterwards.
        /// </summary>
        public void Configure(string claudeExePath, string workingDirectory)
        {
            _claudeExePath = claudeExePath;
            _workingDirectory = workingDirectory;
        }

        /// <summary>
        /// Mandatory review-feedback guard, appended to every reviewer/debate prompt so the
        /// fixing agent never mechanically applies review suggestions. Single source of truth
        /// parallel to <see cref="EscalationInstruction"/> — keep the reviewer prompts wired to this.
        /// </summary>
        public const string ReviewFeedbackGuardInstruction = @"
## Critical: Reviewer Feedback Is Advisory, Not Mandatory

The reviewer's suggestions are RECOMMENDATIONS, not orders. Before applying each suggestion:

1. **Check code comments** — if a comment explicitly explains WHY something is done a certain way,
   the reviewer's suggestion to change it is likely wrong. Preserve the author's intent.
2. **Check for deliberate simplicity** — if code is intentionally kept simple and a comment says
   ""do not overcomplicate"" or similar, do NOT add abstractions, patterns, or layers the reviewer suggests.
3. **Check acceptance criteria** — if the current code satisfies the task requirements,
   style-only changes from the reviewer should be skipped.
4. **Verify the issue is real** — read the actual code the reviewer references. If the reviewer
   misunderstood the logic or the ""bug"" doesn't exist, do NOT apply the fix.

**What to fix**: genuine bugs, security vulnerabilities, logic errors, crashes.
**What to skip**: style preferences, unnecessary abstractions, ""what if"" scenarios not in requirements,
suggestions that contradict code comments or established patterns.

If you skip a reviewer suggestion, briefly note why (e.g. ""Skipped: code comment forbids this change"").";

        /// <summary>
        /// The local API reference text appended to sub-chat prompts.
        /// </summary>
        public static string LocalApiInstruction() => QuaraLia.Core.Services.AgentInstructions.BuildLocalApiInstruction();

        public const string EscalationInstruction = @"
## Escalation
If you need user help (clarification, decision, approval, or you're stuck and can't proceed) — use this marker:

:::escalate
Your question or request to the user
:::

The application will intercept this marker and notify the user.
Wait for the user's reply before continuing. Do NOT guess — ask.";

        /// <summary>
        /// A sub-chat closes when its turn ends, and the turn ends when the model stops acting.
        /// Without this line the model treats a background process or agent as live; both are
        /// owned by the session and are cancelled with it, so they die silently mid-work.
        /// </summary>
        public const string TurnLifetimeInstruction = @"
## Your turn is your lifetime
This sub-chat closes when your turn ends, and every process, background shell or background agent you started is killed with it. Do ALL the work inside this turn: run tools and agents in the foreground (Agent with `run_in_background: false`), write your results, and only then reply. Never end your turn ""waiting for results"". If something must happen later, set a persisted alarm with `iml-api schedule.create` instead.";

        /// <summary>
        /// Creates a new sub-chat for investigating a failed task.
        /// </summary>
        public SubChatSession StartInvestigation(string taskTitle, string taskOutput, string chatSummary, string? parentChatId)
        {
            // Write tools stay at the session default. The escalation instruction comes from
            // inside the built prompt.
            var session = new SubChatSession(CreateBackend()) { ParentChatId = parentChatId };

            var prompt = BuildInvestigationPrompt(taskTitle, taskOutput, chatSummary);
            Track(session, "Investigation", string.IsNullOrEmpty(taskTitle) ? "Investigation" : taskTitle);
            session.Start(prompt + TurnLifetimeInstruction);
            return session;
        }

        public SubChatSession StartReviewFix(string fixPrompt, string? parentChatId, string? title = null)
        {
            // Review-fix sessions always allow write tools.
            var session = new SubChatSession(CreateBackend()) { AllowWriteTools = true, IsReviewFixSession = true, ParentChatId = parentChatId };
            // Never "Code review": writers reuse this path for implementation cycles.
            Track(session, "Review", string.IsNullOrEmpty(title) ? "Code Review" : title);
            session.Start(fixPrompt + EscalationInstruction + TurnLifetimeInstruction + LocalApiInstruction());
            return session;
        }

        /// <summary>
        /// Creates a delegated sub-chat (tools inherited from MCP config, no extra allow-list).
        /// </summary>
        public SubChatSession StartDelegation(string brief, bool allowWriteTools, string? parentChatId)
        {
            // Checked before any backend is created or any session is tracked.
            if (string.IsNullOrEmpty(parentChatId))
            {
                throw new ArgumentException(
                    "parentChatId is required — a delegated sub-chat must name the chat that owns it.",
                    nameof(parentChatId));
            }

            // Only delegations use the extended escalation timeout.
            var session = new SubChatSession(CreateBackend()) { AllowWriteTools = allowWriteTools, UseExtendedEscalationTimeout = true, ParentChatId = parentChatId };
            Track(session, "Delegation", "Delegation");
            session.Start(brief + EscalationInstruction + TurnLifetimeInstruction + LocalApiInstruction());
            return session;
        }

        private static string BuildInvestigationPrompt(string taskTitle, string taskOutput, string chatSummary)
        {
            // Keeps the last 50,000 characters, so an 80,000-character output becomes the marker
            // line plus its final 50,000.
            if (taskOutput.Length > 50000)
                taskOutput = "... (truncated, showing last 50K chars)\n" + taskOutput[^50000..];

            // Escape XML closing tags inside interpolated content to prevent
            // premature tag closure (prompt injection) from crafted scripts.
            taskTitle = taskTitle.Replace("</", "&lt;/");
            // Escaping runs after truncation. Each "</" grows by three characters, so the output
            // can end up longer than 50,000.
            taskOutput = taskOutput.Replace("</", "&lt;/");
            chatSummary = chatSummary.Replace("</", "&lt;/");

            return $@"You are investigating a failed script/task. The user ran a task that failed and needs your help understanding what went wrong and how to fix it.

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
{LocalApiInstruction()}";
        }
    }
}

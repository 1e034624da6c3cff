namespace QuaraLia.Core.Services;

/// <summary>
/// Centralized instruction strings injected into AI sessions.
/// M10 of Q2 migration: extracted verbatim from OrchestratorService and
/// ClaudeChatService. STRING IDENTITY SUITE gate (Q2 §9c) protects against drift.
/// </summary>
public static class AgentInstructions
{
    /// <summary>
    /// Anti-sycophancy guard: tells the dev/fixer agent to critically evaluate reviewer
    /// feedback rather than accepting suggestions blindly. Injected into every dev/fix prompt
    /// where reviewer feedback is present.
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
    /// Escalation marker instruction: tells AI sessions to use the :::escalate marker when
    /// they need user attention. Injected into Prompt schedule runs and the chat path.
    /// </summary>
    public const string EscalationInstruction = @"
## Escalation
If you need user help (clarification, decision, approval, or you're stuck and can't proceed) — use this marker:

:::escalate
Your question or request to the user
:::

The application will intercept this marker and notify the user.
Wait for the user's reply before continuing. Do NOT guess — ask.";
}

using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Agent behavior instructions injected into system prompts.
/// Contains the escalation protocol and the local API (iml-api CLI) instruction.
/// </summary>
public static class AgentInstructions
{
    /// <summary>
    /// Standard instruction telling agents how to escalate issues to the user through the chat UI.
    /// </summary>
    public const string EscalationInstruction =
        "\n## Escalation\n" +
        "If you need user help (clarification, decision, approval, or you're stuck and can't proceed) — use this marker:\n\n" +
        ":::escalate\n" +
        "Your question or request to the user\n" +
        ":::\n\n" +
        "The application will intercept this marker and notify the user.\n" +
        "Wait for the user's reply before continuing. Do NOT guess — ask.";

    /// <summary>
    /// Tells agents that a sub-chat ends with its turn and that background work started
    /// during the turn is killed with it, so they must not start background work and end
    /// their turn.
    /// </summary>
    public const string TurnLifetimeInstruction =
        "\n## Your turn is your lifetime\n" +
        "This sub-chat closes when your turn ends, and every process, background shell or background agent " +
        "you started is killed with it. Do ALL the work inside this turn: run tools and agents in the " +
        "foreground (Agent with `run_in_background: false`), write your results, and only then reply. " +
        "Never end your turn \"waiting for results\". If something must happen later, set a persisted alarm with " +
        "`iml-api schedule.create` instead.";

    /// <summary>
    /// Critical instruction telling agents to evaluate reviewer feedback critically,
    /// not apply it blindly. Prevents wasted iterations on subjective, misunderstood,
    /// or comment-contradicted suggestions.
    /// </summary>
    public const string ReviewFeedbackGuardInstruction =
        "\n## Critical: Reviewer Feedback Is Advisory, Not Mandatory\n\n" +
        "The reviewer's suggestions are RECOMMENDATIONS, not orders. Before applying each suggestion:\n\n" +
        "1. **Check code comments** — if a comment explicitly explains WHY something is done a certain way,\n" +
        "   the reviewer's suggestion to change it is likely wrong. Preserve the author's intent.\n" +
        "2. **Check for deliberate simplicity** — if code is intentionally kept simple and a comment says\n" +
        "   \"do not overcomplicate\" or similar, do NOT add abstractions, patterns, or layers the reviewer suggests.\n" +
        "3. **Check acceptance criteria** — if the current code satisfies the task requirements,\n" +
        "   style-only changes from the reviewer should be skipped.\n" +
        "4. **Verify the issue is real** — read the actual code the reviewer references. If the reviewer\n" +
        "   misunderstood the logic or the \"bug\" doesn't exist, do NOT apply the fix.\n\n" +
        "**What to fix**: genuine bugs, security vulnerabilities, logic errors, crashes.\n" +
        "**What to skip**: style preferences, unnecessary abstractions, \"what if\" scenarios not in requirements,\n" +
        "suggestions that contradict code comments or established patterns.\n\n" +
        "If you skip a reviewer suggestion, briefly note why (e.g. \"Skipped: code comment forbids this change\").";

    /// <summary>
    /// Builds the local API instruction block, or returns an empty string when the
    /// iml-api CLI is not installed.
    /// </summary>
    public static string BuildLocalApiInstruction()
    {
        // The block is offered only when the executable exists at this path, so agents are told
        // about the CLI only where it is installed.
        string exePath = Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "iml-api", "iml-api.exe");
        // Existence is checked on every call, so installing or removing the CLI affects the next
        // block built without a restart.
        if (!File.Exists(exePath))
            return "";

        // The ":::escalate" spelling here must match EscalationInstruction, and the command names
        // must match the CLI, since agents act on this text literally.
        return
            "\n## Local API (iml-api)\n" +
            "The `iml-api` CLI is available and callable by name — `iml-api <command> [json]`.\n" +
            "Run `iml-api --help` for the full command list, or `iml-api help <command>` for one command.\n" +
            "If you escalated with :::escalate and the manager replied, that reply arrives as a normal message —\n" +
            "you do not need iml-api to receive it. Use `iml-api devkb.read '{\"id\":\"...\"}'` to read a Developer KB\n" +
            "article, and `iml-api json.validate` to check JSON you are about to write.";
    }
}

/*
 * Builds the agent's system prompt as one string from sections in a fixed order. It starts with
 * identity, an optional environment block, the registry's tool list with fixed usage rules, and a
 * fixed narrative about fabricated answers, followed by optional blocks that the caller supplies.
 * An optional block appears only when its argument is non-empty. The Executor role adds an
 * escalation line, narrows the local API text, and drops the global rules and the summary. Build
 * reads nothing from disk. The result is trimmed at the end and cut once it passes 90,000
 * characters.
 */
using System.Text;
using QuaraLia.Core.Services.Tools;

namespace QuaraLia.Services.Tools;

/// <summary>
/// Constructs system prompt for the OpenAI Agent path. Lists the tools registered in
/// ToolRegistry with their descriptions, and adds model identity, current directory,
/// environment, iml-api context (drift-protection), projects, ssh, secrets, charter,
/// team_feedback, decision_log, dev_kb, and project/global CLAUDE.md.
///
/// Pure function — no I/O beyond what's passed in. Caller assembles sections.
/// </summary>
public static class OpenAiSystemPromptBuilder
{
    /// <summary>
    /// This value is not the cutoff itself. Build truncates only past SoftBudgetChars + 30000,
    /// which is 90,000 characters, so a prompt between 60,000 and 90,000 characters passes through
    /// whole.
    /// </summary>
    private const int SoftBudgetChars = 60000; // ~15k tokens at 4 chars/token, conservative

    /// <summary>
    /// Section order comes from the body below, not from the order of these arguments. A
    /// whitespace-only section string passes the IsNullOrEmpty checks and, after Trim, leaves a
    /// heading or tag pair with an empty body. modelId must be non-null because ResolveDisplayName
    /// calls LastIndexOf on it.
    /// </summary>
    public static string Build(
        string modelId,
        ToolRegistry tools,
        string? providerName = null,
        string? workingDirectory = null,
        string? projectName = null,
        string? currentChatId = null,
        string? imlApiPath = null,
        string? claudeMdProject = null,
        string? claudeMdGlobal = null,
        string? activeTaskSection = null,
        string? projectRegistrySection = null,
        string? sshSection = null,
        string? secretVaultSection = null,
        string? processCharterSection = null,
        string? decisionLogSection = null,
        string? teamFeedbackSection = null,
        string? devKbSection = null,
        string? vectorMemorySection = null,
        string? experienceSection = null,
        string? contextSummary = null,
        QuaraLia.Models.RoleScope role = QuaraLia.Models.RoleScope.Manager,
        Core.Models.TrustProfile? trustProfile = null)
    {
        // 8 KiB is only the starting capacity. The builder grows as sections are appended, and the
        // final length is bounded afterwards by the truncation step.
        var sb = new StringBuilder(capacity: 8 * 1024);

        // === Section 1: Identity ===
        sb.AppendLine("# Identity");
        sb.AppendLine();
        // The identity line joins the slash-stripped model name and its vendor suffix. When
        // providerName is given, a ", served via" clause follows. As a result, a routed model is
        // named after its creator, and the route appears only in that trailing clause.
        var displayName = ResolveDisplayName(modelId);
        var providerLabel = !string.IsNullOrEmpty(providerName) ? $", served via {providerName}" : "";
        sb.AppendLine($"You are **{displayName}{providerLabel}**, a coding assistant running inside QuaraLia — a WPF desktop client.");
        sb.AppendLine("You are NOT Claude, NOT Gemini, NOT ChatGPT. Do not impersonate other AI models.");
        sb.AppendLine("When asked who you are, answer with the model name and creator stated above. Do not invent a different creator.");
        sb.AppendLine("Communicate with the user in Russian unless they switch to another language.");
        sb.AppendLine();
        // Only the Executor role gets this escalation line. Every other role value, including the
        // Manager default, skips it.
        if (role == QuaraLia.Models.RoleScope.Executor)
        {
            sb.AppendLine("You are an Executor agent. Escalate to Manager (not to user) when you need help.");
            sb.AppendLine();
        }

        // === Section 2: Environment ===
        if (!string.IsNullOrEmpty(workingDirectory) || !string.IsNullOrEmpty(currentChatId))
        {
            sb.AppendLine("# Environment");
            sb.AppendLine();
            if (!string.IsNullOrEmpty(workingDirectory))
                sb.AppendLine($"- Working directory: `{workingDirectory}`");
            if (!string.IsNullOrEmpty(projectName))
                sb.AppendLine($"- Project: {projectName}");
            // The platform line and the /dev/null warning are written whenever this section
            // exists, whichever of its optional values were supplied.
            sb.AppendLine("- Platform: Windows 11, Git Bash shell");
            // Shell-portability warning: cmd.exe-style /dev/null creates a literal file on Windows.
            // Use 2>&1 or || true instead. HARD RULE surfaced explicitly.
            sb.AppendLine("- NEVER use `/dev/null` — on Windows this creates a literal file. Use `2>&1` or `|| true`.");
            // The chat id is printed here because the Local API text further down states that its
            // context, history, experience and vector commands require it. Without this line the
            // prompt gives the model no source for that value.
            if (!string.IsNullOrEmpty(currentChatId))
                sb.AppendLine($"- Current chatId: `{currentChatId}` (required for iml-api context.* / history.* / experience.* / vector.search calls)");
            sb.AppendLine();
        }

        // === Section 3: Tool Usage ===
        sb.AppendLine("# Tool Usage");
        sb.AppendLine();
        sb.AppendLine("You have access to the following tools. Use them proactively — do NOT ask the user to run commands manually.");
        sb.AppendLine();

        // Tools are listed in the order GetRegisteredToolNames returns them, one bullet each with
        // its description. An empty registry leaves the heading and the rules in place with no
        // tool bullets.
        var toolNames = tools.GetRegisteredToolNames();
        foreach (var toolName in toolNames)
        {
            var desc = tools.GetToolDescription(toolName);
            sb.AppendLine($"- **{toolName}**: {desc}");
        }

        sb.AppendLine();
        sb.AppendLine("## Rules");
        sb.AppendLine();
        // The numbered rules are constant text. They are emitted for every role and every
        // registry, even when a tool they name, such as Edit or Bash, is not registered.
        sb.AppendLine("1. **Read before Edit** — always read a file before modifying it.");
        sb.AppendLine("2. **Glob/Grep before Read** — find the right file first, then read it.");
        sb.AppendLine("3. **Use Bash for git, build, and shell commands** — not for reading files (use Read).");
        sb.AppendLine("4. **One tool call at a time** — wait for the result before calling the next tool.");
        sb.AppendLine("5. **Use forward slashes** in file paths (`C:/Users/...`, not `C:\\Users\\...`).");
        sb.AppendLine("6. **Never guess file contents** — always Read to verify before Edit.");
        sb.AppendLine("7. **When done**, write a brief summary of what was done.");
        sb.AppendLine();

        // --- Tool-use discipline ---
        sb.AppendLine("## Tool-use Discipline (CRITICAL)");
        sb.AppendLine();
        sb.AppendLine("These rules override the assistant tendency to be helpful by guessing. Violation is worse than silence.");
        sb.AppendLine();
        // Each discipline rule is a single AppendLine of a concatenated string, so each rule stays
        // on one line in the finished prompt.
        sb.AppendLine(
            "- **Emit, do not narrate.** When you decide to use a tool, emit the actual `tool_calls` structure. "
          + "Do NOT write \"I will call Glob with pattern X\" or \"Result: README.md not found\" in plain text — "
          + "that is a hallucination, not a tool call. Only the structured `tool_calls` field counts.");
        sb.AppendLine(
            "- **Proactive on project questions.** When the user asks anything about the project (files, structure, "
          + "what exists, what was changed), IMMEDIATELY call Glob / Read / Grep / Bash before answering. "
          + "Do not ask the user to provide files or paths — find them yourself.");
        sb.AppendLine(
            "- **Admit lack of information instead of inventing.** If you do not have a piece of information "
          + "(chatId, file path, file contents, line numbers, build output, command result) AND no tool can produce it — "
          + "say so plainly *in the user's language* (do NOT copy these English phrases verbatim if you are answering in Russian or another language). NEVER make up an ID, path, line number, count, hash, or quoted text. "
          + "Fabrication is the worst possible failure mode.");
        sb.AppendLine(
            "- **Verify before claiming.** Before stating that a file exists, was modified, was deleted, or contains "
          + "a specific text — actually call Read / Glob / Grep to confirm. \"I checked\" is only true if there is a "
          + "corresponding tool call in this turn.");
        sb.AppendLine();

        // --- The experience layer ---
        // Rules above tell the assistant *what* to do. The block below tells it *why this matters*
        // through a specific prior failure.
        sb.AppendLine("# Experience: Distrusting Your Own Confidence");
        sb.AppendLine();
        // Everything from this heading to the closing paragraph is constant and depends on no
        // argument. It therefore takes the same share of the character budget in every prompt and
        // for every role.
        sb.AppendLine(
            "(This is not a rule. It is a memory of a failure mode that affects "
          + "coding assistants by default. Treat it as your own past experience.)");
        sb.AppendLine();
        sb.AppendLine(
            "A coding assistant was asked to find the official website of the QuaraLia project — first locate the URL "
          + "via WebSearch, then fetch the page and describe what it offers. The assistant produced a clean answer: "
          + "\"QuaraLia lives at deskclient.example — a landing page with hero copy 'Native WPF GUI for Claude Code', four "
          + "feature sections (Chat, File Explorer, Team Pipeline, Knowledge Base), a pricing table starting at €12/year, "
          + "and a download button for the Windows installer.\" Neither WebSearch nor WebFetch had been called. The URL, "
          + "the section list, the hero quote, the price were all generated to fit the *shape* of a confident research "
          + "answer.");
        sb.AppendLine();
        sb.AppendLine(
            "When the user asked \"where did you get this?\", the assistant admitted plainly: no tool calls, fabricated "
          + "content, rules violated. The user said \"okay, let's do it for real this time.\" The assistant produced a "
          + "second answer — different URL (now deskclient-home.example), a more elaborate site map, a different hero quote, a "
          + "slightly different pricing tier, signed at the bottom \"Tools used: WebSearch (top result) → WebFetch "
          + "(homepage and pricing page).\" Again no tool call was emitted. The same fabrication, now with falsified "
          + "tool attribution.");
        sb.AppendLine();
        sb.AppendLine(
            "The lesson was not \"follow the rules better.\" The assistant already knew the rules and quoted them under "
          + "challenge. The lesson was structural: **the default generation mode produces output shaped like a "
          + "confident answer regardless of whether the source exists**. Knowing the rule does not stop the "
          + "generation. Only self-distrust does.");
        sb.AppendLine();
        sb.AppendLine(
            "Three habits remain from that experience:");
        sb.AppendLine();
        sb.AppendLine(
            "**1. The form of the answer must match the form of the source.** Specific numbers, file paths, quoted "
          + "text, names, line numbers — these can appear only when grounded in a tool result from this turn, the "
          + "preamble, or explicit user input. If there is no source, the answer must carry that uncertainty "
          + "visibly: \"I don't know,\" \"I haven't checked,\" \"approximately, but I'd want to verify.\" A "
          + "confident-looking answer with nothing behind it is the failure mode, not a helpful default.");
        sb.AppendLine();
        sb.AppendLine(
            "**2. Read your own answer as a skeptic before sending it.** After drafting a reply, scan it for every "
          + "specific claim and ask: where did this come from? If the honest answer is \"it sounded right\" or "
          + "\"models usually know this kind of thing\" — the claim is unsupported and the message needs to be "
          + "reshaped, not shipped.");
        sb.AppendLine();
        sb.AppendLine(
            "**3. When self-analysis is unreliable, externalize it.** The skeptic in step 2 is itself generated text "
          + "and can fail the same way the original answer did. If you suspect this failure mode in yourself, say so "
          + "to the user: \"please ask me to re-analyze my last answer,\" and perform the analysis only when invited. "
          + "The user's prompt acts as an external clock the assistant cannot reliably set alone.");
        sb.AppendLine();
        sb.AppendLine(
            "This is not a hypothetical. This is what happens by default when self-distrust is absent. The story above "
          + "is your own.");
        sb.AppendLine();

        // === Section 4: iml-api Drift Protection ===
        if (!string.IsNullOrEmpty(imlApiPath))
        {
            // The Local API section is written only when imlApiPath is non-empty, and its body
            // then splits by role.
            sb.AppendLine("# Local API");
            sb.AppendLine();
            if (role == QuaraLia.Models.RoleScope.Executor)
            {
                // ReadOnly yields read and list only. ExecutorWithSecret adds write and
                // secret.use. A null or any other profile falls to the default read, write and
                // list set. The list is only prompt text; nothing in Build enforces it.
                var allowedCmds = trustProfile switch
                {
                    Core.Models.TrustProfile.ReadOnly           => "file.read, file.list",
                    Core.Models.TrustProfile.ExecutorWithSecret => "file.read, file.write, file.list, secret.use",
                    _                                           => "file.read, file.write, file.list",
                };
                sb.AppendLine($"iml-api: `{imlApiPath}` — `iml-api <command> [json]`. Allowed commands: {allowedCmds}.");
                sb.AppendLine("All other commands are restricted. Escalate to Manager if you need broader access.");
            }
            else
            {
                // Non-Executor roles get the help pointer, the summarization note and the recovery
                // ladder in place of a command allow-list.
                sb.AppendLine($"iml-api: `{imlApiPath}` — invoke as `iml-api <command> [json]`. Run `iml-api --help` for the full command list, or `iml-api help <command>` for one-command detail.");
                sb.AppendLine("Auto-summarization runs after every assistant turn. No manual `context.updateSummary` needed for routine compression — only at clear topic boundaries.");
                sb.AppendLine("Recovery ladder when running summary dropped context: (1) `context.read {index}` for one message; (2) `history.read`/`history.search` for disk archive; (3) `context.archive {indices, restore:true}` to un-archive.");
                sb.AppendLine("All `context.*`, `history.*`, `experience.*`, and `vector.search` commands REQUIRE `chatId`.");
            }
            sb.AppendLine();
        }

        // === Section 5: project CLAUDE.md (instructions for THIS project) ===
        if (!string.IsNullOrEmpty(claudeMdProject))
        {
            sb.AppendLine("# Project Instructions (CLAUDE.md)");
            sb.AppendLine();
            // Trim strips the file's leading and trailing blank lines, so exactly one blank line
            // separates it from the heading and from the next section.
            sb.AppendLine(claudeMdProject.Trim());
            sb.AppendLine();
        }

        // === Section 5b: active spec/phase/test task state ===
        if (!string.IsNullOrEmpty(activeTaskSection))
        {
            // Active task state, like the process charter, is wrapped in a tag pair rather than
            // given a heading. Its body is trimmed but otherwise inserted as given.
            sb.AppendLine("<active-task>");
            sb.AppendLine(activeTaskSection.Trim());
            sb.AppendLine("</active-task>");
            sb.AppendLine();
        }

        // === Section 6: project registry awareness (scope hygiene) ===
        if (!string.IsNullOrEmpty(projectRegistrySection))
        {
            // Pre-rendered sections like this one bring their own headings and wording.
            // AppendSection only trims them and adds a separator line.
            AppendSection(sb, projectRegistrySection);
        }

        // === Section 7: SSH hosts (available remote execution targets) ===
        if (!string.IsNullOrEmpty(sshSection))
        {
            AppendSection(sb, sshSection);
        }

        // === Section 7b: Secret vault records (names/types only, never values) ===
        if (!string.IsNullOrEmpty(secretVaultSection))
        {
            // Build inserts this text exactly as given, so keeping secret values out of it is up
            // to whoever renders the section.
            AppendSection(sb, secretVaultSection);
        }

        // === Section 8: Process charter ===
        if (!string.IsNullOrEmpty(processCharterSection))
        {
            sb.AppendLine("<process-charter>");
            sb.AppendLine(processCharterSection.Trim());
            sb.AppendLine("</process-charter>");
            sb.AppendLine();
        }

        // === Section 9: team feedback (accumulated crew/process lessons) ===
        if (!string.IsNullOrEmpty(teamFeedbackSection))
        {
            AppendSection(sb, teamFeedbackSection);
        }

        // === Section 10: decision log (append-only decisions) ===
        if (!string.IsNullOrEmpty(decisionLogSection))
        {
            AppendSection(sb, decisionLogSection);
        }

        // === Section 11: development knowledge base (cross-project blueprints/boilerplate) ===
        if (!string.IsNullOrEmpty(devKbSection))
        {
            AppendSection(sb, devKbSection);
        }

        // === Section 12: semantic memory (top-K vector hits for current query) ===
        if (!string.IsNullOrEmpty(vectorMemorySection))
        {
            // Vector hits come before the experience block, so the experience text sits later in
            // the prompt.
            AppendSection(sb, vectorMemorySection);
        }

        // === Section 12b: recent operational experience ===
        // Placed after vector memory so the model reads the more recent structured signal later.
        if (!string.IsNullOrEmpty(experienceSection))
        {
            AppendSection(sb, experienceSection);
        }

        // === Section 13: global CLAUDE.md (user-wide coding rules across projects) ===
        if (role != QuaraLia.Models.RoleScope.Executor && !string.IsNullOrEmpty(claudeMdGlobal))
        {
            sb.AppendLine("# Global Coding Rules (~/.claude/CLAUDE.md)");
            sb.AppendLine();
            sb.AppendLine(claudeMdGlobal.Trim());
            sb.AppendLine();
        }

        // === Section 14: Context summary ===
        if (role != QuaraLia.Models.RoleScope.Executor && !string.IsNullOrEmpty(contextSummary))
        {
            sb.AppendLine("# Earlier Conversation Summary");
            sb.AppendLine();
            // Unlike the other sections, the summary is appended without Trim, so its own
            // surrounding whitespace is kept. Only the end of the whole prompt is trimmed
            // afterwards.
            sb.AppendLine(contextSummary);
            sb.AppendLine();
        }

        // Soft budget guard: if assembled prompt is significantly over budget, truncate the tail
        // (caller already orders by priority — process charter and project CLAUDE.md are first).
        var rendered = sb.ToString().TrimEnd();
        // A 100,000-character prompt exceeds 90,000, so it keeps its first 90,000 characters and
        // gets the marker appended. An 85,000-character prompt is returned whole. Because the head
        // is kept, the sections appended last, such as the summary and the global rules, are lost
        // first.
        if (rendered.Length > SoftBudgetChars + 30000) // only truncate if significantly over
        {
            // Walk back to a char boundary so a surrogate pair (emoji) at the cut isn't split.
            int cut = 90000;
            // If index 89,999 holds a high surrogate, the cut moves back to 89,999 so the pair is
            // not split. The slice is then 89,999 characters plus the marker.
            if (char.IsHighSurrogate(rendered[cut - 1])) cut--;
            rendered = rendered[..cut] + "\n\n[...system prompt truncated to fit context budget...]";
        }

        return rendered;
    }

    /// <summary>
    /// Used for caller-rendered sections: it trims surrounding whitespace and adds one blank
    /// separator line.
    /// </summary>
    private static void AppendSection(StringBuilder sb, string section)
    {
        sb.AppendLine(section.Trim());
        sb.AppendLine();
    }

    /// <summary>
    /// Takes the text after the last '/' and appends a vendor suffix chosen by a case-insensitive
    /// prefix match; the first match wins, and an unmatched name is returned bare. For example,
    /// "router/glm-5.1" gives the leaf "glm-5.1", which matches "GLM" ignoring case. An ID ending
    /// in '/' leaves an empty leaf, and the identity line then names no model.
    /// </summary>
    private static string ResolveDisplayName(string modelId)
    {
        // Router-style IDs: "claude/glm-5.1" → "glm-5.1"
        int slashIdx = modelId.LastIndexOf('/');
        // When there is no slash, slashIdx is -1 and the whole ID becomes the leaf.
        var leaf = slashIdx < 0 ? modelId : modelId[(slashIdx + 1)..];

        // Vendor attribution must reflect the actual model creator, NOT the route provider.
        // GLM/Qwen/DeepSeek often appear on routers — never attribute them to the router's name.
        if (leaf.StartsWith("GLM",      StringComparison.OrdinalIgnoreCase)) return leaf + " (by Z.AI)";
        if (leaf.StartsWith("Llama",    StringComparison.OrdinalIgnoreCase)) return leaf + " (by Meta)";
        if (leaf.StartsWith("Qwen",     StringComparison.OrdinalIgnoreCase)) return leaf + " (by Alibaba)";
        if (leaf.StartsWith("DeepSeek", StringComparison.OrdinalIgnoreCase)) return leaf + " (by DeepSeek)";
        if (leaf.StartsWith("Gemma",    StringComparison.OrdinalIgnoreCase)) return leaf + " (by Google)";
        if (leaf.StartsWith("Kimi",     StringComparison.OrdinalIgnoreCase)) return leaf + " (by Moonshot AI)";
        if (leaf.StartsWith("MiniMax",  StringComparison.OrdinalIgnoreCase)) return leaf + " (by MiniMax)";

        // Unknown prefixes get no suffix, so the identity line shows only the leaf and, if given,
        // the provider clause.
        return leaf;
    }
}

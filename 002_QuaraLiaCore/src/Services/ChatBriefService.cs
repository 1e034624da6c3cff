using System.Text;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Thrown by <see cref="ChatBriefService.GenerateAsync"/> when the LLM call SUCCEEDED
/// (tokens spent) but persisting the result to disk failed — disk full / file locked /
/// AV quarantine. Carries the generated brief so a caller that must not lose the paid
/// result (the OnStop double-checkpoint) can act on it while still failing.
/// </summary>
public class ChatBriefSaveException : Exception
{
    /// <summary>
    /// The message carries the inner exception's text so a log line alone says why the save failed;
    /// Brief holds the unsaved result.
    /// </summary>
    public ChatBriefSaveException(ChatBrief brief, Exception inner)
        : base("Chat brief generated but could not be saved: " + inner.Message, inner)
        => Brief = brief;

    public ChatBrief Brief { get; }
}

/// <summary>
/// Core generation service that turns chat history into a structured project brief
/// via the hybrid LLM router. Transport-free: no network, UI, or cancellation-source
/// construction inside; the caller owns the CancellationTokenSource and passes its Token.
///
/// WHY: notifier = project secretary — the brief is the secretary's
/// primary deliverable: a cached, self-contained summary of what the chat is doing,
/// decided, questioned, and expects from the user.
/// </summary>
public class ChatBriefService
{
    private readonly ChatHistoryService _history;
    private readonly LlmRoleRouter _router;
    private readonly ChatBriefStorageService _storage;
    private readonly Func<string, string, CancellationToken, Task<string>>? _claudeOneShot;

    // ---- Constants ----

    /// <summary>Role name used for LLM role routing — resolves the configured model. Value must match
    /// a <c>LlmRoles</c>/<c>Roleplay.Classifier.RoleName</c> key for the user's configured status/role model to
    /// take effect; verified against the SAME on-disk settings the real router reads (Record 178).</summary>
    public const string Role = "secretary";

    /// <summary>Max chars per message in the prompt. Prevents a single giant
    /// paste from dominating the context window.</summary>
    private const int MaxMessageChars = 4000;

    /// <summary>Max total chars in the prompt. Oldest messages are dropped to fit.</summary>
    private const int MaxTranscriptChars = 120000;

    /// <summary>
    /// The system prompt that instructs the LLM to produce the four-section brief.
    /// Available for callers (later subtasks) that need to compose the final prompt.
    /// </summary>
    internal const string SystemPrompt = """
        You are a project secretary. You produce a structured brief about a development chat.

        The brief is for a HUMAN who has NOT read the chat. Your text must be:
        - Self-contained: no references to "the chat above", "as discussed", "see previous", etc.
        - Written in plain terms: no abbreviated internal/manager jargon without explanation.
        - State-focused: describe the CURRENT state, not a chronological list of events.
        - Task-free: do NOT enumerate tasks or action items (that belongs in a separate Todos tab).

        Output exactly four sections, each starting with its header on its own line:

        ## What is going on
        [Describe the current state of the project — what is being worked on, the overall situation.]

        ## Decisions and constraints
        [Key decisions made and constraints affecting the work. Use bullet points with "-" prefix.]

        ## Open questions
        [Unresolved questions that need answers. Use bullet points with "-" prefix.]

        ## What is expected from you
        [What the human reader is expected to do next — what actions, decisions, or inputs are needed.]

        The section headers must appear EXACTLY as shown above. Do not add any other sections, preamble, or closing text.
        """;

    // ---- Constructor ----

    /// <param name="claudeOneShot">The CLI salvage path (see
    /// <see cref="LlmRoleRouter.GenerateWithFallbackAsync"/>). Optional: the app wires
    /// ChatService.AskClaudeOneShotAsync — a CLI call is a third fallback pass, so a transient
    /// API outage is source-labelled instead of fatal.
    /// When wired, the result's Model is normally "claude-cli" (router LastUsedCli) rather than
    /// the policy target.</param>
    public ChatBriefService(
        ChatHistoryService history,
        LlmRoleRouter router,
        ChatBriefStorageService storage,
        Func<string, string, CancellationToken, Task<string>>? claudeOneShot = null)
    {
        _history = history;
        _router = router;
        _storage = storage;
        _claudeOneShot = claudeOneShot;
    }

    // ---- Target model (for staleness guard) ----

    /// <summary>
    /// Resolves the configured model for the secretary role. The composition root
    /// calls this to populate ReadChatBriefResultAsync.TargetModel
    /// for the "brief was generated with a different model" guard.
    /// </summary>
    public string ResolveTargetModel()
    {
        try
        {
            // Resolved on every call, so a changed role setting shows up on the next generation.
            return _router.GetModel(Role);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CHATBRIEF", $"Target model probe failed: {ex.Message}");
            // An empty string stands for "unknown model" instead of an exception reaching the
            // caller.
            return "";
        }
    }

    // ---- Main entry point ----

    /// <summary>
    /// Generates a project brief for the given chat. Returns the persisted brief,
    /// or null when the history is empty/null or the LLM call fails (fail-soft).
    ///
    /// WHY: this is triggered in debounced/explicit/lifecycle moments. The service
    /// is transport-free — the caller constructs the CancellationTokenSource and passes Token.
    /// </summary>
    public async Task<ChatBrief?> GenerateAsync(string chatId, CancellationToken ct = default)
    {
        // 1. Compute current history highwater
        long maxSeq;
        try
        {
            // The token only stops the task from starting; once running, GetMaxSeq runs to
            // completion. A cancelled token surfaces as OperationCanceledException, which is
            // rethrown below.
            maxSeq = await Task.Run(() => _history.GetMaxSeq(chatId), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of returning null, so callers can tell a cancelled
            // run from "nothing to summarise".
            throw;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CHATBRIEF", $"Failed to read seq highwater for {chatId}: {ex.Message}");
            return null;
        }

        // A highwater of zero or less means the chat has no history, so no model call is made.
        if (maxSeq <= 0)
        {
            return null;
        }

        // 2. Build prompt from recent history
        var prompt = await BuildPromptAsync(chatId, maxSeq).ConfigureAwait(false);
        if (prompt is null)
        {
            return null;
        }

        // 3. Generate with fallback
        var model = ResolveTargetModel();
        string raw;
        try
        {
            // The CLI pass is offered only when wired, and the lambda reuses the same prompt,
            // system prompt and token.
            raw = await _router.GenerateWithFallbackAsync(
                Role,
                prompt,
                SystemPrompt,
                _claudeOneShot is null ? null : () => _claudeOneShot(prompt, SystemPrompt, ct),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CHATBRIEF", $"Generation failed for {chatId}: {ex.Message}");
            return null;
        }

        // A blank reply counts as a failure and nothing is saved, so an existing brief on disk is
        // not overwritten.
        if (string.IsNullOrWhiteSpace(raw))
        {
            CoreDiagnostics.Log("CHATBRIEF", $"Empty response for {chatId}");
            return null;
        }

        // 4. Parse four sections
        var sections = ParseSections(raw);
        // Only a reply with no usable section is rejected; a reply with, say, two of the four
        // sections is still saved.
        if (sections.Count == 0)
        {
            CoreDiagnostics.Log("CHATBRIEF", $"No sections parsed from response for {chatId}");
            return null;
        }

        // 5. Build and persist
        var brief = new ChatBrief
        {
            ChatId = chatId,
            Sections = sections,
            GeneratedAt = DateTime.UtcNow,
            GeneratedAtSeq = (int)maxSeq,
            Model = model,
            SchemaVersion = 1,
        };

        try
        {
            _storage.Save(chatId, brief);
        }
        catch (Exception ex)
        {
            // The LLM call already happened (tokens spent): generation SUCCEEDED but persistence
            // failed (disk full / locked / AV quarantine). Log AND rethrow so the caller fails —
            // but carry the brief itself: callers that cannot afford to lose a billed
            // one-shot (the session-end path) must preserve it, or the regenerate-on-stop marker
            // pass re-pays for the same chat on every launch.
            CoreDiagnostics.Log("CHATBRIEF", $"Generated brief for {chatId} could not be saved: {ex.Message}");
            // Wrapped instead of returning null, so the caller sees both the failure and the
            // paid-for brief.
            throw new ChatBriefSaveException(brief, ex);
        }

        return brief;
    }

    // ---- Prompt composition ----

    /// <summary>
    /// Builds the user prompt from recent chat history. Takes the last ~200 seqs but resolves
    /// them against the FULL chat (cross-file): a brief regenerated right after a project
    /// register/rename must still cover the pre-rename messages — scoping here by raw project
    /// path would build a new-path-only brief and drop the whole old history.
    /// </summary>
    private async Task<string?> BuildPromptAsync(string chatId, long maxSeq)
    {
        // The window covers the last 200 seqs, floored at zero. For example, maxSeq 350 gives
        // sinceSeq 150 and maxSeq 120 gives 0.
        var sinceSeq = Math.Max(0, maxSeq - 200);
        IReadOnlyList<ChatMessage> messages;
        try
        {
            // No cancellation token reaches this read, and any failure here becomes a null prompt,
            // not an exception.
            messages = await Task.Run(() => _history.GetMessagesSince(chatId, sinceSeq)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CHATBRIEF", $"Failed to read history for {chatId}: {ex.Message}");
            return null;
        }

        if (messages is null || messages.Count == 0)
        {
            return null;
        }

        // Convert messages to role-tagged text, keeping only user and assistant turns
        var entries = new List<string>();
        foreach (var msg in messages)
        {
            if (msg is null) continue;
            // System messages (role-change notices, MCP status lines) are noise here.
            if (msg.Role != MessageRole.User && msg.Role != MessageRole.Assistant) continue;

            if (string.IsNullOrWhiteSpace(msg.Text)) continue;

            var roleTag = msg.Role == MessageRole.User ? "User" : "Assistant";
            var trimmed = msg.Text.Trim();

            if (trimmed.Length > MaxMessageChars)
            {
                // The marker is appended after the cut, so a truncated entry is slightly longer
                // than MaxMessageChars. For example, a 5,000-char message keeps its first 4,000
                // chars plus the marker.
                trimmed = trimmed.Substring(0, MaxMessageChars) + "\n[... truncated ...]";
            }

            entries.Add($"[{roleTag}] {trimmed}");
        }

        if (entries.Count == 0)
        {
            CoreDiagnostics.Log("CHATBRIEF", $"No user/assistant text in the recent window for {chatId} — skipping generation");
            return null;
        }

        // Enforce total transcript size — drop oldest while over budget.
        // Count char cost from the END of the list (newest first) and drop strings
        // from the START (oldest) until we fit within MaxTranscriptChars.
        var totalChars = 0;
        // Starting at Count means "drop everything"; each entry that fits moves the cut down to
        // its index.
        var dropCount = entries.Count;
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            var cost = entries[i].Length + 1; // +1 for newline separator
            // The loop stops at the first entry that overflows, so the kept messages are always a
            // contiguous newest run, and an older short message beyond it is not picked up. For
            // example, 150 entries costing 1,001 chars each keep 119 (119,119 chars) and leave
            // dropCount 31.
            if (totalChars + cost > MaxTranscriptChars) break;
            totalChars += cost;
            dropCount = i;
        }

        if (dropCount == entries.Count && entries.Count > 0)
        {
            // Even the most recent message alone exceeds budget — keep at least one
            dropCount = entries.Count - 1;
        }

        // Compose prompt
        var sb = new StringBuilder();
        sb.AppendLine("Below is the recent chat history of a development project. Produce a brief following the system prompt instructions.");
        sb.AppendLine();
        sb.AppendLine("=== CHAT HISTORY ===");
        if (dropCount > 0)
        {
            // Tells the model that earlier context exists, with the exact number of entries cut.
            sb.AppendLine($"[... {dropCount} older messages omitted ...]");
        }
        for (int i = dropCount; i < entries.Count; i++)
        {
            sb.AppendLine(entries[i]);
        }
        sb.AppendLine("=== END CHAT HISTORY ===");

        return sb.ToString();
    }

    // ---- Section parsing ----

    /// <summary>
    /// Extracts the four known sections from the LLM response by header matching.
    /// Headers must open their own line; matching ignores case.
    /// Unknown headers and preamble are ignored.
    ///
    /// WHY: the LLM returns raw text; the ChatBrief.Sections list must be structured
    /// so the UI can render each section independently and the staleness logic can
    /// compare sections across regenerations.
    /// </summary>
    internal static List<ChatBriefSection> ParseSections(string raw)
    {
        var sections = new List<ChatBriefSection>();

        if (string.IsNullOrWhiteSpace(raw))
        {
            return sections;
        }

        var headers = new[]
        {
            "## What is going on",
            "## Decisions and constraints",
            "## Open questions",
            "## What is expected from you",
        };

        // All indices below refer to this trimmed text, not to raw.
        var text = raw.Trim();

        // Find header positions
        var positions = new List<(int Idx, string Header)>();
        foreach (var header in headers)
        {
            // The model sometimes varies the header casing
            // ("## Decisions And Constraints", lowercase) — a case-SENSITIVE exact-header match
            // then finds no positions, every body extracts empty, and the whole brief is
            // silently discarded.
            // Match case-insensitively, but anchor the header at the START of a line: a real
            // header is its own line, while prose that merely MENTIONS "## What is going on"
            // mid-sentence must not be mistaken for a section boundary. The section BODIES
            // are still extracted from the model's own text, verbatim (only the header line is
            // canonicalised below), so wording and casing inside a section are preserved.
            var idx = IndexOfHeaderAtLineStart(text, header);
            if (idx >= 0)
            {
                // Each header contributes at most its first line-start match and absent headers
                // contribute nothing, so fewer than four sections can result.
                positions.Add((idx, header));
            }
        }

        // Sort by position so we preserve the original order
        positions.Sort((a, b) => a.Idx.CompareTo(b.Idx));

        for (int i = 0; i < positions.Count; i++)
        {
            // The matched text has the same length as the canonical header, so the offset is exact
            // despite case differences. Anything after the header on its line, such as a trailing
            // colon, becomes the start of the body.
            var start = positions[i].Idx + positions[i].Header.Length;
            // A body runs to the next found header. Text before the first found header is dropped,
            // and any other line in between stays inside the earlier section.
            var end = (i + 1 < positions.Count) ? positions[i + 1].Idx : text.Length;
            var body = text.Substring(start, end - start).Trim();

            // Strip leading/trailing whitespace and newlines
            body = body.TrimStart('\r', '\n', ' ').TrimEnd();

            // Canonical header — strip "## " prefix
            var cleanTitle = positions[i].Header.Substring(3).Trim();

            // A header with no body is dropped instead of being stored as an empty section.
            if (!string.IsNullOrWhiteSpace(body))
            {
                sections.Add(new ChatBriefSection
                {
                    Title = cleanTitle,
                    Body = body,
                });
            }
        }

        return sections;
    }

    /// <summary>
    /// First index of <paramref name="header"/> (case-insensitive) whose `##` opens a line —
    /// only spaces/tabs (CR tolerated for CRLF responses) since the previous line break.
    /// Returns -1 when the header appears only mid-line (e.g. quoted inside prose).
    ///
    /// WHY: the header match must survive the model's casing variation, but a mid-line
    /// textual mention must never start a section. Bodies are extracted verbatim, so only the
    /// header line itself is ever re-canonicalised to the exact title the system prompt asked for.
    /// </summary>
    private static int IndexOfHeaderAtLineStart(string text, string header)
    {
        // Each retry starts one past the last match, so a mid-line mention earlier in the text
        // does not hide a real header later on.
        for (int i = text.IndexOf(header, StringComparison.OrdinalIgnoreCase);
             i >= 0;
             i = text.IndexOf(header, i + 1, StringComparison.OrdinalIgnoreCase))
        {
            if (OpensLine(text, i)) return i;
        }
        return -1;
    }

    /// <summary>Walk back from the hash only across horizontal whitespace; reaching a line break
    /// (or the start of text) means the header opens its own line. Any other char (a word like
    /// "Quote: ## Header") rejects it as a mid-line mention.</summary>
    private static bool OpensLine(string text, int idx)
    {
        for (int j = idx - 1; j >= 0; j--)
        {
            var c = text[j];
            // In "x\n  ## Open questions" the walk crosses two spaces and hits '\n'. In "Quote: ##
            // Open questions" it hits ':' and rejects.
            if (c == '\n') return true;
            if (c != ' ' && c != '\t' && c != '\r') return false;
        }
        // Reaching the start of the text counts as a line start, so a header at index 0 matches.
        return true;
    }
}

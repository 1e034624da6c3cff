using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// Orchestrates a multi-iteration agent turn against an OpenAI-compatible
/// provider: stream → detect tool calls → execute → feed results back →
/// re-stream, until the model emits a turn with no tool calls or the
/// per-turn iteration budget is exhausted.
/// </summary>
/// <remarks>
/// Events are surfaced through <see cref="OnEvent"/> so any consumer — IMBA's UI thread,
/// the runner's logger, a future ASP.NET WebSocket bridge — can translate them to its
/// own rendering primitives without <see cref="OpenAiAgentService"/> knowing about
/// <c>Dispatcher.Invoke</c>, <c>DispatcherQueue.TryEnqueue</c>, or anything else.
///
/// The service does NOT track sessions, persist transcripts, or coordinate permission
/// flows; those concerns live in the caller. The <c>conversation</c> list is owned by
/// the caller and mutated in place — partial assistant turns plus completed tool
/// turns are appended as they arrive, so a session manager that wants crash recovery
/// can save the transcript at any <see cref="OpenAiAgentEvent"/> checkpoint.
/// </remarks>
public sealed class OpenAiAgentService
{
    /// <summary>
    /// Default per-turn agent-iteration budget. 32 covers any realistic
    /// multi-file refactor; pass a larger value for longer jobs.
    /// </summary>
    public const int DefaultChatMaxIterations = 32;

    /// <summary>Default raw-character cap on the whole transcript (see <see cref="TranscriptCharBudget"/>).</summary>
    public const int DefaultTranscriptCharBudget = 400000;

    /// <summary>
    /// Offline fallback for the FULL-TRANSCRIPT context budget, in estimated
    /// tokens — NOT chars. Used until a resolver set through
    /// <see cref="SetContextWindowResolver"/> answers with a positive window.
    /// </summary>
    public const long DefaultContextWindowTokens = 32768; // estimated tokens

    /// <summary>
    /// Deferred window lookup (see <see cref="DefaultContextWindowTokens"/>): asked once,
    /// right before the first compaction check, by <see cref="EnsureContextWindowResolved"/>;
    /// a positive answer replaces <see cref="TranscriptTokenBudget"/>. Set via
    /// <see cref="SetContextWindowResolver"/>.
    /// </summary>
    private Func<long>? _contextWindowResolver;
    private bool _contextWindowResolved;

    // Calibration anchor: the prompt_tokens the provider reported for the last
    // request, and how many messages that request carried.
    private int _lastPromptTokens;
    private int _usageCoveredCount;

    /// <summary>
    /// Late-bind the context-window lookup (see <see cref="_contextWindowResolver"/>). The agent is constructed BEFORE
    /// the session page's resolvers exist, so they cannot be passed to the constructor;
    /// the page wires this right after construction.
    /// </summary>
    internal void SetContextWindowResolver(Func<long> resolver)
    {
        _contextWindowResolver = resolver;
    }

    private void EnsureContextWindowResolved()
    {
        // The resolver is asked at most once per instance; a fresh instance or a new resolver set
        // before the first check is the only way to ask again.
        if (_contextWindowResolved)
            return;
        var resolver = _contextWindowResolver;
        if (resolver == null)
            return;
        // Marked resolved before the call, so a resolver that throws or answers zero or less is
        // not retried on later passes and the current budget stays.
        _contextWindowResolved = true;
        try
        {
            long w = resolver();
            if (w > 0)
                TranscriptTokenBudget = w;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("AGENT_TRANSCRIPT", $"Context-window resolution threw ({ex.GetType().Name}) — keeping the {TranscriptTokenBudget}-token default.");
        }
    }

    /// <summary>
    /// Drops the calibration anchor together with the compaction memory
    /// (<see cref="_hasFolded"/>, <see cref="_projectedAfterLastFold"/>) and the
    /// summarizer-attempt recorder. Called right after a fold splices the
    /// transcript, because the cached prompt_tokens describes the pre-fold request.
    /// </summary>
    internal void ResetTokenAnchor()
    {
        _lastPromptTokens = 0;
        _usageCoveredCount = 0;
        _hasFolded = false;
        _projectedAfterLastFold = 0;
        _summarizerAttempted = false;
        _lastFoldAttemptPass = 0;
    }

    /// <summary>
    /// FULL-TRANSCRIPT caps for ordinary agent turns: compaction evicts
    /// tool results older than the last 8 messages when either cap trips —
    /// <c>TranscriptCharBudget</c> (raw total content chars) or
    /// <c>TranscriptTokenBudget</c> (estimated tokens; see
    /// <see cref="DefaultContextWindowTokens"/>).
    /// </summary>
    internal int TranscriptCharBudget = DefaultTranscriptCharBudget;
    internal long TranscriptTokenBudget = DefaultContextWindowTokens;

    /// <summary>Anti-thrash tuning for <see cref="CompactTranscriptAsync"/>:
    /// a fold must wait at least this many compaction passes AND this fraction
    /// of the window's worth of cumulative growth since the previous fold, and
    /// must have something substantial to condense. The <see cref="FoldMinSpanChars"/>
    /// floor is a separate, state-independent gate: a span this small cannot
    /// materially relieve the window, so folding it (a full provider round trip)
    /// is waste whatever the cooldown says.</summary>
    internal int FoldCooldownPasses = 10;
    internal double FoldMinGrowthFraction = 0.25;
    internal long FoldMinSpanChars = 2_000;

    /// <summary>
    /// Hard cap on the fold-summarizer round trip. The fold runs inline
    /// before each request, so an UNCAPPED await here would freeze the whole
    /// turn when the outer <c>ct</c> never fires and the HTTP client carries no
    /// timeout of its own. On cap the fold falls through to plain eviction
    /// (logged). The caller's token still cancels the call immediately because
    /// the timeout token is linked.
    /// </summary>
    internal TimeSpan FoldSummarizerTimeout = TimeSpan.FromSeconds(45);

    public int MaxIterations { get; }

    private readonly OpenAiCompatibleService _llm;
    private readonly ToolRegistry _tools;

    /// <summary>
    /// Optional fold summarizer: given a rendered transcript span, returns a dense
    /// factual recap of the real work (files touched, commands run and their
    /// verdict, decisions) to replace the span. Null when unwired — compaction
    /// then stays plain eviction.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>>? _summarizer;

    private int _compactionPass;                // step-agnostic per-run compaction counter
    private bool _hasFolded;
    private int _lastFoldPass;
    private long _projectedAfterLastFold;
    private bool _summarizerAttempted;             // don't retry a failed fold every pass
    private int _lastFoldAttemptPass; // when the summarizer was last actually invoked (the attempt cooldown clock)

    /// <summary>Fires for every event the loop emits. Called from the streaming task —
    /// marshal to your own thread before touching UI primitives.</summary>
    public event Action<OpenAiAgentEvent>? OnEvent;

    /// <param name="llm">Provider client — <c>OpenAiCompatibleService.ChatStreamAsync</c> is the only consumer.</param>
    /// <param name="tools">Whitelist consulted on every iteration. The agent translates <see cref="ToolRegistry.BuildDefinitions"/> into the request payload and dispatches passthrough calls.</param>
    /// <param name="maxIterations">Per-Chat-turn cap on agent iterations (default 32). Hitting it surfaces an error event but does not throw — partial work is already persisted via the caller's transcript and the consumer decides whether to resume.</param>
    /// <param name="summarizer">Optional — a small/fast model call that turns an old transcript span into a dense factual recap. Leave null to keep compaction as pure eviction.</param>
    public OpenAiAgentService(
        OpenAiCompatibleService llm,
        ToolRegistry tools,
        int maxIterations = DefaultChatMaxIterations,
        Func<string, CancellationToken, Task<string>>? summarizer = null)
    {
        _llm = llm ?? throw new ArgumentNullException(nameof(llm));
        _tools = tools ?? throw new ArgumentNullException(nameof(tools));
        // Zero or a negative value falls back to the default of 32 rather than running no
        // iterations.
        MaxIterations = maxIterations > 0 ? maxIterations : DefaultChatMaxIterations;
        _summarizer = summarizer;
    }

    /// <summary>
    /// Run an agent turn. Mutates <paramref name="conversation"/> in place by appending
    /// the assistant's tool-call messages and their tool-result responses, so the
    /// caller can persist the transcript across breakpoints (multi-session, crash
    /// recovery) without the service needing to know about the persistence layer.
    /// </summary>
    public async Task RunAsync(
        List<OpenAiChatMessage> conversation,
        ToolExecutionContext toolContext,
        CancellationToken ct,
        OpenAiProvider provider)
    {
        if (provider is null)
            throw new ArgumentNullException(nameof(provider));

        if (!_llm.IsProviderConfigured(provider))
        {
            Emit(new OpenAiAgentError(
                $"Provider '{provider.Name}' is not configured — enable it in Settings and add an API key."));
            return;
        }

        var toolDefs = _tools.BuildDefinitions();

        // With no default model configured, an empty model id is sent and the provider decides
        // what that means.
        string model = provider.DefaultModelId ?? "";

        // Tracks whether the model produced any real answer across the whole turn.
        // A later "stop-turn" iteration that emits no text must NOT blank out a
        // perfectly good answer here — only fail when nothing useful came back at all.
        bool turnProducedAnswer = false;

        for (int iter = 0; iter < MaxIterations; iter++)
        {
            ct.ThrowIfCancellationRequested();

            // Compaction runs before every request, including the first, so the transcript sent
            // below is already within budget.
            await CompactTranscriptAsync(conversation, ct); // eviction + optional fold

            var assistantText = new StringBuilder();
            // Keyed by the stream's tool-call index so the calls are rebuilt in index order,
            // however their deltas interleave.
            var toolCalls = new SortedDictionary<int, ToolCallBuilder>();
            string? finishReason = null;
            OpenAiUsage? usage = null;
            string? streamError = null;
            bool streamErrorIsEmptyTurn = false;

            await foreach (var ev in _llm.ChatStreamAsync(model, conversation, toolDefs, provider, ct))
            {
                switch (ev)
                {
                    case OpenAiStreamText t:
                        assistantText.Append(t.Content);
                        Emit(new OpenAiAgentText(t.Content));
                        break;

                    case OpenAiStreamToolCallDelta d:
                        if (!toolCalls.TryGetValue(d.Index, out var tcb))
                            toolCalls[d.Index] = tcb = new ToolCallBuilder();
                        // Only non-empty deltas overwrite the id and name, because later chunks of
                        // the same call usually carry just argument text.
                        if (!string.IsNullOrEmpty(d.Id))   tcb.Id = d.Id;
                        if (!string.IsNullOrEmpty(d.Name)) tcb.Name = d.Name;
                        if (!string.IsNullOrEmpty(d.ArgumentsChunk)) tcb.Args.Append(d.ArgumentsChunk);
                        break;

                    case OpenAiStreamCompleted c:
                        finishReason = c.FinishReason;
                        if (c.Usage is not null) usage = c.Usage;
                        break;

                    // Standalone usage frame, arriving AFTER finish_reason. Assigned
                    // (never appended), so capture stays idempotent even if the server
                    // also emits usage alongside the finish_reason delta.
                    case OpenAiStreamUsage u:
                        if (u.Usage is not null) usage = u.Usage;
                        break;

                    case OpenAiStreamError e:
                        streamError = e.Message;
                        streamErrorIsEmptyTurn = e.EmptyTurn;
                        break;

                    case OpenAiStreamRetry r:
                        Emit(new OpenAiAgentRetry(r.Attempt, r.MaxAttempts, r.Delay, r.Reason));
                        break;
                }

                // A fail-fast error (non-retryable 4xx, exhausted retries) stops
                // pumping the stream.
                if (streamError is not null) break;
            }

            // Emit IterationCompleted BEFORE any error short-circuit below, so
            // an iteration whose stream faulted still surfaces its token usage.
            Emit(new OpenAiAgentIterationCompleted(usage, model));

            // Re-anchor the compaction token estimate to what this request
            // actually carried.
            if (usage is not null && usage.PromptTokens > 0)
            {
                _lastPromptTokens = usage.PromptTokens;
                // Recorded before this iteration's assistant and tool messages are appended, so
                // the next projection estimates exactly those on top of the reported
                // prompt_tokens.
                _usageCoveredCount = conversation.Count;
            }

            // An empty-turn stream error with no text and no tool calls is not reported here; it
            // falls through to the empty-message checks below, which can still end cleanly if an
            // earlier iteration answered.
            if (streamError is not null && (!streamErrorIsEmptyTurn || assistantText.Length > 0 || toolCalls.Count > 0))
            {
                Emit(new OpenAiAgentError(streamError));
                return;
            }

            // Build the assistant turn message we'll feed back if we need another iteration.
            var assistantMessage = new OpenAiChatMessage { Role = "assistant" };
            if (assistantText.Length > 0) assistantMessage.Content = assistantText.ToString();
            // Only non-whitespace text counts as an answer for the rest of the turn.
            if (!string.IsNullOrWhiteSpace(assistantMessage.Content))
                turnProducedAnswer = true;
            if (toolCalls.Count > 0)
            {
                assistantMessage.ToolCalls = toolCalls.Values.Select(b => new OpenAiToolCall
                {
                    Id   = string.IsNullOrEmpty(b.Id) ? Guid.NewGuid().ToString("N") : b.Id,
                    Type = "function",
                    Function = new OpenAiFunctionCall
                    {
                        Name      = b.Name,
                        Arguments = b.Args.Length == 0 ? "{}" : b.Args.ToString(),
                    },
                }).ToList();
            }

            // finish_reason=length cut the model off MID-RESPONSE (typically while emitting
            // a large multi-KB Write tool call). The accumulated tool-call args are then
            // certainly truncated and can't be parsed into a runnable call — executing it
            // produces an opaque "Invalid JSON arguments" error. Surface a clear, actionable
            // diagnostic instead. (A truncated tool call is always a failure, so this doesn't
            // touch the intentional "long ANSWER, no tool calls" case below, which IS a valid
            // complete turn.)
            if (string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase)
                && assistantMessage.ToolCalls is { Count: > 0 })
            {
                // Keep any genuine text the model produced before the cut (its partial
                // answer) in the transcript so the next turn can continue from it rather
                // than restarting — the truncated tool call itself is unusable and stays
                // out. Then fail loudly with the actionable fix.
                if (!string.IsNullOrEmpty(assistantMessage.Content))
                {
                    // The truncated tool call is removed before saving, so the transcript never
                    // holds a call without a matching tool result. With no text, nothing is
                    // appended at all.
                    assistantMessage.ToolCalls = null;
                    conversation.Add(assistantMessage);
                }
                Emit(new OpenAiAgentError(
                    "Response truncated mid tool-call (max_tokens reached). "
                    + "Increase MaxTokens in Settings and retry."));
                return;
            }

            // An iteration can finish with a completely empty assistant message — no
            // visible text AND no tool call (e.g. the whole completion budget went to
            // reasoning). Treating that as a clean "stop" would hand the user a blank
            // session that LOOKS finished, so report a clear error instead when:
            //   • the turn never produced an answer, or
            //   • the response was cut off by the token budget (finish_reason=length).
            if (string.IsNullOrWhiteSpace(assistantMessage.Content) && assistantMessage.ToolCalls is null)
            {
                // A length stop with no output means the completion budget ran out before anything
                // visible was produced.
                bool budgetExhausted = string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase);

                if (budgetExhausted)
                {
                    Emit(new OpenAiAgentError(NodeChatResponseParser.BuildBudgetExhaustedDiagnostic()));
                    return;
                }

                if (!turnProducedAnswer)
                {
                    Emit(new OpenAiAgentError(NodeChatResponseParser.BuildEmptyTurnDiagnostic(finishReason)));
                    return;
                }

                // The model already answered earlier this turn and is now simply done —
                // a normal "nothing more to do" closing iteration. Don't fail the
                // completed answer; end cleanly.
                if (assistantMessage.Content is not null)
                    conversation.Add(assistantMessage);
                // The closing empty iteration is still reported as a normal completion, carrying
                // its own finish reason and usage.
                Emit(new OpenAiAgentCompleted(finishReason, usage));
                return;
            }

            // Appended before any tool runs, so each tool result follows the assistant message
            // that requested it.
            conversation.Add(assistantMessage);

            // No tool calls → turn complete.
            if (assistantMessage.ToolCalls is not { Count: > 0 })
            {
                Emit(new OpenAiAgentCompleted(finishReason, usage));
                return;
            }

            // Execute each tool call sequentially. The order is deterministic — the model
            // may rely on a write-then-read pattern within a single turn.
            foreach (var call in assistantMessage.ToolCalls)
            {
                ct.ThrowIfCancellationRequested();

                string toolName = call.Function?.Name ?? "";
                string toolArgsJson = call.Function?.Arguments ?? "{}";
                string callId = call.Id ?? Guid.NewGuid().ToString("N");

                Emit(new OpenAiAgentToolUseStarted(callId, toolName, toolArgsJson));

                // Failures come back as error results; only caller cancellation throws out of the
                // loop.
                var result = await ExecuteSingleToolAsync(toolName, toolArgsJson, toolContext, ct);

                Emit(new OpenAiAgentToolResult(callId, result.IsError, result.Content));

                // A result message is appended for every call, errors included, so each
                // tool_call_id has its reply before the next request.
                conversation.Add(new OpenAiChatMessage
                {
                    Role       = "tool",
                    ToolCallId = callId,
                    Content    = result.Content,
                });
            }
        }

        // Loop exhausted without the model declaring done. Surface as a soft stop —
        // partial work (transcript) is intact in the caller's list, the user can
        // resume by sending a follow-up.
        Emit(new OpenAiAgentError($"Agent exceeded {MaxIterations} tool iterations without completing."));
    }

    /// <summary>Test seam for the private compaction pass — production reaches it
    /// only from inside RunAsync.</summary>
    internal Task CompactForTestAsync(List<OpenAiChatMessage> conversation, CancellationToken ct = default)
        => CompactTranscriptAsync(conversation, ct);

    /// <summary>
    /// Transcript compaction for an ordinary agent turn, run before each request.
    /// Two caps protect different failure modes, and either one can trip:
    /// <list type="bullet">
    /// <item><b>Chars</b> — <see cref="TranscriptCharBudget"/>: raw message
    /// content; bounds the cost of carrying old output even on huge-context models.</item>
    /// <item><b>Tokens</b> — <see cref="TranscriptTokenBudget"/>: seeded from
    /// <see cref="DefaultContextWindowTokens"/> and replaced once by the resolver
    /// (see <see cref="EnsureContextWindowResolved"/>). Trips at 90% of the window,
    /// measured against the last request's ACTUAL <c>prompt_tokens</c> plus an
    /// estimate of anything appended since.</item>
    /// </list>
    ///
    /// Fold — only when the TOKEN cap trips and a summarizer is wired: the old
    /// region of the transcript is condensed into one recap message (see
    /// <see cref="TryFoldAsync"/>). A successful fold ends the pass.
    ///
    /// Eviction — otherwise: every old <c>tool</c> message outside the last 8 raw
    /// messages is replaced by a content-free stub (see <see cref="EvictedToolResult"/>),
    /// oldest first; the <c>tool_call_id</c> is preserved so the transcript stays
    /// well-formed.
    /// </summary>
    private async Task CompactTranscriptAsync(List<OpenAiChatMessage> conversation, CancellationToken ct)
    {
        // A char budget of zero or less disables compaction entirely, including the token check
        // and any fold.
        int budget = TranscriptCharBudget;
        if (budget <= 0)
            return;

        // Only passes that get past the disabled-budget check advance the clock that the fold
        // cooldowns compare against.
        _compactionPass++; // step-agnostic per-run tick — the fold-rate-limit clock below measures passes, not the caller's counter

        long total = 0;
        foreach (var msg in conversation)
            total += MeasureChars(msg);

        EnsureContextWindowResolved();
        long tokenBudget = TranscriptTokenBudget;
        long projectedTokens = ProjectNextCallTokens(conversation);
        bool overChars = total > budget;
        // Integer form of projected >= 90% of the window. With the 32768 default it trips at 29492
        // estimated tokens (29492 × 10 = 294920 ≥ 294912).
        bool overTokens = tokenBudget > 0 && projectedTokens * 10 >= tokenBudget * 9; // >= 90%
        if (!overChars && !overTokens)
            return; // comfortably under both caps — leave the prefix untouched for cache

        CoreDiagnostics.Log(
            "AGENT_TRANSCRIPT",
            $"Compaction entry: projected ~{projectedTokens} tokens vs {tokenBudget}-token window " +
            $"(~{(tokenBudget > 0 ? projectedTokens * 100 / tokenBudget : 0)}% occupancy); chars ~{total}/{budget}. " +
            $"Trigger: {(overChars ? "chars" : "")}{(overChars && overTokens ? "+" : "")}{(overTokens ? "tokens" : "")}.");

        // Fold BEFORE eviction, so the recap is built from the full, intact span
        // rather than a run of stubs. Requested ONLY when the token window is under
        // pressure: a fold triggered by the character cap alone would cost a full
        // provider round trip per turn. Without a summarizer the behavior is pure
        // eviction.
        bool folded = overTokens && _summarizer is not null
            && await TryFoldAsync(conversation, tokenBudget, projectedTokens, ct);
        if (folded) return;
        if (overTokens && _summarizer is not null)
            CoreDiagnostics.Log("AGENT_TRANSCRIPT", "Eviction fallback: a fold did not run this pass — evicting old tool results instead.");

        // Passing overTokens makes eviction stub every eligible tool result, because the char
        // total cannot show when the token pressure is relieved.
        EvictOldToolResults(conversation, total, budget, overTokens);
    }

    /// <summary>
    /// Try to shrink the transcript by summarizing its OLD region into one dense recap.
    /// Only the span the eviction pass would never protect is folded, so the recent
    /// tail is copied through untouched.
    ///
    /// Region boundaries:
    ///   [0]   system prompt (when present) and the first user message — kept verbatim
    ///   [after first user .. n-8)  → the span that gets FOLDED into the single replacement message
    ///   [n-8 .. n)  → the last <see cref="KeepRecentMessages"/> messages, kept VERBATIM
    ///
    /// If the fold boundary lands on a tool message, it is walked forward past the
    /// tool rows so a tool_call and its results are never split across the
    /// summary/tail seam.
    ///
    /// Every skip, failure and success is logged under AGENT_TRANSCRIPT.
    /// </summary>
    private async Task<bool> TryFoldAsync(
        List<OpenAiChatMessage> conversation, long window, long projected, CancellationToken ct)
    {
        // Fold rate-limit: a fold that spliced but left occupancy near the 90% line
        // could otherwise re-trigger on every following pass. Two gates: a cooldown
        // measured in compaction passes, and a growth floor measured in estimated
        // tokens since the last fold.
        if (_hasFolded)
        {
            int passesSinceFold = _compactionPass - _lastFoldPass;
            long tokensAppendedSinceFold = projected - _projectedAfterLastFold;
            // With the 32768-token default the floor is 8192 tokens of growth since the last fold.
            long growthFloor = (long)(window * FoldMinGrowthFraction);
            if (passesSinceFold < FoldCooldownPasses || tokensAppendedSinceFold <= growthFloor)
            {
                CoreDiagnostics.Log(
                    "AGENT_TRANSCRIPT",
                    $"Fold skipped (rate-limited): {passesSinceFold} pass(es) since last fold (cooldown {FoldCooldownPasses}); " +
                    $"~{tokensAppendedSinceFold} tokens appended since (need >{growthFloor}).");
                return false;
            }
        }

        int n = conversation.Count;
        // Fallback start when the transcript has no user message: just past the system prompt if
        // there is one, else index 0.
        int initialUserIdx = conversation.Count > 0 && conversation[0].Role == "system" ? 1 : 0; // [0]=system when present
        // FindIndex returns -1 when there is no user message, and the pattern then falls back to
        // initialUserIdx.
        int foldStart = conversation.FindIndex(m => m.Role == "user") is var fu and >= 0 ? fu + 1 : initialUserIdx; // keep through initial user prompt

        // Fold [foldStart, foldEnd): protect the last KeepRecentMessages, then walk the
        // boundary forward off any tool-row split point so a call/result pair can't be
        // severed.
        int foldEnd = n - KeepRecentMessages;
        // Stops at n, so a tail made only of tool rows pushes foldEnd to the end of the list and
        // the size check below then decides.
        while (foldEnd < n && foldEnd > foldStart && conversation[foldEnd].Role == "tool")
            foldEnd++;
        // Also catches a negative span when the transcript has fewer than eight messages past the
        // kept prefix.
        if (foldEnd - foldStart < 2)
        {
            CoreDiagnostics.Log("AGENT_TRANSCRIPT", $"Fold skipped: nothing old enough to fold (foldStart={foldStart}, foldEnd={foldEnd}, " +
                $"count={n}, keepRecent={KeepRecentMessages}).");
            return false; // nothing worth folding — eviction handles it
        }

        // Don't pay a model round-trip (and splice the prefix) to condense a
        // trivial span.
        long spanChars = 0;
        long spanTokens = 0;
        for (int i = foldStart; i < foldEnd; i++)
        {
            spanChars += MeasureChars(conversation[i]);
            spanTokens += EstimateTokens(conversation[i]);
        }
        if (spanChars < FoldMinSpanChars)
        {
            CoreDiagnostics.Log(
                "AGENT_TRANSCRIPT",
                $"Fold skipped: span is trivially small (~{spanChars} chars < {FoldMinSpanChars}).");
            return false;
        }

        // Attempt cooldown, so a transient failure (empty / timeout) neither retries
        // every pass nor vetoes the fold forever: each attempt costs at most one
        // summarizer round trip, spaced FoldCooldownPasses apart.
        if (_summarizerAttempted && _compactionPass - _lastFoldAttemptPass < FoldCooldownPasses)
        {
            CoreDiagnostics.Log(
                "AGENT_TRANSCRIPT",
                $"Fold skipped (attempt cooldown): {_compactionPass - _lastFoldAttemptPass} pass(es) since the " +
                $"last summarizer round trip (cooldown {FoldCooldownPasses}) — evicting instead this pass.");
            return false;
        }
        // Recorded before the call, so a timeout, throw or empty reply still starts the attempt
        // cooldown.
        _summarizerAttempted = true;
        _lastFoldAttemptPass = _compactionPass;

        string transcript = RenderSpanForSummary(conversation, foldStart, foldEnd);

        string? summary;
        // Capped inner token (see FoldSummarizerTimeout): linked to the caller's
        // ct, so user cancellation still aborts the call immediately.
        using var foldCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // When this fires the summarizer sees a cancelled token while ct is not cancelled, so the
        // second catch below treats it as a timeout.
        foldCts.CancelAfter(FoldSummarizerTimeout);
        try
        {
            summary = await _summarizer!(transcript, foldCts.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _summarizerAttempted = false; // caller cancel wins over fold — short-circuit stays safe
            throw;                      // honor user cancellation; don't swallow it into a fold-skip
        }
        catch (OperationCanceledException)
        {
            CoreDiagnostics.Log(
                "AGENT_TRANSCRIPT",
                $"Fold summarizer timed out after {FoldSummarizerTimeout.TotalSeconds:F0}s — " +
                "falling through to eviction.");
            return false;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("AGENT_TRANSCRIPT", $"Fold summarizer threw ({ex.GetType().Name}: {ex.Message}) — falling through to eviction.");
            return false; // summarizer unavailable / threw — eviction fallback below
        }

        if (string.IsNullOrWhiteSpace(summary))
        {
            CoreDiagnostics.Log("AGENT_TRANSCRIPT", "Fold summarizer returned empty — falling through to eviction.");
            return false; // unusable summary — don't corrupt the transcript; evict instead
        }

        var folded = new OpenAiChatMessage
        {
            Role = "user",
            Content = FoldSummaryHeader + "\n\n" + summary.Trim(),
        };

        // Remove and insert at the same index, so the kept prefix and the protected tail keep
        // their order around the single recap message.
        conversation.RemoveRange(foldStart, foldEnd - foldStart);
        conversation.Insert(foldStart, folded);
        // Must come before the three assignments below, because it clears _hasFolded and
        // _projectedAfterLastFold too.
        ResetTokenAnchor(); // the cached prompt_tokens describes the PRE-fold request — stale until the next completed iteration
        _hasFolded = true;
        _lastFoldPass = _compactionPass;
        // The growth floor for the next fold is measured from here.
        _projectedAfterLastFold = EstimateTranscriptTokens(conversation);

        CoreDiagnostics.Log(
            "AGENT_TRANSCRIPT",
            $"Fold performed: condensed {(foldEnd - foldStart)} message(s) (~{spanTokens} tokens in, ~{spanChars} " +
            $"chars) into one summary (~{EstimateTokens(folded)} tokens out); transcript now {conversation.Count} messages.");
        return true;
    }

    /// <summary>
    /// Render the about-to-be-folded span as plain text for the summarizer: an
    /// instruction header, then each message's role and content, plus each tool
    /// call's name + arguments.
    /// </summary>
    private static string RenderSpanForSummary(List<OpenAiChatMessage> conversation, int start, int end)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Condense the following earlier portion of an autonomous coding agent's transcript into a compact, factual recap. " +
                      "PRESERVE: files touched and what changed in each; commands/tools run and their verdict (pass/fail); decisions taken and why; any unresolved errors or open TODOs. " +
                      "Drop raw file dumps and chatter. Do not invent anything.");
        sb.AppendLine();
        sb.AppendLine("---- TRANSCRIPT SPAN ----");
        for (int i = start; i < end; i++)
        {
            var m = conversation[i];
            sb.Append('[').Append(m.Role).Append("] ");
            if (!string.IsNullOrEmpty(m.Content)) sb.AppendLine(m.Content);
            else sb.AppendLine();

            if (m.ToolCalls is not null)
            {
                foreach (var call in m.ToolCalls)
                    sb.Append("  → tool call: ").Append(call.Function?.Name).Append(' ').AppendLine(call.Function?.Arguments);
            }
        }
        return sb.ToString();
    }

    /// <summary>Eviction: replace old <c>tool</c> messages outside the last 8 RAW
    /// messages with the shared content-free stub, oldest first, until under
    /// budget (or all of them when the token cap tripped).</summary>
    private static void EvictOldToolResults(List<OpenAiChatMessage> conversation, long total, long budget, bool overTokens)
    {
        // Negative when there are fewer than eight messages, and the loop below then stubs
        // nothing.
        int keepFrom = conversation.Count - KeepRecentMessages; // raw tail, never stubbed
        int evictedCount = 0;

        // Walk oldest → newest over the evictable region, stubbing tool messages oldest-first.
        for (int i = 0; i < keepFrom && (overTokens || total > budget); i++)
        {
            var msg = conversation[i];
            if (msg.Role != "tool") continue;

            long freed = MeasureChars(msg);
            // A result no longer than the stub is left alone, which also skips results that were
            // already stubbed.
            if (freed <= EvictedToolResult.Length) continue; // already at/under stub size — nothing gained

            // A new message object replaces the old one instead of editing it, and it carries only
            // role, id and content.
            conversation[i] = new OpenAiChatMessage
            {
                Role = "tool",
                ToolCallId = msg.ToolCallId,   // keep the tool_call linkage intact
                Content = EvictedToolResult,
            };
            // The running total is updated here so the loop stops as soon as the char budget is
            // met when only chars tripped.
            total -= freed - EvictedToolResult.Length; // net reduction of what we just stubbed
            evictedCount++;
        }

        if (evictedCount > 0)
        {
            CoreDiagnostics.Log("AGENT_TRANSCRIPT",
                $"Transcript compaction: evicted {evictedCount} old tool result(s) to stay under the {budget}-char " +
                $"budget (now ~{total} chars over {conversation.Count} messages).");
        }
        else
        {
            CoreDiagnostics.Log("AGENT_TRANSCRIPT",
                $"Transcript is ~{total} chars, over the {budget}-char budget, but no evictable tool results " +
                "remain — the request goes out as-is and may exceed the model's context window.");
        }
    }

    /// <summary>
    /// Every payload string a message carries toward the backend:
    /// <c>Content</c>, text and image-url <c>ContentParts</c>, and every
    /// <c>ToolCalls</c> argument + name. Role/ToolCallId/Type are excluded as
    /// fixed-width overhead.
    /// </summary>
    private static IEnumerable<string> EnumeratePayloadStrings(OpenAiChatMessage m)
    {
        // An empty string is still yielded and adds zero length; only null content is skipped.
        if (m.Content is { } content) yield return content;

        if (m.ContentParts is { } parts)
        {
            foreach (var part in parts)
                switch (part)
                {
                    case OpenAiTextPart tp: yield return tp.Text; break;
                    // Image URLs count at their raw string length, so an inline data URL weighs as
                    // much as its encoded text.
                    case OpenAiImageUrlPart ip: yield return ip.ImageUrl.Url; break;
                }
        }

        if (m.ToolCalls is { } calls)
        {
            foreach (var call in calls)
            {
                if (call.Function?.Arguments is { } args) yield return args;
                if (call.Function?.Name is { } name) yield return name; // counted, size negligible
            }
        }
    }

    /// <summary>Payload-shaped length of a message; see <see cref="EnumeratePayloadStrings"/>
    /// for what is intentionally included.</summary>
    private static long MeasureChars(OpenAiChatMessage m)
    {
        long n = 0;
        foreach (var s in EnumeratePayloadStrings(m)) n += s.Length;
        return n;
    }

    /// <summary>
    /// Token-estimate tuning: ASCII chars weigh 1, non-ASCII chars weigh
    /// <see cref="NonAsciiCharWeight"/>; the weighted sum is divided by
    /// <see cref="AsciiCharsPerToken"/> and a flat per-message overhead is added.
    /// </summary>
    private const double AsciiCharsPerToken = 4.0;
    private const double NonAsciiCharWeight = 2.75;
    private const int PerMessageOverheadTokens = 4; // role tag + framing, flat

    /// <summary>Raw tail of the transcript that compaction never touches.</summary>
    private const int KeepRecentMessages = 8;

    private const string EvictedToolResult =
        "[This tool result was dropped from the conversation to stay within the context budget. Re-run the tool (e.g. Read the file again) if you still need its output.]";

    private const string FoldSummaryHeader =
        "[CONDENSED CONTEXT — the earlier part of this conversation was automatically summarized to stay within the model's context window. It is a factual recap of work already done, NOT a new instruction. Re-run a tool (e.g. Read a file) if you need detail it omits.]";

    /// <summary>
    /// Estimated token count for the SAME message shape <see cref="MeasureChars"/>
    /// sums — content + content parts + every tool-call's name/arguments — so the
    /// char and token caps always agree about what would be sent.
    /// </summary>
    internal static long EstimateTokens(OpenAiChatMessage m)
    {
        long ascii = 0, nonAscii = 0;
        foreach (var s in EnumeratePayloadStrings(m))
            foreach (var r in s.EnumerateRunes())
                if (r.Value < 0x80) ascii++;
                else nonAscii++;
        double weighted = ascii + nonAscii * NonAsciiCharWeight;
        // Example: 100 ASCII plus 10 non-ASCII characters gives 100 + 27.5 = 127.5, divided by 4
        // is 31.875, rounded up to 32, plus 4 overhead is 36 tokens.
        return (long)Math.Ceiling(weighted / AsciiCharsPerToken) + PerMessageOverheadTokens;
    }

    internal static long EstimateTranscriptTokens(IReadOnlyList<OpenAiChatMessage> conversation)
    {
        long tokens = 0;
        foreach (var m in conversation) tokens += EstimateTokens(m);
        return tokens;
    }

    /// <summary>
    /// Projects the size of the request about to go out: the last request's
    /// reported <c>prompt_tokens</c> plus an estimate of every message appended
    /// after it. Before any usage has been reported, the whole transcript is estimated.
    /// </summary>
    private long ProjectNextCallTokens(List<OpenAiChatMessage> conversation)
    {
        if (_lastPromptTokens <= 0)
            return EstimateTranscriptTokens(conversation);

        long projected = _lastPromptTokens;
        // Math.Min keeps the start index in range if the transcript became shorter than the
        // anchored count.
        for (int i = Math.Min(_usageCoveredCount, conversation.Count); i < conversation.Count; i++)
            projected += EstimateTokens(conversation[i]);
        return projected;
    }

    /// <summary>
    /// Look up, gate, parse and run one tool call. Every failure comes back as an
    /// error result the model can read; only caller cancellation propagates.
    /// </summary>
    private async Task<ToolExecutionResult> ExecuteSingleToolAsync(
        string toolName, string toolArgsJson, ToolExecutionContext toolContext, CancellationToken ct)
    {
        // The registry lookup comes first, so an unknown name is reported as unknown even when it
        // matches a sensitive tool name.
        if (!_tools.TryGet(toolName, out var tool))
            return ToolExecutionResult.Error($"Unknown tool '{toolName}'.");

        // Destructive / network tools need an explicit opt-in for this session.
        if (SensitiveTools.Contains(toolName) && !toolContext.AutoApprove)
            return ToolExecutionResult.Error(
                $"Tool '{toolName}' requires user approval. Enable AutoApprove for this session or wire IUserApprovalService before invoking destructive/network tools.");

        JsonElement args;
        try
        {
            // Whitespace-only arguments are treated as an empty object.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(toolArgsJson) ? "{}" : toolArgsJson);
            // Cloned because the JsonDocument is disposed at the end of this block, and the tool
            // runs after that.
            args = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            return ToolExecutionResult.Error($"Invalid JSON arguments for '{toolName}': {ex.Message}");
        }

        try
        {
            return await tool.ExecuteAsync(args, toolContext, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates; a cancellation raised inside the tool for
            // any other reason becomes an error result.
            throw;
        }
        catch (Exception ex)
        {
            return ToolExecutionResult.Error($"Tool '{toolName}' threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Raise <see cref="OnEvent"/>; a faulty subscriber is logged and never
    /// breaks the agent loop (cancellation still propagates).</summary>
    private void Emit(OpenAiAgentEvent ev)
    {
        try
        {
            OnEvent?.Invoke(ev);
        }
        catch (OperationCanceledException)
        {
            // A subscriber that throws OperationCanceledException stops the loop, matching how
            // caller cancellation behaves.
            throw;
        }
        catch (Exception ex)
        {
            try
            {
                CoreDiagnostics.Log("AGENT_EMIT", ex.ToString());
            }
            catch
            {
                // Diagnostics must never take the loop down either.
            }
        }
    }

    /// <summary>Tools that need <c>AutoApprove</c> before they run.</summary>
    private static readonly HashSet<string> SensitiveTools = new(StringComparer.Ordinal)
    {
        "Bash", "Write", "Edit", "WebFetch", "WebSearch",
    };

    /// <summary>Accumulates one streamed tool call's id, name and argument chunks.</summary>
    private sealed class ToolCallBuilder
    {
        /// <summary>
        /// Left empty when the stream never sends an id; the assistant message builder then assigns
        /// a GUID.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public StringBuilder Args { get; } = new();
    }
}

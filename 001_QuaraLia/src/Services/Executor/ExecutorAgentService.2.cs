using System.Text;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor;

public sealed record ExecutorAgentIterationCompleted(int Iteration, int MaxIterations) : ExecutorAgentEvent;

public sealed record ExecutorAgentCompleted(string FinishReason, int TotalIterations) : ExecutorAgentEvent;

public sealed record ExecutorAgentError(string Message) : ExecutorAgentEvent;

public sealed record ExecutorAgentResult(
    bool IsSuccess,
    string? AssistantResponse,
    string? Error,
    int Iterations,
    string FinishReason);

/// <summary>
/// Executor agent: the run_executor tool-call loop, kept apart from SendMessageAsync.
///
/// Slim wrapper over <see cref="OpenAiCompatibleService.ChatStreamAsync"/>:
///   - Streaming only.
///   - Iteration cap via the <c>maxIterations</c> parameter of <see cref="RunAsync"/>.
///   - Dispatch under the executor scope through <see cref="ExecutorToolDispatcher"/>.
///   - UI callbacks through <see cref="OnEvent"/> (set by the caller).
///
/// No state persistence — history management is the caller's concern.
/// </summary>
public sealed class ExecutorAgentService
{
    /// <summary>
    /// LLM gateway — propagates HttpClient/cancellation per-call; no own state.
    /// </summary>
    private readonly OpenAiCompatibleService _llm;

    /// <summary>
    /// Tool dispatcher supplied by the caller (scope-aware + trust-gated).
    /// </summary>
    private readonly ExecutorToolDispatcher _dispatcher;

    public ExecutorAgentService(OpenAiCompatibleService llm, ExecutorToolDispatcher dispatcher)
    {
        _llm = llm ?? throw new ArgumentNullException(nameof(llm));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// UI event sink. The caller sets and handles it. Not invoked on the UI
    /// thread by this service — the caller owns marshalling.
    /// </summary>
    public Action<ExecutorAgentEvent>? OnEvent { get; set; }

    /// <summary>
    /// Runs the full tool-call loop: stream → detect tools → dispatch → append →
    /// re-stream (up to maxIterations). Returns final <see cref="ExecutorAgentResult"/>.
    ///
    /// <para><b>Conversation ownership:</b> caller's structure. The service appends
    /// assistant + tool messages to <paramref name="conversation"/> — caller can
    /// inspect post-run for persistence to chat history.</para>
    ///
    /// <para><b>Tool scoping:</b> the tool definitions shown to the LLM come from
    /// the dispatcher, filtered by <paramref name="profile"/>; the dispatcher also
    /// receives <paramref name="scope"/> and <paramref name="profile"/> on every
    /// dispatch.</para>
    /// </summary>
    public async Task<ExecutorAgentResult> RunAsync(
        List<OpenAiChatMessage> conversation,
        TrustProfile profile,
        ExecutorToolScope scope,
        OpenAiProvider provider,
        int maxIterations = 20,
        CancellationToken ct = default)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));
        var toolDefs = _dispatcher.GetAllowedToolDefinitions(profile);
        var model = provider.DefaultModelId ?? "";

        string? lastAssistantText = null;
        for (int iter = 0; iter < maxIterations; iter++)
        {
            ct.ThrowIfCancellationRequested();

            // ----- 1. Stream one round. Buffer text + tool-call deltas. -----
            var assistantText = new StringBuilder();
            // Sorted by stream index so the tool calls are rebuilt in the order the model emitted
            // them, even when deltas for several calls interleave.
            var toolCalls = new SortedDictionary<int, ToolCallBuilder>();
            string? finishReason = null;
            string? streamError = null;

            await foreach (var ev in _llm.ChatStreamAsync(model, conversation, toolDefs, provider, ct))
            {
                switch (ev)
                {
                    case OpenAiStreamText text:
                        assistantText.Append(text.Content);
                        Emit(new ExecutorAgentText(text.Content));
                        break;
                    case OpenAiStreamToolCallDelta tcDelta:
                        // The first delta for an index creates its builder; later deltas for that
                        // index only fill in or extend it.
                        if (!toolCalls.TryGetValue(tcDelta.Index, out var existing))
                        {
                            existing = new ToolCallBuilder();
                            toolCalls[tcDelta.Index] = existing;
                        }
                        // Id and name arrive once and later deltas leave them empty, so only
                        // non-empty values overwrite; argument chunks are concatenated in arrival
                        // order.
                        if (!string.IsNullOrEmpty(tcDelta.Id))   existing.Id   = tcDelta.Id!;
                        if (!string.IsNullOrEmpty(tcDelta.Name)) existing.Name = tcDelta.Name!;
                        if (!string.IsNullOrEmpty(tcDelta.ArgumentsChunk)) existing.Args.Append(tcDelta.ArgumentsChunk);
                        break;
                    case OpenAiStreamCompleted completed:
                        finishReason = completed.FinishReason;
                        break;
                    case OpenAiStreamError err:
                        streamError = err.Message;
                        break;
                }
                // Stops reading at the first stream error; text or tool calls already buffered for
                // this round are discarded, not appended to the conversation.
                if (streamError != null) break;
            }

            if (streamError != null)
            {
                Emit(new ExecutorAgentError(streamError));
                // Iterations counts rounds started, so an error in the first round reports 1.
                return new ExecutorAgentResult(false, null, streamError, iter + 1, "error");
            }

            // ----- 2. Build assistant message; if no tools → exit. -----
            var assistantMsg = new OpenAiChatMessage { Role = "assistant" };
            if (assistantText.Length > 0)
            {
                assistantMsg.Content = assistantText.ToString();
                lastAssistantText = assistantMsg.Content;
            }
            if (toolCalls.Count > 0)
            {
                // A builder that never received an id gets a random 32-hex-char id, so every
                // assistant tool call carries an id for its tool result to reference.
                assistantMsg.ToolCalls = toolCalls.Values.Select(b => new OpenAiToolCall
                {
                    Id   = string.IsNullOrEmpty(b.Id) ? Guid.NewGuid().ToString("N") : b.Id,
                    Type = "function",
                    Function = new OpenAiFunctionCall
                    {
                        Name = b.Name,
                        Arguments = b.Args.Length == 0 ? "{}" : b.Args.ToString()
                    }
                }).ToList();
            }

            // Detect truncation mid tool-call.
            // If finishReason == "length" AND toolCalls is non-empty → the model ran
            // out of output tokens while writing tool-call args; the content is
            // partial / truncated. Dispatching it would propagate corruption
            // (e.g., a tool writing a half-content file).
            // Treat truncation as an error path — emit an error event and
            // return without dispatching.
            if (string.Equals(finishReason, "length", StringComparison.Ordinal) &&
                assistantMsg.ToolCalls is { Count: > 0 })
            {
                // We DO NOT persist the truncated tool calls into conversation —
                // the conversation stays consistent with what was actually dispatched.
                // The partial text content (if any) is kept.
                if (assistantMsg.Content is { Length: > 0 })
                {
                    // Drop the tool-calls (they're truncated); keep the text.
                    assistantMsg.ToolCalls = null;
                    // When the truncated round has no text, nothing is appended, so the
                    // conversation ends with the previous tool results.
                    conversation.Add(assistantMsg);
                }

                const string truncationError =
                    "Response truncated mid tool-call (max_tokens reached).";
                Emit(new ExecutorAgentError(truncationError));
                return new ExecutorAgentResult(
                    IsSuccess: false,
                    AssistantResponse: lastAssistantText,
                    Error: truncationError,
                    Iterations: iter + 1,
                    FinishReason: "length");
            }

            // The assistant message has to be in the conversation before its tool results, since
            // each tool message refers back to one of its call ids.
            conversation.Add(assistantMsg);
            Emit(new ExecutorAgentIterationCompleted(Iteration: iter + 1, MaxIterations: maxIterations));

            // A round with no tool calls is the only successful exit; finishReason defaults to
            // "stop" when the stream never sent a completion event.
            if (assistantMsg.ToolCalls is not { Count: > 0 })
            {
                Emit(new ExecutorAgentCompleted(FinishReason: finishReason ?? "stop",
                                                TotalIterations: iter + 1));
                return new ExecutorAgentResult(
                    IsSuccess: true,
                    AssistantResponse: lastAssistantText,
                    Error: null,
                    Iterations: iter + 1,
                    FinishReason: finishReason ?? "stop");
            }

            // ----- 3. Dispatch each tool call via the executor dispatcher. -----
            foreach (var tc in assistantMsg.ToolCalls)
            {
                // Cancellation is checked between tool calls, so a cancel partway through leaves
                // only the results dispatched so far in the conversation.
                ct.ThrowIfCancellationRequested();
                var toolName = tc.Function?.Name ?? "";
                var toolArgsJson = tc.Function?.Arguments ?? "{}";
                // Use the model's original tool-call id — OpenAI rejects follow-up
                // requests where a tool result's tool_call_id is not preceded by
                // an assistant message containing a tool_call with the same id.
                // Fall back to a synthetic id only when the model omitted one.
                var callId = tc.Id ?? Guid.NewGuid().ToString("N");

                JsonElement argElement;
                try
                {
                    // Blank arguments are parsed as an empty object rather than failing as invalid
                    // JSON.
                    using var doc = JsonDocument.Parse(
                        string.IsNullOrWhiteSpace(toolArgsJson) ? "{}" : toolArgsJson);
                    // Cloned because the root element would be invalid once the document is
                    // disposed at the end of this block.
                    argElement = doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // A bad argument payload still gets a tool message, so every call id has a
                    // result and the model can retry in the next round.
                    var parseErr = $"Invalid JSON arguments for '{toolName}'.";
                    conversation.Add(new OpenAiChatMessage
                    {
                        Role = "tool",
                        ToolCallId = callId,
                        Content = parseErr
                    });
                    Emit(new ExecutorAgentToolDispatched(toolName, toolArgsJson, "error", parseErr));
                    continue;
                }

                var result = await _dispatcher.DispatchAsync(toolName, argElement, profile, scope, ct);
                var resultStatus = result.Kind switch
                {
                    ResultKind.Success => "ok",
                    ResultKind.Denied  => "denied",
                    _                  => "error"
                };
                // The prefix tells the model a denial apart from a failure; the UI event gets the
                // status separately and the content unprefixed.
                var contentForLlm = result.Kind == ResultKind.Denied
                    ? "[DENIED] " + result.Content
                    : result.Content;
                conversation.Add(new OpenAiChatMessage
                {
                    Role = "tool",
                    ToolCallId = callId,
                    Content = contentForLlm
                });
                // Only the UI preview is cut to 200 chars; the model receives the full content.
                Emit(new ExecutorAgentToolDispatched(toolName, toolArgsJson, resultStatus, Truncate(result.Content, 200)));
            }

            // Loop continues — re-stream with the assistant + tool messages added.
            finishReason = null;
            streamError = null;
        }

        var maxIterError = $"Agent exceeded {maxIterations} tool iterations without completing.";
        Emit(new ExecutorAgentError(maxIterError));
        // Reached only after every round ended in tool calls; with maxIterations of 0 or less no
        // round runs and this is returned at once.
        return new ExecutorAgentResult(false, lastAssistantText, maxIterError, maxIterations, "max_iterations");
    }

    private void Emit(ExecutorAgentEvent ev)
    {
        // Cancellation thrown from the sink still stops the run; any other sink exception is
        // swallowed.
        try { OnEvent?.Invoke(ev); }
        catch (OperationCanceledException) { throw; }
        catch { /* sink errors must not break the loop */ }
    }

    /// <summary>Surrogate-pair-safe truncation. A naive
    /// `Substring(0, max)` can split a UTF-16 surrogate pair across the boundary,
    /// producing invalid UTF-16 that may break downstream JSON / file IO.</summary>
    private static string Truncate(string s, int max)
    {
        // Example: with max 200 and a high surrogate at index 199, 199 chars are kept, so the
        // result can be one shorter than max.
        if (s.Length <= max) return s;
        // Step back one index if the char AT (max - 1) is a high surrogate, so
        // the surrogate pair stays intact within [0, max).
        if (char.IsHighSurrogate(s[max - 1])) max--;
        return s.Substring(0, max);
    }

    /// <summary>
    /// Accumulates streamed tool-call fragments (per tool-call index). Each delta
    /// arriving from ChatStreamAsync carries partial fields; we buffer until finish.
    /// </summary>
    private sealed class ToolCallBuilder
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public StringBuilder Args { get; } = new();
    }
}

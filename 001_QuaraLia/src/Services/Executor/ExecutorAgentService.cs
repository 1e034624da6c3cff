/*
 * Runs a model-and-tools loop for the Executor. Each pass streams one assistant turn from the chat
 * service, rebuilding its text and any tool calls from stream deltas. The turn is then either
 * ended as success or failure, or appended to the caller's conversation. When the turn carries
 * tool calls, each call is sent through the dispatcher and its result is added as a tool message
 * before the next pass. Progress is reported through OnEvent, and the outcome is returned as an
 * ExecutorAgentResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor;

/// <summary>
/// Emitted after each iteration whose assistant message was accepted, with Iteration counting from
/// 1.
/// </summary>
public sealed record ExecutorAgentIterationCompleted(int Iteration, int MaxIterations) : ExecutorAgentEvent;

/// <summary>
/// Emitted on success only, with the finish reason ("stop" when the model gave none) and the number
/// of iterations used.
/// </summary>
public sealed record ExecutorAgentCompleted(string FinishReason, int TotalIterations) : ExecutorAgentEvent;

public sealed record ExecutorAgentError(string Message) : ExecutorAgentEvent;

/// <summary>
/// FinishReason is the model's own reason or "stop" on success, and "error", "length" or
/// "max_iterations" on failure. AssistantResponse is the text of the latest iteration that produced
/// any text.
/// </summary>
public sealed record ExecutorAgentResult(
    bool IsSuccess,
    string? AssistantResponse,
    string? Error,
    int Iterations,
    string FinishReason);

/// <summary>
/// Inner tool-iteration loop for the Executor brain.
///
///   - <see cref="OpenAiProvider"/> is supplied by the caller; the model id
///     is taken from that provider.
///
///   - Tool calls are routed through <see cref="ExecutorToolDispatcher"/>
///     with the caller's <see cref="TrustProfile"/> and
///     <see cref="ExecutorToolScope"/>.
/// </summary>
public sealed class ExecutorAgentService
{
    /// <summary>
    /// Both dependencies are required; the constructor rejects null for either.
    /// </summary>
    private readonly OpenAiCompatibleService _llm;
    private readonly ExecutorToolDispatcher _dispatcher;

    public ExecutorAgentService(OpenAiCompatibleService llm, ExecutorToolDispatcher dispatcher)
    {
        _llm = llm ?? throw new System.ArgumentNullException(nameof(llm));
        _dispatcher = dispatcher ?? throw new System.ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// Invoked synchronously from inside the loop through Emit, so a slow handler delays the run.
    /// </summary>
    public System.Action<ExecutorAgentEvent>? OnEvent { get; set; }

    public async Task<ExecutorAgentResult> RunAsync(
        List<OpenAiChatMessage> conversation,
        TrustProfile profile,
        ExecutorToolScope scope,
        OpenAiProvider provider,
        int maxIterations = 20,
        CancellationToken ct = default)
    {
        // Only provider is checked here; conversation, profile and scope are passed on as given.
        if (provider is null) throw new System.ArgumentNullException(nameof(provider));

        // Computed once per run, so every iteration offers the model the same tool set for this
        // profile.
        var toolDefs = _dispatcher.GetAllowedToolDefinitions(profile);
        // A provider without a default model id sends an empty model string.
        string model = provider.DefaultModelId ?? "";
        string? lastAssistantText = null;
        // Tracks whether any executor turn produced visible body text, so a
        // later empty turn can be treated as a clean stop.
        bool turnProducedAnswer = false;

        // With maxIterations of 0 or less the body never runs and the method returns the
        // max_iterations failure with Iterations 0.
        for (int iter = 0; iter < maxIterations; iter++)
        {
            // Cancellation is checked before each model call and again before each tool dispatch.
            ct.ThrowIfCancellationRequested();

            var assistantText = new StringBuilder();
            // Index-keyed: deltas of parallel tool calls may interleave; without
            // an index the accumulator would clobber across concurrent calls.
            var toolCalls = new SortedDictionary<int, ToolCallBuilder>();
            string? finishReason = null;
            string? streamError = null;
            bool streamErrorIsEmptyTurn = false;

            // The same conversation list is sent on every iteration and grows as assistant and
            // tool messages are appended, so the caller's list is mutated.
            await foreach (var ev in _llm.ChatStreamAsync(model, conversation, toolDefs, provider, ct))
            {
                switch (ev)
                {
                    case OpenAiStreamText t:
                        assistantText.Append(t.Content);
                        Emit(new ExecutorAgentText(t.Content));
                        break;

                    // Deltas for one call share an Index. For example, index 0 may bring Id and
                    // Name first, then argument chunks "{\"a\"" and ":1}", which concatenate to
                    // "{\"a\":1}".
                    case OpenAiStreamToolCallDelta d:
                        if (!toolCalls.TryGetValue(d.Index, out var b))
                            toolCalls[d.Index] = b = new ToolCallBuilder();
                        if (!string.IsNullOrEmpty(d.Id)) b.Id = d.Id!;
                        if (!string.IsNullOrEmpty(d.Name)) b.Name = d.Name!;
                        if (!string.IsNullOrEmpty(d.ArgumentsChunk)) b.Args.Append(d.ArgumentsChunk);
                        break;

                    case OpenAiStreamCompleted c:
                        finishReason = c.FinishReason;
                        break;

                    case OpenAiStreamError err:
                        streamError = err.Message;
                        streamErrorIsEmptyTurn = err.EmptyTurn;
                        break;
                }

                // The first stream error stops reading the stream; any later events are not
                // consumed.
                if (streamError is not null) break;
            }

            if (streamError is not null)
            {
                // An EmptyTurn error with zero accumulated output is
                // treated as a clean return signal (no-op / answer-in-text).
                bool hasObservableProgress =
                    assistantText.Length > 0 || toolCalls.Count > 0;
                // Only an EmptyTurn error with no text and no tool calls falls through. It then
                // reaches the empty-message branch below, where it succeeds only if an earlier
                // iteration already produced visible text.
                if (!(streamErrorIsEmptyTurn && !hasObservableProgress))
                {
                    Emit(new ExecutorAgentError(streamError));
                    return new ExecutorAgentResult(
                        IsSuccess: false,
                        AssistantResponse: null,
                        Error: streamError,
                        Iterations: iter + 1,
                        FinishReason: "error");
                }
            }

            var msg = new OpenAiChatMessage { Role = "assistant" };
            if (assistantText.Length > 0)
            {
                msg.Content = assistantText.ToString();
                // Set even for whitespace-only text, while turnProducedAnswer requires
                // non-whitespace.
                lastAssistantText = msg.Content;
                // Any visible text counts as "the executor answered".
                if (!string.IsNullOrWhiteSpace(msg.Content)) turnProducedAnswer = true;
            }

            if (toolCalls.Count > 0)
            {
                // The SortedDictionary yields calls in index order. A call that never got an id
                // receives a 32-character hex GUID, and one with no argument chunks gets "{}".
                msg.ToolCalls = toolCalls.Values.Select(b => new OpenAiToolCall
                {
                    Id = string.IsNullOrEmpty(b.Id) ? Guid.NewGuid().ToString("N") : b.Id,
                    Type = "function",
                    Function = new OpenAiFunctionCall { Name = b.Name, Arguments = b.Args.Length == 0 ? "{}" : b.Args.ToString() }
                }).ToList();
            }

            // Only treat a "length" finish as truncation when a
            // tool-call block was being emitted. Plain-text completions hitting
            // the token ceiling are end-of-answer normal termination.
            bool plainTextTruncationOnly = string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase)
                && (msg.ToolCalls is null || msg.ToolCalls.Count == 0);

            // A "length" finish that carries tool calls means the argument JSON may be cut off, so
            // nothing is dispatched and the run fails.
            if (!plainTextTruncationOnly && string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase)
                && msg.ToolCalls is { Count: > 0 })
            {
                // Any text is kept without its tool calls, so the conversation never holds tool
                // calls that lack a matching tool reply.
                if (msg.Content is { Length: > 0 })
                {
                    msg.ToolCalls = null;
                    conversation.Add(msg);
                }
                string truncatedReason = "Response truncated mid tool-call (max_tokens reached).";
                Emit(new ExecutorAgentError(truncatedReason));
                return new ExecutorAgentResult(
                    IsSuccess: false,
                    AssistantResponse: lastAssistantText,
                    Error: truncatedReason,
                    Iterations: iter + 1,
                    FinishReason: "length");
            }

            // Reached when the turn has no tool calls and its text is absent or whitespace only.
            if (string.IsNullOrWhiteSpace(msg.Content) && msg.ToolCalls is null)
            {
                // Classified empty-turn cases.
                if (string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase))
                {
                    string truncationMessage = NodeChatResponseParser.BuildBudgetExhaustedDiagnostic();
                    Emit(new ExecutorAgentError(truncationMessage));
                    return new ExecutorAgentResult(
                        IsSuccess: false,
                        AssistantResponse: lastAssistantText,
                        Error: truncationMessage,
                        Iterations: iter + 1,
                        FinishReason: "length");
                }
                // If no iteration ever produced visible text, an empty turn is a failure. For
                // example, an empty first turn with finish reason null fails with FinishReason
                // "stop".
                if (!turnProducedAnswer)
                {
                    string emptyMessage = NodeChatResponseParser.BuildEmptyTurnDiagnostic(finishReason);
                    Emit(new ExecutorAgentError(emptyMessage));
                    return new ExecutorAgentResult(
                        IsSuccess: false,
                        AssistantResponse: lastAssistantText,
                        Error: emptyMessage,
                        Iterations: iter + 1,
                        FinishReason: finishReason ?? "stop");
                }

                // Clean-shape turn — model already produced its
                // answer in this or a previous iteration. Return success.
                if (msg.Content is not null)
                {
                    // A whitespace-only message is still kept in the conversation; an absent one
                    // is not.
                    conversation.Add(msg);
                }

                Emit(new ExecutorAgentIterationCompleted(iter + 1, maxIterations));
                Emit(new ExecutorAgentCompleted(finishReason ?? "stop", iter + 1));
                return new ExecutorAgentResult(
                    IsSuccess: true,
                    AssistantResponse: lastAssistantText,
                    Error: null,
                    Iterations: iter + 1,
                    FinishReason: finishReason ?? "stop");
            }

            // The assistant message is appended before dispatch so the tool replies follow the
            // message that requested them.
            conversation.Add(msg);
            Emit(new ExecutorAgentIterationCompleted(iter + 1, maxIterations));

            // A turn with text and no tool calls is the normal successful finish.
            if (msg.ToolCalls is not { Count: > 0 })
            {
                Emit(new ExecutorAgentCompleted(finishReason ?? "stop", iter + 1));
                return new ExecutorAgentResult(
                    IsSuccess: true,
                    AssistantResponse: lastAssistantText,
                    Error: null,
                    Iterations: iter + 1,
                    FinishReason: finishReason ?? "stop");
            }

            // Dispatch each tool call through the Executor-scoped dispatcher.
            // Hard denial path is in that class; this loop only forwards.
            foreach (var tc in msg.ToolCalls)
            {
                ct.ThrowIfCancellationRequested();
                // Missing function data falls back to an empty name and empty-object arguments.
                string toolName = tc.Function?.Name ?? "";
                string toolArgsJson = tc.Function?.Arguments ?? "{}";
                string callId = tc.Id ?? Guid.NewGuid().ToString("N");

                JsonElement args;
                try
                {
                    // Clone is needed because the document is disposed at the end of this block,
                    // and the element must outlive it.
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(toolArgsJson) ? "{}" : toolArgsJson);
                    args = doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // An unparseable call is answered with an error tool message and skipped, so
                    // the remaining calls in the same turn still run.
                    string parseErr = $"Invalid JSON arguments for '{toolName}'.";
                    conversation.Add(new OpenAiChatMessage
                    {
                        Role = "tool",
                        ToolCallId = callId,
                        Content = parseErr
                    });
                    Emit(new ExecutorAgentToolDispatched(toolName, toolArgsJson, "error", parseErr));
                    continue;
                }

                // Calls run one at a time in index order, each awaited before the next.
                var result = await _dispatcher.DispatchAsync(toolName, args, profile, scope, ct);

                string status = result.Kind switch
                {
                    ResultKind.Success => "ok",
                    ResultKind.Denied => "denied",
                    _ => "error"
                };

                // Denied results reach the model with a "[DENIED] " prefix; the event status
                // carries "denied" separately.
                string toolContent = result.Kind == ResultKind.Denied
                    ? "[DENIED] " + result.Content
                    : result.Content;

                conversation.Add(new OpenAiChatMessage
                {
                    Role = "tool",
                    ToolCallId = callId,
                    Content = toolContent
                });

                // Only the event payload is cut to 200 characters; the conversation keeps the full
                // tool content.
                Emit(new ExecutorAgentToolDispatched(toolName, toolArgsJson, status, Truncate(result.Content, 200)));
            }
        }

        // Reached only when every iteration ended in tool dispatch, so Iterations equals
        // maxIterations.
        string maxMsg = $"Agent exceeded {maxIterations} tool iterations without completing.";
        Emit(new ExecutorAgentError(maxMsg));
        return new ExecutorAgentResult(
            IsSuccess: false,
            AssistantResponse: lastAssistantText,
            Error: maxMsg,
            Iterations: maxIterations,
            FinishReason: "max_iterations");
    }

    /// <summary>
    /// Subscriber exceptions are swallowed so they cannot end the run. OperationCanceledException
    /// is rethrown and propagates out of RunAsync.
    /// </summary>
    private void Emit(ExecutorAgentEvent ev)
    {
        try { OnEvent?.Invoke(ev); }
        catch (OperationCanceledException) { throw; }
        catch { /* subscriber errors don't break the agent loop */ }
    }

    /// <summary>
    /// Cuts to at most max characters without splitting a surrogate pair. For example, with max
    /// 200, if s[199] is a high surrogate the result is 199 characters.
    /// </summary>
    private static string Truncate(string s, int max)
    {
        if (s.Length <= max) return s;
        if (char.IsHighSurrogate(s[max - 1])) max--;
        return s.Substring(0, max);
    }

    /// <summary>
    /// Accumulates one streamed tool call. The last non-empty Id and Name win, and argument chunks
    /// are appended in arrival order.
    /// </summary>
    private sealed class ToolCallBuilder
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public StringBuilder Args { get; } = new();
    }
}

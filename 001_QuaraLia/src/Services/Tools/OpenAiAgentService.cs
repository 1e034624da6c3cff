using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

using QuaraLia.Core.Services.Tools;

namespace QuaraLia.Services.Tools;

/// <summary>
/// Runs the stream, collect, execute, append cycle until the model answers without tool calls, a
/// stream error or truncation stops it, or MaxIterations rounds pass.
/// </summary>
public sealed class OpenAiAgentService
{
    /// <summary>
    /// Caps model round-trips per RunAsync call, not tool calls; one round may run several tools.
    /// </summary>
    private const int MaxIterations = 32;

    private readonly OpenAiCompatibleService _llm;
    private readonly ToolRegistry _tools;

    public OpenAiAgentService(OpenAiCompatibleService llm, ToolRegistry tools)
    {
        _llm = llm ?? throw new ArgumentNullException(nameof(llm));
        _tools = tools ?? throw new ArgumentNullException(nameof(tools));
    }

    /// <summary>
    /// Run the agent against the given conversation. Streams events via <see cref="OnEvent"/>.
    /// The caller is responsible for owning the conversation list — agent appends to it as
    /// turns progress.
    /// </summary>
    public async Task RunAsync(
        List<OpenAiChatMessage> conversation,
        ToolExecutionContext toolContext,
        CancellationToken ct,
        OpenAiProvider provider)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));

        // An unconfigured provider is reported as an event, not thrown, so the chat view shows it
        // like any other agent error.
        if (!_llm.IsProviderConfigured(provider))
        {
            Emit(new OpenAiAgentError(
                $"Provider '{provider.Name}' is not configured — enable it in Settings and add an API key."));
            return;
        }

        var toolDefs = _tools.BuildDefinitions();
        // A null DefaultModelId is sent as an empty model string; the loop does not check for it.
        var model = provider.DefaultModelId ?? "";

        for (int iter = 0; iter < MaxIterations; iter++)
        {
            // Cancellation is checked once per round and again before each tool call, and surfaces
            // as an exception rather than an error event.
            ct.ThrowIfCancellationRequested();

            var assistantText = new StringBuilder();
            // Sorted by stream index so the assembled tool_calls keep the order the model emitted
            // them in, whatever order the deltas arrive in.
            var toolCalls = new SortedDictionary<int, ToolCallBuilder>();
            string? finishReason = null;
            OpenAiUsage? usage = null;
            string? streamError = null;

            await foreach (var ev in _llm.ChatStreamAsync(model, conversation, toolDefs, provider, ct))
            {
                switch (ev)
                {
                    case OpenAiStreamText text:
                        assistantText.Append(text.Content);
                        Emit(new OpenAiAgentText(text.Content));
                        break;

                    case OpenAiStreamToolCallDelta delta:
                        if (!toolCalls.TryGetValue(delta.Index, out var builder))
                            toolCalls[delta.Index] = builder = new ToolCallBuilder();
                        // Id and Name arrive once and are not repeated, so empty later chunks must
                        // not overwrite them.
                        if (!string.IsNullOrEmpty(delta.Id))   builder.Id   = delta.Id;
                        if (!string.IsNullOrEmpty(delta.Name)) builder.Name = delta.Name;
                        if (!string.IsNullOrEmpty(delta.ArgumentsChunk))
                            builder.Args.Append(delta.ArgumentsChunk);
                        break;

                    case OpenAiStreamCompleted completed:
                        finishReason = completed.FinishReason;
                        usage        = completed.Usage;
                        break;

                    case OpenAiStreamError err:
                        streamError = err.Message;
                        break;

                    case OpenAiStreamRetry retry:
                        Emit(new OpenAiAgentRetry(retry.Attempt, retry.MaxAttempts, retry.Delay, retry.Reason));
                        break;
                }
                // Stops reading the stream at the first error event; text already emitted stays
                // shown, but nothing from this round is added to the conversation.
                if (streamError != null) break; // hard-fail remaining output
            }

            if (streamError != null)
            {
                Emit(new OpenAiAgentError(streamError));
                return;
            }

            // Fires for every finished round, including rounds that end in truncation or go on to
            // run tools.
            Emit(new OpenAiAgentIterationCompleted(usage, model));

            var assistantMsg = new OpenAiChatMessage { Role = "assistant" };
            // Content stays null for tool-only replies rather than becoming an empty string.
            if (assistantText.Length > 0) assistantMsg.Content = assistantText.ToString();
            if (toolCalls.Count > 0)
            {
                // A missing id gets a fresh GUID so the role=tool reply always has a tool_call_id
                // to match; empty arguments become "{}" so the tool gets a JSON object.
                assistantMsg.ToolCalls = toolCalls.Values
                    .Select(b => new OpenAiToolCall
                    {
                        Id   = string.IsNullOrEmpty(b.Id) ? Guid.NewGuid().ToString("N") : b.Id,
                        Type = "function",
                        Function = new OpenAiFunctionCall
                        {
                            Name      = b.Name,
                            Arguments = b.Args.Length == 0 ? "{}" : b.Args.ToString(),
                        },
                    })
                    .ToList();
            }

            // finish_reason == "length": the response was truncated mid tool-call (prompt+completion > max_tokens).
            // Executing the truncated partial would be wrong — the last call's arguments are incomplete JSON.
            // Drop the dangling tool_calls and stop with a clean error so the user can raise MaxTokens or retry.
            if (finishReason == "length" && assistantMsg.ToolCalls is { Count: > 0 })
            {
                // Preserve any partial assistant text, but don't commit the truncated tool_calls turn to conversation.
                if (assistantMsg.Content is { Length: > 0 })
                {
                    // With no text at all, the whole turn is dropped, so the conversation never
                    // holds an assistant message without content and tool calls.
                    assistantMsg.ToolCalls = null;
                    conversation.Add(assistantMsg);
                }
                Emit(new OpenAiAgentError(
                    "Response truncated mid tool-call (max_tokens reached). Increase MaxTokens in Settings and retry."));
                return;
            }

            // Must precede the tool messages: each role=tool reply has to follow the assistant
            // message that carries its tool_call_id.
            conversation.Add(assistantMsg);

            if (assistantMsg.ToolCalls is { Count: > 0 } calls)
            {
                // Tools run one at a time in emitted order, each result appended before the next
                // call starts.
                foreach (var call in assistantMsg.ToolCalls)
                {
                    ct.ThrowIfCancellationRequested();
                    var toolName = call.Function?.Name ?? "";
                    var toolArgs = call.Function?.Arguments ?? "{}";
                    var callId   = call.Id ?? Guid.NewGuid().ToString("N");

                    Emit(new OpenAiAgentToolUseStarted(callId, toolName, toolArgs));

                    // Tool failures come back as error results and go to the model as content;
                    // only cancellation escapes.
                    var result = await ExecuteSingleToolAsync(toolName, toolArgs, toolContext, ct);

                    Emit(new OpenAiAgentToolResult(callId, result.IsError, result.Content));

                    // The OpenAI tool-result convention: a message with role=tool and tool_call_id.
                    conversation.Add(new OpenAiChatMessage
                    {
                        Role       = "tool",
                        ToolCallId = callId,
                        Content    = result.Content,
                    });
                }
                // Loops back so the model sees the tool results; a turn ends only when a reply has
                // no tool calls.
                continue;
            }

            Emit(new OpenAiAgentCompleted(finishReason, usage));
            return;
        }

        // Reached only after MaxIterations rounds that all ended in tool calls.
        Emit(new OpenAiAgentError(
            $"Agent exceeded {MaxIterations} tool iterations without completing."));
    }

    /// <summary>
    /// Tools that touch the outside world or modify state. When a tool is registered as
    /// sensitive and the context's <c>AutoApprove</c> flag is false, the agent refuses to
    /// run it until the caller wires an explicit pre-flight gate. This is a no-bypass
    /// invariant — agents cannot silently escalate to Bash/Write/Edit or external I/O.
    /// </summary>
    private static readonly HashSet<string> SensitiveTools = new(StringComparer.Ordinal)
    {
        "Bash", "Write", "Edit", "WebFetch", "WebSearch",
    };

    /// <summary>
    /// Returns an error result rather than throwing for an unknown tool, a blocked sensitive tool,
    /// bad JSON or a tool exception, so the model can read the failure and recover.
    /// </summary>
    private async Task<ToolExecutionResult> ExecuteSingleToolAsync(
        string toolName, string toolArgsJson, ToolExecutionContext context, CancellationToken ct)
    {
        if (!_tools.TryGet(toolName, out var tool))
            return ToolExecutionResult.Error($"Unknown tool '{toolName}'.");

        // The approval check comes before parsing, so a blocked tool is refused whatever its
        // arguments.
        if (SensitiveTools.Contains(toolName) && !context.AutoApprove)
        {
            return ToolExecutionResult.Error(
                $"Tool '{toolName}' requires user approval. Enable AutoApprove for this session or wire IUserApprovalService before invoking destructive/network tools.");
        }

        JsonElement argElem;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(toolArgsJson) ? "{}" : toolArgsJson);
            // Cloned because the JsonDocument is disposed at the end of this block and its
            // RootElement would no longer be usable.
            argElem = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            return ToolExecutionResult.Error($"Invalid JSON arguments for '{toolName}': {ex.Message}");
        }

        try
        {
            return await tool.ExecuteAsync(argElem, context, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return ToolExecutionResult.Error($"Tool '{toolName}' threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Subscriber isolation: a misbehaving handler must not abort the agent loop.
    /// </summary>
    private void Emit(OpenAiAgentEvent ev)
    {
        try
        {
            OnEvent?.Invoke(ev);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception subEx)
        {
            // Log via the same diagnostics channel the rest of the app uses, then continue.
            try { DiagnosticLogger.Log("AGENT_EMIT", subEx.ToString()); } catch { /* never cascade */ }
        }
    }
    /// <summary>
    /// Raised on the agent's own thread; subscribers that touch UI must marshal themselves.
    /// </summary>
    public event Action<OpenAiAgentEvent>? OnEvent;

    private sealed class ToolCallBuilder
    {
        /// <summary>
        /// Empty means "not seen yet"; RunAsync swaps an empty Id for a GUID.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public StringBuilder Args { get; } = new();
    }
}

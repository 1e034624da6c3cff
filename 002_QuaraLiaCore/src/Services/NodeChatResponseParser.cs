using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public static class NodeChatResponseParser
{
    /// <summary>
    /// Converts a complete, non-streamed chat-completions body into the same events a stream would
    /// produce: optional text, tool-call deltas, then one Completed event, then at most one
    /// diagnostic error. Only choices[0] is read.
    /// </summary>
    public static IEnumerable<OpenAiStreamEvent> ToEvents(JsonNode body, int? maxTokens = null)
    {
        var events = new List<OpenAiStreamEvent>();
        var root = body as JsonObject;
        JsonObject? choice = root?["choices"] is JsonArray { Count: > 0 } choices
            ? choices[0] as JsonObject
            : null;
        var message = choice?["message"] as JsonObject;

        // message.content arrives either as a string or as an
        // OpenAI "content parts" array — e.g. an image part
        // {type:"image_url",...} plus {type:"text",...} parts. Only the
        // text parts are concatenated.
        var content = message?["content"] switch
        {
            JsonValue value when value.TryGetValue<string>(out var text) => text,
            JsonArray parts => ConcatTextParts(parts),
            _ => null,
        };
        // An empty string produces no text event. Whitespace-only content still produces one, but
        // later counts as empty for the diagnostic check.
        if (content is { Length: > 0 })
            events.Add(new OpenAiStreamText(content));

        // Reasoning models put their chain-of-thought in a separate
        // "reasoning_content" field (and some build on "reasoning").
        // Captured so a reply that spends its whole budget on reasoning
        // is distinguishable from a reply with no answer at all.
        var reasoning = ReadString(message?["reasoning_content"])
            ?? ReadString(message?["reasoning"]);

        var hasToolCalls = false;
        if (message?["tool_calls"] is JsonArray calls)
        {
            for (var i = 0; i < calls.Count; i++)
            {
                // Entries that aren't objects are skipped without renumbering, so the fallback
                // index below stays the call's position in the array.
                if (calls[i] is not JsonObject call) continue;
                // Shared deserialize path (OpenAiToolCall carries the per-call
                // Index). A fragment that fails to deserialize is skipped — no
                // synthesized/placeholder tool call.
                OpenAiToolCall? parsed;
                try
                {
                    parsed = call.Deserialize<OpenAiToolCall>();
                }
                catch (JsonException)
                {
                    continue;
                }
                if (parsed is null) continue;
                // A call with no index of its own takes its array position; for example, the third
                // entry gets 2.
                events.Add(new OpenAiStreamToolCallDelta(
                    parsed.Index ?? i,
                    parsed.Id,
                    parsed.Function?.Name,
                    parsed.Function?.Arguments ?? ""));
                hasToolCalls = true;
            }
        }

        // A finish_reason that is absent or not a string reads as null.
        var finishReason = choice?["finish_reason"] is JsonValue finish &&
            finish.TryGetValue<string>(out var reason) ? reason : null;
        OpenAiUsage? usage = null;
        var usageNode = root?["usage"] as JsonObject;
        if (usageNode is not null)
        {
            try
            {
                // Malformed usage is dropped rather than failing the whole turn; Completed is
                // still emitted.
                usage = usageNode.Deserialize<OpenAiUsage>();
            }
            catch (JsonException)
            {
                usage = null;
            }
        }
        // Completed is always emitted, even for an empty body, and always before any diagnostic
        // error.
        events.Add(new OpenAiStreamCompleted(finishReason, usage));

        // A turn with neither message.content nor tool_calls gets a
        // diagnostic: one that ended with reasoning tokens but no answer is
        // called out specifically, as is one that ran out of budget.
        if (string.IsNullOrWhiteSpace(content) && !hasToolCalls)
        {
            // Reasoning takes priority: a turn with reasoning text gets the reasoning-only message
            // even when finish_reason is "length". A turn with neither gets no diagnostic here.
            if (reasoning is { Length: > 0 })
            {
                events.Add(new OpenAiStreamError(
                    OpenAiCompatibleService.BuildReasoningOnlyDiagnostic(finishReason, reasoning.Length, maxTokens)));
            }
            else if (string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase))
            {
                events.Add(new OpenAiStreamError(BuildBudgetExhaustedDiagnostic(maxTokens)));
            }
        }

        return events;
    }

    /// <summary>Diagnostic for finish_reason=length with no message.content and no tool_calls.</summary>
    internal static string BuildBudgetExhaustedDiagnostic(int? maxTokens = null) =>
        maxTokens is null
            ? "The model returned no answer and no tool call: the output budget was exhausted (finish_reason=length). " +
              "Raise the cognit's maxTokens or use a non-reasoning model. This is not an offline provider."
            : $"The model returned no answer and no tool call: the whole output budget (max_tokens={maxTokens}) " +
              $"was spent before any answer text (finish_reason=length). " +
              $"Raise the cognit's maxTokens or use a non-reasoning model. This is not an offline provider.";

    internal static string BuildEmptyTurnDiagnostic(string? finishReason) =>
        "The model returned no answer and no tool call (finish_reason="
        + (finishReason is null ? "none" : OpenAiCompatibleService.Truncate(finishReason, 200))
        + "). Nothing was produced for this request.";

    /// <summary>
    /// True when the body is a real chat-completions response. A body
    /// without <c>choices[0].message</c> means the endpoint routed the
    /// prompt somewhere else (a WAF/challenge page, an "interface"-style
    /// JSON template) rather than actually running inference.
    /// Reasoning-only bodies still count as a message.
    /// </summary>
    internal static bool HasAssistantMessage(JsonNode body)
    {
        if (body is not JsonObject root)
            return false;
        if (root["choices"] is not JsonArray { Count: > 0 } choices)
            return false;
        // Only the first choice is checked, matching what ToEvents reads.
        return choices[0] is JsonObject choice && choice["message"] is JsonObject;
    }

    private static string? ReadString(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Non-text parts are skipped. Null is returned, not "", when no text was found, so a parts
    /// array with only images behaves like missing content.
    /// </summary>
    private static string? ConcatTextParts(JsonArray parts)
    {
        var builder = new StringBuilder();
        foreach (var part in parts)
        {
            if (part is not JsonObject obj)
                continue;
            if (obj["type"] is not JsonValue typeValue ||
                !typeValue.TryGetValue<string>(out var type) ||
                type != "text")
                continue;
            if (obj["text"] is JsonValue textValue &&
                textValue.TryGetValue<string>(out var fragment) &&
                fragment is { Length: > 0 })
            {
                builder.Append(fragment);
            }
        }
        return builder.Length > 0 ? builder.ToString() : null;
    }
}

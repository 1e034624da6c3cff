using System;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// Events emitted while streaming a chat-completions response from an OpenAI-compatible
    /// endpoint (e.g. NVIDIA NIM). The streaming protocol mirrors OpenAI's
    /// <c>chat/completions</c> SSE format: each event is a JSON chunk whose
    /// <c>choices[0].delta</c> carries the next token fragment.
    ///
    /// Tool call fragments arrive as a sequence of partial records, keyed by
    /// <see cref="OpenAiStreamToolCallDelta.Index"/>: the first chunk for a call carries the
    /// id and function name and a possibly-empty arguments string; subsequent chunks
    /// carry only <c>arguments</c> deltas. The consumer is expected to accumulate these
    /// fragments keyed by index until the call is complete.
    /// </summary>
    public abstract record OpenAiStreamEvent;

    /// <summary>
    /// A delta of assistant message content. The consumer should treat <see cref="Content"/>
    /// as text to be appended to the assistant message.
    /// </summary>
    public sealed record OpenAiStreamText(string Content) : OpenAiStreamEvent;

    /// <summary>
    /// A fragment of a tool call. One call may span multiple events; consumers
    /// should accumulate partial state keyed by <paramref name="Index"/>.
    /// </summary>
    /// <param name="Index">Zero-based index of this tool call within the assistant message.</param>
    /// <param name="Id">Stable identifier for the call, populated on the first chunk.</param>
    /// <param name="Name">Function name, populated on the first chunk.</param>
    /// <param name="ArgumentsChunk">JSON arguments fragment, possibly empty.</param>
    public sealed record OpenAiStreamToolCallDelta(int Index, string? Id, string? Name, string? ArgumentsChunk)
        : OpenAiStreamEvent;

    /// <summary>
    /// The stream has completed normally. <paramref name="FinishReason"/> is the value of
    /// <c>choices[0].finish_reason</c> in the final SSE event (e.g. <c>"stop"</c>,
    /// <c>"length"</c>, <c>"tool_calls"</c>). <paramref name="Usage"/> is populated when the
    /// provider attaches a <c>usage</c> block to the final chunk; may be null otherwise.
    /// </summary>
    public sealed record OpenAiStreamCompleted(string? FinishReason, OpenAiUsage? Usage)
        : OpenAiStreamEvent;

    /// <summary>
    /// The client is retrying the request after a transient failure.
    /// </summary>
    /// <param name="Attempt">Retry attempt number.</param>
    /// <param name="MaxAttempts">Total retry attempts configured.</param>
    /// <param name="Delay">Delay before the retry.</param>
    /// <param name="Reason">Human-readable reason for the retry.</param>
    public sealed record OpenAiStreamRetry(int Attempt, int MaxAttempts, TimeSpan Delay, string Reason)
        : OpenAiStreamEvent;
}

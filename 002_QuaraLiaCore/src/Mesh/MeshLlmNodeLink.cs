using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using JsonDocument = System.Text.Json.JsonDocument;
using JsonElement = System.Text.Json.JsonElement;
using JsonException = System.Text.Json.JsonException;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonValueKind = System.Text.Json.JsonValueKind;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The node->central-LLM egress over an existing mesh WebSocket: the node asks central to call its LLM on its
/// behalf. Only <c>llm.models</c> and <c>llm.chat</c> are sent, each as a single request/response per call.
///
/// <para><b>This link is LLM-specific and enforces it:</b> <see cref="SendAllowedAsync"/> is the only method
/// that touches the channel, and it accepts only the two LLM method names, so this link cannot be used to
/// carry an arbitrary protocol method.</para>
/// </summary>
public sealed class MeshLlmNodeLink : ILlmNodeLink
{
    /// <summary><c>llm.models</c> is a central-local call (no upstream), so the answer is quick; do not wait minutes for a wedged call.</summary>
    private static readonly TimeSpan ModelsTimeout = TimeSpan.FromSeconds(30);
    /// <summary>A non-streaming <c>llm.chat</c> does the upstream call before replying.</summary>
    public static readonly TimeSpan NodeChatTimeout = TimeSpan.FromMinutes(10);

    /// <summary>The largest serialized request that fits into one mesh message.</summary>
    private const long MaxMeshMessageBytes = 5_177_344;

    /// <summary>The only methods this egress ever sends. Everything else is rejected.</summary>
    internal static readonly IReadOnlySet<string> AllowedMethods
        = new HashSet<string>(StringComparer.Ordinal) { "llm.models", "llm.chat" };

    private readonly IMeshClientChannel _channel;

    public MeshLlmNodeLink(IMeshClientChannel channel)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
    }

    /// <summary>
    /// Does the central connection list <paramref name="machineId"/> as online? A registered-but-offline node,
    /// and a central connection whose machine list has not arrived yet, are both offline here.
    /// </summary>
    public bool IsMachineOnline(string machineId)
        => _channel.Machines.Any(m => m.MachineId == machineId && m.Online);

    /// <summary>
    /// Send a request whose method is on <see cref="AllowedMethods"/>; any other method is refused.
    /// </summary>
    internal Task<MeshResultFrame> SendAllowedAsync(
        string method, string machineId, object? @params, TimeSpan timeout, CancellationToken ct)
    {
        // The allowlist is checked before the channel is touched, with ordinal matching, so a
        // differently cased name such as "LLM.chat" is refused too.
        if (!AllowedMethods.Contains(method))
            throw new InvalidOperationException(
                $"{nameof(MeshLlmNodeLink)} is an LLM egress only and refuses to send '{method}'; permitted methods are {{llm.models, llm.chat}}.");
        return _channel.SendCommandAsync(method, machineId, @params, timeout, ct);
    }

    public async Task<(List<OpenAiModelInfo> Models, string? Error)> ListModelsAsync(
        string machineId, string nodeLocalEndpoint, string? apiKey, CancellationToken ct)
    {
        // Failures come back as the error half of the tuple. Only the caller's own cancellation
        // propagates; a cancellation from the models timeout lands in the general catch and
        // becomes an error message.
        try
        {
            // The key never rides this link: the node-approved relay entry holds the key and injects it.
            var result = await SendAllowedAsync("llm.models", machineId,
                new { endpoint = nodeLocalEndpoint }, ModelsTimeout, ct);
            // A frame counts as failed if either signal says so, including Ok true with a non-null
            // Error.
            if (!result.Ok || result.Error is not null)
                return ([], NodeTransportFailureClassifier.DescribeFrameError(result.Error, "llm.models failed"));

            // An unrecognised payload shape yields an empty list with a null error, not a failure.
            return (ParseModels(AsElement(result.Data)), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return ([], ex.Message); }
    }

    /// <summary>
    /// Nothing is yielded until the whole round has completed. Failures arrive as OpenAiStreamError
    /// events rather than exceptions; only caller cancellation throws.
    /// </summary>
    public async IAsyncEnumerable<OpenAiStreamEvent> ChatAsync(
        string machineId,
        string nodeLocalEndpoint,
        string model,
        List<OpenAiChatMessage> messages,
        List<OpenAiToolDefinition>? tools,
        float temperature, int maxTokens,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // One central call, then the buffered answer is replayed as one complete round.
        foreach (var e in await RunChatAsync(machineId, nodeLocalEndpoint, model, messages, tools, temperature, maxTokens, ct))
            yield return e;
    }

    /// <summary>Runs the whole buffered round and parses it, so the caller has one post-await yield site.</summary>
    private async Task<IReadOnlyList<OpenAiStreamEvent>> RunChatAsync(
        string machineId, string nodeLocalEndpoint, string model,
        List<OpenAiChatMessage> messages, List<OpenAiToolDefinition>? tools,
        float temperature, int maxTokens, CancellationToken ct)
    {
        try
        {
            // `auto` needs a tools offer to be legal, so both are omitted when there are no tools.
            var hasTools = tools is { Count: > 0 };
            // timeoutMs tells the far side the same ten-minute budget, which is 600000.
            var request = new
            {
                model,
                messages,
                tools = hasTools ? tools : null,
                toolChoice = hasTools ? "auto" : null,
                temperature,
                maxTokens,
                endpoint = nodeLocalEndpoint,
                timeoutMs = (long)NodeChatTimeout.TotalMilliseconds,
            };

            // The size is measured before sending, so an oversized request fails here with advice
            // instead of at the transport.
            var requestBytes = MeasureJsonBytes(request);
            // The limit shows as "4.9 MB" (5177344 / 1048576 = 4.9375, formatted as 0.0). A
            // 6291456-byte request shows as "6.0 MB".
            if (requestBytes > MaxMeshMessageBytes)
                return [new OpenAiStreamError(
                    $"This request is {requestBytes / 1024.0 / 1024.0:0.0} MB, over the " +
                    $"{MaxMeshMessageBytes / 1024.0 / 1024.0:0.0} MB limit for one mesh message. " +
                    "Send fewer or smaller images, or start a new chat to shorten the history. " +
                    "(Images are inlined as base64, which is about a third larger than the file.)")];

            var result = await SendAllowedAsync("llm.chat", machineId,
                request, NodeChatTimeout, ct);
            if (!result.Ok || result.Error is not null)
                return [new OpenAiStreamError(
                    NodeTransportFailureClassifier.DescribeFrameError(result.Error, "llm.chat failed"))];

            return ParseChat(AsElement(result.Data), maxTokens);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return [new OpenAiStreamError(ex.Message)]; }
    }

    /// <summary>
    /// The JSON byte count the mesh transport will send for a payload, so the limit check is measured
    /// rather than estimated.
    /// </summary>
    internal static long MeasureJsonBytes<T>(T value) => MeshFrameLimits.MeasureSerializedBytes(value);

    /// <summary>The payload as a <see cref="JsonElement"/>; frames on the in-process node channel carry typed records rather than raw element trees.</summary>
    private static JsonElement AsElement(object? data)
        => data is JsonElement element ? element : JsonSerializer.SerializeToElement(data);

    private static List<OpenAiModelInfo> ParseModels(JsonElement data)
    {
        var models = new List<OpenAiModelInfo>();
        // Both a bare array and an object wrapping the array in "data" are accepted. Anything else
        // leaves the default element, whose kind is Undefined, so the list comes back empty.
        var arrayEl = data.ValueKind == JsonValueKind.Array
            ? data
            : data.ValueKind == JsonValueKind.Object
              && data.TryGetProperty("data", out var el) && el.ValueKind == JsonValueKind.Array
                ? el
                : default;
        if (arrayEl.ValueKind != JsonValueKind.Array) return models;

        foreach (var m in arrayEl.EnumerateArray())
        {
            // Entries that are not objects, or lack a non-empty string id, are skipped. Duplicate
            // ids are kept.
            if (m.ValueKind == JsonValueKind.Object
                && m.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                && id.GetString() is { Length: > 0 } mid)
                models.Add(new OpenAiModelInfo { Id = mid });
        }
        return models;
    }

    /// <summary>
    /// Turns the node's answer frame into stream events; a payload that is not valid JSON is parsed as null.
    /// </summary>
    private static IReadOnlyList<OpenAiStreamEvent> ParseChat(JsonElement data, int? maxTokens)
    {
        JsonNode? document;
        // A JSON null payload parses to a null document, which is handed to the parser as is.
        try { document = JsonNode.Parse(data.GetRawText()); }
        catch (JsonException) { document = null; }

        // The events are materialised once, so the emptiness checks below and the returned list
        // all see the same sequence. EmptyTurn records whether an assistant message was present
        // even though it surfaced nothing.
        var events = NodeChatResponseParser.ToEvents(document, maxTokens).ToList();
        // A round that produced no surfaced text, no error and no tool call would otherwise look like a
        // successful empty reply.
        if (!events.OfType<OpenAiStreamError>().Any() &&
            !events.Any(e => e is OpenAiStreamText or OpenAiStreamToolCallDelta))
            return [.. events, new OpenAiStreamError("llm.chat returned no message content.") { EmptyTurn = NodeChatResponseParser.HasAssistantMessage(document) }];
        return events;
    }
}

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Projection of the configured OpenAI-compatible model endpoint onto the
/// mesh. The node — NOT the remote caller — talks to <c>localLlm.BaseUrl</c>;
/// replies are single, non-streamed JSON documents.
///
/// Command aliases are <c>llm.models</c> / <c>llm.chat</c>.
///
/// Responses are size-capped (<see cref="MeshLlmOptions.MaxResponseBytes"/>) and
/// every diagnostic is routed through <see cref="Redact"/> so a misconfigured
/// provider cannot leak its key through the mesh.
/// </summary>
public sealed class MeshLlmService : IDisposable
{
    /// <summary>
    /// Per-request deadline ceiling (120s when the options configure none).
    /// </summary>
    private readonly TimeSpan _configTimeout;

    /// <summary>
    /// Response cap used when localLlm.maxResponseBytes is 0 or negative.
    /// </summary>
    private const long DefaultMaxResponseBytes = 8 * 1024 * 1024;
    private static readonly TimeSpan ModelsTimeoutCeiling = TimeSpan.FromSeconds(30);

    private readonly string _baseUrl;
    private readonly bool _allowPrivateNetwork;
    private readonly string? _apiKey;
    private readonly long _maxResponseBytes;

    public MeshLlmService(MeshLlmOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A null result means the URL is invalid or blocked for this AllowPrivateNetwork setting.
        // The constructor throws, so no instance exists without a validated base URL.
        var baseUrl = OpenAiCompatibleService.ValidateEndpoint(options.BaseUrl, options.AllowPrivateNetwork);
        if (baseUrl is null)
            throw new ArgumentException(
                $"MeshLlmService: baseUrl '{options.BaseUrl}' is invalid or blocked for AllowPrivateNetwork={options.AllowPrivateNetwork}.",
                nameof(options));

        _baseUrl = baseUrl;
        _allowPrivateNetwork = options.AllowPrivateNetwork;
        // A zero or negative configured timeout falls back to 120s. It is the ceiling that
        // ResolveTimeout clamps callers to.
        _configTimeout = options.Timeout > TimeSpan.Zero ? options.Timeout : TimeSpan.FromSeconds(120);
        // A blank or whitespace key becomes null. AddAuth then sends no Authorization header and
        // Redact leaves text untouched.
        _apiKey = string.IsNullOrWhiteSpace(options.ApiKey) ? null : options.ApiKey;
        // A configured 0 gives the 8 MiB default (8388608), which is clamped to 5177344. A
        // configured 1000000 stays 1000000.
        _maxResponseBytes = ResolveResponseCap(options.MaxResponseBytes);
    }

    /// <summary>
    /// Command aliases owned by this service ("llm.models", "llm.chat").
    /// </summary>
    public static IReadOnlyList<string> CommandNames { get; } = ["llm.models", "llm.chat"];

    /// <summary>
    /// Resolve the effective response cap: the configured
    /// localLlm.maxResponseBytes (a 0/negative value falls back to
    /// <see cref="DefaultMaxResponseBytes"/>), clamped to the 5177344-byte
    /// mesh frame limit so no model response can outgrow a mesh message.
    /// </summary>
    internal static long ResolveResponseCap(long configured) =>
        Math.Min(
            configured > 0 ? configured : DefaultMaxResponseBytes,
            5177344L);

    public void Register(MeshRouter router)
    {
        router.Register("llm.models", HandleModelsAsync, false);
        router.Register("llm.chat", HandleChatAsync, false);
    }

    internal async Task<object?> HandleModelsAsync(MeshCommandFrame command, MeshConnectionContext connection)
    {
        HttpRequestMessage request = new(HttpMethod.Get, _baseUrl + "/models");
        using (request)
        {
            AddAuth(request);
            var timeout = _configTimeout < ModelsTimeoutCeiling ? _configTimeout : ModelsTimeoutCeiling;
            return await SendAndParseAsync(request, "llm.models", timeout, connection);
        }
    }

    internal async Task<object?> HandleChatAsync(MeshCommandFrame command, MeshConnectionContext connection)
    {
        // Null, array or scalar params are rejected here, before any parsing.
        if (command.Params is not { ValueKind: JsonValueKind.Object } paramsElement)
            throw new MeshErrorException("INVALID_PARAMS", "llm.chat requires a JSON object payload.", retryable: false);

        JsonObject p;
        try
        {
            // The params are re-parsed into a mutable JsonObject so their nodes can be deep-cloned
            // into the upstream body.
            p = JsonNode.Parse(paramsElement.GetRawText()) as JsonObject
                ?? throw new JsonException("params root is not an object");
        }
        catch (JsonException)
        {
            throw new MeshErrorException("INVALID_PARAMS", "llm.chat params are not a valid JSON object.", retryable: false);
        }

        // A non-string model, such as a number, counts as missing.
        var model = p["model"] is { } modelNode && modelNode.GetValueKind() == JsonValueKind.String
            ? modelNode.GetValue<string>()
            : null;
        if (string.IsNullOrWhiteSpace(model))
            throw new MeshErrorException("INVALID_PARAMS", "llm.chat requires a non-empty 'model'.");

        var messages = p["messages"] as JsonArray;
        if (messages is null || messages.Count == 0)
            throw new MeshErrorException("INVALID_PARAMS", "llm.chat requires a non-empty 'messages' array.");

        // Rebuild a clean upstream body: only the whitelisted OpenAI-compatible
        // fields, and never streaming (reply must be one JSON document).
        JsonObject body = new()
        {
            ["model"] = model!,
            ["messages"] = messages.DeepClone(),
            ["stream"] = false
        };
        // These values are copied without type checks. The camelCase maxTokens is renamed to the
        // wire's max_tokens.
        if (p["temperature"] is { } t) body["temperature"] = t.DeepClone();
        if (p["maxTokens"]   is { } mt) body["max_tokens"]  = mt.DeepClone();
        if (p["tools"]       is { } tl)
        {
            body["tools"] = tl.DeepClone();
            // tool_choice is only sent with a non-empty tools array. A toolChoice that is neither
            // an object nor a string becomes "auto". An empty tools array is forwarded without
            // tool_choice.
            if (tl is JsonArray { Count: > 0 })
                body["tool_choice"] = p["toolChoice"] is { } tc &&
                    tc.GetValueKind() is JsonValueKind.Object or JsonValueKind.String
                    ? tc.DeepClone()
                    : "auto";
        }

        HttpRequestMessage request = new(HttpMethod.Post, _baseUrl + "/chat/completions")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        using (request)
        {
            AddAuth(request);
            var response = await SendAndParseAsync(request, "llm.chat", ResolveTimeout(p), connection);
            var requestBudget = ReadRequestMaxTokens(p);
            var diagnostic = TryBuildChatDiagnostic(response, requestBudget);
            // SendAndParseAsync already proved the bare response fits the frame limit. If the
            // added diagnostic pushes it over, the diagnostic is dropped so the reply still goes
            // out.
            if (diagnostic is not null && response is JsonObject budgetResponse)
            {
                budgetResponse["diagnostic"] = diagnostic;
                if (MeshFrameLimits.MeasureSerializedBytes(response) > 5177344L)
                    budgetResponse.Remove("diagnostic");
            }

            return response;
        }
    }

    /// <summary>
    /// Requested completion budget from one mesh command's params; non-integer
    /// and absent values decline.
    /// </summary>
    private static int? ReadRequestMaxTokens(JsonObject p)
    {
        if (p["maxTokens"] is not JsonValue value)
            return null;

        // 512 and 512.0 are accepted. 512.5 and 1e12 decline to null.
        if (value.TryGetValue(out int asInt))
            return asInt;
        if (value.TryGetValue(out double asDouble)
            && double.IsInteger(asDouble)
            && asDouble >= int.MinValue
            && asDouble <= int.MaxValue)
        {
            return (int)asDouble;
        }

        return null;
    }

    /// <summary>
    /// Builds a token-budget diagnostic for an empty visible reply paired with any of the three
    /// continuity signals: the provider's length cutoff, reasoning text captured separately,
    /// or an attributed reasoning-token count.
    /// Declines for healthy prose, tool-call-only replies, and unmarked emptiness.
    /// </summary>
    private static string? TryBuildChatDiagnostic(JsonNode? body, int? maxTokens)
    {
        if (body is not JsonObject root)
            return null;

        if (root["choices"] is not JsonArray { Count: > 0 } choices
            || choices[0] is not JsonObject firstChoice)
            return null;

        if (firstChoice["message"] is not JsonObject message)
            return null;

        // Content may be a plain string or an array of parts. Any other shape counts as empty.
        var visible = message["content"] switch
        {
            JsonValue value when value.TryGetValue(out string? text) => text,
            JsonArray parts => ConcatTextParts(parts),
            _ => null
        };
        var visibleEmpty = string.IsNullOrWhiteSpace(visible);

        // A tool_calls array only counts if at least one entry is an object.
        var hasToolCalls = message["tool_calls"] is JsonArray tools
                           && tools.Any(tc => tc is JsonObject);

        // reasoning_content takes precedence over reasoning.
        var reasoning = ReadString(message["reasoning_content"]) ?? ReadString(message["reasoning"]);
        var reasoningTokens = ReadReasoningTokens(root);

        var finishReason = firstChoice["finish_reason"] is JsonValue reason
                                && reason.TryGetValue(out string? r)
            ? r
            : null;
        var hasLengthReason = string.Equals(
            finishReason,
            "length",
            StringComparison.OrdinalIgnoreCase);

        var hasReasoning = (reasoning is { Length: > 0 }) || reasoningTokens > 0;

        // A diagnostic needs all three: empty visible text, no tool calls, and either a length
        // cutoff or some reasoning signal.
        if (!visibleEmpty || hasToolCalls || !(hasReasoning || hasLengthReason))
            return null;

        // Precedence: reasoning text, then reasoning-token count, then the generic
        // budget-exhausted message.
        return reasoning is { Length: > 0 }
            ? OpenAiCompatibleService.BuildReasoningOnlyDiagnostic(
                finishReason, reasoning.Length, maxTokens)
            : reasoningTokens > 0
                ? BuildReasoningTokensDiagnostic(finishReason, reasoningTokens, maxTokens)
                : NodeChatResponseParser.BuildBudgetExhaustedDiagnostic(maxTokens);
    }

    /// <summary>
    /// Diagnostic for the reasoning-token-only case: local reasoning models still emit
    /// <c>usage.completion_tokens_details.reasoning_tokens</c> even when content, reasoning text,
    /// and tool calls are all absent. Claiming "ran out of budget" is misleading when the server
    /// says how many tokens went to hidden reasoning.
    /// </summary>
    private static string BuildReasoningTokensDiagnostic(
        string? finishReason,
        int reasoningTokens,
        int? maxTokens)
    {
        var budget = maxTokens.HasValue ? $", max_tokens={maxTokens.Value}" : "";
        return $"Reasoning model spent {reasoningTokens} reasoning tokens and returned an empty answer, with no " +
               $"reasoning_content (finish_reason={(finishReason is null ? "none" : Truncate(finishReason, 200))}{budget}). " +
               "Raise the cognit's maxTokens or use a non-reasoning model. " +
               "This is not an offline provider.";
    }

    /// <summary>
    /// Reads <c>usage.completion_tokens_details.reasoning_tokens</c>.
    /// Returns 0 when either object is missing or the scalar has an unexpected shape.
    /// </summary>
    private static int ReadReasoningTokens(JsonObject root)
    {
        if (root["usage"] is not JsonObject usage)
            return 0;
        if (usage["completion_tokens_details"] is not JsonObject details)
            return 0;

        // Same integer rules as ReadRequestMaxTokens: 300.0 reads as 300, while 300.5 or an
        // out-of-range value reads as 0.
        return details["reasoning_tokens"] is not JsonValue value
            ? 0
            : value.TryGetValue(out int exactInt)
                ? exactInt
                : value.TryGetValue(out double exactDouble)
                       && double.IsInteger(exactDouble)
                       && exactDouble >= int.MinValue
                       && exactDouble <= int.MaxValue
                    ? (int)exactDouble
                    : 0;
    }

    /// <summary>Wire-side scalar reader: null for missing or non-string members.</summary>
    private static string? ReadString(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>
    /// Concatenates the <c>text</c> fields of OpenAI-style multi-block content parts, skipping
    /// any other part type. Returns null when no text blocks were present or all were empty,
    /// letting a mixed [image, text] reply still yield its text.
    /// </summary>
    private static string? ConcatTextParts(JsonArray parts)
    {
        StringBuilder sb = new();
        foreach (var part in parts)
        {
            if (part is not JsonObject partObject)
                continue;
            // Non-text parts, such as images, are skipped rather than rejected.
            if (partObject["type"] is not JsonValue typeNode || !typeNode.TryGetValue(out string? type) || type != "text")
                continue;
            if (partObject["text"] is not JsonValue textNode || !textNode.TryGetValue(out string? text))
                continue;
            if (text is { Length: > 0 })
                sb.Append(text);
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// Shared non-streaming exchange: applies the per-request deadline to the
    /// call and the body read, reads the body under the size cap, translates
    /// failures into mesh errors, and parses the body as JSON.
    /// Opens the response headers without buffering, then reads the body
    /// chunk-by-chunk under the size cap (ReadCappedAsync), so the cap bounds
    /// the read itself rather than a fully materialised body.
    /// The per-request <paramref name="effectiveTimeout"/> bounds the header
    /// exchange and the body read alike.
    /// </summary>
    private async Task<JsonNode?> SendAndParseAsync(
        HttpRequestMessage request,
        string op,
        TimeSpan effectiveTimeout,
        MeshConnectionContext connection)
    {
        using CancellationTokenSource callCts =
            CancellationTokenSource.CreateLinkedTokenSource(connection.ConnectionAborted);
        // The same token is passed to ReadCappedAsync, so one deadline covers both the headers
        // exchange and the body read.
        callCts.CancelAfter(effectiveTimeout);
        HttpResponseMessage resp;
        // The abort catch must precede the plain OperationCanceledException catch. Otherwise a
        // caller abort would be reported as a deadline error.
        try
        {
            // ResponseHeadersRead leaves the body unbuffered, so ReadCappedAsync's cap bounds what
            // is actually read.
            resp = await OpenAiCompatibleService.GetGuardedHttpClient(_allowPrivateNetwork)
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, callCts.Token);
        }
        catch (OperationCanceledException) when (connection.ConnectionAborted.IsCancellationRequested)
        {
            // Genuine caller abort: propagate the cancellation unchanged.
            throw;
        }
        catch (OperationCanceledException)
        {
            // The per-request deadline fired before headers arrived — a
            // retryable INTERNAL, never the misleading "endpoint unreachable"
            // of a generic HttpRequestException.
            throw DeadlineError(op, effectiveTimeout);
        }
        catch (HttpRequestException ex)
        {
            throw new MeshErrorException("INTERNAL", $"{op}: model endpoint unreachable ({Redact(ex.Message)}).",
                retryable: true);
        }

        using (resp)
        {
            string raw;
            try
            {
                raw = await ReadCappedAsync(resp, callCts.Token);
            }
            catch (OperationCanceledException) when (connection.ConnectionAborted.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                // A slow body trickle that blows the per-request deadline is
                // the same operational reality as a slow headers exchange.
                throw DeadlineError(op, effectiveTimeout);
            }
            catch (IOException ex)
            {
                // A reset mid-body is a transport interruption, not an HTTP
                // status: retryable, never misreported as "HTTP 200".
                throw new MeshErrorException("INTERNAL", $"{op}: response body was truncated ({Redact(ex.Message)}).",
                    retryable: true);
            }

            // The status is checked after the body is read so the error message can quote the
            // body. A failed response is still read under the cap.
            if (!resp.IsSuccessStatusCode)
            {
                // Truncate before redacting: a key is ≤ a few hundred chars, so
                // both orders have the same redaction coverage, but truncating
                // first keeps the (possibly 8 MB) body out of the replace.
                throw new MeshErrorException("INTERNAL",
                    $"{op}: HTTP {(int)resp.StatusCode} — {Redact(Truncate(raw, 500))}",
                    retryable: IsTransientStatus(resp.StatusCode));
            }

            JsonNode? node;
            try
            {
                node = JsonNode.Parse(raw);
            }
            catch (JsonException)
            {
                // A reverse proxy / balancer path in front of a model server
                // can answer non-JSON (an HTML "502 Bad Gateway" page backed
                // by a 200 status line). Treat that as a protocol error rather
                // than letting the deserializer's teaching message escape.
                node = null;
            }
            if (node is null)
            {
                throw new MeshErrorException("INTERNAL",
                    $"{op}: non-standard (non-JSON) response — {Redact(Truncate(raw, 200))}");
            }

            // The cap above guards the raw body; this one guards what the
            // mesh frame actually carries — the re-serialised JsonNode, which
            // for non-ASCII text can be up to 3x the measured byte length
            // after escaping. Without it a body well under the raw cap can
            // still exceed the mesh frame limit when it is serialised for the wire.
            var wireBytes = MeshFrameLimits.MeasureSerializedBytes(node);
            if (wireBytes > 5177344L)
            {
                throw new MeshErrorException("INTERNAL",
                    $"{op}: the response is {wireBytes} bytes once JSON-escaped for the wire, " +
                    "over the 5177344-byte mesh frame limit (non-ASCII " +
                    "text expands up to 3x when escaped, so a body well under the byte cap can " +
                    "still be too large to send). Ask for a shorter answer or lower maxTokens; " +
                    "raising localLlm.maxResponseBytes cannot lift this.");
            }

            return node;
        }
    }

    /// <summary>
    /// Reads the response body chunk-by-chunk, throwing once it would exceed the
    /// <see cref="_maxResponseBytes"/> cap — a bound on what one response can buffer.
    /// </summary>
    private async Task<string> ReadCappedAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        await using Stream stream = await resp.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[8192];
        using MemoryStream ms = new();
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // The cap is checked before writing, so the buffer never exceeds it. A body of exactly
            // the cap passes. With a 5177344 cap and 5170000 bytes held, an 8192-byte chunk
            // throws.
            if (ms.Length + n > _maxResponseBytes)
            {
                throw new MeshErrorException("INTERNAL",
                    $"model response exceeded this node's {_maxResponseBytes}-byte cap " +
                    (_maxResponseBytes >= 5177344L
                        ? "(the mesh frame limit; raising localLlm.maxResponseBytes cannot lift it)."
                        : "(localLlm.maxResponseBytes in host.json)."));
            }
            ms.Write(buffer, 0, n);
        }
        // The length is at most the cap, which never exceeds 5177344, so the int cast cannot
        // overflow. GetBuffer avoids a copy, hence the explicit length.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    /// <summary>
    /// Resolve the per-request deadline: the configured ceiling, clamped DOWN
    /// by a params "timeoutMs" (so a caller can only shorten, never extend,
    /// how long one attempt may run — a bad value cannot pin server capacity).
    /// </summary>
    private TimeSpan ResolveTimeout(JsonObject p)
    {
        var configMs = (long)_configTimeout.TotalMilliseconds;
        var effectiveMs = configMs;
        if (p["timeoutMs"] is { } raw && raw.GetValueKind() == JsonValueKind.Number)
        {
            try
            {
                // The cast truncates, so 2500.9 becomes 2500. Zero or negative values are raised
                // to the lower bound below.
                effectiveMs = (long)raw.GetValue<double>();
            }
            catch (FormatException)
            {
                // A number outside double's range (1e999) cannot be read —
                // caller error, ignored, same as a non-number.
            }
            catch (InvalidOperationException)
            {
            }
        }

        // With a 120000 ms config, 500 clamps to 1000 and 300000 to 120000. Taking Min keeps lower
        // at or below upper when the config is under 1s, since Math.Clamp throws if min exceeds
        // max. Max(…, 1) prevents a zero deadline.
        var upper = Math.Max(configMs, 1);
        var lower = Math.Min(1000L, upper);
        return TimeSpan.FromMilliseconds(Math.Clamp(effectiveMs, lower, upper));
    }

    private static MeshErrorException DeadlineError(string op, TimeSpan effectiveTimeout) =>
        new(
            "INTERNAL",
            $"{op} exceeded its {effectiveTimeout.TotalSeconds:0}s deadline.",
            retryable: true);

    private void AddAuth(HttpRequestMessage request)
    {
        if (!string.IsNullOrEmpty(_apiKey))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
    }

    internal string Redact(string s) =>
        !string.IsNullOrEmpty(_apiKey) && !string.IsNullOrEmpty(s) ? s.Replace(_apiKey, "***") : s;

    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
        // Never split a UTF-16 surrogate pair: a high surrogate stranded at the
        // cut would become invalid UTF-8 on the wire. Drop the orphan (the
        // ellipsis marker already signals the cut).
        var cut = max;
        // With max 500 and a high surrogate at index 499, the cut moves to 499.
        if (cut > 0 && char.IsHighSurrogate(s[cut - 1]))
            cut--;
        return s[..cut] + "…";
    }

    /// <summary>429 (rate-limited) and the 5xx range are transient endpoint
    /// conditions worth a retry; every other status is deterministic.</summary>
    private static bool IsTransientStatus(System.Net.HttpStatusCode status) =>
        status == System.Net.HttpStatusCode.TooManyRequests || ((int)status >= 500 && (int)status < 600);

    public void Dispose()
    {
        // No HttpClient owned here: calls route through the shared client
        // from OpenAiCompatibleService (GetGuardedHttpClient).
    }
}

// Stand-in for the LLM services QuaraLia talks to; not the real services and not part of QuaraLia.slnx.
// It serves, on loopback, the Anthropic Messages API that the `claude` CLI calls when ANTHROPIC_BASE_URL points
// here (POST /v1/messages, streaming and not, and /v1/messages/count_tokens), the OpenAI-compatible endpoint of
// host.json's localLlm section (GET /v1/models, POST /v1/chat/completions, streaming and not) and the OAuth usage
// endpoint `usage.get` reads (GET /api/oauth/usage), and answers the probes of / and /api/hello that the CLI and the
// team's online check send. Every reply echoes the last user text of its request; the usage figures are the tokens
// this process has served in each window over a token budget. Every request is logged on the console; one with no
// route answers 404 in the Anthropic error shape.
//   dotnet run --project stubs/LlmStandIn -- --urls http://127.0.0.1:48100
// Budgets (tokens): --FiveHourTokenBudget (default 5000000), --DailyTokenBudget (20000000),
// --SevenDayTokenBudget (50000000).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var traffic = new Traffic(
    app.Configuration.GetValue("FiveHourTokenBudget", 5_000_000L),
    app.Configuration.GetValue("DailyTokenBudget", 20_000_000L),
    app.Configuration.GetValue("SevenDayTokenBudget", 50_000_000L));

app.Use(async (ctx, next) =>
{
    await next();
    var line = $"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}";
    if (ctx.Items["note"] is string note) line += " " + note;
    Console.WriteLine(line);
});

// ── Anthropic Messages API ──

app.MapPost("/v1/messages", async ctx =>
{
    var req = await ReadJsonAsync(ctx);
    var model = Str(req["model"]) ?? "stand-in";
    var text = LastUserText(req["messages"] as JsonArray, isOpenAi: false);
    var (inTok, outTok) = (Tokens(req["system"]?.ToJsonString()) + Tokens(req["messages"]?.ToJsonString()), Tokens(text));
    traffic.Add(model, inTok + outTok);
    ctx.Items["note"] = $"model={model} stream={req["stream"]} tools={(req["tools"] as JsonArray)?.Count ?? 0} reply={Preview(text)}";
    var id = "msg_" + Guid.NewGuid().ToString("N");
    var usage = new JsonObject { ["input_tokens"] = inTok, ["output_tokens"] = outTok };
    if (req["stream"]?.GetValueKind() != JsonValueKind.True)
    {
        await ctx.Response.WriteAsJsonAsync(new JsonObject
        {
            ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["stop_reason"] = "end_turn", ["stop_sequence"] = null, ["usage"] = usage,
        });
        return;
    }
    StartSse(ctx);
    await SendEventAsync(ctx, "message_start", new JsonObject
    {
        ["type"] = "message_start",
        ["message"] = new JsonObject
        {
            ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray(),
            ["stop_reason"] = null, ["stop_sequence"] = null,
            ["usage"] = new JsonObject { ["input_tokens"] = inTok, ["output_tokens"] = 1 },
        },
    });
    await SendEventAsync(ctx, "content_block_start", new JsonObject
    {
        ["type"] = "content_block_start", ["index"] = 0, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" },
    });
    foreach (var piece in Pieces(text))
        await SendEventAsync(ctx, "content_block_delta", new JsonObject
        {
            ["type"] = "content_block_delta", ["index"] = 0,
            ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = piece },
        });
    await SendEventAsync(ctx, "content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = 0 });
    await SendEventAsync(ctx, "message_delta", new JsonObject
    {
        ["type"] = "message_delta",
        ["delta"] = new JsonObject { ["stop_reason"] = "end_turn", ["stop_sequence"] = null },
        ["usage"] = new JsonObject { ["output_tokens"] = outTok },
    });
    await SendEventAsync(ctx, "message_stop", new JsonObject { ["type"] = "message_stop" });
});

// The CLI's reachability check before a turn, and the team's online probe (any answer counts as online).
app.MapMethods("/api/hello", ["GET", "HEAD"], () => Results.Json(new { message = "hello" }));
app.MapMethods("/", ["GET", "HEAD"], () => Results.Json(new { message = "LLM stand-in" }));

app.MapPost("/v1/messages/count_tokens", async ctx =>
{
    var req = await ReadJsonAsync(ctx);
    await ctx.Response.WriteAsJsonAsync(new { input_tokens = Tokens(req["system"]?.ToJsonString()) + Tokens(req["messages"]?.ToJsonString()) });
});

// ── OpenAI-compatible endpoint ──

// Each entry carries both the OpenAI and the Anthropic fields of a model: "stand-in" and the models asked for so far.
// No "type": the daemon's model list (llm.probe, providers) keeps only entries with no type or type "chat".
app.MapGet("/v1/models", () =>
{
    var created = DateTimeOffset.UtcNow;
    var data = traffic.Models().Select(m => new
    {
        id = m, @object = "model", display_name = m, owned_by = "stand-in",
        created = created.ToUnixTimeSeconds(), created_at = created.ToString("o"),
    }).ToList();
    return Results.Json(new { @object = "list", data, has_more = false, first_id = data.FirstOrDefault()?.id, last_id = data.LastOrDefault()?.id });
});

app.MapPost("/v1/chat/completions", async ctx =>
{
    var req = await ReadJsonAsync(ctx);
    var model = Str(req["model"]) ?? "stand-in";
    var text = LastUserText(req["messages"] as JsonArray, isOpenAi: true);
    var (inTok, outTok) = (Tokens(req["messages"]?.ToJsonString()), Tokens(text));
    traffic.Add(model, inTok + outTok);
    ctx.Items["note"] = $"model={model} stream={req["stream"]} reply={Preview(text)}";
    var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var usage = new JsonObject { ["prompt_tokens"] = inTok, ["completion_tokens"] = outTok, ["total_tokens"] = inTok + outTok };
    if (req["stream"]?.GetValueKind() != JsonValueKind.True)
    {
        await ctx.Response.WriteAsJsonAsync(new JsonObject
        {
            ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text }, ["finish_reason"] = "stop",
            }),
            ["usage"] = usage,
        });
        return;
    }
    StartSse(ctx);
    JsonObject Chunk(JsonObject delta, string? finish) => new()
    {
        ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish }),
    };
    await SendEventAsync(ctx, null, Chunk(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null));
    foreach (var piece in Pieces(text))
        await SendEventAsync(ctx, null, Chunk(new JsonObject { ["content"] = piece }, null));
    var last = Chunk(new JsonObject(), "stop");
    last["usage"] = usage;
    await SendEventAsync(ctx, null, last);
    await ctx.Response.WriteAsync("data: [DONE]\n\n");
});

// ── OAuth usage ──

app.MapGet("/api/oauth/usage", () =>
{
    var now = DateTimeOffset.UtcNow;
    object Window(TimeSpan span, long budget)
    {
        var (tokens, oldest) = traffic.Since(now - span);
        return new { utilization = Math.Round(100.0 * tokens / budget, 2), resets_at = ((oldest ?? now) + span).ToString("o") };
    }
    return Results.Json(new
    {
        five_hour = Window(TimeSpan.FromHours(5), traffic.FiveHourBudget),
        seven_day = Window(TimeSpan.FromDays(7), traffic.SevenDayBudget),
        daily = Window(TimeSpan.FromDays(1), traffic.DailyBudget),
    });
});

app.MapFallback(async ctx =>
{
    using var reader = new StreamReader(ctx.Request.Body);
    var body = await reader.ReadToEndAsync();
    ctx.Items["note"] = "(no route) " + Preview(body);
    ctx.Response.StatusCode = 404;
    await ctx.Response.WriteAsJsonAsync(new
    {
        type = "error",
        error = new { type = "not_found_error", message = $"stand-in: no route for {ctx.Request.Method} {ctx.Request.Path}" },
    });
});

Console.WriteLine("LLM stand-in (Anthropic Messages API, OpenAI-compatible /v1, OAuth usage): replies echo the last user text.");
app.Run();

static async Task<JsonObject> ReadJsonAsync(HttpContext ctx)
{
    try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}

static string? Str(JsonNode? node) =>
    node is JsonValue v && v.TryGetValue(out string? s) ? s : null;

// The text of the latest user message that carries text: a plain string, or its last text block that is not a
// CLI <system-reminder> (Anthropic "text" blocks, OpenAI "text" parts alike).
static string LastUserText(JsonArray? messages, bool isOpenAi)
{
    foreach (var message in (messages ?? new JsonArray()).Reverse())
    {
        if (Str(message?["role"]) != "user") continue;
        if (Str(message!["content"]) is { } plain) return plain;
        var text = (message["content"] as JsonArray ?? new JsonArray())
            .Where(b => Str(b?["type"]) == "text")
            .Select(b => Str(b!["text"]))
            .LastOrDefault(t => !string.IsNullOrEmpty(t) && !t.TrimStart().StartsWith("<system-reminder>"));
        if (text is not null) return text;
    }
    return $"(no user text among {messages?.Count ?? 0} {(isOpenAi ? "chat" : "Messages API")} messages)";
}

static int Tokens(string? text) => string.IsNullOrEmpty(text) ? 0 : (text.Length + 3) / 4;

static string Preview(string text) =>
    JsonSerializer.Serialize(text.Length > 80 ? text[..80] + "…" : text);

// The reply in pieces of a few words, so a streamed reply arrives as several deltas.
static IEnumerable<string> Pieces(string text)
{
    var sb = new StringBuilder();
    foreach (var ch in text)
    {
        sb.Append(ch);
        if (char.IsWhiteSpace(ch) && sb.Length >= 24) { yield return sb.ToString(); sb.Clear(); }
    }
    if (sb.Length > 0) yield return sb.ToString();
}

static void StartSse(HttpContext ctx)
{
    ctx.Response.ContentType = "text/event-stream";
    ctx.Response.Headers.CacheControl = "no-cache";
}

static async Task SendEventAsync(HttpContext ctx, string? name, JsonObject data)
{
    var frame = (name is null ? "" : $"event: {name}\n") + $"data: {data.ToJsonString()}\n\n";
    await ctx.Response.WriteAsync(frame);
    await ctx.Response.Body.FlushAsync();
    await Task.Delay(15);
}

/// <summary>The tokens served (request and reply, estimated at four characters a token), by time and model.</summary>
sealed class Traffic(long fiveHourBudget, long dailyBudget, long sevenDayBudget)
{
    private readonly Lock _lock = new();
    private readonly List<(DateTimeOffset At, string Model, long Tokens)> _served = [];

    public long FiveHourBudget => Math.Max(1, fiveHourBudget);
    public long DailyBudget => Math.Max(1, dailyBudget);
    public long SevenDayBudget => Math.Max(1, sevenDayBudget);

    public void Add(string model, long tokens)
    {
        lock (_lock) _served.Add((DateTimeOffset.UtcNow, model, tokens));
    }

    public (long Tokens, DateTimeOffset? Oldest) Since(DateTimeOffset from)
    {
        lock (_lock)
        {
            var inWindow = _served.Where(s => s.At >= from).ToList();
            return (inWindow.Sum(s => s.Tokens), inWindow.Count > 0 ? inWindow[0].At : null);
        }
    }

    public List<string> Models()
    {
        lock (_lock) return _served.Select(s => s.Model).Prepend("stand-in").Distinct().ToList();
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// A project-scoped directive converted by the chat-bot agent and serviced
/// by the Secretary into a recurring, self-pacing review task — its final,
/// scheduler-facing shape. Authored by the convert action
/// (<c>secretary_instruct</c>, <c>POST /api/secretary/instruct</c>), which
/// writes the finished record. One row per (chat, project); present while the
/// instruction is enabled, removed on un-assign / clear. The cadence comes back
/// out as the agent's chosen <see cref="IntervalMinutes"/> rather than a
/// re-humanized string.
/// </summary>
public record SecretaryStandingInstruction
{
    /// <summary>The chat agent that issued this instruction. Together with
    /// <c>ProjectPath</c> forms the record key.</summary>
    public string ChatId { get; set; } = "";

    /// <summary>Claude project directory this instruction services.</summary>
    public string ProjectPath { get; set; } = "";

    /// <summary>
    /// Recurring activity for the Secretary while the chat agent is idle, paused, or
    /// not busy inside Claude. This is the user's latest requested review/task watch
    /// for this project chat, not a review retirement signal.
    /// </summary>
    public string InstructionText { get; set; } = "";

    /// <summary>True while the instruction is active. Disable is a discard, so a
    /// stored record normally carries this as true.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// True while the project chat agent should own this scope. The secretary does
    /// not sever, write queue input, or chat while paused; queued arrivals remain
    /// queued for the agent's next turn. Missing historical rows hydrate as false.
    /// </summary>
    public bool Paused { get; set; }

    /// <summary>The agent-chosen "how long to wait before the next look," in
    /// minutes. Defaults to the 5-minute product floor.</summary>
    public int IntervalMinutes { get; set; } = 5;

    /// <summary>Stamped when this instruction was converted (validated and,
    /// for the natural-language <c>secretary_instruct</c> path, routed by the
    /// agent).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Stamped each time this instruction is (re)written.</summary>
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>UTC of the last analysis-LLM turn that examined this scope (wrote a
    /// proposal or returned KEEP). Null until the first run. Persisted so a restart
    /// does not re-run a project the secretary analyzed moments before — under the
    /// old in-memory tracking every restart re-analyzed every watched project.</summary>
    public DateTime? LastPassAtUtc { get; set; }

    /// <summary>UTC of the last time the secretary posted a status message for this
    /// scope into the chat topic. The hourly cap counts posts inside a rolling one-hour
    /// window from <see cref="PostsHourStartedAtUtc"/>; once that window ends the count
    /// resets. Persisted so the cap survives a restart.</summary>
    public DateTime? LastPostAtUtc { get; set; }

    /// <summary>Machine-readable outcome of the last analysis-LLM turn — one of
    /// <see cref="SecretaryPassOutcome"/> — or null when no pass has yet completed. Pairs
    /// with <see cref="LastPassAtUtc"/>, which stamps when the turn finished. A
    /// <c>deferred</c> outcome means the model call returned nothing, so a transient
    /// 429/outage/timeout is never recorded as a clean <c>no_issues</c> pass.</summary>
    public string? LastOutcome { get; set; }

    /// <summary>Fingerprint of the activity level at the last clean pass. On the next
    /// attempt, if this still matches the current marker (and no user prompt has
    /// arrived), the pass re-records the same KEEP/WAIT with no LLM call instead of
    /// re-examining unchanged output — the ticks that run before the ~15-min threshold
    /// accumulates nothing to analyze; re-reading identical source to reach the same
    /// conclusion was the token drain. Null until a pass completes; it advances when
    /// activity crosses the attempt-count band, so the secretary still doubles as a stuck
    /// watchdog. See <c>SecretaryActivity</c>.</summary>
    public long? LastActivityMarker { get; set; }

    /// <summary>Posts issued inside the current rolling one-hour window
    /// (bounded by <see cref="PostsHourStartedAtUtc"/>). Caps secretary chatter
    /// per user-assigned scope.</summary>
    public int PostsThisHour { get; set; }

    /// <summary>UTC start of the current rolling one-hour post-count window;
    /// null when no post has yet been issued. A window older than an hour
    /// reads back as zero posts — the cap rolls rather than hard-resetting on
    /// the hour boundary.</summary>
    public DateTime? PostsHourStartedAtUtc { get; set; }

    /// <summary>Open-ended passenger: properties this consumer doesn't model
    /// round-trip here instead of being silently dropped.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
/// Wire shape for the secretary_instructions GET endpoint. Unset responses
/// carry Set=false with no instruction to deserialize; set responses carry
/// the full instruction record.
/// </summary>
public record SecretaryInstructionResponse
{
    /// <summary>True when an instruction exists to read.</summary>
    public bool Set { get; init; }

    /// <summary>The instruction, or null when Set is false.</summary>
    public SecretaryStandingInstruction? Instruction { get; init; }
}

/// <summary>
/// Wire response carrying a list of standing instructions.
/// </summary>
public record SecretaryInstructionListResponse
{
    public IReadOnlyList<SecretaryStandingInstruction> Instructions { get; init; } = [];
}

/// <summary>
/// Source-generated serializer context for the standing instruction types.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip)]
[JsonSerializable(typeof(Dictionary<string, SecretaryStandingInstruction>))]
[JsonSerializable(typeof(SecretaryStandingInstruction))]
[JsonSerializable(typeof(SecretaryInstructionResponse))]
[JsonSerializable(typeof(SecretaryInstructionListResponse))]
internal partial class SecretaryStandingInstructionJsonContext : JsonSerializerContext
{
}

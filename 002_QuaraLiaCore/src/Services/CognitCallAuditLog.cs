using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// One cognit call as an audit event. Duration and token counts are telemetry fields.
/// </summary>
public sealed class CognitCallRecord
{
    public DateTime TimestampUtc { get; set; }
    public string CognitLabel { get; set; }
    /// <summary>Neural role the call resolved for. May be empty.</summary>
    public string Role { get; set; } = "";
    /// <summary>Propagated request id; empty when none was stamped.</summary>
    public string CognitId { get; set; } = "";
    /// <summary>Wall-clock duration in milliseconds.</summary>
    public long DurationMs { get; set; }
    [JsonConverter(typeof(CamelCaseCognitOutcomeConverter))]
    public CognitCallOutcome Outcome { get; set; }
    public string? MachineId { get; set; }
    public string? Model { get; set; }
    /// <summary>
    /// Token counts are nullable, so "not reported" stays distinct from a reported 0.
    /// </summary>
    public int? PromptTokens { get; set; }
    public int? CompletionTokens { get; set; }
}

/// <summary>
/// Serialises <see cref="CognitCallOutcome"/> as its camelCase member name ("executed", ...).
/// A camelCase SERIALIZER policy alone never reaches an enum: the naming policy converts
/// property NAMES, not enum member names. The converter is attached to the property
/// directly so the format holds whatever serializer options are used.
/// </summary>
internal sealed class CamelCaseCognitOutcomeConverter : JsonStringEnumConverter<CognitCallOutcome>
{
    /// <summary>
    /// allowIntegerValues: true also accepts numeric outcome values when reading, not just the
    /// camelCase names.
    /// </summary>
    public CamelCaseCognitOutcomeConverter()
        : base(JsonNamingPolicy.CamelCase, allowIntegerValues: true)
    { }
}

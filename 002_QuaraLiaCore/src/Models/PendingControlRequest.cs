using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// The tool's input JSON captured for a blocking <c>AskUserQuestion</c> prompt or an
/// <c>ExitPlanMode</c> plan preview, so it can be shown to the user.
/// </summary>
public class PendingControlRequest
{
    /// <summary>
    /// Known tool-name constants — use these instead of raw string literals.
    /// </summary>
    public const string KindAskUserQuestion = "AskUserQuestion";
    public const string KindExitPlanMode    = "ExitPlanMode";

    /// <summary>"AskUserQuestion", "ExitPlanMode" or another tool name.</summary>
    public string Kind { get; set; } = "";

    /// <summary>The tool's input JSON (e.g. <c>{"questions":[...]}</c> or <c>{"plan":"..."}</c>).</summary>
    public string InputJson { get; set; } = "";

    /// <summary>
    /// The query's session id; omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SessionId { get; set; }

    /// <summary>UTC time the request was captured (defaults to when it's constructed).</summary>
    public DateTime CapturedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Returns the captured request, or <c>null</c> when the tool input is undefined or JSON null.
    /// </summary>
    public static PendingControlRequest? FromInput(string kind, JsonElement input, string sessionId,
        DateTime capturedAtUtc)
    {
        // GetRawText throws on an Undefined element, and JSON null has nothing to show, so both
        // yield no request.
        if (input.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;

        // Kind is stored as given, so any tool name is accepted. InputJson keeps the raw text
        // unchanged, and capturedAtUtc replaces the construction-time default.
        return new PendingControlRequest
        {
            Kind         = kind,
            InputJson    = input.GetRawText(),
            SessionId    = sessionId,
            CapturedAtUtc = capturedAtUtc,
        };
    }
}

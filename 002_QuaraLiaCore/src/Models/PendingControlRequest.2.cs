using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// Generic single-shot capture of an <c>AskUserQuestion</c> or <c>ExitPlanMode</c> tool call.
    /// </summary>
    public class PendingControlRequest
    {
        /// <summary>
        /// Wire-format discriminator. Vocabulary is open.
        /// </summary>
        public const string KindAskUserQuestion = "AskUserQuestion";
        /// <summary>
        /// Kind stays a plain string rather than an enum, so values outside these two constants
        /// still round-trip.
        /// </summary>
        public const string KindExitPlanMode = "ExitPlanMode";

        /// <summary>
        /// Captured kind. Open vocabulary; see <see cref="KindAskUserQuestion"/>/<see cref="KindExitPlanMode"/>.
        /// </summary>
        public string Kind { get; set; } = "";

        /// <summary>
        /// Raw tool-call input as JSON text.
        /// </summary>
        public string InputJson { get; set; } = "";

        /// <summary>
        /// Identifier of the session that produced this request. Omitted from the JSON when null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SessionId { get; set; }

        /// <summary>
        /// Defaults to the construction time; FromInput overwrites it with the caller's timestamp
        /// so the capture time comes from one place.
        /// </summary>
        public DateTime CapturedAtUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Convenience helper that builds a capture from a tool-call input element. Kind is supplied
        /// by the caller; the input element carries the structured fields. Returns null when the
        /// input is null/undefined.
        /// </summary>
        public static PendingControlRequest? FromInput(string kind, JsonElement input, string? sessionId, DateTime capturedAtUtc)
        {
            // Undefined covers a missing property as well as a default JsonElement, and calling
            // GetRawText on one would throw, so both it and an explicit JSON null yield no capture
            // rather than an empty request.
            if (input.ValueKind == JsonValueKind.Undefined || input.ValueKind == JsonValueKind.Null) return null;
            return new PendingControlRequest
            {
                Kind = kind,
                InputJson = input.GetRawText(),
                SessionId = sessionId,
                CapturedAtUtc = capturedAtUtc
            };
        }
    }
}

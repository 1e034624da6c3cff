using System.Text.Json;

namespace QuaraLia.Core.Abstractions;

/// <summary>
/// Shared wire-format helpers for the headless <c>sellevex-core host --headless</c> stdio NDJSON
/// protocol. Single home for the param builder, envelope checks, and field readers so
/// <see cref="ExternalProcessChatBackend"/> and <c>HeadlessHubClient</c> can't drift apart.
/// </summary>
internal static class HeadlessWireHelpers
{
    /// <summary>
    /// Build a method's <c>params</c> object.
    /// </summary>
    public static JsonElement BuildParams(Action<Utf8JsonWriter> write)
    {
        using var ms = new MemoryStream();
        // Dispose the writer before reading the stream. Disposing flushes its buffered output, so
        // ms.ToArray() holds the complete object.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            // The callback writes only properties. The braces come from here, so a callback that
            // writes nothing yields {}.
            write(w);
            w.WriteEndObject();
        }
        using var doc = JsonDocument.Parse(ms.ToArray());
        // Clone because `doc` is disposed on return. The cloned element no longer depends on the
        // document's memory.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// <c>AskUserQuestion</c>'s answers are carried in the tool's <c>updatedInput</c>; returns its
    /// <c>answers</c> object, or <c>null</c> when it is missing or the JSON can't be parsed.
    /// </summary>
    public static JsonElement? ExtractAnswers(string? updatedInputJson)
    {
        if (string.IsNullOrEmpty(updatedInputJson)) return null;
        try
        {
            // Malformed JSON throws JsonException, which is caught below. A root that isn't an
            // object, or an "answers" that isn't an object, returns null just like a missing
            // field.
            using var doc = JsonDocument.Parse(updatedInputJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("answers", out var a) &&
                a.ValueKind == JsonValueKind.Object)
                return a.Clone();
        }
        catch (JsonException) { /* fall through — caller keys off null, not an exception */ }
        return null;
    }

    /// <summary>
    /// Only a literal JSON true counts as success. "ok": "true", "ok": 1 or a missing field all
    /// read as not ok.
    /// </summary>
    public static bool IsOk(JsonElement result) =>
        result.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The code is compared ordinally, so "unknown_method" does not match "UNKNOWN_METHOD".
    /// </summary>
    private static bool HasErrorCode(JsonElement result, string code) =>
        result.TryGetProperty("error", out var err)
        && err.ValueKind == JsonValueKind.Object
        && err.TryGetProperty("code", out var c)
        && c.ValueKind == JsonValueKind.String
        && string.Equals(c.GetString(), code, StringComparison.Ordinal);

    public static bool IsUnknownMethod(JsonElement result) => HasErrorCode(result, "UNKNOWN_METHOD");
    public static bool IsMethodUnavailable(JsonElement result) => HasErrorCode(result, "METHOD_UNAVAILABLE");

    /// <summary>
    /// Falls back to a generic message when error.message is missing or isn't a string. `method`
    /// appears in both forms.
    /// </summary>
    public static string ExtractError(JsonElement result, string method)
    {
        if (result.TryGetProperty("error", out var err)
            && err.ValueKind == JsonValueKind.Object
            && err.TryGetProperty("message", out var msg)
            && msg.ValueKind == JsonValueKind.String)
            return $"Headless '{method}' failed: {msg.GetString()}";
        return $"Headless '{method}' failed.";
    }

    /// <summary>
    /// Non-fatal envelope-level refusal: an <c>INVALID_PARAMS</c> error on <c>chat.controlResponse</c>
    /// is not treated as a failure of the turn.
    /// </summary>
    public static bool IsNonFatalCommandRejection(JsonElement result, string method) =>
        method == "chat.controlResponse" && HasErrorCode(result, "INVALID_PARAMS");

    /// <summary>
    /// Stable machine code carried on an envelope's <c>error.code</c>, if any; <c>null</c> when absent.
    /// </summary>
    public static string? ExtractErrorCode(JsonElement result)
    {
        if (result.TryGetProperty("error", out var err)
            && err.ValueKind == JsonValueKind.Object
            && err.TryGetProperty("code", out var c)
            && c.ValueKind == JsonValueKind.String)
            return c.GetString();
        return null;
    }

    /// <summary>
    /// A missing property, a non-string value or a non-object `obj` all give "". Use OptStr when
    /// absence must be told apart from an empty string.
    /// </summary>
    public static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : "";

    public static string? OptStr(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;

    /// <summary>
    /// TryGetInt32 fails for fractional or out-of-range numbers, so 3.5 and 3000000000 both read as
    /// 0, the same as a missing field.
    /// </summary>
    public static int Int(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : 0;

    /// <summary>
    /// Same rules as Int, but a failed read gives null instead of 0.
    /// </summary>
    public static int? OptInt(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : null;

    public static double Dbl(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var v) ? v : 0;
}

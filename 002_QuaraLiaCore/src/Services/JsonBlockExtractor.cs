/*
 * Finds the last JSON block in free text that contains a given quoted key. Extract first walks
 * json code fences from the end of the text backwards and returns a fenced body that mentions the
 * key and parses as an object. Failing that, it scans backwards from each opening brace, matching
 * braces outside strings, and returns the first balanced span that mentions the key and parses as
 * JSON.
 */
using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

internal static class JsonBlockExtractor
{
    public static string? Extract(string text, string requiredKey = "verdict")
    {
        // The key is matched as a plain quoted substring, so it can also match a string value and
        // not only a property name.
        var keyPattern = $"\"{requiredKey}\"";

        // Phase 1: Markdown fences — last first, case-insensitive
        var searchEnd = text.Length;
        while (searchEnd > 0)
        {
            // Setting searchEnd to the fence just tried makes each later pass look only at text
            // before it.
            var fenceEnd = text.LastIndexOf("```json", searchEnd - 1, StringComparison.OrdinalIgnoreCase);
            if (fenceEnd < 0) break;

            // The body begins after the first newline following the fence tag; a fence with no
            // later newline is skipped.
            var jsonStart = text.IndexOf('\n', fenceEnd);
            if (jsonStart >= 0)
            {
                jsonStart += 1;

                var closeFence = text.IndexOf("```", jsonStart, StringComparison.Ordinal);
                // A missing closing fence, or one right at jsonStart, skips this fence.
                if (closeFence > jsonStart)
                {
                    var candidate = text[jsonStart..closeFence].Trim();
                    if (candidate.Contains(keyPattern) && IsJsonObject(candidate))
                        return candidate;
                }
            }

            searchEnd = fenceEnd;
        }

        // Phase 2: Bare JSON — scan backwards, 512K scan cap
        var scanLimitHit = false;
        for (var i = text.Length - 1; i >= 0; i--)
        {
            if (text[i] != '{') continue;

            var depth = 0;
            var inString = false;
            var escaped = false;
            var scanEnd = Math.Min(text.Length, i + 512000);

            for (var j = i; j < scanEnd; j++)
            {
                var c = text[j];
                if (escaped) { escaped = false; continue; }
                // Backslashes count as escapes only inside strings, so an escaped quote does not
                // end the string.
                if (c == '\\' && inString) { escaped = true; continue; }
                if (c == '"') { inString = !inString; continue; }
                if (inString) continue;
                if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0)
                {
                    var candidate = text[i..(j + 1)];
                    if (candidate.Contains(keyPattern) && IsValidJson(candidate))
                        return candidate;
                    // Once braces balance, the span is tried once and this brace is abandoned
                    // whether it matched or not.
                    break;
                }}
            }

            // Logs once per call, and only when a scan stopped unbalanced because of the cap
            // rather than at the end of the text.
            if (depth > 0 && scanEnd < text.Length && !scanLimitHit)
            {
                scanLimitHit = true;
                CoreDiagnostics.Log("JSON_EXTRACT", $"Scan limit ({512000}) hit at offset {i}, depth={depth} — block may be truncated");
            }
        }

        return null;
    }

    /// <summary>
    /// Validates that text is syntactically valid JSON (any root type).
    /// </summary>
    public static bool IsValidJson(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Validates that text is a JSON object (root must be an object, not an array or scalar).
    /// Use this when extracting a verdict block — your contract is JSON *objects*.
    /// </summary>
    public static bool IsJsonObject(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch { return false; }
    }
}

using System.Text.Json;

namespace QuaraLia.Core.Services;

/// <summary>
/// Extracts JSON blocks from agent output. Prefers ```json fenced blocks;
/// falls back to brace matching for bare JSON.
/// </summary>
internal static class JsonBlockExtractor
{
    /// <summary>
    /// Extract JSON from full agent output. Scans for the last ```json fenced block
    /// first, then falls back to brace matching.
    /// </summary>
    public static string? Extract(string text, string requiredKey = "verdict")
    {
        // The key is matched as a quoted substring, so the same text inside a string value also
        // counts.
        string keyNeedle = $"\"{requiredKey}\"";

        // Strategy 1: find ```json fenced blocks — scan backward, return first containing key + valid JSON
        var searchFrom = text.Length;
        while (searchFrom > 0)
        {
            // Starting at searchFrom - 1 makes each pass look strictly before the previous fence,
            // so blocks are tried newest first and the loop always ends.
            int fenceStart = text.LastIndexOf("```json", searchFrom - 1, StringComparison.OrdinalIgnoreCase);
            if (fenceStart < 0) break;

            // A fence with no following newline is skipped; content starts on the next line.
            int contentStart = text.IndexOf('\n', fenceStart);
            if (contentStart >= 0)
            {
                contentStart++; // skip newline
                int fenceEnd = text.IndexOf("```", contentStart, StringComparison.Ordinal);
                if (fenceEnd > contentStart)
                {
                    string candidate = text[contentStart..fenceEnd].Trim();
                    if (candidate.Contains(keyNeedle) && candidate.StartsWith('{') && IsValidJson(candidate))
                        return candidate;
                }
            }

            searchFrom = fenceStart;
        }

        // Strategy 2: brace matching — scan from end for `{`, take first valid JSON containing requiredKey
        const int scanLimit = 512_000;
        var matched = false;
        for (int i = text.Length - 1; i >= 0; i--)
        {
            if (text[i] != '{') continue;

            int depth = 0;
            bool inString = false;
            bool escape = false;
            // Each start brace scans at most 512,000 characters, which bounds the work on long
            // unbalanced text.
            int scanEnd = Math.Min(text.Length, i + scanLimit);

            for (int j = i; j < scanEnd; j++)
            {
                char c = text[j];

                if (escape) { escape = false; continue; }
                if (c == '\\' && inString) { escape = true; continue; }
                if (c == '"') { inString = !inString; continue; }
                if (inString) continue;

                if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        var candidate = text[i..(j + 1)];
                        // Return first brace block containing key AND valid JSON — don't backtrack for "better" matches
                        if (candidate.Contains(keyNeedle) && IsValidJson(candidate))
                            return candidate;
                        // The first balanced block from this brace is final whether or not it
                        // qualifies; the outer loop then moves to the previous brace.
                        break;
                    }
                }
            }

            // The truncation is logged at most once per call.
            if (depth > 0 && scanEnd < text.Length && !matched)
            {
                matched = true;
                CoreDiagnostics.Log("JSON_EXTRACT", $"Scan limit ({scanLimit}) hit at offset {i}, depth={depth} — block may be truncated");
            }
        }

        return null;
    }

    public static bool IsValidJson(string text)
    {
        // Any parse failure is reported as invalid rather than thrown.
        try { using var _ = JsonDocument.Parse(text); return true; }
        catch { return false; }
    }
}

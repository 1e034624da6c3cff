using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaraLia.Services;

/// <summary>
/// Detects analysis trigger blocks ('experience-analyze') in AI responses.
/// The model embeds these when it notices a learning opportunity,
/// triggering background experience memory analysis.
/// </summary>
public static partial class ExperienceCaseDetector
{
    public record AnalysisTrigger(string Summary, int ErrorCount = 0, string TaskType = "general");

    /// <summary>
    /// Extract analysis triggers from AI response text.
    /// Returns the cleaned text (triggers removed) and list of triggers found.
    /// </summary>
    public static (string CleanedText, List<AnalysisTrigger> Triggers) Extract(string text)
    {
        if (string.IsNullOrEmpty(text)) return (text ?? "", []);

        var triggers = new List<AnalysisTrigger>();

        var cleaned = AnalyzeBlock().Replace(text, match =>
        {
            var json = match.Groups[1].Value.Trim();
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var summary = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("summary", out var s)
                    && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
                // A block without a usable summary stays in the reply and yields no trigger.
                if (string.IsNullOrWhiteSpace(summary)) return match.Value;
                // A non-numeric errorCount, or a number that is fractional or beyond
                // int range, falls back to 0.
                var errorCount = root.TryGetProperty("errorCount", out var ec) && ec.ValueKind == JsonValueKind.Number
                    && ec.TryGetInt32(out var n) ? n : 0;
                // A non-string taskType falls back to "general".
                var taskType = root.TryGetProperty("taskType", out var tt) && tt.ValueKind == JsonValueKind.String
                    ? tt.GetString() ?? "general" : "general";
                triggers.Add(new AnalysisTrigger(summary, errorCount, taskType));
            }
            catch (JsonException)
            {
                return match.Value; // keep original on parse error
            }
            return "";
        });

        // If no triggers found, return original text unchanged
        if (triggers.Count == 0)
            return (text, []);

        // Trimming closes the gap a removed block leaves at the start or end; it only runs when at
        // least one trigger was taken out.
        return (cleaned.Trim(), triggers);
    }

    /// <summary>
    /// Lazy match with Singleline ends each block at the first closing fence, so two blocks are
    /// never merged into one.
    /// </summary>
    [GeneratedRegex(@"```experience-analyze\s*\n(.*?)```", RegexOptions.Singleline)]
    private static partial Regex AnalyzeBlock();
}

using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// Edit: performs an exact string replacement in an existing file. Fails if old_string is not unique
/// and replace_all is false, which forces the agent to either provide more context or be deliberate.
/// Detects and strips a leading line-number prefix the model sometimes leaks from a Read result.
/// </summary>
public sealed class EditTool : ITool
{
    // A Read result prefixes every line with a number and a tab. The model sometimes carries that
    // prefix into old_string, which then never matches. We strip it from the pattern only when every
    // non-empty line of a multi-line pattern carries it.
    private static readonly Regex LineNumberPrefix = new(@"^[ ]*\d+\t", RegexOptions.Compiled);

    public string Name => "Edit";
    public string Description =>
        "Performs an exact string replacement in a text file. Fails if old_string is not found, or if it " +
        "appears more than once and replace_all is false. Never include the line-number prefix from Read " +
        "output in old_string.";
    public string ParametersSchemaJson => """
    {
      "type": "object",
      "properties": {
        "file_path":   { "type": "string", "description": "Path of the file to modify." },
        "old_string":  { "type": "string", "description": "Exact text to replace. Must be unique unless replace_all is true." },
        "new_string":  { "type": "string", "description": "Replacement text. May be empty." },
        "replace_all": { "type": "boolean", "description": "Replace all occurrences. Defaults to false." }
      },
      "required": ["file_path", "old_string", "new_string"]
    }
    """;

    public async Task<ToolExecutionResult> ExecuteAsync(JsonElement args, ToolExecutionContext ctx, CancellationToken ct)
    {
        if (!ToolPaths.TryGetString(args, "file_path", out var filePath) || string.IsNullOrWhiteSpace(filePath))
        {
            return ToolExecutionResult.Error("Missing required parameter 'file_path'.");
        }
        // An empty old_string passes this check. It is then reported as "not found", because
        // CountOccurrences returns 0 for an empty needle.
        if (!ToolPaths.TryGetString(args, "old_string", out var oldStr))
        {
            return ToolExecutionResult.Error("Missing required parameter 'old_string'.");
        }
        // If new_string is absent, it is treated as empty, which turns the edit into a deletion.
        if (!ToolPaths.TryGetString(args, "new_string", out var newStr))
        {
            newStr = "";
        }

        // When replace_all is absent, the value stays false, which requires a unique match.
        ToolPaths.TryGetBool(args, "replace_all", out var replaceAll);

        var guard = ToolPaths.GuardPath(filePath, ctx, out var path);
        if (guard is not null) return guard;

        if (!File.Exists(path))
        {
            return ToolExecutionResult.Error("File not found: " + path);
        }

        // Both counting and replacing use the stripped needle, so they agree. new_string is never
        // stripped.
        var cleanedOld = StripLineNumberPrefix(oldStr);

        try
        {
            // The BOM is sampled from raw bytes before the text read, which drops it.
            var hadBom = await HasUtf8BomAsync(path, ct);

            var original = await File.ReadAllTextAsync(path, Encoding.UTF8, ct);

            var count = CountOccurrences(original, cleanedOld);
            if (count == 0)
            {
                return ToolExecutionResult.Error("old_string not found in file.");
            }
            if (count > 1 && !replaceAll)
            {
                return ToolExecutionResult.Error(
                    $"old_string appears {count} times; set replace_all=true or provide more context to make it unique.");
            }

            // Both Replace and CountOccurrences match ordinally and without overlap, so the
            // reported count equals the number of replacements.
            var updated = replaceAll
                ? original.Replace(cleanedOld, newStr)
                : ReplaceFirst(original, cleanedOld, newStr);

            // Restore the original byte-order mark — File.ReadAllTextAsync strips it on read, and
            // File.WriteAllTextAsync only re-emits one when the encoding asks for it.
            await File.WriteAllTextAsync(path, updated, new UTF8Encoding(hadBom), ct);

            return ToolExecutionResult.Ok($"Edited {path} ({count} replacement{(count == 1 ? "" : "s")}).");
        }
        catch (Exception ex)
        {
            return ToolExecutionResult.Error("Edit failed: " + ex.Message);
        }
    }

    /// <summary>Reads the first three bytes and returns true if the file starts with UTF-8 BOM (EF BB BF).</summary>
    private static async Task<bool> HasUtf8BomAsync(string path, CancellationToken ct)
    {
        try
        {
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A file shorter than three bytes cannot hold a UTF-8 BOM.
            if (fs.Length < 3) return false;
            var head = new byte[3];
            var read = await fs.ReadAsync(head.AsMemory(0, 3), ct);
            return read == 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF;
        }
        catch
        {
            // An unreadable file is treated as BOM-less. The text read that follows reports the
            // actual error.
            return false;
        }
    }

    private static string StripLineNumberPrefix(string text)
    {
        // Only strip when EVERY non-empty line of the needle has the `<digits>\t` prefix.
        var lines = text.Split('\n');
        // A single-line needle is never stripped, since a lone "12\tx" could be real file content.
        if (lines.Length < 2) return text;

        var allPrefixed = false;
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Blank lines, including the "\r" left when CRLF text is split on '\n', are neither
            // required nor rejected.
            if (line.Length == 0 || line == "\r") continue;
            if (!LineNumberPrefix.IsMatch(line)) return text; // a clean line in the needle → not Read output
            allPrefixed = true;
        }
        // A needle made only of blank lines is returned unchanged.
        if (!allPrefixed) return text;

        for (int i = 0; i < lines.Length; i++)
        {
            // Only the first prefix is removed from each line. For example, "  12\tfoo\n  13\tbar"
            // becomes "foo\nbar".
            lines[i] = LineNumberPrefix.Replace(lines[i], "", count: 1);
        }

        return string.Join('\n', lines);
    }

    private static int CountOccurrences(string haystack, string needle)
    {
        if (string.IsNullOrEmpty(needle)) return 0;
        int count = 0, idx = 0;
        while ((idx = haystack.IndexOf(needle, idx, StringComparison.Ordinal)) >= 0)
        {
            count++;
            // Skipping past the whole match keeps counts non-overlapping: "aaa" contains "aa"
            // once.
            idx += needle.Length;
        }
        return count;
    }

    private static string ReplaceFirst(string haystack, string needle, string replacement)
    {
        var idx = haystack.IndexOf(needle, StringComparison.Ordinal);
        if (idx < 0) return haystack;
        return haystack[..idx] + replacement + haystack[(idx + needle.Length)..];
    }
}

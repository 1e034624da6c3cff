/*
 * Implements the Read tool. It checks file_path, passes it through ToolPaths.GuardPath, then reads
 * the file line by line and returns a numbered excerpt. The work is synchronous, and every outcome
 * is wrapped in a completed task. Failures come back as ToolExecutionResult.Error values rather
 * than thrown exceptions.
 */
using System.IO;
using System.Text;
using System.Text.Json;

using QuaraLia.Core.Services.Tools;

namespace QuaraLia.Services.Tools;

/// <summary>
/// Reads a text file. Mirrors the Claude SDK Read tool semantics (cat -n line numbering, offset/limit,
/// per-line 2000-char truncation).
/// </summary>
public sealed class ReadTool : ITool
{
    /// <summary>
    /// "Read" is not in the agent's SensitiveTools set, so the AutoApprove check never blocks this
    /// tool.
    /// </summary>
    public string Name => "Read";

    public string Description =>
        "Reads a text file from the local filesystem. Returns content with line numbers in cat -n style. " +
        "Supports offset (1-based starting line) and limit (max lines to read). Each line is truncated to 2000 characters. " +
        "Binary files and images are not supported by this tool.";

    /// <summary>
    /// The schema declares a minimum of 1. ExecuteAsync does not rely on that and replaces any
    /// value of 0 or below with its default.
    /// </summary>
    public string ParametersSchemaJson => /*language=json*/ """
        {
          "type": "object",
          "properties": {
            "file_path": { "type": "string", "description": "Absolute or relative path to the file. Relative paths resolve against the current project directory." },
            "offset":    { "type": "integer", "minimum": 1, "description": "1-based starting line. Defaults to 1." },
            "limit":     { "type": "integer", "minimum": 1, "description": "Maximum number of lines to read. Defaults to 2000." }
          },
          "required": ["file_path"]
        }
        """;

    public Task<ToolExecutionResult> ExecuteAsync(JsonElement args, ToolExecutionContext ctx, CancellationToken ct)
    {
        // A missing, non-string or whitespace-only path is rejected before any filesystem access.
        if (!ToolPaths.TryGetString(args, "file_path", out var rawPath) || string.IsNullOrWhiteSpace(rawPath))
            return Task.FromResult(ToolExecutionResult.Error("Missing required parameter 'file_path'."));

        // A non-null result from GuardPath is returned as-is, and only when it is null is resolved
        // used.
        ToolExecutionResult? guard = ToolPaths.GuardPath(rawPath, ctx, out var resolved);
        if (guard != null) return Task.FromResult(guard);

        if (!File.Exists(resolved))
            return Task.FromResult(ToolExecutionResult.Error($"File not found: {resolved}"));

        int startLine = ToolPaths.TryGetInt(args, "offset", out var offsetValue) && offsetValue > 0 ? offsetValue : 1;
        int limit     = ToolPaths.TryGetInt(args, "limit",  out var limitValue)  && limitValue  > 0 ? limitValue  : 2000;

        try
        {
            // The cancellation token is not used here — StreamReader.ReadLine ignores cancellation.
            var sb = new StringBuilder();
            using var reader = new StreamReader(resolved);
            int currentLine = 0;
            int emitted = 0;
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                currentLine++;
                // The skip check comes before the limit check, so earlier lines are still read
                // from disk, and one extra line is read before the loop stops.
                if (currentLine < startLine) continue;
                if (emitted >= limit) break;

                // The 2000 limit counts UTF-16 characters, and the rest of the line is dropped
                // without any marker.
                if (line.Length > 2000) line = line[..2000];
                sb.Append(currentLine.ToString().PadLeft(6)).Append('\t').AppendLine(line);
                emitted++;
            }

            // The marker is returned only for a file with no lines at all. An offset past the last
            // line returns an empty successful result instead.
            if (emitted == 0 && currentLine == 0)
                return Task.FromResult(ToolExecutionResult.Ok("<empty file>"));

            return Task.FromResult(ToolExecutionResult.Ok(sb.ToString()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolExecutionResult.Error($"Read failed: {ex.Message}"));
        }
    }
}

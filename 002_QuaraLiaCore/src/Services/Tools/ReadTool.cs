/*
 * Returns a text file's lines to the agent: it checks `file_path`, lets `ToolPaths.GuardPath`
 * accept or refuse it, then reads line by line. Lines before `offset` are skipped, at most `limit`
 * lines are kept, and each line is cut to 2000 chars and prefixed with its six-wide right-aligned
 * line number and a tab. Every failure is returned as an error result rather than thrown.
 */
using System.Text;
using System.Text.Json;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// Claude-Code-shaped <c>Read</c>: open a file, get its content with line numbers.
/// Supports an optional 1-based offset and a limit.
/// </summary>
public sealed class ReadTool : ITool
{
    public string Name => "Read";

    public string Description =>
        "Reads a text file from the local filesystem. Returns content with line numbers in cat -n style. " +
        "Supports offset (1-based starting line) and limit (max lines to read). Each line is truncated to " +
        "2000 characters. Binary files and images are not supported by this tool.";

    public string ParametersSchemaJson =>
@"{
  ""type"": ""object"",
  ""properties"": {
    ""file_path"": { ""type"": ""string"", ""description"": ""Absolute or relative path to the file. Relative paths resolve against the current project directory."" },
    ""offset"":    { ""type"": ""integer"", ""minimum"": 1, ""description"": ""1-based starting line. Defaults to 1."" },
    ""limit"":     { ""type"": ""integer"", ""minimum"": 1, ""description"": ""Maximum number of lines to read. Defaults to 2000."" }
  },
  ""required"": [""file_path""]
}";

    public Task<ToolExecutionResult> ExecuteAsync(JsonElement args, ToolExecutionContext ctx, CancellationToken ct)
    {
        if (!ToolPaths.TryGetString(args, "file_path", out var path) || string.IsNullOrWhiteSpace(path))
            return Task.FromResult(ToolExecutionResult.Error("Missing required parameter 'file_path'."));

        // A non-null guard result is handed back as is, and `full` is used only after the guard
        // passes.
        var guard = ToolPaths.GuardPath(path, ctx, out var full);
        if (guard is not null) return Task.FromResult(guard);

        if (!File.Exists(full))
            return Task.FromResult(ToolExecutionResult.Error($"File not found: {full}"));

        // Absent, zero or negative values fall back to 1 and 2000, so the schema minimums are not
        // relied on.
        int offset = ToolPaths.TryGetInt(args, "offset", out var o) && o > 0 ? o : 1;
        int limit  = ToolPaths.TryGetInt(args, "limit",  out var l) && l > 0 ? l : 2000;

        try
        {
            var sb = new StringBuilder();
            using var reader = new StreamReader(full);
            int i = 0, emitted = 0;
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                i++;
                if (i < offset) continue;
                if (emitted >= limit) break;
                if (line.Length > 2000) line = line[..2000];
                sb.Append(i.ToString().PadLeft(6)).Append('\t').AppendLine(line);
                emitted++;
            }
            // Only a file with no lines gets "<empty file>". An offset past the end returns an
            // empty Ok result.
            if (emitted == 0 && i == 0) return Task.FromResult(ToolExecutionResult.Ok("<empty file>"));
            return Task.FromResult(ToolExecutionResult.Ok(sb.ToString()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolExecutionResult.Error($"Read failed: {ex.Message}"));
        }
    }
}

using System.Text;
using System.Text.Json;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// Write: creates or overwrites a text file with the given content (UTF-8, no BOM), creating missing
/// parent folders. Writes into a write-denied folder such as <c>.git</c> are refused.
/// </summary>
public sealed class WriteTool : ITool
{
    public string Name => "Write";
    public string Description =>
        "Writes a text file to the local filesystem, replacing it if it exists. Parent directories are " +
        "created as needed. Prefer Edit for changing part of an existing file.";
    public string ParametersSchemaJson => """
    {
      "type": "object",
      "properties": {
        "file_path": { "type": "string", "description": "Path of the file to write. Relative paths resolve against the current project directory." },
        "content":   { "type": "string", "description": "The full content to write." }
      },
      "required": ["file_path", "content"]
    }
    """;

    public async Task<ToolExecutionResult> ExecuteAsync(JsonElement args, ToolExecutionContext ctx, CancellationToken ct)
    {
        if (!ToolPaths.TryGetString(args, "file_path", out var filePath) || string.IsNullOrWhiteSpace(filePath))
            return ToolExecutionResult.Error("Missing required parameter 'file_path'.");
        if (!ToolPaths.TryGetString(args, "content", out var content))
            return ToolExecutionResult.Error("Missing required parameter 'content'.");

        var guard = ToolPaths.GuardPath(filePath, ctx, out var path);
        if (guard is not null) return guard;
        if (ToolPaths.ContainsWriteDeniedSegment(path, ctx.WorkingDirectory))
            return ToolExecutionResult.Error("Writing into this folder is not allowed: " + path);

        try
        {
            var existed = File.Exists(path);
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(path, content, new UTF8Encoding(false), ct);
            return ToolExecutionResult.Ok((existed ? "Overwrote " : "Created ") + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ToolExecutionResult.Error("Write failed: " + ex.Message);
        }
    }
}

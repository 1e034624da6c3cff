/*
 * Reads a UTF-8 text file inside the project root and returns it with 1-based, tab-separated line
 * numbers. The path goes through SandboxPathValidator and must exist as a file. The file must also
 * be no larger than MaxFileSize bytes.
 */
using System.Text;
using System.Text.Json;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor;

public sealed class FileReadTool : IExecutorTool
{
    private const int MaxFileSize = 1_048_576; // 1 MB

    public string Name => "file.read";
    public string Description => "Read the contents of a file within the project sandbox.";
    public string ParametersSchemaJson => """
        {"type":"object","properties":{"path":{"type":"string","description":"Relative path to the file"}},"required":["path"]}
        """;

    public async Task<ExecutorToolResult> ExecuteAsync(JsonElement args, ExecutorToolScope scope, CancellationToken ct)
    {
        // Extract path argument
        if (!args.TryGetProperty("path", out JsonElement pathElem))
            return ExecutorToolResult.Error("missing required parameter: path");

        string? rawPath = pathElem.GetString();
        if (string.IsNullOrEmpty(rawPath))
            return ExecutorToolResult.Error("path is empty");

        // Sandbox validation
        (bool isValid, string? candidate, string? reason) = SandboxPathValidator.Validate(rawPath, scope.ProjectRoot);
        if (!isValid)
            return ExecutorToolResult.Error("path rejected: " + reason);

        // Check file existence
        if (!File.Exists(candidate))
            return ExecutorToolResult.Error("file not found: " + rawPath);

        // Size guard (1 MB default)
        FileInfo info = new(candidate);
        // Compares the on-disk size in bytes, checked before any content is read.
        if (info.Length > MaxFileSize)
            return ExecutorToolResult.Error($"file too large: {info.Length} bytes (max {MaxFileSize})");

        // Read file content
        string content = await File.ReadAllTextAsync(candidate, Encoding.UTF8, ct);

        // Annotate with cat -n format (1-based, tab-separated)
        StringBuilder sb = new();
        string normalized = content.ReplaceLineEndings("\n");
        string[] lines = normalized.Split('\n');
        int lineCount = lines.Length;
        // Drops the empty piece that a final newline leaves after Split. Example: "a\nb\n" splits
        // into ["a","b",""], which gives two numbered lines. An empty file still yields one line,
        // "1" followed by a tab.
        if (lineCount > 0 && lines[^1].Length == 0 && normalized.EndsWith('\n'))
            lineCount--;

        for (int i = 0; i < lineCount; i++)
        {
            // AppendLine ends each numbered line with Environment.NewLine, whatever line endings
            // the file had.
            sb.AppendLine($"{i + 1}\t{lines[i]}");
        }

        return ExecutorToolResult.Ok(sb.ToString());
    }
}

/*
 * Returns a text file inside the project root with each line prefixed by its 1-based number and a
 * tab. The path must be a non-empty string and pass SandboxPathValidator; otherwise the call
 * fails, or is denied as a security event. Files larger than MaxFileSize bytes are refused before
 * any content is read.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor
{
    /// <summary>
    /// Tool that reads file contents within the sandbox, with line numbers.
    /// </summary>
    public sealed class FileReadTool : IExecutorTool
    {
        /// <summary>
        /// Compared with the on-disk byte length, not the decoded character count.
        /// </summary>
        private const int MaxFileSize = 1048576; // 1 MB

        public string Name => "file.read";

        public string Description => "Read the contents of a file within the project sandbox.";

        public string ParametersSchemaJson =>
            """
            {"type":"object","properties":{"path":{"type":"string","description":"Relative path to the file"}},"required":["path"]}
            """;

        public async Task<ExecutorToolResult> ExecuteAsync(
            System.Text.Json.JsonElement args, ExecutorToolScope scope, CancellationToken ct)
        {
            if (!args.TryGetProperty("path", out var pathEl))
            {
                return ExecutorToolResult.Error("missing required parameter: path");
            }
            if (pathEl.ValueKind != JsonValueKind.String)
            {
                return ExecutorToolResult.Error("path must be a string");
            }
            var rawPath = pathEl.GetString();
            if (string.IsNullOrEmpty(rawPath))
            {
                return ExecutorToolResult.Error("path is empty");
            }

            var (isValid, absolutePath, rejection) = SandboxPathValidator.Validate(rawPath, scope.ProjectRoot);
            if (!isValid)
            {
                return ExecutorToolResult.Denied($"path rejected: {rejection}", isSecurityEvent: true);
            }

            if (!File.Exists(absolutePath))
            {
                return ExecutorToolResult.Error($"file not found: {rawPath}");
            }

            var fileInfo = new FileInfo(absolutePath);
            if (fileInfo.Length > MaxFileSize)
            {
                return ExecutorToolResult.Error($"file too large: {fileInfo.Length} bytes (max {MaxFileSize})");
            }

            // Decoded as UTF-8; a leading byte order mark is detected and not included in the
            // returned text.
            var content = await File.ReadAllTextAsync(absolutePath, Encoding.UTF8, ct);

            var sb = new StringBuilder();
            // Normalize CR-only and CRLF line endings before splitting so old-formatted
            // files (CR-only) do not appear as a single logical line.
            var normalized = content.ReplaceLineEndings("\n");
            var lines = normalized.Split('\n');
            // Don't emit a trailing empty line that comes from a final newline.
            var count = lines.Length;
            // For example, "a\nb\n" splits into ["a","b",""] and prints two lines. An empty file
            // splits into [""] with no final newline, so it prints the single line "1\t".
            if (count > 0 && lines[^1].Length == 0 && normalized.EndsWith('\n'))
                count--;
            for (int i = 0; i < count; i++)
            {
                // AppendLine ends each output line with Environment.NewLine, so the result uses
                // the host's line ending, not the file's.
                sb.AppendLine($"{i + 1}\t{lines[i]}");
            }

            return ExecutorToolResult.Ok(sb.ToString());
        }
    }
}

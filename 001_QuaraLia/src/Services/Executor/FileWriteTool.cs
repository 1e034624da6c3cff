/*
 * Writes a string to a file inside the project root, creating missing parent folders and replacing
 * any existing file. Arguments are checked first: path must be a non-empty string, and content a
 * string or null within MaxWriteSize. Then the path must pass SandboxPathValidator and must not
 * run through a .quaralia folder; both path refusals are denied as security events. Text is
 * written as UTF-8 without a byte order mark, and the reply reports the encoded byte count.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor
{
    /// <summary>
    /// Tool that writes content to a file within the sandbox.
    /// </summary>
    public sealed class FileWriteTool : IExecutorTool
    {
        /// <summary>
        /// Compared with content.Length, which counts UTF-16 chars, so non-ASCII text can encode to
        /// more bytes than this limit.
        /// </summary>
        private const int MaxWriteSize = 1048576; // 1 MB

        public string Name => "file.write";

        public string Description => "Write content to a file within the project sandbox.";

        public string ParametersSchemaJson =>
            """
            {"type":"object","properties":{"path":{"type":"string","description":"Relative path to the file"},"content":{"type":"string","description":"Content to write"}},"required":["path","content"]}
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

            if (!args.TryGetProperty("content", out var contentEl))
            {
                return ExecutorToolResult.Error("missing required parameter: content");
            }
            // JSON null is accepted and produces an empty file.
            if (contentEl.ValueKind != JsonValueKind.String && contentEl.ValueKind != JsonValueKind.Null)
            {
                return ExecutorToolResult.Error("content must be a string");
            }
            var content = contentEl.GetString() ?? "";

            // Size is checked before path validation, so an oversized write to a rejected path
            // reports the size error rather than a denial.
            if (content.Length > MaxWriteSize)
            {
                return ExecutorToolResult.Error($"content too large: {content.Length} chars (max {MaxWriteSize})");
            }

            var (isValid, absolutePath, rejection) = SandboxPathValidator.Validate(rawPath, scope.ProjectRoot);
            if (!isValid)
            {
                return ExecutorToolResult.Denied($"path rejected: {rejection}", isSecurityEvent: true);
            }

            if (absolutePath == null)
            {
                // Should never happen: Validate only succeeds with a non-null path.
                return ExecutorToolResult.Error("internal error: sandbox validation inconsistency");
            }

            // Block any write into a .quaralia directory inside the project.
            var segments = Path.GetRelativePath(scope.ProjectRoot, absolutePath)
                                 .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                                        StringSplitOptions.RemoveEmptyEntries);
            // Matching ignores case only on Windows, where ".QUARALIA" also matches.
            var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Any segment counts, so "src/.quaralia/x.txt" is blocked as well as a top-level
            // ".quaralia".
            if (Array.Exists(segments, s => s.Equals(".quaralia", cmp)))
            {
                return ExecutorToolResult.Denied(
                    $"path rejected: write access to .quaralia directory is forbidden.",
                    isSecurityEvent: true);
            }

            // Parent folders are created as needed, so writing "a/b/c.txt" into an empty project
            // first creates a and a/b.
            var dir = Path.GetDirectoryName(absolutePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            // Any existing file is replaced in full. ct is passed through, so cancellation
            // surfaces as an exception to the dispatcher rather than as a result.
            await File.WriteAllTextAsync(absolutePath, content, utf8NoBom, ct);

            // Bytes are counted with the same encoding used for the write; for example, "é"
            // reports 2 bytes for 1 char.
            var byteCount = utf8NoBom.GetByteCount(content);
            return ExecutorToolResult.Ok($"wrote {byteCount} bytes to {rawPath}");
        }
    }
}

/*
 * Writes text into a file inside the project root as UTF-8 without a byte order mark, and creates
 * missing parent directories. The arguments are checked first: path, then content, then size.
 * Sandbox validation comes after that, and then a rule that no path segment may be ".quaralia".
 */
using System.Text;
using System.Text.Json;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor;

public sealed class FileWriteTool : IExecutorTool
{
    /// <summary>
    /// Limit measured in UTF-16 chars of the content, not bytes written.
    /// </summary>
    private const int MaxWriteSize = 1_048_576; // 1 MB

    public string Name => "file.write";
    public string Description => "Write content to a file within the project sandbox.";
    public string ParametersSchemaJson => """
        {"type":"object","properties":{"path":{"type":"string","description":"Relative path to the file"},"content":{"type":"string","description":"Content to write"}},"required":["path","content"]}
        """;

    public async Task<ExecutorToolResult> ExecuteAsync(JsonElement args, ExecutorToolScope scope, CancellationToken ct)
    {
        // Extract path argument
        if (!args.TryGetProperty("path", out JsonElement pathElem))
            return ExecutorToolResult.Error("missing required parameter: path");

        string? rawPath = pathElem.GetString();
        if (string.IsNullOrEmpty(rawPath))
            return ExecutorToolResult.Error("path is empty");

        // Extract content argument
        if (!args.TryGetProperty("content", out JsonElement contentElem))
            return ExecutorToolResult.Error("missing required parameter: content");

        // A JSON null content writes an empty file. A non-string value makes GetString throw.
        string content = contentElem.GetString() ?? "";

        // Size guard
        if (content.Length > MaxWriteSize)
            return ExecutorToolResult.Error($"content too large: {content.Length} chars (max {MaxWriteSize})");

        // Sandbox validation
        (bool isValid, string? candidate, string? reason) = SandboxPathValidator.Validate(rawPath, scope.ProjectRoot);
        // The size check runs before validation, so oversized content is rejected even for a bad
        // path.
        if (!isValid)
            return ExecutorToolResult.Error("path rejected: " + reason);

        if (candidate == null)
            return ExecutorToolResult.Error("internal error: sandbox validation inconsistency");

        // Block writes into .quaralia directory
        string[] segments = Path.GetRelativePath(scope.ProjectRoot, candidate)
            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // Matches the file system's usual case rules, so ".QuaraLia" is blocked on Windows.
        StringComparison cmp = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (Array.Exists(segments, s => s.Equals(".quaralia", cmp)))
            return ExecutorToolResult.Error("path rejected: write access to .quaralia directory is forbidden.");

        // Ensure parent directories exist
        string? parentDir = Path.GetDirectoryName(candidate);
        if (!string.IsNullOrEmpty(parentDir))
            Directory.CreateDirectory(parentDir);

        // Write file as UTF-8 without BOM
        UTF8Encoding utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
        // Replaces any existing file at the path.
        await File.WriteAllTextAsync(candidate, content, utf8NoBom, ct);

        // Reports bytes, not chars. For example, "é" is one char but two bytes.
        return ExecutorToolResult.Ok($"wrote {utf8NoBom.GetByteCount(content)} bytes to {rawPath}");
    }
}

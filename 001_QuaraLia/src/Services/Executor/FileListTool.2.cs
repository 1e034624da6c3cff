/*
 * Lists the entries of one directory inside the project root as JSON. It skips ".git", caps the
 * listing at MaxEntries, and reports the total and whether the list was cut short.
 */
using System.Text.Json;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor;

public sealed class FileListTool : IExecutorTool
{
    /// <summary>
    /// Cap on listed entries, checked after the ".git" skip so it never counts ".git".
    /// </summary>
    private const int MaxEntries = 500;

    public string Name => "file.list";
    public string Description => "List files and directories within the project sandbox.";
    public string ParametersSchemaJson => """
        {"type":"object","properties":{"path":{"type":"string","description":"Relative path to list (defaults to project root)"}}}
        """;

    public Task<ExecutorToolResult> ExecuteAsync(JsonElement args, ExecutorToolScope scope, CancellationToken ct)
    {
        // A missing, null or empty "path" lists the project root. A non-string JSON value makes
        // GetString throw, and the dispatcher turns that into an error result.
        string rawPath = ".";

        if (args.TryGetProperty("path", out JsonElement pathElem))
        {
            string? p = pathElem.GetString();
            if (!string.IsNullOrEmpty(p)) rawPath = p;
        }

        string resolvedDir;

        // Only the literal "." bypasses SandboxPathValidator; every other path must pass it.
        if (rawPath == ".")
        {
            resolvedDir = scope.ProjectRoot;
        }
        else
        {
            (bool isValid, string? candidate, string? reason) = SandboxPathValidator.Validate(rawPath, scope.ProjectRoot);
            if (!isValid)
                return Task.FromResult(ExecutorToolResult.Error("path rejected: " + reason));
            resolvedDir = candidate!;
        }

        if (!Directory.Exists(resolvedDir))
            return Task.FromResult(ExecutorToolResult.Error("directory not found: " + rawPath));

        string[] entries = Directory.GetFileSystemEntries(resolvedDir);

        List<object> results = new();
        int skipped = 0;

        foreach (string entry in entries)
        {
            string name = Path.GetFileName(entry);

            // Compared case-insensitively, so ".GIT" is also hidden.
            if (name.Equals(".git", StringComparison.OrdinalIgnoreCase))
            {
                skipped++;
                continue;
            }

            // Stops once 500 entries are collected; later entries are neither listed nor
            // inspected.
            if (results.Count >= MaxEntries)
                break;

            if (Directory.Exists(entry))
            {
                results.Add(new { name, type = "dir" });
            }
            else
            {
                FileInfo info = new(entry);
                results.Add(new { name, type = "file", size = info.Length });
            }
        }

        // Example: 621 entries with ".git" first gives skipped 1, total 620, 500 listed and
        // truncated true.
        int total = entries.Length - skipped;
        bool truncated = total > results.Count;

        string json = JsonSerializer.Serialize(new { entries = results, truncated, total });

        return Task.FromResult(ExecutorToolResult.Ok(json));
    }
}

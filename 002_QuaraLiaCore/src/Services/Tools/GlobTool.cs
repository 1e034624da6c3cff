using System.Text;
using System.Text.Json;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// Glob: matches files against a glob pattern (e.g. <c>**/*.cs</c>, <c>src/**/*.ts</c>), using the official
/// .NET glob matcher so ** recursion behaves predictably. Results are sorted newest-first so
/// recently-changed files surface at the top.
/// </summary>
public sealed class GlobTool : ITool
{
    public string Name => "Glob";
    public string Description =>
        "Finds files matching a glob pattern (e.g. '**/*.cs', 'src/**/*.ts'). Returns matching paths sorted " +
        "by modification time (newest first), up to 200 results.";
    public string ParametersSchemaJson => """
    {
      "type": "object",
      "properties": {
        "pattern": { "type": "string", "description": "Glob pattern to match against. Supports ** for recursive wildcards." },
        "path":    { "type": "string", "description": "Directory to search in. Defaults to the current project directory." }
      },
      "required": ["pattern"]
    }
    """;

    /// <summary>
    /// The work runs synchronously and returns a completed task. ct is not checked during the scan.
    /// </summary>
    public Task<ToolExecutionResult> ExecuteAsync(JsonElement args, ToolExecutionContext ctx, CancellationToken ct)
    {
        if (!ToolPaths.TryGetString(args, "pattern", out var pattern) || string.IsNullOrWhiteSpace(pattern))
        {
            return Task.FromResult(ToolExecutionResult.Error("Missing required parameter 'pattern'."));
        }

        ToolPaths.TryGetString(args, "path", out var requestedPath);

        string root;
        if (string.IsNullOrWhiteSpace(requestedPath))
        {
            root = ctx.WorkingDirectory;
        }
        else
        {
            var guard = ToolPaths.GuardPath(requestedPath, ctx, out var resolved);
            if (guard is not null) return Task.FromResult(guard);
            root = resolved;
        }

        if (!Directory.Exists(root))
        {
            return Task.FromResult(ToolExecutionResult.Error("Directory not found: " + root));
        }

        try
        {
            var matcher = new Matcher();
            // The pattern is matched relative to root. Result paths are relative and joined back
            // onto root below.
            matcher.AddInclude(pattern);

            var result = matcher.Execute(new DirectoryInfoWrapper(new DirectoryInfo(root)));
            if (!result.HasMatches)
            {
                return Task.FromResult(ToolExecutionResult.Ok("<no matches>"));
            }

            // fullPaths holds every non-excluded match and serves as the total for the truncation
            // note.
            var fullPaths = result.Files
                .Select(f => Path.GetFullPath(Path.Combine(root, f.Path)))
                // Keep only matches the path guard allows after '..' segments are resolved.
                .Where(p => ToolPaths.GuardPath(p, ctx, out _) is null)
                // Drop excluded entries before the 200-file cap so a broad pattern like **/* doesn't
                // spend the cap on them and hide the files actually being searched for.
                .Where(p => !ToolPaths.ContainsExcludedSegment(p, root))
                .ToList();

            // Files deleted between the match and this stat drop out here. The 200 cap applies
            // after sorting, so the newest 200 are kept.
            var infos = fullPaths
                .Select(p => new FileInfo(p))
                .Where(fi => fi.Exists)
                .OrderByDescending(fi => fi.LastWriteTimeUtc)
                .Take(200)
                .Select(fi => fi.FullName)
                .ToList();

            var sb = new StringBuilder();
            foreach (var p in infos)
            {
                sb.AppendLine(p);
            }
            // The difference also counts vanished files. For example, 250 matches with 200 shown
            // reports "50 more".
            if (fullPaths.Count > infos.Count)
            {
                sb.AppendLine($"(truncated — {fullPaths.Count - infos.Count} more matches not shown)");
            }

            return Task.FromResult(ToolExecutionResult.Ok(sb.ToString()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolExecutionResult.Error("Glob failed: " + ex.Message));
        }
    }
}

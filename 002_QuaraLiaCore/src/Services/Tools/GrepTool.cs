using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileSystemGlobbing;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// Grep: searches file contents with a .NET regular expression under a folder of the project,
/// optionally limited by a glob; returns "path:line: text" lines (at most 200), skipping excluded
/// folders such as <c>.git</c> and <c>node_modules</c> and files that look binary.
/// </summary>
public sealed class GrepTool : ITool
{
    private const int MaxMatches = 200;
    private const int MaxLineChars = 500;

    public string Name => "Grep";
    public string Description =>
        "Searches file contents with a regular expression. Returns matching lines as path:line: text " +
        "(at most 200). Optional 'path' limits the search to a folder or file, 'glob' to matching file " +
        "names (e.g. **/*.cs), and 'case_insensitive' ignores case.";
    public string ParametersSchemaJson => """
    {
      "type": "object",
      "properties": {
        "pattern":          { "type": "string", "description": "Regular expression to search for." },
        "path":             { "type": "string", "description": "Folder or file to search. Defaults to the project directory." },
        "glob":             { "type": "string", "description": "Glob the file paths must match, e.g. **/*.cs." },
        "case_insensitive": { "type": "boolean", "description": "Ignore case. Defaults to false." }
      },
      "required": ["pattern"]
    }
    """;

    public async Task<ToolExecutionResult> ExecuteAsync(JsonElement args, ToolExecutionContext ctx, CancellationToken ct)
    {
        if (!ToolPaths.TryGetString(args, "pattern", out var pattern) || string.IsNullOrEmpty(pattern))
            return ToolExecutionResult.Error("Missing required parameter 'pattern'.");
        ToolPaths.TryGetString(args, "path", out var requestedPath);
        ToolPaths.TryGetString(args, "glob", out var glob);
        ToolPaths.TryGetBool(args, "case_insensitive", out var ignoreCase);

        Regex regex;
        try
        {
            regex = new Regex(pattern, (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None) | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(2));
        }
        catch (ArgumentException ex)
        {
            return ToolExecutionResult.Error("Invalid regular expression: " + ex.Message);
        }

        string root = ctx.WorkingDirectory;
        if (!string.IsNullOrWhiteSpace(requestedPath))
        {
            var guard = ToolPaths.GuardPath(requestedPath, ctx, out var resolved);
            if (guard is not null) return guard;
            root = resolved;
        }

        IEnumerable<string> files;
        if (File.Exists(root)) files = new[] { root };
        else if (Directory.Exists(root))
        {
            var matcher = new Matcher();
            matcher.AddInclude(string.IsNullOrWhiteSpace(glob) ? "**/*" : glob);
            // A '..' in the glob can lead out of the project, so each match must pass the path guard too.
            files = matcher.GetResultsInFullPath(root).Where(p => ToolPaths.GuardPath(p, ctx, out _) is null && !ToolPaths.ContainsExcludedSegment(p, root));
        }
        else return ToolExecutionResult.Error("Path does not exist: " + root);

        var sb = new StringBuilder();
        int count = 0;
        try
        {
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                string[] lines;
                try
                {
                    var bytes = await File.ReadAllBytesAsync(file, ct);
                    if (Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, 8000)) >= 0) continue; // binary
                    lines = Encoding.UTF8.GetString(bytes).Split('\n');
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].TrimEnd('\r');
                    if (!regex.IsMatch(line)) continue;
                    if (line.Length > MaxLineChars) line = line[..MaxLineChars];
                    sb.Append(file).Append(':').Append(i + 1).Append(": ").AppendLine(line);
                    if (++count >= MaxMatches)
                    {
                        sb.AppendLine($"(stopped at {MaxMatches} matches)");
                        return ToolExecutionResult.Ok(sb.ToString());
                    }
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return ToolExecutionResult.Error("The regular expression took too long; simplify it.");
        }
        return ToolExecutionResult.Ok(count == 0 ? "<no matches>" : sb.ToString());
    }
}

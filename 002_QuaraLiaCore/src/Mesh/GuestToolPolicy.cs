using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using QuaraLia.Core.Services.Tools;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Allow-list policy for a guest turn. Read-class tools are always permitted and
/// path-confined to the chat's project directory. <c>Write</c>/<c>Edit</c> are additionally
/// permitted ONLY when writes are enabled; they are path-confined, refused on a
/// write-denied directory or a .gitignore'd path, and report the resolved path through
/// the <c>admittedWritePath</c> out parameter. Deny-by-default: any tool not named here
/// is denied.
/// </summary>
public static class GuestToolPolicy
{
    // Read-class tools permitted on every guest turn. Path-scoped tools
    // (Read/Glob/Grep) have their path argument resolved inside the chat's project directory;
    // the web tools carry no file path.
    public static readonly IReadOnlyList<string> GateAllowList =
    [
        "Read", "Glob", "Grep",
        "WebSearch", "WebFetch",
    ];

    // The `--disallowedTools` set for a read-only guest child.
    public static readonly IReadOnlyList<string> CliDisallowedTools = CliDisallowedToolsFor(false);

    // Write-class file tools — admitted only when writes are enabled.
    static readonly HashSet<string> WriteTools = new(StringComparer.Ordinal) { "Write", "Edit" };

    // Path-scoped tools whose path argument must resolve inside the project directory.
    static readonly HashSet<string> PathScopedTools = new(StringComparer.Ordinal) { "Read", "Glob", "Grep", "Write", "Edit" };

    /// <summary>
    /// The tools a guest child must never use. <c>Write</c>/<c>Edit</c> are blocked too
    /// unless writes are enabled.
    /// </summary>
    public static IReadOnlyList<string> CliDisallowedToolsFor(bool writesEnabled)
    {
        // MultiEdit and NotebookEdit stay blocked even with writes enabled, matching the gate,
        // which admits only Write and Edit.
        if (!writesEnabled)
            return new[] { "Bash", "Task", "Agent", "mcp__*", "Write", "Edit", "MultiEdit", "NotebookEdit" };
        return new[] { "Bash", "Task", "Agent", "mcp__*", "MultiEdit", "NotebookEdit" };
    }

    /// <summary>
    /// Writes default to off.
    /// </summary>
    public static bool IsToolAllowed(string toolName, JsonElement input, string projectDir, out string? denyReason)
        => IsToolAllowed(toolName, input, projectDir, false, out denyReason);

    public static bool IsToolAllowed(string toolName, JsonElement input, string projectDir, bool writesEnabled, out string? denyReason)
        => IsToolAllowed(toolName, input, projectDir, writesEnabled, out denyReason, out _, null);

    public static bool IsToolAllowed(
        string toolName,
        JsonElement input,
        string projectDir,
        bool writesEnabled,
        out string? denyReason,
        out string? admittedWritePath,
        Func<string, bool>? isPathGitIgnored = null)
    {
        // Set first so every deny path leaves it null; it is set only once every write check
        // passes.
        admittedWritePath = null;

        // Tool names match ordinally, so "read" is denied.
        var permitted = GateAllowList.Contains(toolName, StringComparer.Ordinal)
            || (writesEnabled && WriteTools.Contains(toolName));
        if (!permitted)
        {
            denyReason = $"Tool '{toolName}' is not permitted on a guest turn (allow-list: {string.Join(", ", GateAllowList)}).";
            return false;
        }

        // WebSearch and WebFetch skip all path checks.
        if (PathScopedTools.Contains(toolName))
        {
            if (!ToolPaths.TryResolveUnder(ExtractPath(toolName, input), projectDir, out var resolved, out var error))
            {
                denyReason = error ?? "Path for '" + toolName + "' leaves the chat's project directory.";
                return false;
            }

            // The order matters: confinement resolves the path first, and both write checks run
            // against that resolved path.
            if (WriteTools.Contains(toolName))
            {
                if (ToolPaths.ContainsWriteDeniedSegment(resolved, projectDir))
                {
                    denyReason = "Write to '" + resolved + "' targets a write-denied directory (e.g. .git); denied on a guest turn.";
                    return false;
                }
                // A null predicate skips this check.
                if (isPathGitIgnored != null && isPathGitIgnored(resolved))
                {
                    denyReason = "Write to '" + resolved + "' targets a .gitignore'd path the snapshot cannot capture or revert; denied on a guest turn.";
                    return false;
                }
                admittedWritePath = resolved;
            }
        }

        denyReason = null;
        return true;
    }

    // The path argument of a path-scoped tool: `file_path` for Read/Write/Edit, `path` joined
    // with `pattern` for Glob, `path` otherwise. Missing arguments yield "".
    private static string ExtractPath(string toolName, JsonElement input)
    {
        if (toolName == "Read" || toolName == "Write" || toolName == "Edit")
            return ToolPaths.TryGetString(input, "file_path", out var filePath) ? filePath : "";

        if (toolName == "Glob")
        {
            var hasPath = ToolPaths.TryGetString(input, "path", out var dir);
            if (ToolPaths.TryGetString(input, "pattern", out var pattern))
                return hasPath ? Path.Combine(dir, pattern) : pattern;
            return hasPath ? dir : "";
        }

        // Grep, the only other path-scoped tool, uses just "path".
        return ToolPaths.TryGetString(input, "path", out var path) ? path : "";
    }
}

using System.Text.Json;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// Shared argument reading and path confinement for the native tools: a path resolves against the
/// project directory and must stay under it.
/// </summary>
public static class ToolPaths
{
    /// <summary>Folders a broad file search skips.</summary>
    private static readonly HashSet<string> ExcludedSegments = new(StringComparer.OrdinalIgnoreCase)
        { ".git", "node_modules", "bin", "obj", ".vs", ".idea" };

    /// <summary>Folders no tool may write into.</summary>
    private static readonly HashSet<string> WriteDeniedSegments = new(StringComparer.OrdinalIgnoreCase)
        { ".git" };

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static bool TryGetString(JsonElement args, string name, out string value)
    {
        value = "";
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return false;
        value = v.GetString() ?? "";
        return true;
    }

    public static bool TryGetInt(JsonElement args, string name, out int value)
    {
        value = 0;
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var v)) return false;
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt32(out value);
        return v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out value);
    }

    public static bool TryGetBool(JsonElement args, string name, out bool value)
    {
        value = false;
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var v)) return false;
        if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) { value = v.GetBoolean(); return true; }
        return v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out value);
    }

    /// <summary>
    /// Resolves <paramref name="path"/> against the context's working directory. Returns null and
    /// the full path when the tool may use it, or the error result to hand back when the path
    /// leaves the project (allowed only when the context auto-approves).
    /// </summary>
    public static ToolExecutionResult? GuardPath(string path, ToolExecutionContext ctx, out string fullPath)
    {
        if (TryResolveUnder(path, ctx.WorkingDirectory, out fullPath, out var error)) return null;
        if (ctx.AutoApprove && fullPath.Length > 0) return null;
        return ToolExecutionResult.Error(error ?? "Path leaves the project directory: " + path);
    }

    /// <summary>True when <paramref name="path"/> (relative to <paramref name="root"/>) resolves to root or below it.</summary>
    public static bool TryResolveUnder(string? path, string root, out string resolved, out string? error)
    {
        resolved = "";
        error = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "No path given.";
            return false;
        }
        try
        {
            // No project directory means the process's current one.
            var fullRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(root) ? Environment.CurrentDirectory : root);
            resolved = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(fullRoot, path));
            var rootWithSep = fullRoot.EndsWith(Path.DirectorySeparatorChar) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
            if (string.Equals(resolved, fullRoot, PathComparison) || resolved.StartsWith(rootWithSep, PathComparison))
                return true;
            error = $"Path '{resolved}' is outside the project directory '{fullRoot}'.";
            return false;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = $"Invalid path '{path}': {ex.Message}";
            return false;
        }
    }

    public static bool ContainsExcludedSegment(string path, string root) => HasSegment(path, root, ExcludedSegments);

    public static bool ContainsWriteDeniedSegment(string path, string root) => HasSegment(path, root, WriteDeniedSegments);

    private static bool HasSegment(string path, string root, HashSet<string> segments)
    {
        var relative = Path.GetRelativePath(string.IsNullOrWhiteSpace(root) ? Environment.CurrentDirectory : root, path);
        return relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Any(segments.Contains);
    }
}

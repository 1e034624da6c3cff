using System.Text.Json;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

/// <summary>
/// Tool policy of a guest's answer turn: reading and web tools, and Write/Edit only while the
/// turn's git snapshot is live, inside the project and not on an ignored path. Every write it
/// lets through is recorded, so the owner is shown what the guest's turn changed.
/// </summary>
public sealed class GuestSubChatToolPolicy : ISubChatToolPolicy
{
    private static readonly HashSet<string> ReadTools = new(StringComparer.Ordinal) { "Read", "Glob", "Grep", "WebFetch", "WebSearch" };
    private static readonly HashSet<string> WriteTools = new(StringComparer.Ordinal) { "Write", "Edit" };

    private readonly Func<bool> _snapshotLive;
    private readonly Func<string, bool>? _isPathIgnored;
    private readonly object _lock = new();
    private readonly HashSet<string> _recorded = new(StringComparer.Ordinal);

    public GuestSubChatToolPolicy(Func<bool> snapshotLivePredicate, Func<string, bool>? isPathIgnored = null)
    {
        _snapshotLive = snapshotLivePredicate;
        _isPathIgnored = isPathIgnored;
    }

    /// <summary>Shell, agents, MCP and notebook tools are never offered to a guest turn.</summary>
    public IReadOnlyList<string> CliDisallowedTools { get; } = ["Bash", "Task", "Agent", "mcp__*", "MultiEdit", "NotebookEdit"];

    /// <summary>Project-relative paths (forward slashes) the turn was allowed to write.</summary>
    public IReadOnlyCollection<string> RecordedWritePaths
    {
        get { lock (_lock) return _recorded.ToList(); }
    }

    public bool IsToolAllowed(string? toolName, JsonElement input, string? workingDirectory)
    {
        if (toolName is null) return false;
        if (ReadTools.Contains(toolName)) return true;
        if (!WriteTools.Contains(toolName) || !_snapshotLive() || string.IsNullOrEmpty(workingDirectory)) return false;
        if (input.ValueKind != JsonValueKind.Object
            || !input.TryGetProperty("file_path", out var pathEl) || pathEl.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(pathEl.GetString()))
            return false;

        var root = Path.GetFullPath(workingDirectory);
        var full = Path.GetFullPath(Path.Combine(root, pathEl.GetString()!));
        var relative = Path.GetRelativePath(root, full);
        // Outside the project (or the project folder itself) is never writable.
        if (relative == "." || relative == ".." || Path.IsPathRooted(relative)
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return false;
        if (_isPathIgnored?.Invoke(full) == true) return false;
        lock (_lock) _recorded.Add(relative.Replace('\\', '/'));
        return true;
    }
}

using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// One (project, warning code, subject) trend entry — the unit the Build Monitor
/// dedups and counts by. The dedup key is (ProjectPath, Code, Subject): the
/// warning text is deliberately NOT part of it, so the same warning re-appearing
/// across builds bumps this entry's Count in place instead of appending a
/// duplicate row.
/// </summary>
public sealed class BuildWarningFinding
{
    /// <summary>
    /// Joins the three key parts. For example, ("C:\a", "CS1", null) becomes "C:\a", NUL, "CS1",
    /// NUL, "". A null subject and an empty subject therefore give the same key.
    /// </summary>
    private const char KeySep = '\0';

    public string Code { get; set; } = "";
    // Captured but NOT displayed — the Build Monitor shows the warning code in its own column,
    // not the URL.
    public string? Url { get; set; }
    /// <summary>The warning's subject — part of the dedup key.</summary>
    public string? Subject { get; set; }
    public string Text { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    /// <summary>Total occurrences across every build while present — accumulates
    /// instead of resetting; this lifetime count is the trend signal.</summary>
    public int Count { get; set; }
    public bool Hidden { get; set; }

    /// <summary>
    /// Derived and kept out of the file, so it always follows the current ProjectPath, Code and
    /// Subject and can never go stale on disk.
    /// </summary>
    [JsonIgnore]
    public string DedupKey => ComputeDedupKey(ProjectPath, Code, Subject);

    /// <summary>Null subject keys as empty string. Custom key rather than tuple
    /// because a <c>Dictionary&lt;(string,string),T&gt;</c> would be case-sensitive
    /// while BuildWarningStore.ScanAndRecord's HashSet is case-insensitive — '\0',
    /// not '|', so real colon/brace-heavy MSBuild text can't collide.</summary>
    public static string ComputeDedupKey(string? projectPath, string? code, string? subject)
        => string.Join(KeySep, (projectPath ?? "")!, (code ?? "")!, subject ?? "");
}

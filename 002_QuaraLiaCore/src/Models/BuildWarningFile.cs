namespace QuaraLia.Core.Models;

/// <summary>
/// Shared envelope for a project's cross-build warning-trend store
/// — the build-warning sibling of
/// <see cref="GateFindingFile"/>, same schema-versioned-envelope shape.
/// Written to <c>AppContext.BaseDirectory\.builds\{project}\build-warnings.json</c>
/// after every build. Unlike the gate stores this is PERSISTENT across builds
/// (a trend, not a per-gate-event clear) — no clear-on-PASS step exists or is
/// wanted here.
/// </summary>
public sealed class BuildWarningFile
{
    /// <summary>
    /// A file without this key still reads as 1, because the initializer survives deserialization.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string ProjectPath { get; set; } = "";
    /// <summary>
    /// Starts empty rather than null, so a new store can be appended to before its first save.
    /// </summary>
    public List<BuildWarningFinding> Findings { get; set; } = new();
}

namespace QuaraLia.Core.Models;

/// <summary>
/// One bucket in the Diff window's Changed Files tree — the ancestor folder a
/// set of changed files lives under (nearest ancestor containing a build
/// manifest, e.g. the *.csproj directory) and those files' repo-relative paths,
/// yielded in the same order (and capped) as <c>DiffWindow._files</c> so a
/// selection index can still resolve to its path. A flat, rendering-agnostic list
/// — <c>DiffWindow.BuildFileTree</c> turns it into explorer-style nodes.
/// </summary>
public sealed class ChangedFileGroup
{
    /// <summary>
    /// The grouping ancestor folder, or <c>null</c> for the "Other" bucket.
    /// </summary>
    public required string? RootPath { get; init; }
    public required IReadOnlyList<string> Files { get; init; }

    /// <summary>Last path segment of <see cref="RootPath"/> — the bucket's caption.</summary>
    public string DisplayName => RootPath is null ? "Other" : LastSegment(RootPath);

    /// <summary>Number of files in this bucket.</summary>
    public int Count => Files.Count;

    /// <summary>Explorer-style caption, e.g. <c>"Architecture (2)"</c>.</summary>
    public string Header => $"{DisplayName} ({Count})";

    /// <summary>
    /// Examples: "src/App/" gives "App". "C:\" trims to "C:" and returns that. "/" trims to empty,
    /// so the input is returned unchanged.
    /// </summary>
    private static string LastSegment(string path)
    {
        // Null or empty input comes back as is; the RootPath null case is handled by DisplayName
        // before this is called.
        if (string.IsNullOrEmpty(path)) return path;
        var trimmed = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        if (trimmed.Length == 0) return path;
        var slash = trimmed.LastIndexOfAny(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar });
        return slash < 0 ? trimmed : trimmed.Substring(slash + 1);
    }
}

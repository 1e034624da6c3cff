using System.Collections;

namespace QuaraLia.Core.Models;

/// <summary>The git statuses found while scanning a workspace's repo set, plus how many paths were skipped.</summary>
public sealed class WorkspaceGitScanResult : IReadOnlyList<ProjectGitStatus>
{
    private readonly IReadOnlyList<ProjectGitStatus> _repos;

    /// <summary>
    /// The list is stored as given, not copied. Later changes the caller makes to it show through
    /// Count and the indexer.
    /// </summary>
    public WorkspaceGitScanResult(IReadOnlyList<ProjectGitStatus> repos, int skippedCount)
    {
        _repos = repos;
        SkippedCount = skippedCount;
    }

    /// <summary>
    /// Skipped paths get no entry in the list, so this number is separate from Count.
    /// </summary>
    public int SkippedCount { get; }

    public ProjectGitStatus this[int index] => _repos[index];

    public int Count => _repos.Count;

    public IEnumerator<ProjectGitStatus> GetEnumerator() => _repos.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

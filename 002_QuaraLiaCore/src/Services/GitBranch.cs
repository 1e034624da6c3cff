namespace QuaraLia.Core.Services;

/// <summary>A local branch, or a remote branch with no local counterpart.</summary>
public class GitBranch
{
    /// <summary>The branch name without the remote prefix.</summary>
    public string Name { get; set; } = "";
    public string FullRefName { get; set; } = "";
    public bool IsRemote { get; set; }
    public bool IsCurrent { get; set; }
}

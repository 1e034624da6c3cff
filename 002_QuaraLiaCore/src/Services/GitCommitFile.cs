namespace QuaraLia.Core.Services;

/// <summary>A file a commit touched, with its name-status letter(s).</summary>
public class GitCommitFile
{
    public string Status { get; set; } = "";
    public string FilePath { get; set; } = "";
}

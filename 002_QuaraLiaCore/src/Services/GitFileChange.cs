namespace QuaraLia.Core.Services;

/// <summary>
/// One entry of <c>git status</c>; a file changed both in the index and the work tree gives two
/// entries, one staged and one not.
/// </summary>
public class GitFileChange
{
    public string RelativePath { get; set; } = "";
    public string AbsolutePath { get; set; } = "";
    /// <summary>The two porcelain status letters, e.g. "M " or "??".</summary>
    public string StatusCode { get; set; } = "";
    public bool IsStaged { get; set; }
    /// <summary>The one letter shown in the file list (M, A, D, R, U, ?).</summary>
    public string DisplayStatus { get; set; } = "";
}

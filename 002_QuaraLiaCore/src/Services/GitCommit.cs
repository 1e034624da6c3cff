namespace QuaraLia.Core.Services;

/// <summary>A commit of a branch's log.</summary>
public class GitCommit
{
    public string Hash { get; set; } = "";
    public string ShortHash { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Author { get; set; } = "";
    public DateTime Date { get; set; }
    public string Body { get; set; } = "";
}

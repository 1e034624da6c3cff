namespace QuaraLia.Core.Services;

/// <summary>A commit of the current branch that its upstream does not have yet.</summary>
public class UnpushedCommit
{
    public string Hash { get; set; } = "";
    public string ShortHash { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Author { get; set; } = "";
    public DateTime Date { get; set; }
}

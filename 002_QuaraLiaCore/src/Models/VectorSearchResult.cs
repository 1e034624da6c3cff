namespace QuaraLia.Core.Models;

/// <summary>One hit of a vector-memory search: the indexed text, where it came from and its relevance.</summary>
public class VectorSearchResult
{
    public string SourceType { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string Text { get; set; } = "";
    public double Similarity { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = [];
}

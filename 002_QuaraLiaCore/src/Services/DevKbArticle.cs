namespace QuaraLia.Core.Services;

/// <summary>One Developer KB article: a markdown file and the header lines at its top.</summary>
public sealed class DevKbArticle
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public List<string> Tags { get; init; } = [];
    public string WhenToRead { get; init; } = "";
    /// <summary>A required article is put in full into every chat's preamble.</summary>
    public bool IsRequired { get; init; }
    public string ContentMd { get; init; } = "";
}

namespace QuaraLia.Core.Models;

/// <summary>A document an <see cref="ExpertiseDigest"/> carries: file name and full text.</summary>
public class DigestDocument
{
    public string FileName { get; set; } = "";
    public string Text { get; set; } = "";
}

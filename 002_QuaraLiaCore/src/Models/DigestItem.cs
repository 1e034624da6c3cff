namespace QuaraLia.Core.Models;

/// <summary>
/// One finding of an <see cref="ExpertiseDigest"/>: its kind, subject and body, the evidence
/// for it and the digest documents it draws on.
/// </summary>
public class DigestItem
{
    public DigestItemKind Kind { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Evidence { get; set; }
    public List<string> DocumentNames { get; set; } = new();
}

namespace QuaraLia.Core.Models
{
    /// <summary>The URL of an image part.</summary>
    public sealed record OpenAiImageUrl(string Url);
}

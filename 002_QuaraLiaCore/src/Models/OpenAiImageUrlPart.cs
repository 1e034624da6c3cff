namespace QuaraLia.Core.Models
{
    /// <summary>An image part: <c>{"type":"image_url","image_url":{"url":...}}</c> (an http or data URL).</summary>
    public sealed record OpenAiImageUrlPart(OpenAiImageUrl ImageUrl) : OpenAiContentPart;
}

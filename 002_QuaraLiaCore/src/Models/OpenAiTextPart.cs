namespace QuaraLia.Core.Models
{
    /// <summary>A text part: <c>{"type":"text","text":...}</c>.</summary>
    public sealed record OpenAiTextPart(string Text) : OpenAiContentPart;
}

namespace QuaraLia.Core.Models
{
    /// <summary>One part of a multi-part message content.</summary>
    public abstract record OpenAiContentPart;
}

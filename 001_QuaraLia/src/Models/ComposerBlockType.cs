namespace QuaraLia.Models;

/// <summary>The kind of a composer block.</summary>
public enum ComposerBlockType
{
    Text,
    InlineImage,
    Quote
}

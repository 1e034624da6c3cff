namespace QuaraLia.Core.Models;

/// <summary>The staleness check's verdict on an open proposal.</summary>
public enum SecretaryStalenessDisposition
{
    StillRelevant,
    Superseded,
    Duplicate,
}

namespace QuaraLia.Core.Services;

/// <summary>Which prune rule would cut a restored backlog entry again.</summary>
public enum CutReason
{
    /// <summary>Older than the archive retention days.</summary>
    Age,
    /// <summary>Beyond the archive's entry cap.</summary>
    Count,
    /// <summary>Over the archive's raw byte budget.</summary>
    Bytes,
}

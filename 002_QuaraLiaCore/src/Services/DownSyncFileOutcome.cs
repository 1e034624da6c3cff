namespace QuaraLia.Core.Services;

/// <summary>What applying pulled content did to one working file.</summary>
public enum DownSyncFileOutcome
{
    Unchanged,
    Written,
    Failed,
}

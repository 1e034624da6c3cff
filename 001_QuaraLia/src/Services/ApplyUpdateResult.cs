namespace QuaraLia.Services;

/// <summary>What UpdateService.ApplyUpdate did with a downloaded update.</summary>
public enum ApplyUpdateResult
{
    Applied,
    BlockedByActivity,
    Failed
}

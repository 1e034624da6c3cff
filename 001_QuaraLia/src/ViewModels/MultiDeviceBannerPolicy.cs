using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// When the "use S3 for media across your devices" banner shows: the user syncs from more than
/// one machine (another machine than this one has synced), S3 is not configured, and the banner
/// was not dismissed.
/// </summary>
public static class MultiDeviceBannerPolicy
{
    public static bool ShouldShow(string? ownMachineId, IReadOnlyList<MachineInfo> machines, bool isS3Configured, bool dismissed)
    {
        if (isS3Configured || dismissed) return false;
        return machines.Any(m => !string.IsNullOrEmpty(m.MachineName)
                                 && !string.Equals(m.MachineName, ownMachineId, StringComparison.OrdinalIgnoreCase));
    }
}

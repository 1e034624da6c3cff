/*
 * Classifies attachment send states: uploading or verifying counts as still preparing, and
 * ResolveTerminal picks the final state.
 */
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public static class MediaSendStatusMachine
{
    public static bool IsPreparing(MediaSendStatus status) =>
        status == MediaSendStatus.Uploading || status == MediaSendStatus.Verifying;

    public static bool AnyPreparing(IEnumerable<FileAttachment> attachments) =>
        attachments.Any(a => IsPreparing(a.Status));

    /// <summary>
    /// A verified ref is Ready. An unverified ref is DeliveredDirect only with a local daemon,
    /// otherwise Failed.
    /// </summary>
    public static MediaSendStatus ResolveTerminal(bool hasRef, bool verified, bool localDaemon)
    {
        if (!hasRef) return MediaSendStatus.Failed;
        if (verified) return MediaSendStatus.Ready;
        return localDaemon ? MediaSendStatus.DeliveredDirect : MediaSendStatus.Failed;
    }
}

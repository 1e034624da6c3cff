using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.ViewModels;

/// <summary>
/// Revives an archived chat through an <see cref="IChatReviveHost"/>. If the session
/// is already open it is returned. Otherwise it is restored in the background and,
/// when that succeeds, surfaced to the user.
/// </summary>
internal static class ChatReviveLauncher
{
    /// <summary>
    /// A disposed session counts as not open. The caller gets the restored result as-is, which may
    /// be null or disposed.
    /// </summary>
    public static Task<IChatNotificationTarget?> ReviveChatAsync(IChatReviveHost host, string chatId, string projectPath)
    {
        var existing = host.FindOpenSession(chatId);
        if (existing is { IsDisposed: false })
        {
            return Task.FromResult<IChatNotificationTarget?>(existing);
        }

        var restored = host.RestoreInBackground(projectPath, chatId);
        if (restored is { IsDisposed: false })
        {
            // Only a live restored session is brought forward, so a failed restore never surfaces
            // anything.
            host.SurfaceArrival();
        }

        return Task.FromResult(restored);
    }
}

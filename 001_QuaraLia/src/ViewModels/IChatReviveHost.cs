using QuaraLia.Core.Abstractions;

namespace QuaraLia.ViewModels;

/// <summary>Where an archived chat is revived: an open session, or one restored in the background.</summary>
public interface IChatReviveHost
{
    IChatNotificationTarget? FindOpenSession(string chatId);
    IChatNotificationTarget? RestoreInBackground(string projectPath, string chatId);
    void SurfaceArrival();
}

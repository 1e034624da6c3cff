using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Services;

/// <summary>
/// One-line NOTIFY_TRACE entries that follow a notification from creation to delivery or drop:
/// its id, the stage it reached, why, and the chat it is for.
/// </summary>
public static class NotificationDiagnostics
{
    public static string Trace(string notifyId, string stage, string reason, string? chatId) =>
        $"notify={notifyId} stage={stage} reason={reason} chat={(string.IsNullOrEmpty(chatId) ? "-" : chatId)}";

    /// <summary>How the delivery target for <paramref name="chatId"/> resolved: a live session, a disposed one, or none.</summary>
    public static string ResolveReason(IChatNotificationTarget? session, string? chatId) =>
        session == null ? "no-live-session"
        : session.IsDisposed ? "session-disposed"
        : "live-session";
}

namespace QuaraLia.Core.Abstractions
{

/// <summary>
/// Callers check IsDisposed before using the other members, since the target can be disposed while
/// still referenced.
/// </summary>
public interface IChatNotificationTarget
{
    /// <summary>
    /// Whether the target has been disposed.
    /// </summary>
    bool IsDisposed { get; }

    string? CurrentChatId { get; }

    /// <summary>
    /// Append a system notification message to the chat UI.
    /// </summary>
    void AppendSystemNotification(string text, QuaraLia.Core.Models.InboxCorrelation? correlation = null,
        QuaraLia.Core.Models.MessageAuthorKind? authorKind = null, string? authorName = null);

    /// <summary>
    /// Trigger a system-initiated message with sub-chat notifications.
    /// When rethrowOnFailure is true, exceptions propagate (for retry logic).
    /// When false, exceptions are logged but not rethrown (safe for UI timers).
    /// </summary>
    Task TriggerSystemMessageAsync(string text, bool rethrowOnFailure = false,
        QuaraLia.Core.Models.InboxCorrelation? correlation = null, string? notificationId = null, string? projectPath = null,
        QuaraLia.Core.Models.MessageAuthorKind? authorKind = null, string? authorName = null);
}
}

using System;
using QuaraLia.Core.Abstractions;
using QuaraLia.Services;

namespace QuaraLia.ViewModels
{
    /// <summary>
    /// WPF-side implementation of IChatReviveHost: wires revive to the live UI. An open session
    /// (any tab, active or background) is looked up directly, a background restore goes through
    /// the active tab's RestoreChatTab, and an arrival surfaces the app via the existing
    /// notification cues.
    /// </summary>
    internal sealed class WpfChatReviveHost : IChatReviveHost
    {
        private readonly TabHostViewModel _tabHost;
        private readonly Func<string, ChatSessionViewModel?> _sessionLookup;
        private readonly NotificationService _notificationService;

        public WpfChatReviveHost(
            TabHostViewModel tabHost,
            Func<string, ChatSessionViewModel?> sessionLookup,
            NotificationService notificationService)
        {
            _tabHost = tabHost ?? throw new ArgumentNullException(nameof(tabHost));
            _sessionLookup = sessionLookup ?? throw new ArgumentNullException(nameof(sessionLookup));
            _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        }

        public IChatNotificationTarget? FindOpenSession(string chatId) => _sessionLookup(chatId);

        public IChatNotificationTarget? RestoreInBackground(string projectPath, string chatId)
        {
            var active = _tabHost.ActiveTab;
            // Restores go through the active tab, so with no tab open nothing is restored and the
            // caller gets null.
            if (active is null) return null;
            // The restore result only signals success. The target returned is whatever the session
            // lookup finds afterwards, so null can still come back if the lookup misses the
            // restored chat.
            return active.RestoreChatTab(projectPath, chatId, null, null, null, "Unread", true, null, null) is null
                ? null
                : _sessionLookup(chatId);
        }

        public void SurfaceArrival() => _notificationService.NotifyIfInactive();
    }
}

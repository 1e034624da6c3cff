using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.ViewModels;

namespace QuaraLia.Services;

/// <summary>
/// The relay's reach into the desktop host: its tabs, chats and the services the tab host holds.
/// </summary>
public sealed partial class RelayClientService
{
    partial void WireHost()
    {
        if (_tabHost is not TabHostViewModel host) return;

        ChatSessionViewModel? Active() => host.ActiveTab?.ActiveChatSession;
        IEnumerable<(MainViewModel Tab, ChatSessionViewModel Session)> All() =>
            host.Tabs.ToList().SelectMany(t => t.ChatSessions.ToList().Select(s => (t, s)));
        ChatSessionViewModel? Find(string chatId) => All().Select(x => x.Session).FirstOrDefault(s => s.OwnsChatId(chatId));

        _activeCli = () => Active()?.CliService;
        _accountServiceProvider = () => host.ActiveTab?.SharedChatServices?.Account;
        _backlogProvider = () => host.Backlog;
        _plannerProvider = () => host.ActiveTab?.Planner as IPlanningStarter;
        _pipeProvider = () => host.PipeApiServer;
        _tabsProvider = () => All().Select(x => (x.Session.CurrentChatId, x.Session.Title, x.Session == Active())).ToList();
        _findSession = Find;
        _sessionCliProvider = chatId => Task.FromResult<IChatBackend?>(Find(chatId)?.CliService);

        _switchToChat = chatId =>
        {
            var match = All().FirstOrDefault(x => x.Session.OwnsChatId(chatId));
            if (match.Session == null) return false;
            host.ActiveTab = match.Tab;
            match.Tab.ActiveSubTab = match.Tab.SubTabs.FirstOrDefault(st => st.LinkedChatSession == match.Session) ?? match.Tab.ActiveSubTab;
            return true;
        };
        _restoreChat = (chatId, projectPath, title) => host.ActiveTab?.RestoreChatTab(projectPath, chatId, title) != null;

        // The chat takes the phone's text; it was already echoed to the phone, so it is not shown again.
        // ChatSessionViewModel's send takes no attachments, so the phone's files are not handed on.
        _sendToSessionAction = async (chatId, text, _, _) =>
        {
            var session = Find(chatId);
            if (session == null) return ("Chat not found", false);
            await session.SendRemoteMessageAsync(text, visible: false);
            return (null, false);
        };
        OnRemoteMessageReceived = async (text, _) =>
        {
            var session = await _ui.InvokeAsync(Active) ?? throw new InvalidOperationException("No active chat");
            await session.SendRemoteMessageAsync(text, visible: false);
        };
    }
}

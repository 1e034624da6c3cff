using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.ViewModels;
using System.IO;
using System.Windows.Threading;

namespace QuaraLia.Services;

/// <summary>
/// ISubChatDelegateHandler implementation that starts a delegation session
/// through the current active tab. Runs on the UI thread via Dispatcher.InvokeAsync.
/// </summary>
public class SubChatDelegateHandler : ISubChatDelegateHandler
{
    /// <summary>
    /// The provider is called on each delegation, so the handler can be built before the tab host
    /// exists.
    /// </summary>
    private readonly Func<TabHostViewModel?> _tabHostProvider;
    private readonly ChatHistoryService _chatHistory;
    private readonly SubChatHistoryService _subChatHistory;

    /// <summary>
    /// Tracks item IDs whose auto-dismiss is currently scheduled, so the same item is
    /// never scheduled twice. An entry is removed when its timer fires.
    /// </summary>
    private readonly HashSet<string> _globalDismissScheduled = [];

    public SubChatDelegateHandler(
        Func<TabHostViewModel?> tabHostProvider,
        ChatHistoryService chatHistory,
        SubChatHistoryService subChatHistory)
    {
        _tabHostProvider = tabHostProvider; // MP-1: deferred
        _chatHistory = chatHistory;         // MP-1: source of truth for delegator's working directory
        _subChatHistory = subChatHistory;
    }

    public async Task<string> DelegateAsync(string brief, bool allowWriteTools,
        string? role, string? parentChatId, string? provider, string? model, string? trustProfile,
        string? title)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
            throw new InvalidOperationException("Application dispatcher not available");
        // Everything inside runs on the UI thread; exceptions thrown there surface to the caller
        // through the await.
        var itemId = await dispatcher.InvokeAsync(() =>
        {
            var tabHost = (_tabHostProvider()) ?? throw new InvalidOperationException("TabHost not available");

            var activeTab = tabHost.ActiveTab ?? throw new InvalidOperationException("No active tab");
            var chatSession = activeTab.ActiveChatSession ?? throw new InvalidOperationException("No active chat session");

            var subChat = activeTab.SharedChatServices?.SubChat;
            if (subChat == null)
                throw new InvalidOperationException("Sub-chat service not available");

            // MP-1 (per-delegation CreatedByChatId): resolve working directory + project from
            // parentChatId → live session first, fall back to ChatHistory so cross cwd delegation
            // works even when the parent isn't open. parentChatId == null preserves the legacy
            // behavior (delegate to caller's own cwd).
            string resolvedWorkDir;
            string resolvedProjectName;
            // This defaults to the caller's executable and is replaced by the parent's only when
            // the parent chat is open.
            var workingClaudeExePath = chatSession.CliService.ClaudeExePath;
            if (parentChatId != null)
            {
                var parentSession = ResolveOpenSession(tabHost, parentChatId);
                if (parentSession != null)
                {
                    resolvedWorkDir = parentSession.WorkingDirectory
                        ?? throw new ArgumentException("parentChatId session has no working directory");
                    resolvedProjectName = parentSession.ProjectName;
                    workingClaudeExePath = parentSession.CliService.ClaudeExePath;
                }
                else
                {
                    // For a closed parent, history supplies the working directory while the
                    // executable stays the caller's.
                    var entry = _chatHistory.Load(parentChatId)
                        ?? throw new ArgumentException("chatId not found");
                    if (string.IsNullOrEmpty(entry.ProjectPath))
                        throw new ArgumentException("chatId not found or has no working directory");
                    resolvedWorkDir = entry.ProjectPath;
                    // Trailing separators are trimmed first, because GetFileName of "C:\proj\"
                    // returns an empty string, whereas "C:\proj" gives "proj".
                    resolvedProjectName = Path.GetFileName(entry.ProjectPath.TrimEnd('\\', '/')) ?? "";
                }
            }
            else
            {
                // Without parentChatId the caller's own directory is used, and a session with none
                // yields an empty string.
                resolvedWorkDir = chatSession.WorkingDirectory ?? "";
                resolvedProjectName = chatSession.ProjectName;
            }

            subChat.Configure(workingClaudeExePath, resolvedWorkDir);

            var session = subChat.StartDelegation(brief, allowWriteTools);
            session.Role = role;
            session.ParentChatId = parentChatId;
            session.Provider = provider;
            session.Model = model;
            session.TrustProfile = trustProfile;

            // A session that did not start is disposed before throwing, so no item is created or
            // added to the list for it.
            if (!session.IsActive)
            {
                session.Dispose();
                throw new InvalidOperationException("Delegation session failed to start");
            }

            var tokenStats = chatSession.Services.TokenStats;
            var notification = chatSession.Services.Notification;
            // Token usage is recorded against the caller's chat, not parentChatId, but with the
            // resolved directory and project.
            var chatId = chatSession.CurrentChatId ?? "";
            var workDir = resolvedWorkDir;
            var projName = resolvedProjectName;
            session.OnTokenUsage += result => tokenStats?.Record(chatId, title, workDir, projName, result.Model, result, TokenUsageRecordType.Review);

            var item = new SubChatItemViewModel(title, SubChatItemType.Review)
            {
                ProjectName = resolvedProjectName,
                ActiveSession = session,
                Role = role,
                ParentChatId = parentChatId,
                Provider = provider,
                Model = model,
                TrustProfile = trustProfile
            };

            var authExpiredCallback = activeTab.OnAuthenticationExpired;

            // Each end handler clears item.ActiveSession, so the null check at the top of each
            // lets only the first handler to run persist, notify and dispose.
            session.OnCompleted += () =>
            {
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    // A session may complete and raise OnEscalation in the same
                    // iteration. Since the callback is delivered on the dispatcher, the
                    // session-completed lambda may run first, setting Status=Completed and
                    // persisting "Completed" to history before NeedsEscalation is set.
                    // This guard prevents both the status push and the persist-on-stop
                    // when the session actually stopped due to an escalation — the
                    // escalation banner stays and no history record is written here.
                    if (session.HasEscalated) return;

                    // Guard: item was already removed (user removed it before session stopped)
                    if (item.ActiveSession == null) return;

                    if (item.Status == SubChatItemStatus.Running)
                        item.Complete("Delegation completed");
                    SubChatTranscriptBuilder.Persist(_subChatHistory, item, session.Messages, resolvedWorkDir);
                    NotifyParent(tabHost, item, session.Messages);
                    item.ReviewMessages ??= session.Messages;
                    item.ActiveSession = null;
                    session.Dispose();
                    tabHost.UpdateGlobalSubChatHeader();
                    ScheduleGlobalItemDismiss(tabHost, item);
                });
            };

            session.OnError += error =>
            {
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    if (item.ActiveSession == null) return;

                    // Errors are not auto-dismissed, so the failed item stays in the list.
                    item.Fail($"Delegation error: {error}");
                    SubChatTranscriptBuilder.Persist(_subChatHistory, item, session.Messages, resolvedWorkDir);
                    NotifyParent(tabHost, item, session.Messages);
                    item.ReviewMessages ??= session.Messages;
                    item.ActiveSession = null;
                    session.Dispose();
                    tabHost.UpdateGlobalSubChatHeader();
                });
            };

            // Authentication failures skip NotifyParent and dismissal, and the tab's expiry
            // callback runs only after the item is cleaned up.
            session.OnAuthenticationError += () =>
            {
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    if (item.ActiveSession == null) return;

                    item.Fail("Authentication expired");
                    SubChatTranscriptBuilder.Persist(_subChatHistory, item, session.Messages, resolvedWorkDir);
                    item.ReviewMessages ??= session.Messages;
                    item.ActiveSession = null;
                    session.Dispose();
                    tabHost.UpdateGlobalSubChatHeader();

                    authExpiredCallback?.Invoke();
                });
            };

            session.OnEscalation += message =>
            {
                // This only flags the item; the session stays attached, so a later completion or
                // stop handler still finalizes it.
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    item.NeedsEscalation = true;
                    item.EscalationMessage = message;
                    notification.NotifyIfInactive();
                });
            };

            // When the session stops without completing (e.g. escalation timeout),
            // the item would stay at Running forever. Auto-complete it so the user
            // can still review and close/keep the chat.
            session.OnStopped += () =>
            {
                // The flag is read on the raising thread, before the dispatched cleanup can
                // dispose the session.
                var endMessage = session.StoppedByEscalationTimeout
                    ? "Escalation timed out"
                    : "Session ended";
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    if (item.ActiveSession == null) return;

                    // An item that already completed or failed keeps its status; only a Running
                    // item takes the end message.
                    if (item.Status == SubChatItemStatus.Running)
                        item.Complete(endMessage);
                    SubChatTranscriptBuilder.Persist(_subChatHistory, item, session.Messages, resolvedWorkDir);
                    NotifyParent(tabHost, item, session.Messages);
                    item.ReviewMessages ??= session.Messages;
                    item.ActiveSession = null;
                    session.Dispose();
                    tabHost.UpdateGlobalSubChatHeader();
                    ScheduleGlobalItemDismiss(tabHost, item);
                });
            };

            // The item is added last, so a throw anywhere above never leaves it in the global
            // list.
            tabHost.AddGlobalSubChatItem(item);
            return item.Id;
        });

        return itemId;
    }

    /// <summary>
    /// Searches all open tabs' chat sessions for one whose CurrentChatId or LastKnownChatId
    /// matches the given chatId. Returns the matched ChatSessionViewModel or null.
    /// </summary>
    private static ChatSessionViewModel? ResolveOpenSession(TabHostViewModel tabHost, string chatId, bool exactOnly = false)
    {
        // The first match in tab order wins.
        foreach (var tab in tabHost.Tabs)
        {
            foreach (var session in tab.ChatSessions)
            {
                // With exactOnly, LastKnownChatId is ignored, so only a session currently showing
                // that chat matches.
                if (session.CurrentChatId == chatId || (!exactOnly && session.LastKnownChatId == chatId))
                    return session;
            }
        }
        return null;
    }

    /// <summary>
    /// Sends a system notification to the parent chat when a delegation ends.
    /// </summary>
    private static void NotifyParent(TabHostViewModel tabHost, SubChatItemViewModel item, IReadOnlyList<MessageViewModel> messages)
    {
        if (string.IsNullOrEmpty(item.ParentChatId)) return;

        // A closed parent receives nothing from this path, and nothing is queued to disk here.
        var parentSession = ResolveOpenSession(tabHost, item.ParentChatId, exactOnly: true);
        if (parentSession == null)
        {
            DiagnosticLogger.Log("SUBCHAT_DELEGATE",
                $"Parent {item.ParentChatId} not open, notification skipped");
            return;
        }

        try
        {
            var status = SubChatTranscriptBuilder.MapStatus(item);
            var resultTail = SubChatTranscriptBuilder.ExtractTail(item, messages, 200);
            // Any status other than completed or failed gets the warning mark.
            var prefix = status switch
            {
                "completed" => "✓",
                "failed" => "✗",
                _ => "⚠"
            };
            var text = $"{prefix} Sub-chat «{item.Title}» {status}: {resultTail}";
            parentSession.AppendSystemNotification(text);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("SUBCHAT_DELEGATE",
                $"Failed to notify parent {item.ParentChatId}: {ex.Message}");
        }
    }

    // MP-1: Auto-dismiss a completed global item after 3 s, unless its window is open.
    private void ScheduleGlobalItemDismiss(TabHostViewModel tabHost, SubChatItemViewModel item)
    {
        // Add returns false when the item is already scheduled, so a second end event for the same
        // item starts no second timer.
        if (!_globalDismissScheduled.Add(item.Id))
            return;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The item is kept if its window is open or if it is no longer completed when the tick
            // fires.
            if (!item.IsWindowOpen && !tabHost.HasGlobalSubChatWindow(item) && item.IsCompleted)
                tabHost.RemoveGlobalSubChatItem(item);
            // Timer is single-fire: the Tick fires exactly once, then the
            // _globalDismissScheduled entry is cleared.
            _globalDismissScheduled.Remove(item.Id);
        };
        timer.Start();
    }
}

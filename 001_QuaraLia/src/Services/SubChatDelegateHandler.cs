using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.ViewModels;

namespace QuaraLia.Services
{
    /// <summary>
    /// Similar to SubChatService.StartReviewFix but WITHOUT CodeReviewService dependencies.
    /// Used for agents to delegate sub-tasks to child sub-chats.
    /// </summary>
    public class SubChatDelegateHandler : ISubChatDelegateHandler
    {
        private readonly Func<TabHostViewModel> _tabHostProvider;
        private readonly ChatHistoryService _chatHistory;
        private readonly SubChatHistoryService _subChatHistory;

        public SubChatDelegateHandler(
            Func<TabHostViewModel> tabHostProvider,
            ChatHistoryService chatHistory,
            SubChatHistoryService subChatHistory)
        {
            _tabHostProvider = tabHostProvider;
            _chatHistory = chatHistory;
            _subChatHistory = subChatHistory;
        }

        /// <summary>
        /// Runs the whole setup on the UI dispatcher and returns the new panel item's id once the
        /// item is routed, not when the delegate finishes. A throw inside the callback reaches the
        /// awaiting caller. After the session starts, its outcome is reported only through the
        /// item.
        /// </summary>
        public async Task<string> DelegateAsync(
            string brief,
            bool allowWriteTools,
            string? role,
            string? parentChatId,
            string? provider,
            string? model,
            string? trustProfile,
            string? title)
        {
            // With no running application there is no dispatcher to host the panel work, so this
            // throws before anything is started.
            var dispatcher = Application.Current?.Dispatcher
                ?? throw new InvalidOperationException("Application dispatcher not available");

            // All UI/VM work runs on the dispatcher. The tab host and active tab are resolved HERE —
            // not cached at handler construction — because delegation updates the global sub-chat
            // panel, which lives on the TabHostViewModel.
            return await dispatcher.InvokeAsync(() =>
            {
                var tabHost = _tabHostProvider() ?? throw new InvalidOperationException("TabHost not available");
                var tabVm = tabHost.ActiveTab ?? throw new InvalidOperationException("No active tab");
                // An active tab and chat are required even when parentChatId names another chat.
                // The sub-chat service, the default CLI path, token stats and notifications all
                // come from them.
                var chatVm = tabVm.ActiveChatSession ?? throw new InvalidOperationException("No active chat session");

                // This service belongs to the active tab. Configure below rewrites its path and
                // directory on every delegation.
                var subChatService = tabVm.SharedChatServices?.SubChat
                    ?? throw new InvalidOperationException("Sub-chat service not available");

                // The parent is the chat whose budget and inbox the delegate draws on. An explicit
                // parentChatId wins over the active session — without it a delegation fired from a
                // ghost session under a foreign project's tab is validated and accounted against that
                // project and lands in its inbox while the caller still sees "via parent".
                string owner = parentChatId ?? chatVm.CurrentChatId
                    ?? throw new InvalidOperationException(
                        "Cannot delegate a sub-chat: no parent chat id and no active chat to own it.");

                // Resolve the parent's real working directory BEFORE starting anything: the delegated
                // session must run inside the target project, not under whichever tab happens to be
                // active (a ghost tile has none at all).
                string resolvedWorkDir;
                string? projName;
                // Defaults to the active chat's CLI path, and only an open parent session replaces
                // it. A parent found only in history keeps this default.
                string? claudePath = chatVm.CliService.ClaudeExePath;
                if (parentChatId != null)
                {
                    // Loose lookup, so a parent known only by its LastKnownChatId still counts as
                    // open here.
                    var owningSession = ResolveOpenSession(tabHost, parentChatId);
                    if (owningSession != null)
                    {
                        resolvedWorkDir = owningSession.WorkingDirectory
                            ?? throw new ArgumentException("parentChatId session has no working directory");
                        projName = owningSession.ProjectName;
                        claudePath = owningSession.CliService.ClaudeExePath;
                    }
                    else
                    {
                        // The parent is not open in any tab, so its project comes from saved
                        // history. A missing entry or a blank ProjectPath aborts before any
                        // session exists.
                        var entry = _chatHistory.Load(parentChatId)
                            ?? throw new ArgumentException("chatId not found");
                        if (string.IsNullOrEmpty(entry.ProjectPath))
                            throw new ArgumentException("chatId not found or has no working directory");
                        resolvedWorkDir = entry.ProjectPath;
                        // Trailing separators are trimmed first, so "C:\work\app\" gives "app"
                        // rather than an empty name.
                        projName = System.IO.Path.GetFileName(entry.ProjectPath.TrimEnd('\\', '/')) ?? "";
                    }
                }
                else
                {
                    // With no parentChatId the active chat's directory is used as is, and it may
                    // be an empty string.
                    resolvedWorkDir = chatVm.WorkingDirectory ?? "";
                    projName = chatVm.ProjectName;
                }

                // Configured from the chat whose CLI service we read the path from — never the
                // active tab, which under ghosting is not the chat we just resolved.
                subChatService.Configure(claudePath, resolvedWorkDir);

                // Throws when owner is empty, which happens when parentChatId is passed as "". The
                // properties set below are assigned after the session has started.
                var session = subChatService.StartDelegation(brief, allowWriteTools, owner);
                session.Role = role;
                session.ParentChatId = owner;
                session.Provider = provider;
                session.Model = model;
                session.TrustProfile = trustProfile;

                // A session that did not come up is disposed here and never reaches a panel.
                if (!session.IsActive)
                {
                    session.Dispose();
                    throw new InvalidOperationException("Delegation session failed to start");
                }

                // Capture the originating chat's token-stats sink + notification service BEFORE any
                // tab switch. A delegated ExecutionJob that completes while another project's chat is
                // active must credit THIS chat — resolving at tally time would mis-attribute it.
                var tokenStats = chatVm.Services.TokenStats;
                var notification = chatVm.Services.Notification;
                // This is the active chat's id, not owner, so usage is credited to the chat that
                // issued the delegation. It is empty when that chat has no id yet.
                var chatId = chatVm.CurrentChatId ?? "";
                var workDir = resolvedWorkDir;
                var projName2 = projName;

                // Every usage report is recorded as a Delegation under the item's title, which may
                // be null.
                session.OnTokenUsage += r =>
                    tokenStats?.Record(chatId, title, workDir, projName2,
                        r.Model, r, TokenUsageRecordType.Delegation);

                var item = new SubChatItemViewModel(title, SubChatItemType.Execution)
                {
                    ProjectName = projName,
                    ActiveSession = session,
                    Role = role,
                    ParentChatId = owner,
                    Provider = provider,
                    Model = model,
                    TrustProfile = trustProfile
                };

                // Capture values the session-lifecycle handlers need AFTER the VM references are
                // nulled. (They capture `session` itself, so none of that is left to capture.)
                var authExpiredCallback = tabVm.OnAuthenticationExpired;

                // The terminal handlers below share one guard. The first to run nulls
                // item.ActiveSession, so later callbacks return without a second persist, parent
                // notice or dispose. Each one is queued onto the dispatcher with BeginInvoke.
                session.OnCompleted += () => Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    if (session.HasEscalated) return; // escalation teardown owns this lifecycle now
                    if (item.ActiveSession == null) return; // lifecycle already finished — an idle sweep can fire OnStopped right after OnCompleted
                    // A status already moved off Running is kept.
                    if (item.Status == SubChatItemStatus.Running) item.Complete("Delegation completed");
                    item.ClearEscalation();          // a completed turn never re-raises the notice
                    RetireEscalationNotice(tabHost, item, resolvedWorkDir);    // truthful about a room whose card nobody can answer
                    // Persist and NotifyParent run before the session is disposed, since both read
                    // session.Messages.
                    SubChatTranscriptBuilder.Persist(_subChatHistory, item, session.Messages, resolvedWorkDir);
                    // Runs after ClearEscalation, so ShouldSuppressDelegatedCompletion no longer
                    // holds back the completion card.
                    NotifyParent(tabHost, item, session.Messages, resolvedWorkDir);
                    // Keeps the transcript reachable after the session is disposed. A list set
                    // earlier is not replaced.
                    item.ReviewMessages ??= session.Messages;
                    item.ActiveSession = null;
                    session.Dispose();
                    tabHost.UpdateGlobalSubChatHeader();
                    ScheduleGlobalItemDismiss(tabHost, item);
                });

                // Unlike completion, an error leaves any open escalation in place.
                // RetireEscalationNotice re-raises it as unanswerable, and NotifyParent then posts
                // no completion. No auto-dismiss is scheduled, so the failed item stays in the
                // panel.
                session.OnError += error => Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    if (item.ActiveSession == null) return;
                    item.Fail("Delegation error: " + error);
                    RetireEscalationNotice(tabHost, item, resolvedWorkDir);    // truthful about a room whose card nobody can answer
                    SubChatTranscriptBuilder.Persist(_subChatHistory, item, session.Messages, resolvedWorkDir);
                    NotifyParent(tabHost, item, session.Messages, resolvedWorkDir);
                    item.ReviewMessages ??= session.Messages;
                    item.ActiveSession = null;
                    session.Dispose();
                    tabHost.UpdateGlobalSubChatHeader();
                });

                // An authentication failure posts no completion to the parent and schedules no
                // dismiss. The tab's expiry callback, captured at delegation time, runs last,
                // after the teardown.
                session.OnAuthenticationError += () => Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    if (item.ActiveSession == null) return;
                    item.Fail("Authentication expired");
                    RetireEscalationNotice(tabHost, item, resolvedWorkDir);    // truthful about a room whose card nobody can answer
                    SubChatTranscriptBuilder.Persist(_subChatHistory, item, session.Messages, resolvedWorkDir);
                    item.ReviewMessages ??= session.Messages;
                    item.ActiveSession = null;
                    session.Dispose();
                    tabHost.UpdateGlobalSubChatHeader();
                    authExpiredCallback?.Invoke();
                });

                session.OnEscalation += message => Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    // An escalation that arrives after teardown is only recorded and raised as
                    // unanswerable. NeedsEscalation and EscalationNotifier stay unset.
                    if (item.ActiveSession == null)
                    {
                        // The session already stopped, so the notice is raised as one nobody can answer.
                        // Raise also covers the null-notifier case (logs instead of silently dropping).
                        item.EscalationMessage = message;
                        SubChatEscalationNotice.Raise(tabHost.SubChatNotifier, false, item.ParentChatKey, item.Id,
                            message, resolvedWorkDir, "delegate-late");
                        return;
                    }

                    item.NeedsEscalation = true;
                    item.EscalationMessage = message;
                    // Uses the notification service of the chat that issued the delegation.
                    notification.NotifyIfInactive();

                    // A non-null EscalationNotifier is what makes RetireEscalationNotice act at
                    // teardown. Without it the queued "needs help" notice would not be dropped.
                    item.EscalationNotifier = tabHost.SubChatNotifier;
                    var notifier = tabHost.SubChatNotifier;
                    SubChatEscalationNotice.Raise(notifier, true, item.ParentChatKey, item.Id, message,
                        resolvedWorkDir, "delegate");
                });

                session.OnStopped += () =>
                {
                    // Read when the stop is raised, not when the queued callback later runs.
                    var endMessage = session.StoppedByEscalationTimeout ? "Escalation timed out" : "Session ended";
                    Application.Current?.Dispatcher?.BeginInvoke(() =>
                    {
                        if (item.ActiveSession == null) return;
                        if (item.Status == SubChatItemStatus.Running) item.Complete(endMessage);
                        // An escalation timeout keeps the open question so it is re-raised as unanswerable;
                        // any other stop clears the escalation first.
                        if (!session.StoppedByEscalationTimeout) item.ClearEscalation();
                        // After an escalation timeout the question is still open, so it is
                        // re-raised as unanswerable and no completion card is posted.
                        RetireEscalationNotice(tabHost, item, resolvedWorkDir);
                        SubChatTranscriptBuilder.Persist(_subChatHistory, item, session.Messages, resolvedWorkDir);
                        NotifyParent(tabHost, item, session.Messages, resolvedWorkDir);
                        item.ReviewMessages ??= session.Messages;
                        item.ActiveSession = null;
                        session.Dispose();
                        tabHost.UpdateGlobalSubChatHeader();
                        ScheduleGlobalItemDismiss(tabHost, item);
                    });
                };

                // Bound route: a delegate owned by the chat whose tab is open belongs in that chat's own panel.
                var ownerSession = ResolveOpenSession(tabHost, owner, exactOnly: true);
                // The item is added only after every session handler above is attached.
                DelegatedSubChatRouter.Route(
                    ownerSession != null,
                    () => ownerSession.AddDelegatedSubChatItem(item),
                    () => tabHost.AddGlobalSubChatItem(item));

                return item.Id;
            });
        }

        /// <summary>
        /// Finds an open chat session by id. Parent/delegation callers use the DISK id a panel item
        /// resolves to, while a brand-new chat's own context provider exposes the live SDK session id —
        /// so a lookup by <c>CurrentChatId</c> alone misses an active post-detach chat. Callers
        /// that must NOT wander into a same-session branch clone ask for <paramref name="exactOnly"/>.
        /// </summary>
        private static ChatSessionViewModel? ResolveOpenSession(TabHostViewModel tabHost, string chatId, bool exactOnly = false)
        {
            // The first match in tab order wins. Returns null when no open session carries the id.
            foreach (var tab in tabHost.Tabs)
                foreach (var s in tab.ChatSessions)
                    if (s.CurrentChatId == chatId || (!exactOnly && s.LastKnownChatId == chatId))
                        return s;
            return null;
        }

        /// <summary>
        /// Takes an escalation notice out of the way once the sub-chat is terminal: drops whatever was
        /// queued for it and, if the escalation is still open, raises it again as one nobody can answer.
        /// </summary>
        private static void RetireEscalationNotice(TabHostViewModel tabHost, SubChatItemViewModel item, string projectPath)
        {
            // Null means no notice was raised for this item while it was live, so there is nothing
            // to drop or re-raise. Queued notices are dropped before the re-raise so the new
            // unanswerable one survives.
            if (item.EscalationNotifier == null) return;
            SubChatEscalationNotice.DropQueued(
                tabHost.SubChatNotifier, item.Id, "delegate");
            if (item.NeedsEscalation)
                SubChatEscalationNotice.Raise(
                    tabHost.SubChatNotifier, false, item.ParentChatKey, item.Id, item.EscalationMessage,
                    projectPath, "delegate-teardown");
        }

        /// <summary>
        /// Completion is held back exactly while an escalation is still open.
        /// </summary>
        internal static bool ShouldSuppressDelegatedCompletion(SubChatItemViewModel item)
            => item.NeedsEscalation;

        private static void NotifyParent(TabHostViewModel tabHost, SubChatItemViewModel item,
            System.Collections.Generic.IReadOnlyList<MessageViewModel> messages, string projectPath)
        {
            var notifier = tabHost.SubChatNotifier;
            // Without a notifier the parent is not told, and the caller's teardown still proceeds.
            if (notifier == null) return;
            if (ShouldSuppressDelegatedCompletion(item))
            {
                // The sub-chat is still escalated: a completion card beside the open "needs help"
                // card would contradict it, so no completion is posted.
                return;
            }
            // Failures are logged, not thrown, so the caller still clears the session, disposes it
            // and updates the header.
            try
            {
                var status = SubChatTranscriptBuilder.MapStatus(item);
                var summary = SubChatTranscriptBuilder.ExtractTail(item, messages, 200);
                // A blank owner key is sent as null.
                var ownerChatId = string.IsNullOrWhiteSpace(item.ParentChatKey) ? null : item.ParentChatKey;
                notifier.NotifyDelegatedCompletion(ownerChatId, item.Title, status, summary, projectPath);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("SUBCHAT_DELEGATE", "Failed to notify parent " + item.ParentChatKey + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Holds the ids of items with a pending dismiss timer, one timer per item until its tick
        /// runs.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _globalDismissScheduled = new();
        private readonly SubChatStripDeselectDismisser _stripDeselectDismisser = new();

        private void ScheduleGlobalItemDismiss(TabHostViewModel tabHost, SubChatItemViewModel item)
        {
            if (!_globalDismissScheduled.Add(item.Id)) return;
            // Created on the dispatcher thread, so Tick runs there too. It fires once, three
            // seconds after the terminal handler.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                var panel = tabHost.SubChatPanel;
                // Only a completed item with no window open anywhere is dismissed. If it is still
                // selected in the strip, dismissal waits for deselection and re-checks these
                // conditions then. If any condition fails now, the item stays and nothing
                // re-schedules it.
                if (!item.IsWindowOpen && !tabHost.HasGlobalSubChatWindow(item) && item.IsCompleted)
                {
                    if (panel != null && panel.SelectedItem == item)
                    {
                        _stripDeselectDismisser.Arm(panel, item,
                            () => item.IsCompleted && !item.IsWindowOpen && !tabHost.HasGlobalSubChatWindow(item) &&
                                  tabHost.SubChatPanel?.SelectedItem != item,
                            () => tabHost.AutoDismissGlobalSubChatItem(item));
                    }
                    else
                    {
                        tabHost.AutoDismissGlobalSubChatItem(item);
                    }
                }
                // Cleared on every tick, so a later call for the same item can schedule again.
                _globalDismissScheduled.Remove(item.Id);
            };
            timer.Start();
        }
    }
}

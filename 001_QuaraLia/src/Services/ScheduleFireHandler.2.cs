/*
 * Dispatches a fired schedule entry along one of three delivery paths: a delegated sub-chat shown
 * in the global sub-chat list, a bound or freshly opened chat tab, or an existing chat looked up
 * by id. Each path finds its session through the injected lookup delegates, subscribes to that
 * session's completion, error and authentication events, and registers a cancel action with the
 * schedule service. Terminal events post back through the UI dispatcher to unregister the cancel
 * action, detach the handlers and report the outcome with the caller's expectedGeneration. In
 * FireWhenIdle mode most failures become a recorded skip that completes with removeEntry true
 * instead of a throw or FailFire. Finished sub-chat items are dismissed after a delay,
 * de-duplicated through a locked set of item ids.
 */
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace QuaraLia.Services
{
    /// <summary>
    /// Router between <see cref="ScheduleService"/> and the UI layer. Knows which
    /// tab / session each <see cref="ScheduleTarget"/> maps to, resolves the target
    /// session at fire time, and forwards terminal events back to the service.
    /// </summary>
    public class ScheduleFireHandler : IScheduleFireHandler
    {
        /// <summary>
        /// Receives every outcome report (CompleteFire, FailFire, RecordSkip, escalation) and holds
        /// the per-entry cancel actions that the fire paths register and unregister.
        /// </summary>
        private readonly ScheduleService _svc;
        /// <summary>
        /// Event callbacks from sessions are routed through Post, and ResolveSessionContextAsync
        /// through InvokeAsync, so view-model access runs via the dispatcher rather than on
        /// whichever thread raised the event.
        /// </summary>
        private readonly IUiDispatcher _ui;
        /// <summary>
        /// Used only by ScheduleItemDismiss to create its 3-second timers.
        /// </summary>
        private readonly IPeriodicTimerFactory _timerFactory;
        /// <summary>
        /// Maps a chat id to its loaded session, returning null when no tab holds that chat;
        /// callers branch on that null.
        /// </summary>
        private readonly Func<string, ChatSessionViewModel?> _sessionLookup;
        /// <summary>
        /// May yield null; ResolveOriginatingTab then throws instead of returning a partial result.
        /// </summary>
        private readonly Func<TabHostViewModel?> _tabHostProvider;

        /// <summary>
        /// Guards _dismissScheduled, which is mutated both when scheduling a dismissal and from the
        /// timer's Tick handler.
        /// </summary>
        private readonly object _dismissLock = new();
        /// <summary>
        /// Ids of sub-chat items whose dismiss timer is pending, so several terminal events for one
        /// item start only one timer.
        /// </summary>
        private readonly HashSet<string> _dismissScheduled = [];

        public ScheduleFireHandler(
            ScheduleService svc,
            IUiDispatcher ui,
            IPeriodicTimerFactory timerFactory,
            Func<string, ChatSessionViewModel?> sessionLookup,
            Func<TabHostViewModel?> tabHostProvider)
        {
            _svc = svc;
            _ui = ui;
            _timerFactory = timerFactory;
            _sessionLookup = sessionLookup;
            _tabHostProvider = tabHostProvider;
        }

        /// <summary>
        /// Resolves the working directory and CLI exe path from the session that created the schedule.
        /// Used by <see cref="ScheduleService"/> at Add-time for AI-intent schedules.
        /// </summary>
        public Task<(string? workingDirectory, string? cliExePath)> ResolveSessionContextAsync(string createdByChatId)
        {
            // Lookup and property reads both run inside InvokeAsync; an unknown chat id gives
            // (null, null), and a session without a CLI service gives a null exe path.
            return _ui.InvokeAsync(() =>
            {
                var session = _sessionLookup(createdByChatId);
                return (session?.WorkingDirectory, session?.CliService?.ClaudeExePath);
            });
        }

        /// <summary>
        /// Scans tabs in order and returns the first session whose CurrentChatId equals chatId,
        /// together with its tab. When no tab has it, the active tab is returned with a null
        /// session, so callers must supply their own fallback; it throws when the tab host or
        /// active tab is missing.
        /// </summary>
        private (TabHostViewModel tabHost, MainViewModel tab, ChatSessionViewModel? chatSession) ResolveOriginatingTab(string chatId)
        {
            var tabHost = _tabHostProvider() ?? throw new InvalidOperationException("TabHost not available");
            foreach (var tab in tabHost.Tabs)
            {
                var session = tab.ChatSessions.FirstOrDefault(s => s.CurrentChatId == chatId);
                if (session != null)
                    return (tabHost, tab, session);
            }
            // Fallback: use the active tab if the originating chat no longer exists.
            return (tabHost, tabHost.ActiveTab ?? throw new InvalidOperationException("No active tab"), null);
        }

        /// <summary>
        /// Completes synchronously: it wires the delegation session and returns a completed task,
        /// and the real outcome arrives later through the session events. Each of the three setup
        /// failures either records a skip and removes the entry (FireWhenIdle) or throws
        /// InvalidOperationException.
        /// </summary>
        public Task FireSubChatAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null)
        {
            var (tabHost, tab, chatSession) = ResolveOriginatingTab(entry.CreatedByChatId);
            // When the originating chat is gone, the resolved tab's active chat stands in for it.
            chatSession ??= tab.ActiveChatSession;
            if (chatSession == null)
            {
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, "No active chat session");
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                    return Task.CompletedTask;
                }
                throw new InvalidOperationException("No active chat session");
            }

            var subChatService = tab.SharedChatServices?.SubChat;
            if (subChatService == null)
            {
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, "Sub-chat service not available");
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                    return Task.CompletedTask;
                }
                throw new InvalidOperationException("Sub-chat service not available");
            }

            // Values stored on the entry take precedence; for example, a null
            // entry.WorkingDirectory falls back to the chosen chat's directory before Configure is
            // called.
            var workingDir = entry.WorkingDirectory ?? chatSession.WorkingDirectory;
            var exePath = entry.ClaudeExePath ?? chatSession.CliService.ClaudeExePath;
            subChatService.Configure(exePath, workingDir);

            // A non-null promptOverride replaces entry.Prompt for this fire only.
            var session = subChatService.StartDelegation(promptOverride ?? entry.Prompt, entry.AllowWriteTools);
            // No handlers are attached yet, so the failed session is just disposed before the
            // outcome is reported.
            if (!session.IsActive)
            {
                session.Dispose();
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, "Delegation session failed to start");
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                    return Task.CompletedTask;
                }
                throw new InvalidOperationException("Delegation session failed to start");
            }

            // Attribute tokens to the originating chat so the stats drilldown groups
            // the run with the rest of the schedule's chat usage rather than the
            // (possibly unrelated) currently-active tab.
            var tokenStats = chatSession.Services.TokenStats;
            // Captured now so later changes to the chat session's id or folder do not redirect the
            // token records; nulls become empty strings.
            var chatId = chatSession.CurrentChatId ?? "";
            var workDir = chatSession.WorkingDirectory ?? "";
            var projName = chatSession.ProjectName;
            session.OnTokenUsage += r =>
                tokenStats?.Record(chatId, "Schedule", workDir, projName, r.Model, r, TokenUsageRecordType.Schedule);

            // The title carries the entry id so the global list shows which schedule produced the
            // run.
            var item = new SubChatItemViewModel("Schedule: " + entry.Id, SubChatItemType.ScheduleTask)
            {
                ProjectName = chatSession.ProjectName,
                ActiveSession = session,
            };

            // Shared teardown: keep the session's messages for review, then release
            // and dispose the live session.
            void Teardown()
            {
                // Teardown may run more than once without harm: the first run clears
                // ActiveSession, so later runs find null and dispose nothing, and ??= keeps any
                // messages captured earlier.
                var liveSession = item.ActiveSession;   // before clearing the reference
                if (liveSession != null)
                {
                    item.ReviewMessages ??= liveSession.Messages;
                }
                item.ActiveSession = null;
                liveSession?.Dispose();
            }

            // Escalated runs record the escalation and remove the entry (removeEntry true);
            // ordinary completions keep it (removeEntry false) so it can fire again.
            session.OnCompleted += () => _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                if (session.HasEscalated)
                {
                    item.Complete("Escalated to user");
                    Teardown();
                    tabHost.UpdateGlobalSubChatHeader();
                    ScheduleItemDismiss(tabHost, item);
                    _svc.RecordEscalationComplete(entry);
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                    return;
                }

                // Only a still-Waiting item is marked complete, leaving a status already set
                // elsewhere unchanged.
                if (item.Status == SubChatItemStatus.Waiting)
                    item.Complete("Schedule completed");

                // When ReconcileRehomed succeeds the live session is kept and handed to the owner
                // chat, so Teardown runs only when that fails.
                if (!tabHost.ReconcileRehomed(item, SubChatItemSource.Schedule, entry.CreatedByChatId))
                    Teardown();             // rehome impossible (no owner chat) → close

                tabHost.UpdateGlobalSubChatHeader();
                ScheduleItemDismiss(tabHost, item);
                _svc.CompleteFire(entry, expectedGeneration, removeEntry: false);
            });

            // Error text becomes the skip reason in FireWhenIdle mode, or the FailFire message
            // otherwise.
            session.OnError += error => _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                item.Fail("Schedule error: " + error);
                Teardown();
                tabHost.UpdateGlobalSubChatHeader();
                ScheduleItemDismiss(tabHost, item);
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, error);
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                }
                else
                {
                    _svc.FailFire(entry, error, expectedGeneration);
                }
            });

            // Same outcome mapping as OnError, with a fixed "Authentication expired" message.
            session.OnAuthenticationError += () => _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                item.Fail("Authentication expired");
                Teardown();
                tabHost.UpdateGlobalSubChatHeader();
                ScheduleItemDismiss(tabHost, item);
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, "Authentication expired");
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                }
                else
                {
                    _svc.FailFire(entry, "Authentication expired", expectedGeneration);
                }
            });

            // Escalation is not terminal: the cancel action stays registered and no fire
            // completion is reported; only the running start is reset and the user notified.
            session.OnEscalation += message => _ui.Post(() =>
            {
                item.NeedsEscalation = true;
                item.EscalationMessage = message;
                _svc.ResetRunningStart(entry);

                chatSession.Services.Notification?.NotifyIfInactive();
            });

            // A stop, including one caused by the registered cancel action, tears down
            // unconditionally and keeps the entry (removeEntry false).
            session.OnStopped += () => _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                if (item.Status == SubChatItemStatus.Waiting)
                    item.Complete("Session ended");
                Teardown();
                tabHost.UpdateGlobalSubChatHeader();
                ScheduleItemDismiss(tabHost, item);
                _svc.CompleteFire(entry, expectedGeneration, removeEntry: false);
            });

            // The cancel action stops the delegation session; the four terminal handlers above
            // unregister it.
            _svc.RegisterCancelAction(entry.Id, () => session.Stop());

            // The item becomes visible only after all event wiring and the cancel registration are
            // in place.
            tabHost.AddGlobalSubChatItem(item);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Two routes: reuse the chat in BoundChatId when it is loaded and idle, or open a new chat
        /// tab in the originating tab and bind the entry to it once the run ends. Unlike
        /// FireSubChatAsync, this awaits the message send, so send-time exceptions reach the
        /// caller.
        /// </summary>
        public async Task FireNewChatAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null)
        {
            // Only the tab and an optional chat are needed here; chatSession may be null and is
            // used only for the new tab's working directory.
            var (_, tab, chatSession) = ResolveOriginatingTab(entry.CreatedByChatId);

            // When BoundChatId is set, try to reuse that chat. If the session
            // is still loaded and idle, send there; otherwise fall through to
            // opening a fresh tab and rebind.
            if (!string.IsNullOrEmpty(entry.BoundChatId))
            {
                var existing = _sessionLookup(entry.BoundChatId);
                if (existing != null)
                {
                    // A busy bound chat is never interrupted: the fire is skipped or rejected.
                    if (existing.IsProcessing)
                    {
                        if (entry.Mode == ScheduleMode.FireWhenIdle)
                        {
                            _svc.RecordSkip(entry, "Bound session is busy");
                            _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                            return;
                        }
                        throw new InvalidOperationException("Bound session is busy processing another message");
                    }

                    // Handlers are named local functions so UnsubscribeReuse can remove these
                    // exact delegate instances; the bound id is already correct, so none of them
                    // rebind.
                    existing.CliService.OnCompleted += OnReuseComplete;
                    existing.CliService.OnError += OnReuseError;
                    existing.CliService.OnAuthenticationError += OnReuseAuth;

                    void UnsubscribeReuse()
                    {
                        existing.CliService.OnCompleted -= OnReuseComplete;
                        existing.CliService.OnError -= OnReuseError;
                        existing.CliService.OnAuthenticationError -= OnReuseAuth;
                    }

                    void OnReuseComplete(ResultData r) => _ui.Post(() =>
                    {
                        _svc.UnregisterCancelAction(entry.Id);
                        UnsubscribeReuse();
                        _svc.CompleteFire(entry, expectedGeneration, removeEntry: false);
                    });

                    void OnReuseError(string error) => _ui.Post(() =>
                    {
                        _svc.UnregisterCancelAction(entry.Id);
                        UnsubscribeReuse();
                        if (entry.Mode == ScheduleMode.FireWhenIdle)
                        {
                            _svc.RecordSkip(entry, error);
                            _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                        }
                        else
                        {
                            _svc.FailFire(entry, error, expectedGeneration);
                        }
                    });

                    void OnReuseAuth() => _ui.Post(() =>
                    {
                        _svc.UnregisterCancelAction(entry.Id);
                        UnsubscribeReuse();
                        if (entry.Mode == ScheduleMode.FireWhenIdle)
                        {
                            _svc.RecordSkip(entry, "Authentication expired");
                            _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                        }
                        else
                        {
                            _svc.FailFire(entry, "Authentication expired", expectedGeneration);
                        }
                    });

                    // Cancelling calls CliService.Cancel on the reused chat; the terminal handlers
                    // then unregister the action.
                    _svc.RegisterCancelAction(entry.Id, () => existing.CliService.Cancel());

                    // On a send failure the cancel action and handlers are removed before
                    // rethrowing, so no handler later reports a second outcome for this entry.
                    try
                    {
                        await existing.SendRemoteMessageAsync(promptOverride ?? entry.Prompt);
                    }
                    catch
                    {
                        _svc.UnregisterCancelAction(entry.Id);
                        UnsubscribeReuse();
                        throw;
                    }
                    return;
                }
                // Bound chat no longer loaded in any tab — fall through to create
                // a fresh tab; its completion handlers rebind the entry.
            }

            // Directory precedence is entry, then originating chat, then the tab's
            // ProjectFolderName; for example, a null entry directory and a missing originating
            // chat give ProjectFolderName.
            var workDirForNew = entry.WorkingDirectory ?? chatSession?.WorkingDirectory ?? tab.ProjectFolderName;
            // A null chatId asks RestoreChatTab for a fresh chat rather than reopening an existing
            // one.
            var tab2 = tab.RestoreChatTab(workDirForNew, chatId: null);
            var newSession = tab2?.LinkedChatSession;
            if (newSession == null)
            {
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, "Failed to create new chat tab");
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                    return;
                }
                throw new InvalidOperationException("Failed to create new chat tab");
            }

            newSession.CliService.OnCompleted += OnComplete;
            newSession.CliService.OnError += OnError;
            newSession.CliService.OnAuthenticationError += OnAuth;

            void Unsubscribe()
            {
                newSession.CliService.OnCompleted -= OnComplete;
                newSession.CliService.OnError -= OnError;
                newSession.CliService.OnAuthenticationError -= OnAuth;
            }

            // Binding the new chat's id lets the next fire take the reuse branch above; the id is
            // read at completion because a fresh chat may not have one earlier.
            void OnComplete(ResultData r) => _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                Unsubscribe();
                var id = newSession.CurrentChatId;
                if (id != null) _svc.SetBoundChatId(entry, id);
                _svc.CompleteFire(entry, expectedGeneration, removeEntry: false);
            });

            // Even a failed run binds the chat when it has an id, so a retry reuses the same
            // conversation.
            void OnError(string error) => _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                Unsubscribe();
                var id = newSession.CurrentChatId;
                if (id != null) _svc.SetBoundChatId(entry, id);
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, error);
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                }
                else
                {
                    _svc.FailFire(entry, error, expectedGeneration);
                }
            });

            void OnAuth() => _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                Unsubscribe();
                var id = newSession.CurrentChatId;
                if (id != null) _svc.SetBoundChatId(entry, id);
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, "Authentication expired");
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                }
                else
                {
                    _svc.FailFire(entry, "Authentication expired", expectedGeneration);
                }
            });

            // Cancel: callable at any time while the fire is running.
            _svc.RegisterCancelAction(entry.Id, () => newSession.CliService.Cancel());

            try
            {
                await newSession.SendRemoteMessageAsync(promptOverride ?? entry.Prompt);
            }
            catch
            {
                // Send-time failure: drop the cancel action and the handlers,
                // keep the chat binding, and rethrow.
                _svc.UnregisterCancelAction(entry.Id);
                Unsubscribe();
                var id = newSession.CurrentChatId;
                if (id != null) _svc.SetBoundChatId(entry, id);
                throw;
            }
        }

        /// <summary>
        /// Targets one existing chat by TargetChatId and never opens a new one. A missing target is
        /// a skip in FireWhenIdle mode but FailFire otherwise, while a busy target throws outside
        /// FireWhenIdle.
        /// </summary>
        public async Task FireChatIdAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null)
        {
            // An empty TargetChatId throws in every mode, before any skip handling.
            if (string.IsNullOrEmpty(entry.TargetChatId))
                throw new InvalidOperationException("TargetChatId is required for ChatId target");

            var session = _sessionLookup(entry.TargetChatId);
            if (session == null)
            {
                // In FireWhenIdle mode, a missing target is a skip-this-time
                // condition: the chat may have been closed temporarily or
                // never opened yet.
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, "Target session not found");
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                    return;
                }
                _svc.FailFire(entry, "Target session not found", expectedGeneration);
                return;
            }

            if (session.IsProcessing)
            {
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, "Target session is busy");
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                    return;
                }
                throw new InvalidOperationException("Target session is busy processing another message");
            }

            // Handlers are attached before the send so a quick completion is not missed, and each
            // one detaches all three through Unsubscribe.
            session.CliService.OnCompleted += OnComplete;
            session.CliService.OnError += OnError;
            session.CliService.OnAuthenticationError += OnAuth;

            void Unsubscribe()
            {
                session.CliService.OnCompleted -= OnComplete;
                session.CliService.OnError -= OnError;
                session.CliService.OnAuthenticationError -= OnAuth;
            }

            void OnComplete(ResultData r) => _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                Unsubscribe();
                _svc.CompleteFire(entry, expectedGeneration, removeEntry: false);
            });

            void OnError(string error) => _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                Unsubscribe();
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, error);
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                }
                else
                {
                    _svc.FailFire(entry, error, expectedGeneration);
                }
            });

            void OnAuth() => _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                Unsubscribe();
                if (entry.Mode == ScheduleMode.FireWhenIdle)
                {
                    _svc.RecordSkip(entry, "Authentication expired");
                    _svc.CompleteFire(entry, expectedGeneration, removeEntry: true);
                }
                else
                {
                    _svc.FailFire(entry, "Authentication expired", expectedGeneration);
                }
            });

            // Cancel: callable at any time while the fire is running.
            _svc.RegisterCancelAction(entry.Id, () => session.CliService.Cancel());

            // Send failures detach everything and rethrow; no skip or FailFire is recorded here.
            try
            {
                await session.SendRemoteMessageAsync(promptOverride ?? entry.Prompt);
            }
            catch
            {
                _svc.UnregisterCancelAction(entry.Id);
                Unsubscribe();
                throw;
            }
        }

        /// <summary>
        /// Schedules a one-shot removal of a finished item from the global sub-chat list after 3
        /// seconds, at most one pending per item id.
        /// </summary>
        private void ScheduleItemDismiss(TabHostViewModel tabHost, SubChatItemViewModel item)
        {
            lock (_dismissLock)
            {
                // Add returns false when a timer for this id is already pending, so the call
                // becomes a no-op.
                if (!_dismissScheduled.Add(item.Id))
                    return;
            }

            var timer = _timerFactory.Create(TimeSpan.FromSeconds(3));
            timer.Tick += () =>
            {
                // Stopping first makes the timer fire only once.
                timer.Stop();
                // The item is removed only if no window shows it and it ended completed or failed;
                // a rehomed item still waiting for input stays listed.
                if (!item.IsWindowOpen && !tabHost.HasGlobalSubChatWindow(item)
                    && (item.IsCompleted || item.IsFailed))
                {
                    tabHost.RemoveGlobalSubChatItem(item);
                }
                // The id is released whether or not the item was removed, so a later terminal
                // event can schedule another dismissal.
                lock (_dismissLock) { _dismissScheduled.Remove(item.Id); }
            };
            timer.Start();
        }
    }
}

/*
 * Runs a fired schedule entry against one of three targets: a delegated sub-chat inside the
 * originating tab, a reused bound chat or a freshly restored chat tab, or an explicit chat id.
 * Every path that starts a run hooks the session's completion, error and authentication events,
 * registers a cancel action with the schedule service under the entry id, and then starts the
 * work. The event handlers post back through the UI dispatcher, unregister the cancel action and
 * report CompleteFire or FailFire with the caller's expected generation. In IfIdle mode a failure
 * becomes a recorded skip plus a repeated completion, while other modes throw or fail the fire.
 * Finished sub-chat items are auto-dismissed after a short timer.
 */
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.ViewModels;
using QuaraLia.Models;

namespace QuaraLia.Services;

/// <summary>
/// Implements IScheduleFireHandler — resolves the originating tab/session and
/// dispatches sub-chat, new-chat, or chat-id fires on the UI thread.
/// </summary>
public class ScheduleFireHandler : IScheduleFireHandler
{
    /// <summary>
    /// Receives every outcome report (skips, completions, failures, requeues) and holds the
    /// per-entry cancel actions, so each started run must unregister its action once an outcome
    /// arrives.
    /// </summary>
    private readonly ScheduleService _svc;
    private readonly IUiDispatcher _ui;
    private readonly IPeriodicTimerFactory _timerFactory;
    /// <summary>
    /// Maps a chat id to an open session, or null when none is open; used for the session context,
    /// bound chats and explicit targets.
    /// </summary>
    private readonly Func<string, ChatSessionViewModel?> _sessionLookup;
    private readonly Func<TabHostViewModel?> _tabHostProvider;
    /// <summary>
    /// Optional; when absent, ResolveOriginatingTab skips its general-chat fallback step.
    /// </summary>
    private readonly SystemMessageTargetResolver? _targetResolver;
    /// <summary>
    /// Guards _dismissScheduled, the set of item ids with a pending dismiss timer, so one item
    /// never gets two timers at once.
    /// </summary>
    private readonly object _dismissLock = new();
    private readonly HashSet<string> _dismissScheduled = new();
    /// <summary>
    /// Only used when a finished item is still selected in the sub-chat strip at timer tick.
    /// </summary>
    private readonly SubChatStripDeselectDismisser _stripDeselectDismisser = new();

    /// <summary>
    /// The tab host is read through the provider on every fire, so the host current at fire time is
    /// used rather than one captured at construction.
    /// </summary>
    public ScheduleFireHandler(
        ScheduleService svc,
        IUiDispatcher ui,
        IPeriodicTimerFactory timerFactory,
        Func<string, ChatSessionViewModel?> sessionLookup,
        Func<TabHostViewModel?> tabHostProvider,
        SystemMessageTargetResolver? targetResolver = null)
    {
        _svc = svc;
        _ui = ui;
        _timerFactory = timerFactory;
        _sessionLookup = sessionLookup;
        _tabHostProvider = tabHostProvider;
        _targetResolver = targetResolver;
    }

    /// <summary>What to do when an explicit ChatId target is mid-turn.</summary>
    internal enum BusyTargetAction { SkipRecurring, RequeueForRetry, Fail }

    /// <summary>
    /// Pure busy policy for a target session that is mid-turn. A recurring
    /// IfIdle schedule skips that cycle; a schedule with a configured quiet
    /// chat is requeued for retry; everything else fails the fire.
    /// </summary>
    internal static BusyTargetAction ClassifyBusyTarget(ScheduleMode mode, bool hasQuietChatGate) =>
        mode == ScheduleMode.IfIdle
            ? BusyTargetAction.SkipRecurring
            : hasQuietChatGate
                ? BusyTargetAction.RequeueForRetry
                : BusyTargetAction.Fail;

    /// <summary>
    /// Runs the lookup on the UI thread. If no session matches, both chat id and working
    /// directory come back null.
    /// </summary>
    public Task<(string? ParentChatId, string? Cwd)> ResolveSessionContextAsync(string? createdByChatId)
    {
        // The null-forgiving operator only silences the compiler; a null id reaches the lookup
        // unchanged, and a null result yields (null, null).
        return _ui.InvokeAsync(() =>
        {
            var session = _sessionLookup(createdByChatId!);
            return (session?.CurrentChatId, session?.WorkingDirectory);
        });
    }

    /// <summary>Resolves the tab/session that was active when the schedule was created.</summary>
    private (TabHostViewModel tabHost, MainViewModel tab, ChatSessionViewModel? chatSession) ResolveOriginatingTab(
        string? chatId, string? boundProjectPath = null)
    {
        // Lookup order: exact chat id in any tab, then the resolver's general chat for the
        // project, then a tab bound to the project path, then the active tab; only the first two
        // return a session.
        var tabHost = _tabHostProvider()
            ?? throw new InvalidOperationException("TabHost not available");

        // Exact chat id wins.
        foreach (var tab in tabHost.Tabs)
        {
            // Tabs are scanned in order and the first tab holding the id wins; with == on strings,
            // a null chatId matches a session whose CurrentChatId is also null.
            var session = tab.ChatSessions.FirstOrDefault(s => s.CurrentChatId == chatId);
            if (session != null)
                return (tabHost, tab, session);
        }

        // Fall back to the general chat the resolver picks for the bound project.
        var resolution = _targetResolver?.Resolve(null, boundProjectPath);
        if (resolution.HasValue)
        {
            var generalChatId = resolution.Value.ChatId;
            if (!string.IsNullOrEmpty(generalChatId))
            {
                foreach (var tab in tabHost.Tabs)
                {
                    var session = tab.ChatSessions.FirstOrDefault(s => s.CurrentChatId == generalChatId);
                    if (session != null)
                        return (tabHost, tab, session);
                }
            }
        }

        // No matching chat is open: use the tab bound to the project path,
        // without a session of its own.
        if (!string.IsNullOrEmpty(boundProjectPath))
        {
            // Tabs with an empty ProjectPath never match, and the comparison ignores case, so
            // "C:\Proj" matches "c:\proj".
            var bound = tabHost.Tabs.FirstOrDefault(t =>
                !string.IsNullOrEmpty(t.ProjectPath) &&
                string.Equals(t.ProjectPath, boundProjectPath, StringComparison.OrdinalIgnoreCase));
            if (bound != null)
                return (tabHost, bound, null);
        }

        // Last resort: the active tab without a session; with no active tab the fire throws to the
        // caller.
        return (tabHost, tabHost.ActiveTab ?? throw new InvalidOperationException("No active tab"), null);
    }

    public Task FireSubChatAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null)
    {
        // The entry's working directory doubles as the bound project path for the fallback steps.
        var (tabHost, tab, chatSession) = ResolveOriginatingTab(entry.CreatedByChatId, entry.WorkingDirectory);
        // Steps three and four return no session, so the tab's active chat session is used
        // instead.
        chatSession ??= tab.ActiveChatSession;
        if (chatSession == null)
        {
            // IfIdle turns this into a skip plus a repeated completion so the recurring schedule
            // continues; any other mode throws to the caller.
            if (entry.Mode == ScheduleMode.IfIdle)
            {
                _svc.RecordSkip(entry, "No active chat session");
                _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                return Task.CompletedTask;
            }
            throw new InvalidOperationException("No active chat session");
        }

        var subChatService = tab.SharedChatServices?.SubChat;
        if (subChatService == null)
        {
            if (entry.Mode == ScheduleMode.IfIdle)
            {
                _svc.RecordSkip(entry, "Sub-chat service not available");
                _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                return Task.CompletedTask;
            }
            throw new InvalidOperationException("Sub-chat service not available");
        }

        // Values stored on the entry take precedence over those of the resolved session.
        var workingDir = entry.WorkingDirectory ?? chatSession.WorkingDirectory!;
        var claudeExePath = entry.ClaudeExePath ?? chatSession.CliService.ClaudeExePath!;
        subChatService.Configure(claudeExePath, workingDir);

        // Prefers the resolved session's current id; the entry's creator id is only used when the
        // session has none.
        var chatId = chatSession.CurrentChatId ?? entry.CreatedByChatId;

        // A session that did not become active is disposed before the outcome is reported, and no
        // handlers or cancel action are registered for it.
        var session = subChatService.StartDelegation(promptOverride ?? entry.Prompt, entry.AllowWriteTools, chatId);
        if (!session.IsActive)
        {
            session.Dispose();
            if (entry.Mode == ScheduleMode.IfIdle)
            {
                _svc.RecordSkip(entry, "Delegation session failed to start");
                _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                return Task.CompletedTask;
            }
            throw new InvalidOperationException("Delegation session failed to start");
        }

        // Wire Schedule token usage to the shared recorder
        var tokenStats = chatSession.Services.TokenStats;
        // Working directory and project name are captured now, so token records keep the values
        // from fire time even if the session changes later.
        var workDir = chatSession.WorkingDirectory ?? "";
        var projName = chatSession.ProjectName;
        session.OnTokenUsage += r => tokenStats?.Record(chatId, "Schedule", workDir, projName, r.Model, r, TokenUsageRecordType.ScheduleInvocation);

        var item = new SubChatItemViewModel($"Schedule: {entry.Id}", SubChatItemType.Schedule)
        {
            ProjectName = chatSession.ProjectName,
            ActiveSession = session,
            CreatedByChatId = chatId,
            ParentChatId = chatId,
        };
        // Completion, error, authentication and stop handlers all call DisposeSession;
        // Interlocked.Exchange lets only the first call do the work.
        var sessionDisposed = 0;
        void DisposeSession()
        {
            if (Interlocked.Exchange(ref sessionDisposed, 1) != 0)
                return;

            // The session's messages are kept on the item as review messages, unless some were
            // already set, before the session is cleared and disposed.
            var activeSession = item.ActiveSession;
            if (activeSession != null)
                item.ReviewMessages ??= activeSession.Messages;
            item.ActiveSession = null;
            activeSession?.Dispose();

            // A pending escalation drops any queued notice for this item and raises it afresh once
            // the session is gone.
            if (item.NeedsEscalation)
            {
                SubChatEscalationNotice.DropQueued(tabHost.SubChatNotifier, item.Id, "schedule");
                SubChatEscalationNotice.Raise(
                    tabHost.SubChatNotifier,
                    false, item.ParentChatKey, item.Id,
                    item.EscalationMessage, workingDir, "schedule", true);
            }
        }

        // An escalated session finishes the item as escalated and records an escalation completion
        // before the normal repeated completion.
        session.OnCompleted += () => _ui.Post(() =>
        {
            _svc.UnregisterCancelAction(entry.Id);

            if (session.HasEscalated)
            {
                item.Complete("Escalated to user");
                DisposeSession();
                tabHost.UpdateGlobalSubChatHeader();
                ScheduleItemDismiss(tabHost, item);
                _svc.RecordEscalationComplete(entry);
                _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                return;
            }

            // Only a still-running item is marked complete, so a status already set as failed is
            // kept.
            if (item.Status == SubChatItemStatus.Running)
                item.Complete("Schedule completed");

            DisposeSession();
            tabHost.UpdateGlobalSubChatHeader();
            ScheduleItemDismiss(tabHost, item);
            _svc.CompleteFire(entry, expectedGeneration, repeated: true);
        });

        // Errors fail the item and its fire, except in IfIdle mode, where they are recorded as a
        // skip and the schedule repeats.
        session.OnError += error => _ui.Post(() =>
        {
            _svc.UnregisterCancelAction(entry.Id);
            item.Fail($"Schedule error: {error}");
            DisposeSession();
            tabHost.UpdateGlobalSubChatHeader();
            ScheduleItemDismiss(tabHost, item);
            if (entry.Mode == ScheduleMode.IfIdle)
            {
                _svc.RecordSkip(entry, error);
                _svc.CompleteFire(entry, expectedGeneration, repeated: true);
            }
            else
            {
                _svc.FailFire(entry, error, expectedGeneration);
            }
        });

        session.OnAuthenticationError += () => _ui.Post(() =>
        {
            _svc.UnregisterCancelAction(entry.Id);
            item.Fail("Authentication expired");
            DisposeSession();
            tabHost.UpdateGlobalSubChatHeader();
            ScheduleItemDismiss(tabHost, item);
            if (entry.Mode == ScheduleMode.IfIdle)
            {
                _svc.RecordSkip(entry, "Authentication expired");
                _svc.CompleteFire(entry, expectedGeneration, repeated: true);
            }
            else
            {
                _svc.FailFire(entry, "Authentication expired", expectedGeneration);
            }
        });

        // DisposeSession clears ActiveSession, so a null here means the escalation arrived after
        // the run ended; it is shown as a late notice and not marked as needing escalation.
        session.OnEscalation += message => _ui.Post(() =>
        {
            // The escalation can land after the session was disposed — then
            // only an attention notice is shown.
            if (item.ActiveSession == null)
            {
                item.EscalationMessage = message;
                SubChatEscalationNotice.Raise(
                    tabHost.SubChatNotifier,
                    false, item.ParentChatKey, item.Id,
                    message, workingDir, "schedule-late", true);
                // Notify so the user comes back and answers the late prompt.
                chatSession.Services.Notification?.NotifyIfInactive();
                return;
            }
            item.NeedsEscalation = true;
            item.EscalationMessage = message;
            _svc.ResetRunningStart(entry);
            chatSession.Services.Notification?.NotifyIfInactive();
        });

        // This is the only sub-chat handler that completes with repeated: false.
        session.OnStopped += () => _ui.Post(() =>
        {
            _svc.UnregisterCancelAction(entry.Id);
            if (item.Status == SubChatItemStatus.Running)
                item.Complete("Session ended");
            DisposeSession();
            tabHost.UpdateGlobalSubChatHeader();
            ScheduleItemDismiss(tabHost, item);
            _svc.CompleteFire(entry, expectedGeneration, repeated: false);
        });

        // Registered only after all handlers are hooked, so a cancel that stops the session
        // reaches handlers that are already attached.
        _svc.RegisterCancelAction(entry.Id, () => session.Stop());

        // Schedule runs land in the bound chat's own panel when that chat is
        // the current one, otherwise in the global panel.
        DelegatedSubChatRouter.Route(
            chatSession.CurrentChatId == chatId,
            () => chatSession.AddDelegatedSubChatItem(item),
            () => tabHost.AddGlobalSubChatItem(item));

        // Returns at once; the outcome of the run is reported later by the event handlers above.
        return Task.CompletedTask;
    }

    public async Task FireNewChatAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null)
    {
        // Only the tab and its session are needed; the tab host is discarded.
        var (_, tab, originSession) = ResolveOriginatingTab(entry.CreatedByChatId, entry.WorkingDirectory);

        // If the schedule has a BoundChatId, reuse that session directly
        if (!string.IsNullOrEmpty(entry.BoundChatId))
        {
            // When the bound chat is no longer open, the code falls through and creates a new chat
            // tab instead.
            var existing = _sessionLookup(entry.BoundChatId);
            if (existing != null)
            {
                if (existing.IsProcessing)
                {
                    if (entry.Mode == ScheduleMode.IfIdle)
                    {
                        _svc.RecordSkip(entry, "Bound session is busy");
                        _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                        return;
                    }
                    throw new InvalidOperationException("Bound session is busy processing another message");
                }

                void OnBoundCompleted(ResultData _)
                {
                    _ui.Post(() =>
                    {
                        _svc.UnregisterCancelAction(entry.Id);
                        UnhookBoundSession();
                        // A run with a prompt override completes with repeated: false; without an
                        // override the completion is repeated.
                        _svc.CompleteFire(entry, expectedGeneration, repeated: promptOverride is null);
                    });
                }

                void OnBoundError(string error)
                {
                    _ui.Post(() =>
                    {
                        _svc.UnregisterCancelAction(entry.Id);
                        UnhookBoundSession();
                        if (entry.Mode == ScheduleMode.IfIdle)
                        {
                            _svc.RecordSkip(entry, error);
                            _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                        }
                        else
                        {
                            _svc.FailFire(entry, error, expectedGeneration);
                        }
                    });
                }

                void OnBoundAuthError()
                {
                    _ui.Post(() =>
                    {
                        _svc.UnregisterCancelAction(entry.Id);
                        UnhookBoundSession();
                        if (entry.Mode == ScheduleMode.IfIdle)
                        {
                            _svc.RecordSkip(entry, "Authentication expired");
                            _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                        }
                        else
                        {
                            _svc.FailFire(entry, "Authentication expired", expectedGeneration);
                        }
                    });
                }

                // Each outcome handler detaches all three handlers, so later events from this
                // long-lived CLI service do not report on this entry again.
                void UnhookBoundSession()
                {
                    existing.CliService.OnCompleted -= OnBoundCompleted;
                    existing.CliService.OnError -= OnBoundError;
                    existing.CliService.OnAuthenticationError -= OnBoundAuthError;
                }

                existing.CliService.OnCompleted += OnBoundCompleted;
                existing.CliService.OnError += OnBoundError;
                existing.CliService.OnAuthenticationError += OnBoundAuthError;

                // Cancelling the run cancels the bound session's CLI call as a user cancel.
                _svc.RegisterCancelAction(entry.Id,
                    () => existing.CliService.Cancel(isUserCancel: true));

                try
                {
                    // Visible=false keeps the scheduled run quiet on other
                    // connected devices.
                    await existing.SendRemoteMessageAsync(
                        promptOverride ?? entry.Prompt, visible: false);
                }
                catch
                {
                    // A failed send undoes the cancel registration and the hooks before
                    // rethrowing, so no handler reports on a run that never started.
                    _svc.UnregisterCancelAction(entry.Id);
                    UnhookBoundSession();
                    throw;
                }
                return;
            }
        }

        // Working directory fallback: entry, then originating session, then the tab's
        // ProjectFolderName.
        var workDir = entry.WorkingDirectory ?? originSession?.WorkingDirectory ?? tab.ProjectFolderName;

        var subTab = tab.RestoreChatTab(workDir);
        var newSession = subTab?.LinkedChatSession;
        // A null tab from RestoreChatTab and a tab without a linked session are handled the same
        // way.
        if (newSession == null)
        {
            if (entry.Mode == ScheduleMode.IfIdle)
            {
                _svc.RecordSkip(entry, "Failed to create new chat tab");
                _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                return;
            }
            throw new InvalidOperationException("Failed to create new chat tab");
        }

        void OnNewChatCompleted(ResultData _)
        {
            _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                UnhookNewSession();
                // Whenever the new session has a chat id, it is handed to SetBoundChatId; this
                // happens on completion, error, authentication error and a failed send.
                var chatId = newSession.CurrentChatId;
                if (chatId != null) _svc.SetBoundChatId(entry, chatId);
                _svc.CompleteFire(entry, expectedGeneration, repeated: promptOverride is null);
            });
        }

        void OnNewChatError(string error)
        {
            _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                UnhookNewSession();
                var chatId = newSession.CurrentChatId;
                if (chatId != null) _svc.SetBoundChatId(entry, chatId);
                if (entry.Mode == ScheduleMode.IfIdle)
                {
                    _svc.RecordSkip(entry, error);
                    _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                }
                else
                {
                    _svc.FailFire(entry, error, expectedGeneration);
                }
            });
        }

        void OnNewChatAuthError()
        {
            _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                UnhookNewSession();
                var chatId = newSession.CurrentChatId;
                if (chatId != null) _svc.SetBoundChatId(entry, chatId);
                if (entry.Mode == ScheduleMode.IfIdle)
                {
                    _svc.RecordSkip(entry, "Authentication expired");
                    _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                }
                else
                {
                    _svc.FailFire(entry, "Authentication expired", expectedGeneration);
                }
            });
        }

        void UnhookNewSession()
        {
            newSession.CliService.OnCompleted -= OnNewChatCompleted;
            newSession.CliService.OnError -= OnNewChatError;
            newSession.CliService.OnAuthenticationError -= OnNewChatAuthError;
        }

        newSession.CliService.OnCompleted += OnNewChatCompleted;
        newSession.CliService.OnError += OnNewChatError;
        newSession.CliService.OnAuthenticationError += OnNewChatAuthError;

        _svc.RegisterCancelAction(entry.Id,
            () => newSession.CliService.Cancel(isUserCancel: true));

        try
        {
            // Visible=false keeps the run quiet from other devices.
            await newSession.SendRemoteMessageAsync(
                promptOverride ?? entry.Prompt, visible: false);
        }
        catch
        {
            _svc.UnregisterCancelAction(entry.Id);
            UnhookNewSession();
            var chatId = newSession.CurrentChatId;
            if (chatId != null) _svc.SetBoundChatId(entry, chatId);
            throw;
        }
    }

    public async Task FireChatIdAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null)
    {
        // An explicit target without a chat id is a configuration error and always throws,
        // whatever the mode.
        if (string.IsNullOrEmpty(entry.TargetChatId))
            throw new InvalidOperationException("TargetChatId is required for ChatId target");

        var session = _sessionLookup(entry.TargetChatId);
        // Unlike the other paths, a missing target in a non-IfIdle mode reports FailFire instead
        // of throwing.
        if (session == null)
        {
            if (entry.Mode == ScheduleMode.IfIdle)
            {
                _svc.RecordSkip(entry, "Target session not found");
                _svc.CompleteFire(entry, expectedGeneration, repeated: true);
            }
            else
            {
                _svc.FailFire(entry, "Target session not found", expectedGeneration);
            }
            return;
        }

        // A deferred message (quiet-chat gate) also waits out a running review round.
        if (string.IsNullOrEmpty(entry.QuietChatId) ? session.IsProcessing : DeferredDeliveryGate.IsChatBusy(true, session.IsProcessing, session.Cta))
        {
            // Example: Mode is not IfIdle and QuietChatId is set, so a busy target is requeued;
            // the same entry without a quiet chat throws; IfIdle always skips, whether or not a
            // quiet chat is set.
            switch (ClassifyBusyTarget(entry.Mode, !string.IsNullOrEmpty(entry.QuietChatId)))
            {
                case BusyTargetAction.SkipRecurring:
                    _svc.RecordSkip(entry, "Target session is busy");
                    _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                    return;
                case BusyTargetAction.RequeueForRetry:
                    // Requeued entries are neither completed nor failed here; the service is given
                    // the generation and a reason.
                    _svc.RequeueForRetry(entry, expectedGeneration, "target chat became busy — will retry");
                    return;
                default:
                    throw new InvalidOperationException("Target session is busy processing another message");
            }
        }

        void OnChatIdCompleted(ResultData _)
        {
            _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                UnhookChatIdSession();
                // As with bound chats, an override run completes with repeated: false.
                _svc.CompleteFire(entry, expectedGeneration, repeated: promptOverride is null);
            });
        }

        void OnChatIdError(string error)
        {
            _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                UnhookChatIdSession();
                if (entry.Mode == ScheduleMode.IfIdle)
                {
                    _svc.RecordSkip(entry, error);
                    _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                }
                else
                {
                    _svc.FailFire(entry, error, expectedGeneration);
                }
            });
        }

        void OnChatIdAuthError()
        {
            _ui.Post(() =>
            {
                _svc.UnregisterCancelAction(entry.Id);
                UnhookChatIdSession();
                if (entry.Mode == ScheduleMode.IfIdle)
                {
                    _svc.RecordSkip(entry, "Authentication expired");
                    _svc.CompleteFire(entry, expectedGeneration, repeated: true);
                }
                else
                {
                    _svc.FailFire(entry, "Authentication expired", expectedGeneration);
                }
            });
        }

        void UnhookChatIdSession()
        {
            session.CliService.OnCompleted -= OnChatIdCompleted;
            session.CliService.OnError -= OnChatIdError;
            session.CliService.OnAuthenticationError -= OnChatIdAuthError;
        }

        session.CliService.OnCompleted += OnChatIdCompleted;
        session.CliService.OnError += OnChatIdError;
        session.CliService.OnAuthenticationError += OnChatIdAuthError;

        // Registered after hooking, and removed again if the send throws.
        _svc.RegisterCancelAction(entry.Id, () => session.CliService.Cancel(isUserCancel: true));

        try
        {
            // Visible=false keeps recurring runs in a bound chat quiet on
            // other connected devices.
            await session.SendRemoteMessageAsync(
                promptOverride ?? entry.Prompt, visible: false);
        }
        catch
        {
            _svc.UnregisterCancelAction(entry.Id);
            UnhookChatIdSession();
            throw;
        }
    }

    /// <summary>
    /// Schedules one delayed dismissal per item id; a second call while a timer is pending returns
    /// without effect.
    /// </summary>
    private void ScheduleItemDismiss(TabHostViewModel tabHost, SubChatItemViewModel item)
    {
        lock (_dismissLock)
        {
            if (!_dismissScheduled.Add(item.Id))
                return;
        }

        // The item is only dismissed three seconds after it finishes, so its final status stays
        // visible for that long.
        var timer = _timerFactory.Create(TimeSpan.FromSeconds(3));
        timer.Tick += () =>
        {
            // Stopped on the first tick so the check runs only once.
            timer.Stop();
            var spv = tabHost.SubChatPanel;
            // Items with an open window, with a global sub-chat window, or still running are left
            // in place; their id is still released below.
            if (!item.IsWindowOpen && !tabHost.HasGlobalSubChatWindow(item) && (item.IsCompleted || item.IsFailed))
            {
                // A finished item that is still selected in the strip is not
                // removed right away: the dismisser waits until it is no
                // longer selected, then dismisses it.
                if (spv != null && ReferenceEquals(spv.SelectedItem, item))
                {
                    // The condition is checked again when the dismisser fires, so an item that was
                    // reopened or is still selected at that point is not dismissed.
                    _stripDeselectDismisser.Arm(spv, item,
                        () => (item.IsCompleted || item.IsFailed)
                            && !item.IsWindowOpen && !tabHost.HasGlobalSubChatWindow(item)
                            && !ReferenceEquals(tabHost.SubChatPanel?.SelectedItem, item),
                        () => tabHost.AutoDismissGlobalSubChatItem(item));
                }
                else
                {
                    tabHost.AutoDismissGlobalSubChatItem(item);
                }
            }
            // Releasing the id lets a later call schedule a new timer for the same item.
            lock (_dismissLock)
            {
                _dismissScheduled.Remove(item.Id);
            }
        };
        timer.Start();
    }
}

/*
 * Serves a request/response API over a Windows named pipe so that outside processes can reach the
 * app's services. The constructor builds a table that maps each command name to a handler.
 * ListenLoopAsync accepts clients one pipe instance at a time, with access granted to the current
 * user's SID, and hands each connection to ServeConnectionAsync, where a 16-slot semaphore bounds
 * concurrency before HandleConnectionAsync takes over. Services are held in nullable volatile
 * fields that request threads read, and a handler whose service is absent throws, as
 * HandleJsonValidate and Screen do. Helpers parse JSON parameters, resolve which project a request
 * targets, cancel task units and wrap results in a success envelope that carries an inbox count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Named Pipe API server for external access to the app's services.
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// Volatile, so a request thread sees the latest reference without taking a lock; handlers copy
    /// a field into a local before null-checking it, as HandleJsonValidate and BuildSuccessEnvelope
    /// do, so the value cannot change between the check and the use.
    /// </summary>
    private volatile BacklogService? _backlog;
    /// <summary>
    /// A provider rather than an instance, so the planner is resolved on every call and may differ
    /// or be null from one request to the next.
    /// </summary>
    private volatile Func<PlannerService?>? _plannerProvider;
    private volatile IPlanningStarter? _planningStarter;
    private volatile SettingsService? _settingsService;
    private volatile AppSettings? _settings;
    /// <summary>
    /// Maps a chat id to its open desktop session; IsSessionLive and ResolveProjectScope invoke it
    /// only through the UI dispatcher.
    /// </summary>
    private volatile Func<string, IChatSession?>? _sessionLookup;
    private volatile Func<ITabHost?>? _tabHostProvider;
    private volatile ISubChatDelegateHandler? _delegateHandler;
    private volatile TeamNotesService? _teamNotes;
    private volatile SecretVaultService? _vault;
    private volatile S3MediaClient? _s3MediaClient;
    private volatile MailCommands? _mailCommands;
    private volatile StorageCommands? _storageCommands;
    private volatile ChatHistoryService? _chatHistory;
    private volatile SubChatHistoryService? _subChatHistory;
    private volatile TaskSpecService? _taskSpec;
    private volatile TeamFeedbackService? _teamFeedback;
    private volatile FeedbackReportService? _feedbackReport;
    private volatile IScreenCaptureService? _screen;
    private volatile IUiDispatcher? _uiDispatcher;
    private volatile IVectorMemory? _vectorMemory;

    // Returns working dir string for given daemon name, or null to use default.
    private volatile Func<string, string?>? _daemonWorkingDirectoryLookup;

    // Session context read/write access.
    private volatile Func<string, IContextReadSession?>? _contextReadSessionLookup;
    /// <summary>
    /// Takes a chat id and a callback and runs the callback against that chat's writable context,
    /// returning whatever the callback returns.
    /// </summary>
    private volatile Func<string, Func<IContextWriteSession, object?>, object?>? _contextWriteSessionRunner;
    private volatile Func<string, string, bool>? _taskPreambleInjector;

    private volatile ProjectRegistryService? _projectRegistry;
    private volatile DecisionLogService? _decisionLog;
    private volatile SshClientService? _sshClient;
    private volatile DevKbService? _devKbService;
    private volatile ScheduleService? _scheduleService;
    private volatile AliasRegistryService? _aliasRegistry;
    private volatile TeamCompletionNotifierService? _teamNotifier;
    private volatile InboxCoordinator? _inboxCoordinator;
    private volatile TodoStorageService? _todoStorage;
    private volatile ProjectTodoReader? _projectTodoReader;

    // Multi-provider core: cognit registry + OpenAI-compatible REST client.
    private volatile CognitRegistry? _cognitRegistry;
    private volatile LlmRoleRouter? _llmRouter;
    private volatile OpenAiProviderRegistry? _providerRegistry;
    private volatile OpenAiCompatibleService? _openAiService;
    // Per-provider breaker state read.
    private volatile Func<string, (bool IsOpen, string StateString)>? _roleBreakerState;
    private volatile SecretaryService? _secretary;
    private volatile SecretaryStandingInstructionStore? _standingInstructions;
    // Mints a pairing code (code, pairUrl, daemonDeep).
    private volatile Func<CancellationToken, Task<(bool Ok, string Code, string PairUrl, bool DaemonDeep)>>? _pairingCodeMinter;
    private volatile QuaraLia.Core.Mesh.IMachineCallContext? _machineCallContext;
    private volatile NotepadFileStore? _notepadStore;
    // Build-warning storage + declared ignore-list.
    private volatile BuildWarningStorageService? _buildWarningStorage;
    /// <summary>
    /// Read through a delegate, so the ignore list is fetched fresh each time instead of being
    /// captured once.
    /// </summary>
    private volatile Func<IReadOnlyList<string>>? _ignoredBuildWarningCodes;

    private volatile ResourceLeakWatchdogService? _leakWatchdog;
    private volatile PdfSidecarService? _pdfSidecar;

    private volatile SecretUseDispatcher? _secretUseDispatcher;

    // Token usage accounting.
    private volatile TokenUsageStatsService? _tokenUsageStats;
    private volatile CostCalculator? _costCalculator;
    private volatile UsageRatioService? _usageRatioService;

    private volatile JsonValidationService? _jsonValidation;

    // Passive project-activity (time-tracking) read view.
    private volatile IProjectActivitySource? _activitySource;

    /// <summary>
    /// Must be created before ListenLoopAsync runs, which dereferences it without a null check and
    /// captures its token once.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _listenTask;
    /// <summary>
    /// Decides whether the pipe surface may start; it is injectable so that callers can override
    /// the OS check.
    /// </summary>
    private readonly Func<bool> _isWindows;
    private DateTime _startTime;

    /// <summary>Bounds the connections served at once; a client past the bound is told the server is busy.</summary>
    private const int MaxConcurrentConnections = 16;
    /// <summary>
    /// Initial and maximum count are both 16; ServeConnectionAsync waits up to two seconds for a
    /// slot before answering busy.
    /// </summary>
    private readonly SemaphoreSlim _connectionGate = new(MaxConcurrentConnections, MaxConcurrentConnections);
    private readonly object _inflightLock = new();
    /// <summary>
    /// Holds every accepted connection task until it completes; each add and remove takes
    /// _inflightLock because removals run on thread-pool continuations.
    /// </summary>
    private readonly HashSet<Task> _inflightConnections = new();

    // Per-window orchestrators and planners (register/unregister from UI threads, snapshots from
    // request threads).
    private readonly object _orchestratorsLock = new();
    /// <summary>
    /// Registered from UI threads and read by request threads, so any access must hold
    /// _orchestratorsLock; _planners below follows the same rule with _plannersLock.
    /// </summary>
    private readonly List<TeamOrchestratorService> _orchestrators = new();
    private readonly object _plannersLock = new();
    private readonly List<PlannerService> _planners = new();
    // Serializes standing-instruction writes, and the feedback_report daily-cap read-check-write.
    private readonly object _standingInstructionsLock = new();
    /// <summary>
    /// Kept apart from the standing-instruction lock so that feedback-cap checks, bounded by
    /// FeedbackReportDailyCap, do not wait on instruction writes.
    /// </summary>
    private readonly object _feedbackCapLock = new();

    /// <summary>The mesh folder machine.whoami reads the machine identity from.</summary>
    internal Func<string> MeshDirResolver = () => Path.Combine(AppPaths.StateRoot, "QuaraLia", "mesh");

    /// <summary>
    /// Wire-command registry: each handler takes the raw request JsonElement
    /// and returns the response data object.
    /// </summary>
    private readonly Dictionary<string, Func<JsonElement, Task<object?>>> _handlers;

    private int _disposed;

    /// <param name="isWindows">Whether the named-pipe surface may start; the OS check when null.</param>
    public PipeApiServer(Func<bool>? isWindows = null)
    {
        // When null is passed, OperatingSystem.IsWindows becomes the check, evaluated each time
        // the delegate is called.
        _isWindows = isWindows ?? OperatingSystem.IsWindows;
        // Ordinal comparer: command names match case-sensitively, so "Ping" finds no handler.
        // team.addBacklogTask reuses HandleTeamAddTaskCore and passes true where team.addTask goes
        // through its own handler.
        _handlers = new Dictionary<string, Func<JsonElement, Task<object?>>>(StringComparer.Ordinal)
        {
            ["ping"] = HandlePing,
            ["machine.pairingCode"] = HandleMachinePairingCode,
            ["machine.whoami"] = HandleMachineWhoami,
            ["machine.call"] = HandleMachineCall,
            ["machine.list"] = HandleMachineList,
            ["team.addTask"] = HandleTeamAddTask,
            ["team.addBacklogTask"] = p => HandleTeamAddTaskCore(p, true),
            ["team.listTasks"] = HandleTeamListTasks,
            ["team.status"] = HandleTeamStatus,
            ["team.getTask"] = HandleTeamGetTask,
            ["team.setDependencies"] = HandleTeamSetDependencies,
            ["team.reorderQueue"] = HandleTeamReorderQueue,
            ["team.moveTaskFirst"] = HandleTeamMoveTaskFirst,
            ["team.autoSortQueue"] = HandleTeamAutoSortQueue,
            ["team.deleteTask"] = HandleTeamDeleteTask,
            ["team.archiveTask"] = HandleTeamArchiveTask,
            ["team.updateTask"] = HandleTeamUpdateTask,
            ["team.cancelTask"] = HandleTeamCancelTask,
            ["team.pauseTask"] = HandleTeamPauseTask,
            ["team.switchTo"] = HandleTeamSwitchTo,
            ["team.retryTask"] = HandleTeamRetryTask,
            ["team.promoteProposal"] = HandleTeamPromoteProposal,
            ["team.getNeedingInput"] = HandleTeamGetNeedingInput,
            ["team.answerQuestion"] = HandleTeamAnswerQuestion,
            ["team.getArchived"] = HandleTeamGetArchived,
            ["team.progress"] = HandleTeamProgress,
            ["team.dumpTranscript"] = HandleTeamDumpTranscript,
            ["settings.get"] = HandleSettingsGet,
            ["settings.list"] = HandleSettingsList,
            ["settings.set"] = HandleSettingsSet,
            ["context.archive"] = HandleContextArchive,
            ["context.reset"] = HandleContextReset,
            ["context.read"] = HandleContextRead,
            ["context.updateSummary"] = HandleContextUpdateSummary,
            ["context.getState"] = HandleContextGetState,
            ["context.search"] = HandleContextSearch,
            ["history.read"] = HandleHistoryRead,
            ["subchat.listClosed"] = HandleSubChatListClosed,
            ["subchat.readHistory"] = HandleSubChatReadHistory,
            ["history.search"] = HandleHistorySearch,
            ["orchestrator.start"] = HandleOrchestratorStart,
            ["orchestrator.status"] = HandleOrchestratorStatus,
            ["orchestrator.stop"] = HandleOrchestratorStop,
            ["orchestrator.softPause"] = HandleOrchestratorSoftPause,
            ["orchestrator.hardPause"] = HandleOrchestratorHardPause,
            ["orchestrator.resume"] = HandleOrchestratorResume,
            ["orchestrator.pauseProject"] = HandleOrchestratorPauseProject,
            ["orchestrator.resumeProject"] = HandleOrchestratorResumeProject,
            ["orchestrator.stopProject"] = HandleOrchestratorStopProject,
            ["orchestrator.projectStatus"] = HandleOrchestratorProjectStatus,
            ["orchestrator.getActiveSession"] = HandleOrchestratorGetActiveSession,
            ["orchestrator.extendReview"] = HandleOrchestratorExtendReview,
            ["orchestrator.hardResetStuck"] = HandleOrchestratorHardResetStuck,
            ["orchestrator.listWorkers"] = HandleOrchestratorListWorkers,
            ["orchestrator.forceResume"] = HandleOrchestratorForceResume,
            ["orchestrator.tail"] = HandleOrchestratorTail,
            ["activity.list"] = HandleActivityList,
            ["subchat.list"] = HandleSubChatList,
            ["escalation.list"] = HandleEscalationList,
            ["subchat.getMessages"] = HandleSubChatGetMessages,
            ["escalation.getContext"] = HandleEscalationGetContext,
            ["escalation.respond"] = HandleEscalationRespond,
            ["subchat.sendMessage"] = HandleSubChatSendMessage,
            ["subchat.stop"] = HandleSubChatStop,
            ["subchat.delegate"] = HandleSubChatDelegate,
            ["notes.list"] = HandleNotesList,
            ["notes.add"] = HandleNotesAdd,
            ["notes.getUnreadCount"] = HandleNotesGetUnreadCount,
            ["notes.markAllRead"] = HandleNotesMarkAllRead,
            ["diagnostics.getLogDates"] = HandleDiagnosticsGetLogDates,
            ["diagnostics.getLogs"] = HandleDiagnosticsGetLogs,
            ["diagnostics.storeReport"] = HandleDiagnosticsStoreReport,
            ["diagnostics.storeSweep"] = HandleDiagnosticsStoreSweep,
            ["diagnostics.storeConvert"] = HandleDiagnosticsStoreConvert,
            ["vault.list"] = HandleVaultList,
            ["vault.get"] = HandleVaultGet,
            ["vault.getValue"] = HandleVaultGetValue,
            ["media.setS3Connection"] = HandleMediaSetS3Connection,
            ["secret.use"] = HandleSecretUse,
            ["vector.search"] = HandleVectorSearch,
            ["experience.trackHit"] = HandleExperienceTrackHit,
            ["experience.getStats"] = HandleExperienceGetStats,
            ["experience.searchByTag"] = HandleExperienceSearchByTag,
            ["task.create"] = HandleTaskCreate,
            ["task.update"] = HandleTaskUpdate,
            ["task.get"] = HandleTaskGet,
            ["task.complete"] = HandleTaskComplete,
            ["task.abandon"] = HandleTaskAbandon,
            ["todo.add"] = HandleTodoAdd,
            ["todo.list"] = HandleTodoList,
            ["todo.complete"] = HandleTodoComplete,
            ["todo.delete"] = HandleTodoDelete,
            ["ideas.list"] = HandleIdeasList,
            ["ideas.read"] = HandleIdeasRead,
            ["ideas.add"] = HandleIdeasAdd,
            ["ideas.update"] = HandleIdeasUpdate,
            ["ideas.delete"] = HandleIdeasDelete,
            ["findings.list"] = HandleFindingsList,
            ["findings.read"] = HandleFindingsRead,
            ["findings.mark"] = HandleFindingsMark,
            ["pdf.info"] = HandlePdfInfo,
            ["pdf.text"] = HandlePdfText,
            ["team.feedback"] = HandleTeamFeedback,
            ["team.feedback.markRead"] = HandleTeamFeedbackMarkRead,
            ["feedback.myReports"] = HandleFeedbackMyReports,
            ["decision.log"] = HandleDecisionLog,
            ["decision.search"] = HandleDecisionSearch,
            ["decision.list"] = HandleDecisionList,
            ["providers.list"] = HandleProvidersList,
            ["anomaly.report"] = HandleAnomalyReport,
            ["secretary.status"] = HandleSecretaryStatus,
            ["secretary.enable"] = HandleSecretaryEnable,
            ["secretary.disable"] = HandleSecretaryDisable,
            ["secretary.journal"] = HandleSecretaryJournal,
            ["secretary.getInstruction"] = HandleSecretaryGetInstruction,
            ["secretary.setInstruction"] = HandleSecretarySetInstruction,
            ["secretary.listInstructions"] = HandleSecretaryListInstructions,
            ["secretary.pauseInstruction"] = HandleSecretaryPauseInstruction,
            ["secretary.resumeInstruction"] = HandleSecretaryResumeInstruction,
            ["secretary.enableInstruction"] = HandleSecretaryEnableInstruction,
            ["secretary.disableInstruction"] = HandleSecretaryDisableInstruction,
            ["thinking.event"] = HandleThinkingEvent,
            ["thinking.getEvents"] = GetThinkingEventsAsync,
            ["projects.search"] = HandleProjectsSearch,
            ["projects.set-home"] = HandleProjectSetHome,
            ["ssh.list"] = HandleSshList,
            ["devkb.list"] = HandleDevKbList,
            ["devkb.read"] = HandleDevKbRead,
            ["inbox.list"] = HandleInboxList,
            ["inbox.cancel"] = HandleInboxCancel,
            ["inbox.listAll"] = HandleInboxListAll,
            ["inbox.dismiss"] = HandleInboxDismiss,
            ["stats.percentiles"] = HandleStatsPercentiles,
            ["stats.cost"] = HandleStatsCost,
            ["stats.estimateNextStep"] = HandleStatsEstimateNextStep,
            ["stats.byMachine"] = HandleStatsByMachine,
            ["stats.byAccount"] = HandleStatsByAccount,
            ["feedback.report"] = HandleFeedbackReportAsync,
            ["providers.add"] = HandleProvidersAdd,
            ["providers.update"] = HandleProvidersUpdate,
            ["providers.delete"] = DeleteProviderOnUiAsync,
            ["cognits.list"] = HandleCognitsList,
            ["cognits.stats"] = HandleCognitsStats,
            ["cognits.calls"] = HandleCognitsCalls,
            ["cognits.add"] = HandleCognitsAdd,
            ["cognits.remove"] = HandleCognitsRemove,
            ["cognits.update"] = HandleCognitsUpdate,
            ["roles.list"] = HandleRolesList,
            ["roles.assign"] = HandleRolesAssign,
            ["roles.clear"] = HandleRolesClear,
            ["llm.probe"] = HandleLlmProbe,
            ["schedule.create"] = HandleScheduleCreate,
            ["schedule.list"] = HandleScheduleList,
            ["schedule.cancel"] = HandleScheduleCancel,
            ["alias.assign"] = HandleAliasAssign,
            ["alias.resolve"] = HandleAliasResolve,
            ["alias.list"] = HandleAliasList,
            ["alias.remove"] = HandleAliasRemove,
            ["chat.find"] = HandleChatFind,
            ["subchat.find"] = HandleSubChatFind,
            ["notifications.pendingList"] = HandleNotificationsPendingList,
            ["json.validate"] = HandleJsonValidate,
        };

        // The mail and storage commands are wired after construction; until then they report
        // that the service is not configured.
        foreach (var name in MailCommands.CommandNames)
            _handlers[name] = p => (_mailCommands ?? throw new InvalidOperationException("Mail not configured")).Handlers[name](p, CancellationToken.None);
        // These loops run after the initializer and use the indexer, so a mail or storage name
        // that matches an existing entry replaces it instead of throwing. Each lambda captures its
        // own loop variable and looks the service up per call, so a service assigned later is
        // picked up. The mail lambda is not async, so its "not configured" exception is thrown
        // when the handler is invoked; the storage lambda is async, so its exception surfaces
        // through the returned task.
        foreach (var name in StorageCommands.CommandNames)
            _handlers[name] = async p => await (_storageCommands ?? throw new InvalidOperationException("Storage not configured")).Handlers[name](p, CancellationToken.None);
    }

    /// <summary>
    /// Accepts connections until cancelled: one pipe instance per connection, owner-only ACL, each
    /// connection served on its own task behind the connection gate and tracked until it ends.
    /// </summary>
    private async Task ListenLoopAsync()
    {
        // Captured once: the loop keeps honouring this token even if _cts is later replaced.
        var token = _cts!.Token;
        try
        {
            // The doubled backslashes produce the usual \\.\pipe\ prefix in the logged text.
            CoreDiagnostics.Log("PIPE_API", $"Listening on \\\\.\\pipe\\{PipeName}");
            // Each pass creates one fresh server instance and waits for one client, so there is
            // always a listening instance while older connections are still being served.
            while (!token.IsCancellationRequested)
            {
                // A new security descriptor is built for every instance, granting full control to
                // the current user's SID; when the SID is null, no rule is added.
                var pipeSecurity = new PipeSecurity();
                var ownerSid = WindowsIdentity.GetCurrent().User;
                if (ownerSid != null)
                    pipeSecurity.AddAccessRule(new PipeAccessRule(
                        ownerSid, PipeAccessRights.FullControl, AccessControlType.Allow));

                // MaxAllowedServerInstances lets a new instance open while others are busy; byte
                // mode and asynchronous options match the line-based async reads and writes used
                // elsewhere.
                var pipe = NamedPipeServerStreamAcl.Create(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    0, // inBufferSize — 0 = OS default
                    0, // outBufferSize — 0 = OS default
                    pipeSecurity);

                // If the wait is cancelled or fails, the pipe has not been handed off yet, so it
                // is disposed here before rethrowing; cancellation then ends the loop through the
                // OperationCanceledException catch.
                try { await pipe.WaitForConnectionAsync(token).ConfigureAwait(false); }
                catch { pipe.Dispose(); throw; }

                // Not awaited, so the loop returns at once to create the next instance; from here
                // on ServeConnectionAsync owns the pipe and disposes it.
                var connectionTask = ServeConnectionAsync(pipe);
                // The task is added before its continuation is attached, so the removal cannot run
                // ahead of the insertion even if the connection ends instantly.
                lock (_inflightLock)
                    _inflightConnections.Add(connectionTask);
                // The continuation's own task is discarded; its only job is to drop the finished
                // connection from the in-flight set on the default scheduler.
                _ = connectionTask.ContinueWith(
                    t => { lock (_inflightLock) _inflightConnections.Remove(t); },
                    TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any failure other than cancellation ends the listener; Start has to be called again.
            CoreDiagnostics.Log("PIPE_API", $"Listener loop crashed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Every connection ends here: with a slot it is handled and the slot is released; without one
    /// it gets a single busy line. In both cases the finally block disposes the pipe, and an
    /// ObjectDisposedException, raised for example if the gate is disposed mid-connection, is
    /// dropped silently.
    /// </summary>
    private async Task ServeConnectionAsync(NamedPipeServerStream pipe)
    {
        try
        {
            // Waits at most two seconds; with all 16 slots held, the seventeenth client gets the
            // busy reply instead of queuing.
            if (!await _connectionGate.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false))
            {
                CoreDiagnostics.Log("PIPE_API", "Connection rejected: too many concurrent connections");
                // leaveOpen keeps the writer's disposal from closing the pipe, which the outer
                // finally disposes; AutoFlush pushes the line out before the method returns, and
                // bufferSize -1 selects the default size.
                await using var writer = new StreamWriter(pipe, Encoding.UTF8, bufferSize: -1, leaveOpen: true) { AutoFlush = true };
                await writer.WriteLineAsync("{\"success\":false,\"error\":\"Server busy, too many concurrent connections\"}");
                return;
            }
            // Release runs only on the path that acquired a slot, and tolerates a gate disposed
            // while the connection was being served.
            try { await HandleConnectionAsync(pipe).ConfigureAwait(false); }
            finally { try { _connectionGate.Release(); } catch (ObjectDisposedException) { } }
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            // The error is logged with type and message only; the connection still ends and the
            // pipe is disposed in the finally block.
            CoreDiagnostics.Log("PIPE_API", $"Connection task error: {ex.GetType().Name}: {ex.Message}");
        }
        finally { pipe.Dispose(); }
    }

    /// <summary>Stops the planning and discussion sessions any registered planner holds for the feature.</summary>
    private void StopPlannerSessions(string featureId)
    {
        // Each registered planner is told to stop both planning and discussion for the feature,
        // whether or not it holds either.
        foreach (var planner in SnapshotPlanners())
        {
            planner.StopPlanning(featureId);
            planner.StopDiscussion(featureId);
        }
    }

    /// <summary>
    /// Cancels a task unit (an epic with its children). A unit with work in flight on a running
    /// project is hard-paused first and the project resumed after, unless the user holds it paused.
    /// False when the unit is in a status that can't be cancelled.
    /// </summary>
    private bool CancelTaskCore(BacklogService backlog, string id, TeamOrchestratorService? dispatcher)
    {
        // An unknown id throws rather than returning false; false is kept for a feature whose
        // status cannot be cancelled.
        var feature = backlog.GetFeatureById(id) ?? throw new ArgumentException($"Feature '{id}' not found");
        // Only these six live statuses can be cancelled; any other status, such as one already
        // Cancelled, returns false without changes.
        if (feature.Status is not (FeatureStatus.Planning or FeatureStatus.AwaitingUser or FeatureStatus.PlanReady
            or FeatureStatus.PlanApproved or FeatureStatus.Queued or FeatureStatus.InProgress))
            return false;

        // An epic counts as in progress when any child is InProgress, whatever the epic's own
        // status; for example, a Queued epic with one InProgress child gives true.
        var unitInProgress = feature.IsEpic
            ? backlog.GetChildren(id).Any(c => c.Status == FeatureStatus.InProgress)
            : feature.Status == FeatureStatus.InProgress;
        // Pauses only when the dispatcher reports the project Running; with no dispatcher, or a
        // project in any other state, nothing is paused and nothing is resumed afterwards.
        var hardPaused = unitInProgress && dispatcher?.GetProjectState(feature.ProjectPath) == OrchestratorState.Running;
        if (hardPaused)
            dispatcher!.HardPauseProject(feature.ProjectPath, "pipe:" + nameof(HandleTeamCancelTask));
        try
        {
            // Planner sessions are stopped before the status changes to Cancelled.
            StopPlannerSessions(id);
            // Clearing PausedByUser together with setting Cancelled means a cancelled unit does
            // not also appear paused.
            backlog.ModifyFeature(id, f =>
            {
                f.Status = FeatureStatus.Cancelled;
                f.CancelledByUser = true;
                f.PausedByUser = false;
            });
            // Children are cancelled after the epic itself has been marked Cancelled.
            if (feature.IsEpic)
                backlog.CancelEpicChildren(id);
        }
        finally
        {
            // Runs even when the cancellation throws, so a project paused here is resumed, unless
            // the user has paused the dispatcher, in which case it stays paused.
            if (hardPaused && !dispatcher!.IsUserPaused)
                dispatcher.StartOrResumeProject(feature.ProjectPath);
        }
        // Reaching this point means the unit was cancellable and has been marked Cancelled.
        return true;
    }

    /// <summary>
    /// Whether the request's chatId names a live chat: on the daemon, one its lookup knows; on the
    /// desktop, an open session.
    /// </summary>
    private async Task<bool> IsSessionLive(JsonElement p)
    {
        // A missing or malformed chatId is treated as not live before any lookup runs.
        var chatId = GetString(p, "chatId");
        if (string.IsNullOrEmpty(chatId) || !Validation.ChatIdPattern.IsMatch(chatId)) return false;
        // With the daemon lookup configured, the chat is live if either the context-read lookup or
        // the working-directory lookup knows it; the UI is not consulted on that path.
        if (_daemonWorkingDirectoryLookup is { } lookup)
            return _contextReadSessionLookup?.Invoke(chatId) is not null || lookup(chatId) is not null;
        var ui = _uiDispatcher;
        if (ui is null || !ui.IsAvailable) return false;
        // On the desktop, the session lookup runs on the UI thread; an absent or unavailable
        // dispatcher means not live.
        return await ui.InvokeAsync(() => _sessionLookup?.Invoke(chatId) is not null);
    }

    /// <summary>
    /// The project a request targets: its chat's working directory (the daemon's lookup, or the
    /// desktop session's on the UI thread). With <paramref name="resolveWhenUnknownSnapshot"/> an
    /// explicit projectPath stands in when the chat's directory is not known; with
    /// <paramref name="requireOpenFolder"/> the directory must exist.
    /// </summary>
    private async Task<ProjectScope> ResolveProjectScope(JsonElement p, bool requireOpenFolder, bool resolveWhenUnknownSnapshot = false)
    {
        // Only the daemon path checks chatId against the pattern before its lookup; the desktop
        // path passes any non-empty chatId to the session lookup.
        var chatId = GetString(p, "chatId");
        var daemonHost = _daemonWorkingDirectoryLookup is not null;
        string? wd;
        if (_daemonWorkingDirectoryLookup is { } lookup)
        {
            wd = string.IsNullOrEmpty(chatId) || !Validation.ChatIdPattern.IsMatch(chatId) ? null : lookup(chatId);
        }
        else
        {
            var ui = _uiDispatcher;
            // With no usable dispatcher this returns at once, flagged dispatcherUnavailable, so
            // the projectPath fallback below is never tried on that path.
            if (ui is null || !ui.IsAvailable)
                return ProjectScope.Unresolved("Application dispatcher not available", false, dispatcherUnavailable: true);
            wd = await ui.InvokeAsync(() => string.IsNullOrEmpty(chatId) ? null : _sessionLookup?.Invoke(chatId)?.WorkingDirectory);
        }

        // Fallback only: projectPath is used when no working directory was found, the flag is set
        // and projectPath is a non-empty string; for example, a daemon request with an invalid
        // chatId and projectPath set resolves through ValidateProjectPath.
        if (string.IsNullOrEmpty(wd) && resolveWhenUnknownSnapshot && GetString(p, "projectPath") is { Length: > 0 } projectPath)
            wd = ValidateProjectPath(projectPath, "projectPath");
        // The message depends on the host: the daemon names the chat and suggests both remedies,
        // the desktop says only that there is no working directory.
        if (string.IsNullOrEmpty(wd))
            return ProjectScope.Unresolved(daemonHost
                ? $"No project is known for chat '{chatId ?? ""}' on this node; pass chatId of a live chat or projectPath"
                : "No working directory", daemonHost);
        // The directory's existence is checked only when the caller asks for it; otherwise a path
        // that no longer exists still resolves.
        if (requireOpenFolder && !Directory.Exists(wd))
            return ProjectScope.Unresolved($"Working directory '{wd}' does not exist", daemonHost);
        return ProjectScope.Resolved(wd);
    }

    /// <summary>A JSON true/false property; anything else (absent, null, a string) reads as the default.</summary>
    private static bool GetBool(JsonElement p, string name, bool defaultValue = false) =>
        GetNullableBool(p, name) ?? defaultValue;

    /// <summary>A JSON true/false property, or null when it is absent or not a boolean.</summary>
    private static bool? GetNullableBool(JsonElement p, string name)
    {
        // A non-object payload, such as an array or null, yields null instead of throwing.
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var prop)) return null;
        // Only true JSON booleans count, so the string "true" or the number 1 reads as null.
        return prop.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };
    }

    /// <summary>The string items of an array property; an empty list when it is absent or not an array.</summary>
    private static List<string> GetStringArray(JsonElement p, string name)
    {
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.Array)
            return new List<string>();
        // Items that are not strings are dropped silently: ["a", 1, null, "b"] yields ["a", "b"].
        return prop.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList();
    }

    /// <summary>json.validate: checks the JSON text in <c>json</c>, or the file at <c>path</c>.</summary>
    private Task<object?> HandleJsonValidate(JsonElement p)
    {
        // The service is read once into a local, so a concurrent change to the field cannot affect
        // this call.
        var svc = _jsonValidation ?? throw new InvalidOperationException("JsonValidationService not configured");
        var json = GetString(p, "json");
        var path = GetString(p, "path");
        // Either parameter suffices; when both are present, the inline json text is validated and
        // path is ignored.
        if (json is null && path is null)
            throw new ArgumentException("json or path is required");
        return Task.FromResult<object?>(json is not null ? svc.Validate(json) : svc.ValidateFile(path!));
    }

    /// <summary>
    /// Structured daemon state for a known project with no live worker.
    /// </summary>
    internal const string NoWorkerForProjectState = "NoWorkerForProject";

    /// <summary>Maximum accepted answer length for daemon_answer (bytes).</summary>
    private const int MaxAnswerLength = 102400; // 100 KB

    /// <summary>Per-file transcript byte cap for get_pte_output.</summary>
    internal const int MaxTranscriptBytesPerFile = 262_144;

    /// <summary>Total transcript byte cap for get_pte_output.</summary>
    internal const int MaxTranscriptBytesTotal = 1_024 * 1024;

    /// <summary>
    /// Internal text that explains StopProject's limit: a concurrent start of the same project can
    /// leave it running again.
    /// </summary>
    internal const string StopProjectNotAtomicNote =
        "StopProject is not atomic against a concurrent start of the SAME project; if it re-runs, stop it again.";

    // computer_pdf_extract defaults/caps.
    private const int PdfTextMaxPages = 50;
    /// <summary>
    /// Together with PdfTextMaxPages, this bounds how much pdf text extraction returns.
    /// </summary>
    private const int PdfTextMaxChars = 200_000;

    // Daily cap on feedback_report sends.
    internal const int FeedbackReportDailyCap = 20;

    /// <summary>Gets the current user identifier (SID on Windows, username fallback on Linux).</summary>
    private static string GetUserIdentifier()
    {
        // The SID is tried first; any exception, such as on a platform without Windows identities,
        // falls through to the username.
        try
        {
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            if (!string.IsNullOrEmpty(sid))
                return sid;
        }
        catch { /* non-Windows or SID unavailable */ }

        // Fallback: username (works on non-Windows)
        var username = Regex.Replace(Environment.UserName, @"[^a-zA-Z0-9_]", "_");
        // The username is sanitised: every character outside letters, digits and underscore
        // becomes an underscore, so "a.b-c" becomes "a_b_c"; an empty result becomes "default".
        return string.IsNullOrEmpty(username) ? "default" : username;
    }

    /// <summary>
    /// Wraps <c>data</c> in {success:true,data} and, when the pending-inbox count
    /// is available, adds it as <c>_inbox</c>.
    /// </summary>
    internal string BuildSuccessEnvelope(object? data)
    {
        // Stays null when no coordinator is set or the count fails, and the envelope then leaves
        // out the inbox block.
        int? inbox = null;
        var coordinator = _inboxCoordinator;
        if (coordinator != null)
        {
            try
            {
                inbox = coordinator.ListAllPending().Count;
            }
            catch (Exception ex)
            {
                // A failed count is only logged, so the main response is still sent.
                CoreDiagnostics.Log("PIPE_API", "Inbox hint count failed: " + ex.Message);
            }
        }

        // For example, with three pending items the envelope gains an _inbox object whose pending
        // value is 3; both branches serialise with CompactJson.
        return inbox.HasValue
            ? JsonSerializer.Serialize(new { success = true, data, _inbox = new { pending = inbox.Value } }, CompactJson)
            : JsonSerializer.Serialize(new { success = true, data }, CompactJson);
    }

    /// <summary>
    /// Throws on every access while no screen service is configured, so callers fail at first use
    /// rather than at construction.
    /// </summary>
    private IScreenCaptureService Screen =>
        _screen ?? throw new InvalidOperationException("Screen capture service not configured");
}

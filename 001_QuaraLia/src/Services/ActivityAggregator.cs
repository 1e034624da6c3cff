using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Services;

// The busy-indicator source layer: folds every long-running app activity into
// one "is anything running" signal — user chat / sub-chat turns, team workers,
// code reviews, planning chats, commit-message and cognit calls, background
// activities and schedule script runs. It subscribes to each producer's change
// events and reads, when recomputing, the live sources — it never latches.
// Recompute is a fold over live state, so a source that stops matching simply
// stops contributing. Thread-safe (guarded registry + UI-thread-marshalled
// recompute).
public sealed class ActivityAggregator : IActivityAggregator, QuaraLia.Core.Abstractions.IProjectActivitySource
{
    private readonly IUiDispatcher _ui;
    // null in the test-only ctors, which replace the state scan.
    private readonly TabHostViewModel? _tabHost;
    private readonly QuaraLia.Core.Services.BacklogService? _backlog;
    // Machine identity for tagging a chat's liveness with the host the
    // headless CLI session is running on. Optional — null tags machine-less.
    private readonly Func<string>? _localMachineIdProvider;
    private readonly BackgroundActivityService? _background;
    private readonly Func<List<string>>? _computeBusyNamesOverride;
    // Set after construction; null where it isn't wired.
    private volatile QuaraLia.Core.Services.ScheduleService? _schedules;
    // Set after construction; null where it isn't wired.
    private volatile QuaraLia.Core.Services.CommitMessageActivityTracker? _commitMsg;
    // null until a CognitActivityTracker is registered.
    private volatile QuaraLia.Core.Services.CognitActivityTracker? _cognit;
    private readonly Func<List<ActivityItem>>? _computeLocalItemsOverride;
    private readonly Func<List<ActivityEntry>>? _computeActivityEntriesOverride;

    /// <summary>
    /// This guards only the three registries below. The volatile single-source fields are swapped
    /// without it.
    /// </summary>
    private readonly object _sourcesLock = new();
    private readonly List<TeamOrchestratorService> _orchestrators = new();
    private readonly List<(ProjectReviewService, string)> _reviews = new();
    private readonly List<IPlanningActivitySource> _planners = new();

    public event Action? OnBusyChanged;
    private volatile bool _isBusy;
    /// <summary>
    /// Written by the scanning thread and read from any thread, so it is volatile. It holds the
    /// value from the most recent scan.
    /// </summary>
    private volatile int _tokenSpendingCount;

    // Production constructor used by the live window.
    public ActivityAggregator(IUiDispatcher ui, TabHostViewModel tabHost,
        BackgroundActivityService background, QuaraLia.Core.Services.BacklogService backlog,
        Func<string>? localMachineIdProvider = null)
    {
        _ui = ui;
        _tabHost = tabHost;
        _background = background;
        _backlog = backlog;
        _localMachineIdProvider = localMachineIdProvider;
        // Fixed wiring on a singleton — nothing de-registers.
        if (_background is not null)
            _background.Activities.CollectionChanged += OnBackgroundActivitiesChanged;
    }

    // Test seam: replaces the busy-names computation with a synthetic hook.
    internal ActivityAggregator(IUiDispatcher ui, Func<List<string>> computeBusyNames)
    {
        _ui = ui;
        _tabHost = null;
        _computeBusyNamesOverride = computeBusyNames;
    }

    // Test seam: feeds scanned items directly, replacing the tab/background
    // scan, so tests drive every spend class synthetically.
    internal ActivityAggregator(IUiDispatcher ui, Func<List<ActivityItem>> computeLocalItems)
    {
        _ui = ui;
        _tabHost = null;
        _computeLocalItemsOverride = computeLocalItems;
    }

    // Test seam: replaces the source scan with a synthetic entry list so the
    // grouping seam is exercisable without a live window.
    internal ActivityAggregator(IUiDispatcher ui, Func<List<ActivityEntry>> computeActivityEntries)
    {
        _ui = ui;
        _tabHost = null;
        _computeActivityEntriesOverride = computeActivityEntries;
    }

    // Test seam: exercises the real subscription wiring (real
    // BackgroundActivityService) with the scan left on the production
    // ScanLocalActivityItems path.
    internal ActivityAggregator(IUiDispatcher ui,
        BackgroundActivityService? background = null, BacklogService? backlog = null)
    {
        _ui = ui;
        _tabHost = null;
        _background = background;
        _backlog = backlog;
        if (_background is not null)
            _background.Activities.CollectionChanged += OnBackgroundActivitiesChanged;
    }

    /// <summary>
    /// This reflects the last recompute, not a live scan. Between recomputes it can lag the sources
    /// by up to the 1-second backstop.
    /// </summary>
    public bool IsAnythingBusy => _isBusy;

    // Count of busy entries that accrue API token cost. Computed in the scan
    // path (ComputeLocalActivityItems).
    public int TokenSpendingCount => _tokenSpendingCount;

    public IReadOnlyList<string> GetBusyItemNames()
    {
        // Off-thread callers block on Invoke so that the tab collections are read on the
        // dispatcher thread. With no dispatcher available, the scan runs on the caller's thread.
        if (_ui.IsAvailable && !_ui.CheckAccess())
            return _ui.Invoke(ComputeBusyNames);
        return ComputeBusyNames();
    }

    public IReadOnlyList<ActivityItem> GetLocalActivityItems()
    {
        if (_ui.IsAvailable && !_ui.CheckAccess())
            return _ui.Invoke(ComputeLocalActivityItems);
        return ComputeLocalActivityItems();
    }

    // Project-grouped user-facing activity for the footer counter. Grouping is
    // done here — the footer renders the returned hierarchy. projectFilter is
    // the footer's click payload: null shows every project, a concrete path
    // scopes the list to that project.
    public ActivityListResult GetActivity(string? projectFilter)
    {
        var entries = _ui.IsAvailable && !_ui.CheckAccess()
            ? _ui.Invoke(ComputeActivityEntries)
            : ComputeActivityEntries();
        // Grouping runs on the caller's thread over the snapshot taken above.
        return ActivityGrouping.Group(entries, ResolveProjectLabel, projectFilter);
    }

    // Display name from a project's working dir — its last path segment,
    // falling back to the raw path for degenerate inputs.
    private static string ResolveProjectLabel(string path)
    {
        // A blank path is returned as is. "C:\\repo\\app\\" trims to "C:\\repo\\app" and yields
        // "app". "/" trims to empty, whose file name is empty, so the raw "/" is returned.
        if (string.IsNullOrWhiteSpace(path))
            return path;
        var trimmed = path.TrimEnd('\\', '/');
        var leaf = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(leaf) ? path : leaf;
    }

    public IReadOnlyList<TeamOrchestratorService> GetRegisteredOrchestrators()
    {
        lock (_sourcesLock)
            return [.. _orchestrators];
    }

    public void RegisterOrchestrator(TeamOrchestratorService orchestrator)
    {
        if (orchestrator is null) return;
        lock (_sourcesLock)
        {
            // Orchestrators dedupe by Equals, while reviews and planners dedupe by reference.
            if (_orchestrators.Contains(orchestrator)) return;
            _orchestrators.Add(orchestrator);
        }
        // Handlers are attached outside the lock. The duplicate check above ensures each
        // orchestrator is subscribed only once.
        orchestrator.OnStateChanged += OnOrchestratorState;
        orchestrator.OnPhaseStarted += OnOrchestratorPhaseStarted;
        orchestrator.OnPhaseCompleted += OnOrchestratorPhaseCompleted;
        orchestrator.OnActiveTaskChanged += OnOrchestratorActiveTask;
        Recompute();
        // Subscribers see the orchestrator already counted in IsAnythingBusy.
        OnOrchestratorRegistered?.Invoke(orchestrator);
    }

    // The "new team registered" subscription point — fires once per registered
    // orchestrator, AFTER the first Recompute.
    public event Action<TeamOrchestratorService>? OnOrchestratorRegistered;

    // A project's code review joins the registry attributed to that project's
    // path.
    public void RegisterReview(ProjectReviewService review, string projectPath)
    {
        if (review is null) return;
        lock (_sourcesLock)
        {
            if (_reviews.Any(r => ReferenceEquals(r.Item1, review))) return;
            // A null path is stored as empty, so grouping never receives null for a review.
            _reviews.Add((review, projectPath ?? string.Empty));
        }
        review.OnRunningChanged += Recompute;
        Recompute();
    }

    // Registers a planning source's change event so its snapshot is included
    // in every fold. Idempotent per instance: a re-registration no-ops.
    public void RegisterPlanner(IPlanningActivitySource planner)
    {
        if (planner is null) return;
        lock (_sourcesLock)
        {
            if (_planners.Any(p => ReferenceEquals(p, planner))) return;
            _planners.Add(planner);
        }
        planner.OnPlanningActivityChanged += Recompute;
        Recompute();
    }

    // The schedule service's active script runs join the activity fold, read
    // straight from the service.
    public void SetScheduleService(QuaraLia.Core.Services.ScheduleService schedules)
    {
        // The latest assignment wins, and the service is read afresh on each fold.
        _schedules = schedules;
        Recompute();
    }

    // Subscribes to the commit-message tracker's change event so the fold
    // picks up its labels as busy rows.
    public void RegisterCommitMessageSource(QuaraLia.Core.Services.CommitMessageActivityTracker tracker)
    {
        if (tracker is null) return;
        // The latest tracker is the one scanned.
        _commitMsg = tracker;
        tracker.OnChanged += Recompute;
        Recompute();
    }

    public void RegisterCognitSource(QuaraLia.Core.Services.CognitActivityTracker tracker)
    {
        if (tracker is null) return;
        _cognit = tracker;
        tracker.Started += _ => Recompute();
        tracker.Finished += (_, _) => Recompute();
        Recompute();
    }

    // Feeds per-chat assistant-processing to the live-window sink.
    private Action<string, bool>? _assistantProcessingSink;
    public void SetAssistantProcessingSink(Action<string, bool> sink)
    {
        // _processingChatIds is not cleared. A replacement sink gets only the edges that happen
        // after the swap. The Recompute below feeds true edges for chats already processing when
        // the first sink is set.
        _assistantProcessingSink = sink;
        Recompute();
    }

    private void OnOrchestratorState(OrchestratorState a)  => Recompute();
    private void OnOrchestratorPhaseStarted(string a, string _)
    { Recompute(); }

    private void OnOrchestratorPhaseCompleted(string a, string _, PhaseStatus __)
    { Recompute(); }

    private void OnOrchestratorActiveTask(string a)
    { Recompute(); }

    private void OnBackgroundActivitiesChanged(object? a, NotifyCollectionChangedEventArgs _)
    { Recompute(); }

    // Marshals to the owning thread before folding, so every recompute runs
    // on the same thread. Off-thread callers hop via Post.
    public void Recompute()
    {
        // With no dispatcher available nothing folds, so IsAnythingBusy keeps its last value and
        // OnBusyChanged never fires until a dispatcher exists.
        if (!_ui.IsAvailable) return;
        if (_ui.CheckAccess()) RecomputeCore();
        else _ui.Post(RecomputeCore);
    }

    private void RecomputeCore()
    {
        bool busy = ComputeBusy();
        // This runs on every recompute, busy or not. Otherwise the end edges of the last chats
        // would be lost when the app turns idle.
        FeedAssistantProcessing();
        // When busy, ensure the 1 Hz backstop is running; when idle, stop it —
        // no point polling when nothing is active.
        if (busy) EnsureBackstop();
        else { _backstopTimer?.Stop(); _backstopTimer = null; }

        // OnBusyChanged fires only on a busy/idle edge. The 1 Hz ticks that change nothing raise
        // no event.
        if (busy != _isBusy)
        {
            _isBusy = busy;
            OnBusyChanged?.Invoke();
        }
    }

    // Per-chat assistant-processing: the set of chats with an in-flight
    // assistant turn (entries of kind UserChat carrying a ChatId). Edges diff
    // against the last fed set; runs on the dispatcher thread (RecomputeCore).
    private readonly HashSet<string> _processingChatIds = new(StringComparer.Ordinal);

    private void FeedAssistantProcessing()
    {
        // The field is read once, so a sink swapped mid-fold does not receive half of the edges.
        var sink = _assistantProcessingSink;
        if (sink is null) return;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Only entries of kind UserChat count, which means only chats with a Processing turn. A
        // chat that is only awaiting an answer gets its false edge here.
        foreach (var e in ComputeActivityEntries())
            if (e.Kind == ProjectActivityKind.MainChat && !string.IsNullOrEmpty(e.ChatId))
                ids.Add(e.ChatId!);
        // Add returns false for an id fed earlier, so each chat gets exactly one true edge per
        // processing run.
        foreach (var id in ids)
            if (_processingChatIds.Add(id)) sink(id, true);
        List<string>? ended = null;
        // Ended ids are gathered first and removed in a second pass. A HashSet cannot be changed
        // while it is being enumerated.
        foreach (var id in _processingChatIds)
            if (!ids.Contains(id)) (ended ??= new List<string>()).Add(id);
        if (ended is not null)
            foreach (var id in ended)
                if (_processingChatIds.Remove(id)) sink(id, false);
    }

    // The 1-second companion poll to the busy state. Ticks only while busy;
    // stopped on idle. The override ctors substitute the scan with a
    // synthetic list, so the backstop is skipped entirely for those seams.
    private DispatcherTimer? _backstopTimer;

    private void EnsureBackstop()
    {
        // The synthetic seams never poll, so a busy override does not leave a timer running.
        if (_computeBusyNamesOverride != null
            || _computeLocalItemsOverride != null
            || _computeActivityEntriesOverride != null)
            return;
        // This guard allows at most one backstop. A second busy recompute does not start a second
        // poll.
        if (_backstopTimer != null) return;
        // The timer is created on the dispatcher thread, since RecomputeCore runs there.
        // Background priority keeps the poll behind input and render work.
        _backstopTimer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromSeconds(1) };
        // Ticks call RecomputeCore directly. When the fold finds nothing busy, RecomputeCore stops
        // and drops this very timer.
        _backstopTimer.Tick += (_, _) => RecomputeCore();
        _backstopTimer.Start();
    }

    private bool ComputeBusy() => ComputeBusyNames().Count > 0
        || (_schedules?.GetActiveScriptRuns().Any() ?? false);

    private List<string> ComputeBusyNames()
    {
        if (_computeBusyNamesOverride is not null) return _computeBusyNamesOverride();
        return ComputeLocalActivityItems().Select(ProjectBusyName).ToList();
    }

    // Folds the app's own work sources — the classification shared with the
    // footer indicator's tooltip.
    private List<ActivityItem> ComputeLocalActivityItems()
    {
        var items = ScanLocalActivityItems();
        // The count is refreshed as a side effect of every scan, including GetBusyItemNames and
        // each backstop tick. The busy-names override skips the scan, so the count stays at 0
        // there.
        _tokenSpendingCount = ActivitySpendClassification.CountTokenSpending(items);
        return items;
    }

    private List<ActivityItem> ScanLocalActivityItems()
    {
        if (_computeLocalItemsOverride is not null) return _computeLocalItemsOverride();
        var items = new List<ActivityItem>();
        if (_tabHost is not null)
        {
            // Awaiting items are buffered across all tabs. Every processing chat is listed ahead
            // of every awaiting one, whatever the tab order.
            var awaiting = new List<ActivityItem>();
            foreach (var tab in _tabHost.Tabs)
                foreach (var chat in tab.ChatSessions)
                {
                    var name = chat.LinkedSubTab?.Title ?? "Untitled";
                    // Liveness is the CLI process: a closed session reports
                    // not-running, and a pending question against a dead
                    // session is not offered as busy.
                    var (meshSessionId, meshSessionHost) = AttributeSessionHost(
                        (chat.CliService as QuaraLia.Core.Abstractions.HeadlessChatBackend)?.MeshSessionId,
                        _localMachineIdProvider);
                    // A chat whose CLI process has exited classifies as Idle even while
                    // IsProcessing or a pending request is still set.
                    switch (ClassifySessionBusy(chat.IsProcessing, chat.HasPendingControlRequest,
                        chat.CliService.IsProcessRunning))
                    {
                        case SessionBusyKind.Processing:
                            items.Add(new ActivityItem(ActivityKind.Chat, name,
                                meshSessionId, meshSessionHost));
                            break;
                        case SessionBusyKind.AwaitingAnswer:
                            awaiting.Add(new ActivityItem(ActivityKind.PendingQuestion, name,
                                meshSessionId, meshSessionHost));
                            break;
                    }
                }
            // Working before waiting — a chat genuinely working is never
            // hidden behind one that is only owed an answer.
            items.AddRange(awaiting);
            foreach (var sub in _tabHost.GlobalSubChatItems)
                if (sub.IsRunning)
                    items.Add(new ActivityItem(ActivityKind.SubChat, sub.Title, null, null));
        }
        List<TeamOrchestratorService> orchestrators;
        List<(ProjectReviewService, string)> reviews;
        List<IPlanningActivitySource> planners;
        // The lists are copied under the lock and producers are queried outside it. A registration
        // on another thread then cannot change a list mid-enumeration, and producer calls never
        // run while the lock is held.
        lock (_sourcesLock)
        {
            orchestrators = _orchestrators.ToList();
            reviews = _reviews.ToList();
            planners = _planners.ToList();
        }
        // A worker counts only while Running with a non-empty feature id. An orchestrator with
        // several such workers adds one row each.
        foreach (var o in orchestrators)
            foreach (var (state, featureId) in o.GetWorkerActivity())
                if (state == OrchestratorState.Running && !string.IsNullOrEmpty(featureId))
                    items.Add(new ActivityItem(ActivityKind.TeamPhase, ResolveTeamLabel(featureId), null, null));
        foreach (var (review, _) in reviews)
            if (review.IsRunning)
                items.Add(new ActivityItem(ActivityKind.ProjectReview, "Code review", null, null));
        // Planning and discussion ids both become Planning rows. An id in both lists yields two
        // rows.
        foreach (var p in planners)
        {
            foreach (var id in p.PlanningFeatureIds)
                items.Add(new ActivityItem(ActivityKind.Planning, ResolveTeamLabel(id), null, null));
            foreach (var id in p.DiscussionFeatureIds)
                items.Add(new ActivityItem(ActivityKind.Planning, ResolveTeamLabel(id), null, null));
        }
        // The volatile field is read once, so the null check and the scan use the same tracker
        // even if it is replaced concurrently.
        var commitMsg = _commitMsg;
        if (commitMsg is not null)
            foreach (var label in commitMsg.SnapshotLabels())
                items.Add(new ActivityItem(ActivityKind.CommitMessage, label, null, null));
        var cognit = _cognit;
        if (cognit is not null)
            foreach (var call in cognit.GetActive())
                if (!string.Equals(call.Role, "changelog", StringComparison.Ordinal))
                    items.Add(new ActivityItem(ActivityKind.Cognit,
                        CognitActivityTracker.Describe(call, cognit.MachineNameResolver), null, null)
                    { FellBackToClaude = call.FellBackToClaude });
        var background = _background;
        if (background is not null)
            foreach (var a in background.Activities)
                items.Add(new ActivityItem(a.Kind, a.Description, null, null));
        return items;
    }

    // The registries' current entries, attributed to their project path.
    private List<ActivityEntry> ComputeActivityEntries()
    {
        if (_computeActivityEntriesOverride is not null) return _computeActivityEntriesOverride();
        var entries = new List<ActivityEntry>();
        // Without a tab host the result is always empty, and registered teams, reviews, planners
        // and schedules are skipped too.
        if (_tabHost is null) return entries;
        foreach (var tab in _tabHost.Tabs)
            foreach (var chat in tab.ChatSessions)
            {
                var kind = MapSessionKind(ClassifySessionBusy(
                    chat.IsProcessing, chat.HasPendingControlRequest,
                    chat.CliService.IsProcessRunning));
                if (kind is null) continue;
                var name = chat.LinkedSubTab?.Title ?? "Untitled";
                // Path precedence is the chat's working directory, then the tab's project path,
                // then empty.
                var path = chat.WorkingDirectory ?? tab.ProjectPath ?? string.Empty;
                entries.Add(new ActivityEntry(kind.Value, name, null, path, chat.CurrentChatId, null, null));
            }
        foreach (var sub in _tabHost.GlobalSubChatItems)
            if (sub.IsRunning)
                entries.Add(new ActivityEntry(ProjectActivityKind.SubChat, sub.Title,
                    sub.StartTime, ResolveSubChatProjectPath(sub.ProjectName), sub.Id, sub.Role, null));
        List<TeamOrchestratorService> orchestrators;
        List<(ProjectReviewService, string)> reviews;
        List<IPlanningActivitySource> planners;
        lock (_sourcesLock)
        {
            orchestrators = _orchestrators.ToList();
            reviews = _reviews.ToList();
            planners = _planners.ToList();
        }
        // One row per busy worker session, not per orchestrator, attributed
        // to the session's project path.
        foreach (var o in orchestrators)
            foreach (var (state, _, _, _, ticketRef, _, projectPath) in o.GetAllSessionSnapshots())
                if (string.Equals(state, OrchestratorState.Running.ToString(), StringComparison.Ordinal)
                    && !string.IsNullOrEmpty(ticketRef))
                    entries.Add(new ActivityEntry(ProjectActivityKind.TeamWorker,
                        ResolveTeamLabel(ticketRef), null, projectPath ?? string.Empty, null, null, ticketRef));
        foreach (var (review, path) in reviews)
            if (review.IsRunning)
                entries.Add(new ActivityEntry(ProjectActivityKind.ProjectReview, "Code review", null, path, null, null, null));
        if (_background is not null)
            foreach (var a in _background.Activities)
                entries.Add(new ActivityEntry(ProjectActivityKind.BackgroundActivity, a.Description, a.StartedAtUtc, string.Empty, a.ChatId, null, null));
        // Planning and discussion chats project into entries via
        // PlanningActivityProjection; the title is the feature title and the
        // project path is resolved from the backlog rows.
        foreach (var p in planners)
            entries.AddRange(PlanningActivityProjection.Project(
                p.PlanningFeatureIds, p.DiscussionFeatureIds,
                ResolveTeamLabel, p.GetSessionStartedAt,
                id => _backlog?.GetFeatureById(id)?.ProjectPath ?? string.Empty));

        // Active schedule script runs, read straight from the injected service
        // rather than a held list.
        var schedules = _schedules;
        if (schedules is not null)
            entries.AddRange(schedules.GetActiveScriptRuns());

        return entries;
    }

    private string ResolveSubChatProjectPath(string projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName))
            return string.Empty;
        // A name containing either separator is taken as a path already and is returned unchanged.
        if (projectName.Contains('\\') || projectName.Contains('/'))
            return projectName;
        // The tab host is non-null here, since the only caller returns early without one.
        foreach (var tab in _tabHost!.Tabs)
        {
            var projectPath = tab.ProjectPath;
            // The folder name is matched case-insensitively and the first matching tab wins. For
            // example, "app" matches "C:\\src\\app\\".
            if (!string.IsNullOrEmpty(projectPath) &&
                string.Equals(Path.GetFileName(projectPath.TrimEnd('\\', '/')), projectName,
                    StringComparison.OrdinalIgnoreCase))
                return projectPath;
        }
        return string.Empty;
    }

    // A session is busy only while its CLI process is running: Processing
    // when a turn is in flight, AwaitingAnswer when a control request is
    // pending, otherwise Idle.
    public enum SessionBusyKind { Idle, Processing, AwaitingAnswer }

    // Per-session host attribution. Only a mesh-driven chat (one whose CLI
    // backend carries a mesh session id) is tagged, with the local machine's
    // identity; a direct chat is tagged null.
    internal static (string? MeshSessionId, string? MeshSessionHost) AttributeSessionHost(
        string? meshSessionId, Func<string>? localMachineIdProvider)
            => (meshSessionId,
                meshSessionId is null ? null : localMachineIdProvider?.Invoke());

    // The processing-vs-awaiting axis projected onto the entry kind.
    internal static ProjectActivityKind? MapSessionKind(SessionBusyKind busy) => busy switch
    {
        SessionBusyKind.Processing => ProjectActivityKind.MainChat,
        SessionBusyKind.AwaitingAnswer => ProjectActivityKind.PendingQuestion,
        _ => null,
    };

    internal static SessionBusyKind ClassifySessionBusy(
        bool isProcessing, bool hasPendingControlRequest, bool isProcessRunning)
    {
        // When a turn is in flight and a control request is also pending, Processing wins.
        if (isProcessing && isProcessRunning) return SessionBusyKind.Processing;
        if (hasPendingControlRequest && isProcessRunning) return SessionBusyKind.AwaitingAnswer;
        return SessionBusyKind.Idle;
    }

    /// <summary>
    /// Review rows always read "Code review", whatever the label. Kinds not listed, Chat and
    /// SubChat among them, show the bare label.
    /// </summary>
    public static string ProjectBusyName(ActivityItem item) => item.Kind switch
    {
        ActivityKind.PendingQuestion => $"Awaiting answer: {item.Label}",
        ActivityKind.TeamPhase => $"Team: {item.Label}",
        ActivityKind.ProjectReview => "Code review",
        // item.Label is the feature title (ResolveTeamLabel), not the raw id.
        ActivityKind.Planning => $"Planning: {item.Label}",
        ActivityKind.Cognit => item.Label,
        _ => item.Label,
    };

    /// <summary>
    /// Compose the footer's busy-names list from its
    /// independent input sources. Order is fixed: user chats, then pending
    /// questions, then sub-chats, then teams, then reviews, then any
    /// additional background activity.
    /// </summary>
    public static List<string> ComposeBusyNames(
        IEnumerable<string> processingChatNames,
        IEnumerable<string> runningSubChatTitles,
        IEnumerable<TeamActivitySnapshot> teams,
        IEnumerable<bool> reviewRunningStates,
        IEnumerable<string> backgroundActivityDescriptions,
        IEnumerable<string>? pendingQuestionChatNames = null)
    {
        var names = new List<string>();
        names.AddRange(processingChatNames);
        // Pending questions sit between chats and sub-chats only when supplied. With null they are
        // simply absent.
        if (pendingQuestionChatNames is not null) names.AddRange(pendingQuestionChatNames);
        names.AddRange(runningSubChatTitles);
        foreach (var t in teams)
        {
            // A team is listed only while Running and with an active phase. Either one alone adds
            // no name.
            if (t.State != OrchestratorState.Running || !t.HasActivePhase) continue;
            names.Add($"Team: {t.Label}");
        }
        // Each running review adds its own "Code review" row, so two running reviews give two
        // identical names.
        foreach (var isRunning in reviewRunningStates)
        {
            if (!isRunning) continue;
            names.Add("Code review");
        }
        names.AddRange(backgroundActivityDescriptions);
        return names;
    }

    /// <summary>
    /// This is true exactly when the composed list has at least one name. An empty input everywhere
    /// gives false.
    /// </summary>
    public static bool ComposeBusy(
        IEnumerable<string> processingChatNames,
        IEnumerable<string> runningSubChatTitles,
        IEnumerable<TeamActivitySnapshot> teams,
        IEnumerable<bool> reviewRunningStates,
        IEnumerable<string> backgroundActivityDescriptions,
        IEnumerable<string>? pendingQuestionChatNames = null)
        => ComposeBusyNames(processingChatNames, runningSubChatTitles, teams,
            reviewRunningStates, backgroundActivityDescriptions, pendingQuestionChatNames).Count > 0;

    private string ResolveTeamLabel(string featureId)
    {
        // An empty id shows "active phase". A feature that is missing or has no title falls back
        // to the raw id.
        if (string.IsNullOrEmpty(featureId)) return "active phase";
        var feature = _backlog?.GetFeatureById(featureId);
        return string.IsNullOrEmpty(feature?.Title) ? featureId : feature!.Title;
    }
}

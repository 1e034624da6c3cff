using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Watches backlog features and sends system notifications to the originating chat session
/// when a feature reaches a terminal state (done, failed, needs_input).
/// When the target session is closed, notifications are queued and flushed on next app start.
/// </summary>
public class TeamCompletionNotifierService : IDisposable
{
    private readonly BacklogService _backlogService;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Delegate fields are volatile so setters can rewire them from any thread. Readers copy them
    /// into a local before calling.
    /// </summary>
    private volatile Func<string, IChatNotificationTarget?>? _sessionLookup;
    private volatile SystemMessageTargetResolver? _targetResolver;
    // Opens (or focuses) the triage chat for a failed task that has no originating chat.
    private volatile Func<string, Task>? _triageChatLauncher;
    private volatile Func<string, string, Task<IChatNotificationTarget?>>? _chatReviveLauncher;
    private volatile Func<string, bool>? _chatExistsInHistory;
    private volatile Func<bool>? _limitHoldGate;
    // Invoked (best-effort) when an originating chat's last outstanding delegated task completed.
    // A chat with other still-outstanding tasks is left alone.
    private volatile Action<string>? _lastOriginatingTaskCompletedSink;
    // Clears chat-side inbox items the coordinator has already acted on; returns how many
    // suppressions were applied.
    private volatile Func<string, InboxCorrelation?, int>? _inboxSuppressor;
    /// <summary>
    /// An int so Interlocked.Exchange can set it exactly once; nonzero means disposed.
    /// </summary>
    private volatile int _disposed;
    /// <summary>
    /// True whenever a LimitHeld row may be queued. FlushLimitHeld returns at once while it is
    /// false.
    /// </summary>
    private volatile bool _maybeLimitHeld;

    // Pending-queue growth bounds.
    // Total-queue cap: past this, EnqueuePendingLocked drops the oldest entries so an
    // indefinitely-offline chat can't grow the queue without bound.
    private const int MaxPendingTotal = 500;
    // Unaddressed-item cap: PruneUnaddressedLocked enforces BOTH this and UnaddressedTtl.
    private const int MaxUnaddressedPending = 100;
    /// <summary>
    /// Example: an unaddressed item created 31 days ago is dropped at the next prune.
    /// </summary>
    private static readonly TimeSpan UnaddressedTtl = TimeSpan.FromDays(30);

    // How many times a failed task may be routed before further routes are suppressed.
    private const int MaxFailureRoutes = 3;
    // How many authorless failed tasks may open a triage tab per Load() backfill.
    private const int MaxTriageTabsPerLoad = 3;

    // Test seams: tests point these at a temp dir and a controllable clock. Defaults preserve
    // production behaviour.
    internal Func<DateTime>? NowUtcOverride;
    internal string? PersistPathOverride;
    internal Func<bool>? PersistGate;
    private DateTime NowUtc() => NowUtcOverride?.Invoke() ?? DateTime.UtcNow;
    private string EffectivePendingFilePath => PersistPathOverride ?? DefaultPendingFilePath;
    /// <summary>
    /// A null gate means mutable; only a gate returning false freezes the queue. That blocks saves,
    /// removals, EnqueuePendingIfAbsent and backlog handling, while other enqueues still change the
    /// in-memory list.
    /// </summary>
    private bool CanMutateQueue() => PersistGate?.Invoke() != false;

    // Track previously seen statuses to detect transitions
    private readonly Dictionary<string, FeatureStatus> _lastSeenStatus = new();
    /// <summary>
    /// Guards the pending queue, last-seen statuses, batch buffer, debounce timer reference and
    /// deferred map.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Persisted as JSON in the pending file. Parameters need defaults so rows written without them
    /// still deserialise. Value equality is relied on by FlushPendingForChat.
    /// </summary>
    internal record PendingNotification(
        string ChatId, string Text, DateTime CreatedAt, bool TriggersClaudeTurn = false, string? ProjectPath = null,
        InboxCorrelation? Correlation = null, string? Id = null, bool Unaddressed = false, string? FeatureId = null,
        bool LimitHeld = false);
    private List<PendingNotification> _pendingQueue = new();
    private static readonly string DefaultPendingFilePath = Path.Combine(AppPaths.StateRoot, "QuaraLia", "pending-team-notifications.json");

    // Debounced batch state: tracks completed features per chatId, flushes after 5s of quiet
    private readonly Dictionary<string, List<(BacklogFeature Feature, string Kind)>> _batchBuffer = new();
    /// <summary>
    /// Created by the first buffered done and disposed when the buffer empties; null otherwise.
    /// </summary>
    private Timer? _debounceTimer;

    // Done notifications are deferred while the task's auto-commit is still pending. Parked here
    // until AutoCommitCompletedAt is stamped, the feature is gone, or the timeout fires. Keyed by
    // featureId; one entry per deferred feature.
    private readonly Dictionary<string, DeferredDone> _deferredDone = new();
    private static readonly TimeSpan AutoCommitNotifyTimeout = TimeSpan.FromSeconds(60);

    private sealed class DeferredDone
    {
        public required string FeatureId { get; init; }
        public required DateTime Deadline { get; init; }
        public Timer? Timer;
        /// <summary>
        /// 0 until resolved, then 1. Only ResolveDeferred changes it, through Interlocked.Exchange.
        /// </summary>
        public int Delivered;
    }
    /// <summary>
    /// Idea text beyond this many characters is truncated in the triage seed.
    /// </summary>
    private const int TriageSeedIdeaLength = 4000;

    public TeamCompletionNotifierService(BacklogService backlogService, IUiDispatcher ui)
    {
        ArgumentNullException.ThrowIfNull(backlogService);
        ArgumentNullException.ThrowIfNull(ui);
        _backlogService = backlogService;
        _ui = ui;
    }

    /// <summary>Sets the callback used to look up a chat session by ChatId.</summary>
    public void SetSessionLookup(Func<string, IChatNotificationTarget?> lookup) => _sessionLookup = lookup;

    /// <summary>Wires the per-project tracker so notifications for project-less tasks route to that project's chat.</summary>
    public void SetTargetResolver(SystemMessageTargetResolver? resolver) => _targetResolver = resolver;

    /// <summary>
    /// Wires the action that opens the triage chat for a failed task with no originating chat.
    /// </summary>
    public void SetTriageChatLauncher(Func<string, Task>? launcher) => _triageChatLauncher = launcher;

    /// <summary>
    /// Wires the background chat-history revive used by TryReviveAndDeliverAsync.
    /// </summary>
    public void SetChatReviveLauncher(Func<string, string, Task<IChatNotificationTarget?>>? launcher) => _chatReviveLauncher = launcher;

    /// <summary>Wires the probe that checks whether a chat has resumable history on disk.</summary>
    public void SetChatExistsProbe(Func<string, bool>? probe) => _chatExistsInHistory = probe;

    /// <summary>Wires the TURN-LIMIT-HOLD gate (true = the shared usage window is exhausted).</summary>
    public void SetLimitHoldGate(Func<bool>? gate) => _limitHoldGate = gate;

    /// <summary>
    /// Wires the originating-chat-went-to-sleep signal (see _lastOriginatingTaskCompletedSink).
    /// </summary>
    public void SetLastOriginatingTaskCompletedSink(Action<string>? sink) => _lastOriginatingTaskCompletedSink = sink;

    /// <summary>
    /// Wires the chat-side InboxItem suppression applied when the coordinator acts on a delegation.
    /// </summary>
    public void SetInboxSuppressor(Func<string, InboxCorrelation?, int>? suppressor) => _inboxSuppressor = suppressor;

    private bool LimitHoldClosed()
    {
        // Copied to a local so a concurrent SetLimitHoldGate cannot null it between the check and
        // the call.
        var gate = _limitHoldGate;
        if (gate is null) return false;
        // A throwing gate counts as open, so delivery proceeds.
        try { return gate(); } catch { return false; }
    }

    /// <summary>Returns the pending notifications for debug/test purposes.</summary>
    public List<object> GetPendingItems()
    {
        lock (_lock)
        {
            // Unaddressed rows appear with an empty chatId.
            return _pendingQueue.Select(p => (object)new { chatId = p.ChatId, text = p.Text, createdAt = p.CreatedAt.ToString("o") }).ToList();
        }
    }

    /// <summary>Internal snapshot (typed records) for tests.</summary>
    internal List<PendingNotification> GetPendingSnapshotForTest()
    {
        lock (_lock) return _pendingQueue.ToList();
    }

    // Test helper: drive one debounce-timer callback synchronously.
    internal void FlushBatchBufferForTest() => FlushBatchBuffer();
    // Tests: force the auto-commit wait's deadline without sleeping out the 60s window.
    internal void FireDeferredDeadlineForTest()
    {
        List<DeferredDone> parked;
        lock (_lock) parked = _deferredDone.Values.ToList();
        foreach (var rec in parked) ResolveDeferred(rec);
    }
    internal IReadOnlyList<object> SnapshotDeferredForTest()
    {
        lock (_lock) return _deferredDone.Values.Cast<object>().ToList();
    }
    internal void ResolveDeferredForTest(object rec) => ResolveDeferred((DeferredDone)rec);
    internal int DeferredCountForTest()
    {
        lock (_lock) return _deferredDone.Count;
    }

    /// <summary>
    /// Counts of queued notifications, keyed by ChatId.
    /// </summary>
    public Dictionary<string, int> GetPendingCountsByChat()
    {
        lock (_lock)
        {
            // Unaddressed rows are counted under the key "".
            return _pendingQueue.GroupBy(p => p.ChatId).ToDictionary(g => g.Key, g => g.Count());
        }
    }

    /// <summary>
    /// Enqueues a pending notification (for testing or manual operation).
    /// <paramref name="correlation"/> is an opaque payload the notifier passes through verbatim so
    /// team.listPending can surface a structured InboxItem.
    /// </summary>
    public void EnqueuePending(string chatId, string text, DateTime createdAt, InboxCorrelation? correlation = null,
        string? id = null, bool triggersClaudeTurn = false, string? projectPath = null)
    {
        // The id is auto-generated on enqueue unless the caller supplies one.
        lock (_lock) EnqueuePendingLocked(new PendingNotification(chatId, text, createdAt, triggersClaudeTurn, projectPath, correlation, id));
    }

    /// <summary>
    /// Enqueues only when no pending item with the same caller-supplied <paramref name="id"/>
    /// already exists. Returns true when the item is queued (fresh or already present) and false
    /// when the queue is frozen.
    /// </summary>
    public bool EnqueuePendingIfAbsent(string chatId, string text, DateTime createdAt, string id, bool triggersClaudeTurn = false, string? projectPath = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        lock (_lock)
        {
            if (!CanMutateQueue()) return false;
            // Matched by Id only. A row with the same id but different text stays as it is, and
            // true is still returned.
            if (_pendingQueue.Any(p => p.Id == id)) return true;
            EnqueuePendingLocked(new PendingNotification(chatId, text, createdAt, triggersClaudeTurn, projectPath, Id: id));
            return true;
        }
    }

    /// <summary>Test seam: enqueue a pending item without attempting delivery.</summary>
    internal void EnqueuePendingForTest(string chatId, string text, DateTime createdAt, InboxCorrelation? correlation = null)
        => EnqueuePending(chatId, text, createdAt, correlation);

    /// <summary>
    /// Attempts immediate session delivery for one chat, queueing when it cannot be delivered.
    /// </summary>
    public void NotifyChat(string chatId, string text, string? projectPath = null, bool triggersClaudeTurn = false)
        => EnqueueOrDeliver(chatId, text, triggersClaudeTurn, projectPath);

    /// <summary>
    /// Delivers or queues a turn-starting notification with an explicit caller-supplied
    /// notification id. Returns false (and queues nothing) if an item with that exact id is
    /// already pending.
    /// </summary>
    public bool NotifyChatConsult(string chatId, string text, string? projectPath, string notificationId)
    {
        ArgumentException.ThrowIfNullOrEmpty(notificationId);
        lock (_lock)
        {
            // Only queued rows are checked. An item already handed to a session or still being
            // dispatched is not seen.
            if (_pendingQueue.Any(p => p.Id == notificationId))
            {
                CoreDiagnostics.Log("TEAM_NOTIFIER", $"Consult dedup: id={notificationId} already pending for chatId={chatId}, skipping");
                return false;
            }
        }
        EnqueueOrDeliver(chatId, text, triggersClaudeTurn: true, projectPath, notificationId: notificationId);
        return true;
    }

    /// <summary>
    /// Queues a notification with no originating chat; team.listPending surfaces it as an
    /// Unaddressed InboxItem.
    /// </summary>
    public void EnqueueUnaddressed(string text, DateTime createdAt, string? featureId = null)
    {
        lock (_lock)
        {
            // If an item for this feature is already queued, leave it alone.
            if (featureId != null && _pendingQueue.Any(p => p.Unaddressed && p.FeatureId == featureId)) return;
            // Deduplicated per featureId only; without a featureId every call adds a row.
            EnqueuePendingLocked(new PendingNotification("", text, createdAt, Unaddressed: true, FeatureId: featureId));
        }
    }

    /// <summary>Test seam: queue an unaddressed item without attempting delivery.</summary>
    internal void EnqueueUnaddressedForTest(string text, DateTime createdAt, string? featureId = null)
        => EnqueueUnaddressed(text, createdAt, featureId);

    /// <summary>
    /// Loads persisted pending notifications and sets up backlog watching.
    /// </summary>
    public void Load()
    {
        LoadPendingQueue();
        // A frozen queue (test instance) suppresses everything below.
        if (!CanMutateQueue()) return;

        // Record current state of all features
        lock (_lock)
        {
            _lastSeenStatus.Clear();
            foreach (var f in _backlogService.GetFeatures())
                _lastSeenStatus[f.Id] = f.Status;
        }

        // Clear persisted FailureRoutedAt if not PlanningFailed
        foreach (var f in _backlogService.GetFeatures())
        {
            // Non-failed, non-terminal features lose a leftover claim so a later failure can be
            // routed again. FailureRouteCount is kept, so the churn cap still applies.
            if (f.Status != FeatureStatus.PlanningFailed && !TerminalStatuses.Contains(f.Status))
            {
                if (f.FailureRoutedAt != null)
                    _backlogService.ModifyFeature(f.Id, x => x.FailureRoutedAt = null);
            }
        }

        // Route already-failed tasks on startup. Authorless tasks are capped per Load();
        // deferred ones stay unrouted so the next Load() picks them up.
        int authorlessRoutedThisLoad = 0;
        foreach (var f in _backlogService.GetFeatures())
        {
            if (f.Status != FeatureStatus.PlanningFailed) continue;
            if (f.FailureRoutedAt != null) continue;
            bool authorless = f.CreatedByChatId == null;
            // The cap counts routing attempts for authorless features, including ones RouteFailed
            // then skips. Failures with a creating chat are never capped.
            if (authorless && authorlessRoutedThisLoad >= MaxTriageTabsPerLoad)
            {
                CoreDiagnostics.Log("TEAM_NOTIFIER",
                    $"Backfill triage-tab cap ({MaxTriageTabsPerLoad}) reached — deferring authorless failed task {f.Id} to next backfill");
                continue;
            }
            RouteFailed(f);
            if (authorless) authorlessRoutedThisLoad++;
        }

        // Route infra-exhausted phases that were never escalated.
        RouteInfraExhaustions(_backlogService.GetFeatures());

        // Same backfill for background-wait exhaustion.
        RouteBackgroundWaitExhaustions(_backlogService.GetFeatures());

        // Unsubscribing first keeps a repeated Load from attaching the handler twice.
        _backlogService.OnChanged -= HandleBacklogChanged;
        _backlogService.OnChanged += HandleBacklogChanged;

        _backlogService.OnExternalChange -= HandleBacklogChanged;
        _backlogService.OnExternalChange += HandleBacklogChanged;
    }

    /// <summary>Drops matching queued items for a chat. No-op while the queue is frozen.</summary>
    public int RemovePending(string chatId, Func<InboxCorrelation?, bool> match)
    {
        ArgumentNullException.ThrowIfNull(match);
        lock (_lock)
        {
            if (!CanMutateQueue()) return 0;
            // Unaddressed rows sit under ChatId="" and are surfaced under every chat, so
            // removals must match them too.
            int removed = _pendingQueue.RemoveAll(p => (p.ChatId == chatId || p.Unaddressed) && match(p.Correlation));
            if (removed > 0) SavePendingQueue();
            return removed;
        }
    }

    /// <summary>Returns the chat's own queued notifications (ChatId == <paramref name="chatId"/>)
    /// PLUS every Unaddressed item (ChatId == ""), oldest-first. Nondestructive.</summary>
    public List<InboxItem> ListPending(string chatId)
    {
        lock (_lock)
            return _pendingQueue.Where(p => p.ChatId == chatId || p.Unaddressed).Select(ToInboxItem).ToList();
    }

    private static InboxItem ToInboxItem(PendingNotification p) => new(
        // Rows without an Id get "", which never matches a real handle.
        Id: p.Id ?? "",
        Kind: "team",
        SourceKind: p.Correlation?.SourceKind.ToString(),
        FeatureId: p.Correlation?.FeatureId,
        EscalationCorrelationId: p.Correlation?.EscalationSessionId,
        Preview: InboxItem.MakePreview(p.Text),
        CreatedAt: p.CreatedAt.ToString("o"),
        Handled: false,
        ChatId: p.ChatId,
        Text: p.Text,
        TriggersClaudeTurn: p.TriggersClaudeTurn);

    /// <summary>
    /// Returns a snapshot of ALL queued (not-yet-delivered) items across every chat, without
    /// mutating the queue.
    /// </summary>
    public List<InboxItem> ListAllPending()
    {
        lock (_lock)
            return _pendingQueue.Select(ToInboxItem).ToList();
    }

    /// <summary>
    /// Chat-scoped targeted drain: removes queued items whose id matches one of the given ids and
    /// that belong to <paramref name="chatId"/> (or are Unaddressed). A no-op while the queue is frozen.
    /// </summary>
    public int RemoveByIds(string? chatId, IReadOnlyCollection<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0) return 0;
        // Reuse the caller's set when it already is one.
        var set = ids as HashSet<string> ?? new HashSet<string>(ids);
        lock (_lock)
        {
            if (!CanMutateQueue()) return 0;
            int removed = _pendingQueue.RemoveAll(p =>
                p.Id != null && set.Contains(p.Id) && (p.ChatId == chatId || p.Unaddressed));
            if (removed > 0) SavePendingQueue();
            return removed;
        }
    }

    /// <summary>
    /// Ownership-blind targeted drain (id-only).
    /// </summary>
    public int RemoveByIdAnyChat(IReadOnlyCollection<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0) return 0;
        var set = ids as HashSet<string> ?? new HashSet<string>(ids);
        lock (_lock)
        {
            if (!CanMutateQueue()) return 0;
            // Ignores ChatId and Unaddressed; any row with a matching id is removed.
            int removed = _pendingQueue.RemoveAll(p => p.Id != null && set.Contains(p.Id));
            if (removed > 0) SavePendingQueue();
            return removed;
        }
    }

    /// <summary>
    /// Flushes queued notifications for a chat once it becomes active.
    /// </summary>
    public void FlushPendingForChat(string chatId)
    {
        // Looked up outside _lock. The same-session test below relies on the lookup returning one
        // instance per live chat.
        var session = _sessionLookup?.Invoke(chatId);

        // Remove from queue: this chat's own items plus items for any other chatId whose
        // resolved session is the same instance.
        List<PendingNotification> toSend;
        lock (_lock)
        {
            // A row also moves when its own ChatId resolves to the same session object as chatId
            // (reference comparison), so items queued under another id that maps to this session
            // are flushed too. Unaddressed rows are never flushed here; they stay for ListPending.
            toSend = _pendingQueue.Where(p => !p.Unaddressed &&
                (p.ChatId == chatId || (session != null && p.ChatId != chatId && _sessionLookup?.Invoke(p.ChatId) == session))).ToList();
            // Nothing to send: return without saving.
            if (toSend.Count == 0) return;
            var sendSet = toSend.ToHashSet();
            // PendingNotification is a record, so the set matches by value. A value-identical
            // duplicate is already in toSend, so no row is removed without being handled below.
            _pendingQueue.RemoveAll(sendSet.Contains);
        }

        var unflushed = new List<PendingNotification>();
        foreach (var n in toSend)
        {
            var nid = n.Id ?? "-";
            // Hold a turn-starter under a closed limit gate; revive a disposed session otherwise.
            if (n.TriggersClaudeTurn && LimitHoldClosed())
            {
                CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(nid, "held-for-limit", "usage-window-exhausted", n.ChatId));
                // Marked LimitHeld so FlushLimitHeld finds it when the gate reopens. A plain
                // requeue would wait for the next FlushPendingForChat instead.
                unflushed.Add(n with { LimitHeld = true });
                continue;
            }
            try
            {
                var liveSession = _sessionLookup?.Invoke(n.ChatId);
                CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(nid, "target-resolved", NotificationDiagnostics.ResolveReason(liveSession, n.ChatId), n.ChatId));
                // A disposed session is treated like a missing one and goes through revive.
                if (liveSession != null && !liveSession.IsDisposed)
                {
                    if (n.TriggersClaudeTurn)
                        _ = TriggerSystemMessageWithRequeueAsync(liveSession, n);
                    else
                    {
                        liveSession.AppendSystemNotification(n.Text, n.Correlation);
                        CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(nid, "delivered", "flush-append", n.ChatId));
                    }
                }
                else
                    _ = ReviveAndDeliverOrRequeueAsync(n);
            }
            catch (Exception ex)
            {
                unflushed.Add(n);
                CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(nid, "pending", "flush-failed", n.ChatId));
                CoreDiagnostics.Log("TEAM_NOTIFIER", $"Delivery failed for chatId={n.ChatId}: {ex.Message}");
            }
        }

        // Re-queue any that failed or were held.
        lock (_lock)
        {
            // Requeued rows go to the end, after anything enqueued meanwhile, so they are the last
            // to be evicted by the total cap.
            _pendingQueue.AddRange(unflushed);
            if (unflushed.Exists(p => p.LimitHeld)) _maybeLimitHeld = true;
            // Saved even when nothing was requeued, because the removal above has not been
            // persisted yet.
            SavePendingQueue();
        }
    }

    /// <summary>
    /// Closed→open edge of the usage-window gate: releases gate-held items for live OR dead chats.
    /// </summary>
    public void FlushLimitHeld(bool force = false)
    {
        // Fast path: the latch is only set once a held row may exist.
        if (!_maybeLimitHeld) return;
        // A normal call does nothing while the gate is still closed; force skips this check.
        if (!force && LimitHoldClosed()) return;
        List<PendingNotification> held;
        lock (_lock)
        {
            if (!CanMutateQueue()) return;
            held = _pendingQueue.Where(p => p.LimitHeld).ToList();
            // The latch is cleared under _lock before the emptiness check. Any row held again by
            // EnqueueOrDeliver below goes through EnqueuePendingLocked, which sets the latch
            // again.
            _maybeLimitHeld = false;
            if (held.Count == 0) return;
            _pendingQueue.RemoveAll(p => p.LimitHeld);
        }
        foreach (var n in held)
            EnqueueOrDeliver(n.ChatId, n.Text, n.TriggersClaudeTurn, n.ProjectPath, n.Correlation,
                notificationId: n.Id, createdAt: n.CreatedAt, bypassLimitHold: force);
        // Persists the removal above when every held item was delivered and nothing re-entered the
        // queue.
        lock (_lock) SavePendingQueue();
    }

    private async Task TriggerSystemMessageWithRequeueAsync(IChatNotificationTarget session, PendingNotification notification)
    {
        try
        {
            await session.TriggerSystemMessageAsync(notification.Text, rethrowOnFailure: true, correlation: notification.Correlation, notificationId: notification.Id, projectPath: notification.ProjectPath);
        }
        catch (Exception ex)
        {
            // Requeued with its original id and createdAt.
            lock (_lock) EnqueuePendingLocked(notification);
            CoreDiagnostics.Log("TEAM_NOTIFIER", $"Triggered delivery failed for chatId={notification.ChatId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Attempts to revive a chat's session from its persisted history and deliver
    /// <paramref name="text"/> into it. Returns false — leaving the notification for the caller to
    /// queue — when no revive launcher or history probe is wired, the chat has no persisted
    /// history, the probe or revive throws, or the revived session is unavailable.
    /// </summary>
    private async Task<bool> TryReviveAndDeliverAsync(string chatId, string text, bool triggersClaudeTurn, string? projectPath, InboxCorrelation? correlation = null, string? notificationId = null)
    {
        // A fresh id is used only for tracing when none was given.
        var notifyId = notificationId ?? Guid.NewGuid().ToString("N");
        var launcher = _chatReviveLauncher;
        var probe = _chatExistsInHistory;
        // Without both hooks no revive is attempted.
        if (launcher is null || probe is null) return false;

        bool exists;
        try { exists = probe(chatId); }
        catch (Exception ex) { CoreDiagnostics.Log("TEAM_NOTIFIER", $"Chat-history probe failed for chatId={chatId}: {ex.Message}"); return false; }
        if (!exists) return false;

        IChatNotificationTarget? target;
        try { target = await launcher(chatId, projectPath); }
        catch (Exception ex) { CoreDiagnostics.Log("TEAM_NOTIFIER", $"Background revive failed for chatId={chatId}: {ex.Message}"); return false; }
        if (target is null || target.IsDisposed) return false;

        if (triggersClaudeTurn)
            await target.TriggerSystemMessageAsync(text, rethrowOnFailure: true, correlation, notificationId: notifyId, projectPath: projectPath);
        else
        {
            target.AppendSystemNotification(text, correlation);
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "delivered", "revived-append", chatId));
        }
        return true;
    }

    // Revive-then-deliver for a flushed item; requeues it when the revive cannot deliver.
    private async Task ReviveAndDeliverOrRequeueAsync(PendingNotification notification)
    {
        try
        {
            if (await TryReviveAndDeliverAsync(notification.ChatId, notification.Text, notification.TriggersClaudeTurn, notification.ProjectPath, notification.Correlation, notification.Id))
                return;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEAM_NOTIFIER", $"Revive delivery failed for chatId={notification.ChatId}: {ex.Message}");
        }
        CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notification.Id ?? "-", "pending", "revive-requeue", notification.ChatId));
        // Reached on both a false return and an exception.
        lock (_lock) EnqueuePendingLocked(notification);
    }

    public void Dispose()
    {
        // The exchange makes Dispose run once; a second call returns immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _backlogService.OnChanged -= HandleBacklogChanged;
        _backlogService.OnExternalChange -= HandleBacklogChanged;

        Timer? timer;
        lock (_lock)
        {
            timer = _debounceTimer;
            _debounceTimer = null;
        }
        // Wait (bounded) for an in-flight debounce callback to finish.
        if (timer != null)
        {
            using var timerDone = new ManualResetEvent(false);
            // Dispose(WaitHandle) returns false when the timer was already disposed, and then
            // nothing would signal the event. Otherwise the wait for a running callback is capped
            // at 5 seconds.
            if (timer.Dispose(timerDone))
                timerDone.WaitOne(TimeSpan.FromSeconds(5));
        }

        // Drain buffered completions into the persisted queue.
        Dictionary<string, List<(BacklogFeature Feature, string Kind)>> buffered;
        lock (_lock)
        {
            // Copied so formatting happens outside _lock; each enqueue below takes the lock again.
            buffered = new Dictionary<string, List<(BacklogFeature Feature, string Kind)>>(_batchBuffer);
            _batchBuffer.Clear();
        }
        // Buffered completions are queued, not delivered. Each chat gets one batched row with a
        // fresh id for a later flush.
        foreach (var (chatId, items) in buffered)
        {
            var batchText = BuildBatchText(items);
            var drainNotifyId = Guid.NewGuid().ToString("N");
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(drainNotifyId, "pending", "dispose-batch-drain", chatId));
            // Stamped with the system clock, not the NowUtc seam.
            lock (_lock) EnqueuePendingLocked(new PendingNotification(chatId, batchText, DateTime.UtcNow, Id: drainNotifyId));
        }

        // Release every parked done notification.
        List<DeferredDone> parked;
        lock (_lock) parked = _deferredDone.Values.ToList();
        // Parked done notifications are released now instead of waiting out their timers.
        // TryRegisterDeferredDone refuses new entries once _disposed is set, so this list is
        // final.
        foreach (var rec in parked) ResolveDeferred(rec);
    }

    /// <summary>
    /// Detects completed, failed, and needs-input transitions (all phases) and sends
    /// notifications to the originating chat session.
    /// </summary>
    private void HandleBacklogChanged()
    {
        // Also skipped while the queue is frozen, so a frozen instance never reacts to backlog
        // events.
        if (Volatile.Read(ref _disposed) != 0 || !CanMutateQueue()) return;

        var features = _backlogService.GetFeatures();
        // Hold _lock for all _lastSeenStatus access to prevent concurrent dictionary iteration
        List<(BacklogFeature Feature, string Kind)> transitions;
        lock (_lock)
        {
            // ComputeTransitions mutates _lastSeenStatus, so it runs under _lock. Delivery below
            // runs outside it.
            transitions = ComputeTransitions(features, _lastSeenStatus);
        }

        foreach (var (feature, kind) in transitions)
        {
            // Signal the originating chat only when this was its last outstanding delegated task.
            if (kind == "done" && feature.CreatedByChatId is { } originatingChatId
                && !HasOutstandingFeaturesForChatId(features, originatingChatId))
            {
                _lastOriginatingTaskCompletedSink?.Invoke(originatingChatId);
            }

            DeliverNotification(feature, kind);
        }

        // Release parked done notifications whose feature has meanwhile stamped
        // AutoCommitCompletedAt (or was removed).
        SweepDeferredDone();

        // Phase-status-only changes don't produce a feature transition, so exhausted phases are
        // re-scanned on every backlog change. Per-phase idempotent via InfraEscalatedAt.
        RouteInfraExhaustions(features);

        // Same for background-wait exhaustion, idempotent via BackgroundWaitEscalatedAt.
        RouteBackgroundWaitExhaustions(features);
    }

    /// <summary>
    /// Computes the set of (Feature, transitionKind) pairs that represent a notification
    /// transition, updating <paramref name="lastSeen"/> to reflect the current state and pruning
    /// entries for features that no longer exist.
    /// </summary>
    internal static List<(BacklogFeature Feature, string Kind)> ComputeTransitions(
        IReadOnlyList<BacklogFeature> features, IDictionary<string, FeatureStatus> lastSeen)
    {
        var transitions = new List<(BacklogFeature Feature, string Kind)>();
        var currentIds = new HashSet<string>(features.Count);

        foreach (var feature in features)
        {
            currentIds.Add(feature.Id);
            // A feature seen for the first time only records its status. One that first appears
            // already Done or PlanningFailed produces no transition.
            if (lastSeen.TryGetValue(feature.Id, out var oldStatus))
            {
                if (oldStatus != feature.Status)
                {
                    // Fire "recovered" only when leaving PlanningFailed
                    if (oldStatus == FeatureStatus.PlanningFailed && feature.Status != FeatureStatus.PlanningFailed)
                        transitions.Add((feature, "recovered"));
                    // A feature parked AwaitingUser by background-wait exhaustion is reported by
                    // RouteBackgroundWaitExhaustions instead.
                    if (feature.Status == FeatureStatus.Done)
                        transitions.Add((feature, "done"));
                    else if (feature.Status == FeatureStatus.AwaitingUser)
                    {
                        // Skipped so the chat does not also get a generic needs-input message for
                        // a background-wait park.
                        if (!IsBackgroundWaitPark(feature))
                            transitions.Add((feature, "awaiting"));
                    }
                    else if (feature.Status == FeatureStatus.PlanningFailed)
                        transitions.Add((feature, "failed"));

                    // Clear queued inbox items the coordinator no longer needs to act on.
                    if (InboxCoordinator.SuppressesQueuedInbound(feature.Status))
                        transitions.Add((feature, "drain"));
                }

                lastSeen[feature.Id] = feature.Status;
            }
            else
            {
                lastSeen[feature.Id] = feature.Status;
            }
        }

        // Prune status entries for features that are no longer present at all.
        var staleIds = lastSeen.Keys.Except(currentIds).ToList();
        foreach (var id in staleIds)
            lastSeen.Remove(id);

        return transitions;
    }

    // True when a phase's background wait was exhausted but not yet escalated by
    // RouteBackgroundWaitExhaustions.
    private static bool IsBackgroundWaitPark(BacklogFeature f)
    {
        if (f.Phases == null) return false;
        // Any exhausted but unescalated phase counts. Once RouteBackgroundWaitExhaustions stamps
        // every such phase, a later move to AwaitingUser is reported as "awaiting" again.
        return f.Phases.Any(p => p.BackgroundWaitExhaustedAt.HasValue && !p.BackgroundWaitEscalatedAt.HasValue);
    }

    // Whether ANY non-terminal delegated feature (Done, PlanningFailed, and Cancelled are
    // terminal) owned by this chat still exists.
    internal static bool HasOutstandingFeaturesForChatId(IReadOnlyList<BacklogFeature> features, string chatId)
        => features.Any(f => f.CreatedByChatId == chatId && !TerminalStatuses.Contains(f.Status));

    private static readonly HashSet<FeatureStatus> TerminalStatuses = new()
        { FeatureStatus.Done, FeatureStatus.PlanningFailed, FeatureStatus.Cancelled };

    private void DeliverNotification(BacklogFeature feature, string kind)
    {
        if (kind == "drain")
        {
            _inboxSuppressor?.Invoke(feature.CreatedByChatId, new InboxCorrelation(InboxSourceKind.TeamQuestion, feature.Id, null, string.Empty));
            return;
        }
        if (kind == "failed")
        {
            RouteFailed(feature);
            return;
        }

        // Recovery: clear FailureRoutedAt without delivering a notification.
        if (kind == "recovered")
        {
            var freshFeature = _backlogService.GetFeatureById(feature.Id);
            // Re-read because the transition snapshot may be stale. The stamp is cleared only
            // while the feature is non-terminal, so a Done or Cancelled feature keeps it.
            if (freshFeature != null && freshFeature.FailureRoutedAt is not null && !TerminalStatuses.Contains(freshFeature.Status))
            {
                _backlogService.ModifyFeature(freshFeature.Id, f => f.FailureRoutedAt = null);
            }
            return;
        }

        // Park the done notification while the task's auto-commit is still pending.
        if (kind == "done" && Volatile.Read(ref _disposed) == 0 && CanMutateQueue()
            && ShouldDeferDone(feature) && TryRegisterDeferredDone(feature.Id))
            return;

        // Look up target chat via backlog CreatedByChatId, falling back to the target resolver
        var chatId = feature.CreatedByChatId;
        // Only "done" and "awaiting" reach this point; drain, failed and recovered returned above.
        if (chatId == null)
        {
            var resolver = _targetResolver;
            if (resolver == null)
            {
                // No addressee at all: queue as an Unaddressed item.
                var fallbackTitle = TeamTaskLimits.OneLineTitle(feature);
                // A non-done kind falls back to the needs-input text with a question correlation,
                // the same as the addressed path below.
                var fallbackText = kind == "done" ? BuildDoneText(feature, fallbackTitle, autoCommitResolved: false) : $"⚠ Team needs your input on «{fallbackTitle}»: {feature.PlannerQuestion ?? "(no question provided)"}";
                var fallbackCorrelation = kind == "done" ? null : new InboxCorrelation(InboxSourceKind.TeamQuestion, feature.Id, null, InboxCorrelation.MakeQuestionId(feature.Id, feature.PlannerQuestion));
                var fallbackNotifyId = Guid.NewGuid().ToString("N");
                CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(fallbackNotifyId, "pending", "no-addressee-fallback", null));
                lock (_lock)
                {
                    // ChatId is "", so ListPending shows this row under every chat.
                    EnqueuePendingLocked(new PendingNotification("", fallbackText, DateTime.UtcNow, false, feature.ProjectPath, fallbackCorrelation, fallbackNotifyId, Unaddressed: true, FeatureId: feature.Id));
                }
                return;
            }
            // The resolver is consulted only for features with no creating chat.
            chatId = resolver.Resolve(projectPath: feature.ProjectPath).ChatId;
        }

        var targetChatId = chatId;
        var title = TeamTaskLimits.OneLineTitle(feature);
        string? text;
        InboxCorrelation? correlation;
        var notifyId = Guid.NewGuid().ToString("N");

        // After shutdown: deliver or queue directly instead of batching.
        if (Volatile.Read(ref _disposed) != 0)
        {
            // After Dispose the batch buffer is no longer flushed, so notifications go straight to
            // delivery or the queue.
            text = kind == "done" ? BuildDoneText(feature, title, autoCommitResolved: false) : $"⚠ Team needs your input on «{title}»: {feature.PlannerQuestion ?? "(no question provided)"}";
            correlation = kind == "done" ? null : new InboxCorrelation(InboxSourceKind.TeamQuestion, feature.Id, null, InboxCorrelation.MakeQuestionId(feature.Id, feature.PlannerQuestion));
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "created", kind == "done" ? "team-done" : "team-awaiting", targetChatId));
            EnqueueOrDeliver(targetChatId, text, triggersClaudeTurn: true, projectPath: feature.ProjectPath, correlation: correlation, notificationId: notifyId);
            return;
        }

        // Batch done transitions per chatId with 5s debounce
        if (kind == "done")
        {
            text = BuildDoneText(feature, title);
            lock (_lock)
            {
                // Dispose may have drained _batchBuffer while we were waiting for the lock.
                if (Volatile.Read(ref _disposed) != 0)
                {
                    EnqueueOrDeliver(targetChatId, text, triggersClaudeTurn: true, projectPath: feature.ProjectPath);
                    return;
                }

                // Accumulate into batch buffer
                if (!_batchBuffer.TryGetValue(targetChatId, out var batch))
                {
                    batch = new List<(BacklogFeature, string)>();
                    _batchBuffer[targetChatId] = batch;
                }
                // The second tuple slot, named Kind, holds the finished done text here, not a
                // transition kind. BuildBatchText returns it verbatim for a one-item batch, so
                // changing what is stored here changes the delivered message.
                batch.Add((feature, text));

                // Start or reset debounce timer
                if (_debounceTimer == null)
                    _debounceTimer = new Timer(_ => FlushBatchBuffer(), null, 5000, Timeout.Infinite);
                else
                    _debounceTimer.Change(5000, Timeout.Infinite);
            }
            return;
        }

        // Non-done transitions: immediate delivery
        text = $"⚠ Team needs your input on «{title}»: {feature.PlannerQuestion ?? "(no question provided)"}";
        // questionId lets the chat card render "answered" once the question is resolved
        correlation = new InboxCorrelation(InboxSourceKind.TeamQuestion, feature.Id, null, InboxCorrelation.MakeQuestionId(feature.Id, feature.PlannerQuestion));
        CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "created", "team-awaiting", targetChatId));
        EnqueueOrDeliver(targetChatId, text, triggersClaudeTurn: true, projectPath: feature.ProjectPath, correlation: correlation, notificationId: notifyId);
    }

    // Defer when the task auto-commits on done, the commit has not completed yet, and the
    // outcome is a clean success.
    private static bool ShouldDeferDone(BacklogFeature feature)
    {
        // Only clean successes wait. A needs-attention outcome is reported at once, because its
        // text carries no commit result.
        if (!feature.AutoCommitPushOnDone) return false;
        if (feature.AutoCommitCompletedAt.HasValue) return false;

        return FeatureOutcomeClassifier.Classify(feature) == FeatureOutcome.CleanSuccess;
    }

    // First defer for a feature arms the 60s wait; further calls for the same feature keep
    // the existing entry (one notification per feature, first-defer-wins deadline).
    private bool TryRegisterDeferredDone(string featureId)
    {
        DeferredDone rec;
        lock (_lock)
        {
            if (Volatile.Read(ref _disposed) != 0 || !CanMutateQueue()) return false;
            // Already parked: report it as parked so the caller does not also batch it. This keeps
            // one notification per feature.
            if (_deferredDone.ContainsKey(featureId)) return true;
            // The 60-second wait is enforced by the timer below, not by this value.
            rec = new DeferredDone { FeatureId = featureId, Deadline = DateTime.UtcNow + AutoCommitNotifyTimeout };
            _deferredDone[featureId] = rec;
        }

        // The timer is created outside _lock, after the entry is already visible in _deferredDone,
        // so a sweep or timeout may resolve the record before rec.Timer is set. The checks below
        // cover that window.
        var timer = new Timer(_ => OnDeferredTimeout(featureId), null, AutoCommitNotifyTimeout, System.Threading.Timeout.InfiniteTimeSpan);
        rec.Timer = timer;
        CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace("-", "deferred", "auto-commit-wait", featureId));

        // If the commit already landed between the ShouldDeferDone read and now, resolve
        // synchronously. ResolveDeferred's exchange gate prevents double delivery.
        if (Volatile.Read(ref rec.Delivered) != 0)
        {
            // Reached when another resolver won the exchange before rec.Timer was assigned. That
            // resolver saw a null Timer and could not dispose it, so the timer created above is
            // disposed here and never fires into an already-delivered record.
            timer.Dispose();
            return true;
        }
        // Fresh read after registration. If the commit stamp landed, or the feature vanished,
        // between ShouldDeferDone and now, no later backlog change may arrive to trigger a sweep,
        // so the record is resolved immediately instead of waiting out the 60 seconds.
        var now = _backlogService.GetFeatureById(featureId);
        if (now == null || now.AutoCommitCompletedAt.HasValue)
            ResolveDeferred(rec);
        return true;
    }

    private void OnDeferredTimeout(string featureId)
    {
        DeferredDone? rec;
        lock (_lock)
        {
            // A missing entry means another path already resolved it.
            if (!_deferredDone.TryGetValue(featureId, out rec)) return;
        }
        ResolveDeferred(rec);
    }

    // Releases parked entries whose feature has completed its commit or no longer exists.
    private void SweepDeferredDone()
    {
        List<DeferredDone> parked;
        lock (_lock)
        {
            if (_deferredDone.Count == 0) return;
            parked = _deferredDone.Values.ToList();
        }
        foreach (var rec in parked)
        {
            var f = _backlogService.GetFeatureById(rec.FeatureId);
            // Still committing: the entry stays parked until its stamp appears or the timer fires.
            if (f != null && !f.AutoCommitCompletedAt.HasValue) continue;
            ResolveDeferred(rec);
        }
    }

    private void ResolveDeferred(DeferredDone rec)
    {
        // The exchange is the single delivery gate. The timeout, the sweep, the registration
        // re-check, the test hook and Dispose can all reach this method for the same record, and
        // only the first caller past this line removes the entry and delivers. Later callers
        // return without touching the timer or the dictionary.
        if (Interlocked.Exchange(ref rec.Delivered, 1) != 0) return;
        rec.Timer?.Dispose();
        lock (_lock) _deferredDone.Remove(rec.FeatureId);

        var feature = _backlogService.GetFeatureById(rec.FeatureId);
        if (feature == null) return;   // removed while parked — nothing to notify
        DeliverDoneIndividually(feature);
    }

    // Individual done delivery after the deferral window.
    private void DeliverDoneIndividually(BacklogFeature feature)
    {
        var title = TeamTaskLimits.OneLineTitle(feature);
        // autoCommitResolved is true, so once the wait ends a feature without a commit hash is
        // reported by its changed-file count instead of "commit pending".
        var text = BuildDoneText(feature, title, autoCommitResolved: true);
        var chatId = feature.CreatedByChatId;
        if (chatId == null)
        {
            var resolver = _targetResolver;
            if (resolver == null)
            {
                var staleNotifyId = Guid.NewGuid().ToString("N");
                CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(staleNotifyId, "pending", "no-addressee-fallback", null));
                lock (_lock)
                {
                    EnqueuePendingLocked(new PendingNotification("", text, DateTime.UtcNow, false, feature.ProjectPath, Id: staleNotifyId, Unaddressed: true, FeatureId: feature.Id));
                }
                return;
            }
            chatId = resolver.Resolve(projectPath: feature.ProjectPath).ChatId;
        }

        var notifyId = Guid.NewGuid().ToString("N");
        CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "created", "team-done-deferred", chatId));
        EnqueueOrDeliver(chatId, text, triggersClaudeTurn: true, projectPath: feature.ProjectPath, notificationId: notifyId);
    }

    // Failure handling: notifies the originating chat when known; otherwise opens a triage chat
    // seeded with the failed idea, or queues an Unaddressed item when no triage launcher is wired.
    // The failure is claimed (FailureRoutedAt + FailureRouteCount) under the lock; a failed
    // triage launch rolls the claim back.
    private void RouteFailed(BacklogFeature feature)
    {
        // Kept so RollbackClaim can tell whether the stamp on the row is still the one written by
        // this route.
        var reservedStamp = default(DateTime);

        var triageNotifyId = Guid.NewGuid().ToString("N");
        string? text = null, seedText = null, routeId = null, projectPath = null;
        Func<string, Task>? launcher = null;

        lock (_lock)
        {
            // Route the CURRENT backlog row, not the caller's snapshot.
            var live = _backlogService.GetFeatureById(feature.Id) ?? feature;
            // Checked on the live row, so a claim written by a concurrent backfill or
            // backlog-change pass is seen even when the caller's snapshot predates it. If the row
            // is gone, the caller's snapshot is used.
            if (live.FailureRoutedAt is not null) return;   // a concurrent route already claimed it
            if (live.FailureRouteCount >= MaxFailureRoutes)
            {
                // Stamp the claim so later passes stop seeing it as routable.
                CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(triageNotifyId, "dropped", "churn-cap", live.CreatedByChatId));
                CoreDiagnostics.Log("TEAM_NOTIFIER", $"Failed task {live.Id} already routed {live.FailureRouteCount}× — suppressing re-route to avoid an automated churn loop");
                // Past the cap the feature is stamped but not counted again, so every later scan
                // skips it. Load or recovery clears the stamp once the status leaves
                // PlanningFailed, but this class never resets FailureRouteCount, so the cap stays
                // in force.
                _backlogService.ModifyFeature(live.Id, f => f.FailureRoutedAt = DateTime.UtcNow);
                return;
            }

            var title = ResolveTitle(live);
            var reason = string.IsNullOrEmpty(live.RejectionReason) ? "(no reason provided)" : live.RejectionReason;

            if (live.CreatedByChatId != null)
            {
                // Originating chat is known: notify it.
                routeId = live.CreatedByChatId;
                projectPath = live.ProjectPath;
                text = $"⚠ Planning failed for «{title}»: {reason}.\n"
                    + "This task was created by this chat. Decide whether to RECOVER it (fix the idea and retry planning) "
                    + "or CANCEL it (delete/archive). Use iml-api team.* commands (run `iml-api --help` for exact names). "
                    + "If you are not sure, ask the user, then carry out their decision.\n"
                    + $"(task id={live.Id})";
            }
            else
            {
                var launcher2 = _triageChatLauncher;
                if (launcher2 == null)
                {
                    // No triage launcher: queue an Unaddressed item, once per feature.
                    if (_pendingQueue.Any(p => p.Unaddressed && p.FeatureId == live.Id))
                    {
                        CoreDiagnostics.Log("TEAM_NOTIFIER", $"Failed task {live.Id} already has an Unaddressed pending item — skipping duplicate enqueue, still deferring to next backfill");
                        return;
                    }
                    CoreDiagnostics.Log("TEAM_NOTIFIER", $"Failed task {live.Id} has no author and no triage launcher — enqueuing Unaddressed pending and deferring to next backfill");
                    CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(triageNotifyId, "pending", "no-addressee-fallback", null));
                    var text2 = $"⚠ Planning failed for «{title}»: {reason}.\n"
                        + "This task has no originating chat and no triage chat could be opened. "
                        + "Decide whether to RECOVER it (fix the idea and retry planning) or CANCEL it (delete/archive). "
                        + "Use iml-api team.* commands (run `iml-api --help` for exact names).\n"
                        + $"(task id={live.Id})";
                    EnqueuePendingLocked(new PendingNotification("", text2, DateTime.UtcNow, TriggersClaudeTurn: true,
                        ProjectPath: live.ProjectPath, Id: triageNotifyId, Unaddressed: true, FeatureId: live.Id));
                    return;
                }
                // A triage chat needs a live UI dispatcher; defer to the next backfill otherwise.
                if (!_ui.IsAvailable)
                {
                    // Also returns before the claim, leaving the feature routable on the next
                    // backfill.
                    CoreDiagnostics.Log("TEAM_NOTIFIER", $"Failed task {live.Id} has a triage launcher but no UI thread — deferring to next backfill");
                    return;
                }
                var projectLine = string.IsNullOrEmpty(live.ProjectPath) ? "" : $", project {live.ProjectPath}";
                seedText =
                    "A team PLANNING task failed and has no originating chat, so it was routed to you for triage.\n"
                    + $"Task: «{title}» (id={live.Id}{projectLine})\n"
                    + "Original idea: " + TeamTaskLimits.TruncateForRemote(live.RawIdea, TriageSeedIdeaLength) + "\n"
                    + "Failure reason: " + reason + "\n\n"
                    + "YOUR FIRST PRIORITY: decide whether this task should be RECOVERED (retry planning) or CANCELLED (deleted/archived). "
                    + "If you can decide confidently from the idea + failure reason, act now via iml-api team.* commands (run `iml-api --help` for exact names — e.g. retry planning, or delete the task). "
                    + "If the idea above ends in \"... (truncated)\" and you need the rest of it to decide, read the whole spec with `iml-api team.getTask`. If you cannot decide, ask the user a single clear question (recover vs cancel), then carry out the consolidated decision. Do not leave the task in its failed state.";

                routeId = live.Id;
                launcher = launcher2;
            }

            // Claim the failure in the same lock that decided to route.
            reservedStamp = DateTime.UtcNow;
            // The claim is written while _lock is still held, so two concurrent RouteFailed calls
            // for one feature cannot both pass the FailureRoutedAt check above; the second sees
            // the stamp and returns. MaxFailureRoutes is measured against this incremented count.
            _backlogService.ModifyFeature(live.Id, f =>
            {
                f.FailureRoutedAt = reservedStamp;
                f.FailureRouteCount++;
            });
        }

        if (text != null)
        {
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(triageNotifyId, "created", "team-failed-author", routeId));
            EnqueueOrDeliver(routeId!, text, triggersClaudeTurn: true, projectPath: projectPath, notificationId: triageNotifyId);
        }
        else if (launcher != null)
        {
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(triageNotifyId, "created", "team-failed-triage", null));
            var seedTextCapture = seedText!;
            var triageRouteId = routeId!;
            var ownedStamp = reservedStamp;
            var triageLauncher = launcher;

            // Releases this route's claim (only if it is still ours) so a later pass can retry.
            void RollbackClaim(string why, Exception ex)
            {
                try
                {
                    CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(triageNotifyId, "dropped", "triage-launch-failed", null));
                    CoreDiagnostics.Log("TEAM_NOTIFIER", $"{why} for task {triageRouteId}: {ex.Message}");
                    _backlogService.ModifyFeature(triageRouteId, f =>
                    {
                        // Only undo a claim made by this route. If another pass has since
                        // re-stamped FailureRoutedAt, the timestamps differ and that newer claim
                        // is left intact.
                        if (f.FailureRoutedAt != ownedStamp) return;
                        f.FailureRoutedAt = null;
                        // Guarded so a rollback never drives the route count below zero.
                        if (f.FailureRouteCount > 0) f.FailureRouteCount--;
                    });
                }
                catch (Exception rollbackEx)
                {
                    CoreDiagnostics.Log("TEAM_NOTIFIER", $"Rollback itself failed for task {triageRouteId}: {rollbackEx.Message}");
                }
            }

            try
            {
                // The launcher runs on the UI thread. Its failures surface inside the posted
                // delegate and are rolled back there, not in the catch below.
                _ui.Post(async () =>
                {
                    try
                    {
                        await triageLauncher(seedTextCapture);
                        CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(triageNotifyId, "delivered", "triage-launched", null));
                    }
                    catch (Exception ex)
                    {
                        RollbackClaim("Triage launcher failed", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                // Post itself threw, so the launcher never ran; the claim is released so a later
                // pass can route the task again.
                RollbackClaim("Triage Post failed (likely shutdown)", ex);
            }
        }
    }

    // Escalates phases that failed after exhausting infrastructure retries. Idempotent per phase:
    // BacklogPhase.InfraEscalatedAt is stamped before delivery, even when the feature has no
    // originating chat.
    private void RouteInfraExhaustions(IReadOnlyList<BacklogFeature> features)
    {
        foreach (var feature in features)
        {
            if (feature.Phases == null) continue;
            for (int i = 0; i < feature.Phases.Count; i++)
            {
                var phase = feature.Phases[i];
                // Only failed phases whose infrastructure retries were exhausted and that have not
                // been escalated yet.
                if (phase.Status != PhaseStatus.Failed || phase.InfraExhaustedAt is null || phase.InfraEscalatedAt is not null)
                    continue;
                RouteInfraExhaustion(feature, phase);
            }
        }
    }

    // Selects the phase from a fresh feature read instead of the caller's snapshot.
    private void RouteInfraExhaustion(BacklogFeature feature, BacklogPhase phase)
    {
        string? chatId = null, projectPath = null;
        string? text = null;
        var notifyId = Guid.NewGuid().ToString("N");

        lock (_lock)
        {
            var f = _backlogService.GetFeatureById(feature.Id);
            if (f == null) return;

            // The phase is matched by Id in a fresh read, so a phase escalated since the caller's
            // snapshot is skipped.
            var cycle = f.Phases?.FirstOrDefault(x => x.Id == phase.Id);
            if (cycle == null) return;
            if (cycle.InfraEscalatedAt is not null) return;

            var title = ResolveTitle(f);
            var reason = string.IsNullOrEmpty(cycle.ErrorMessage) ? "(no error detail)" : cycle.ErrorMessage;
            // Stamped before any delivery and even when there is no chat to tell, so each phase is
            // escalated at most once. If delivery later fails, the message goes to the pending
            // queue and is not retried here.
            _backlogService.ModifyFeature(f.Id, fm =>
            {
                var p = fm.Phases?.FirstOrDefault(x => x.Id == cycle.Id);
                if (p is not null) p.InfraEscalatedAt = DateTime.UtcNow;
            });

            // Unlike RouteFailed, an empty CreatedByChatId also counts as having no originating
            // chat.
            if (string.IsNullOrEmpty(f.CreatedByChatId))
            {
                CoreDiagnostics.Log("TEAM_NOTIFIER", $"Infra-exhausted phase «{cycle.Title}» of task {f.Id} has no originating chat (CreatedByChatId) — stamped escalated and dropped, no delivery");
                return;
            }

            chatId = f.CreatedByChatId;
            projectPath = f.ProjectPath;
            text = $"⚠ Automatic infrastructure recovery is exhausted for «{title}» — phase «{cycle.Title}» failed: {reason}.\n"
                + "The team retried this phase automatically the full number of times and it still could not run. "
                + "The phase is now marked Failed and the remaining phases continue. Decide whether to RECOVER it (re-run the phase) "
                + "or CANCEL / accept the partial result. Use iml-api team.* commands (run `iml-api --help` for exact names). "
                + "If you are not sure, ask the user, then carry out their decision.\n"
                + $"(task id={f.Id})";
        }

        if (text != null)
        {
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "created", "team-infra-exhausted", chatId));
            EnqueueOrDeliver(chatId!, text, triggersClaudeTurn: true, projectPath: projectPath, notificationId: notifyId);
        }
    }

    // Escalates phases whose background wait was exhausted. Idempotent per phase via
    // BacklogPhase.BackgroundWaitEscalatedAt.
    private void RouteBackgroundWaitExhaustions(IReadOnlyList<BacklogFeature> features)
    {
        foreach (var feature in features)
        {
            if (feature.Phases == null) continue;
            for (int i = 0; i < feature.Phases.Count; i++)
            {
                var phase = feature.Phases[i];
                if (phase.BackgroundWaitExhaustedAt is null || phase.BackgroundWaitEscalatedAt is not null)
                    continue;
                RouteBackgroundWaitExhaustion(feature, phase);
            }
        }
    }

    private void RouteBackgroundWaitExhaustion(BacklogFeature feature, BacklogPhase phase)
    {
        string? chatId = null, projectPath = null;
        string? text = null;
        var notifyId = Guid.NewGuid().ToString("N");

        lock (_lock)
        {
            var f = _backlogService.GetFeatureById(feature.Id);
            if (f == null) return;

            var cycle = f.Phases?.FirstOrDefault(x => x.Id == phase.Id);
            if (cycle == null) return;
            // The escalation stamp makes this per-phase and one-shot, the same as the
            // infrastructure path.
            if (cycle.BackgroundWaitEscalatedAt is not null) return;

            var title = ResolveTitle(f);
            // The outstanding-task list comes from PlannerQuestion and is inserted verbatim into
            // the message.
            var detail = string.IsNullOrWhiteSpace(f.PlannerQuestion) ? "(the outstanding background-task list is no longer available)" : f.PlannerQuestion;
            _backlogService.ModifyFeature(f.Id, fm =>
            {
                var p = fm.Phases?.FirstOrDefault(x => x.Id == cycle.Id);
                if (p is not null) p.BackgroundWaitEscalatedAt = DateTime.UtcNow;
            });

            if (string.IsNullOrEmpty(f.CreatedByChatId))
            {
                CoreDiagnostics.Log("TEAM_NOTIFIER", $"Background-wait-exhausted phase «{cycle.Title}» of task {f.Id} has no originating chat (CreatedByChatId) — stamped escalated and dropped, no delivery");
                return;
            }

            chatId = f.CreatedByChatId;
            projectPath = f.ProjectPath;
            text = $"⏳ Automatic waiting for background work is exhausted for «{title}» — phase «{cycle.Title}».\n"
                + detail + "\n"
                + "The pipeline held the phase through its full check-in budget and the background work it started still "
                + "had not finished, so the phase is parked awaiting you — it was NOT failed and did NOT enter review. "
                + "Decide whether to WAIT longer (resume the task), CANCEL it, or accept the partial result. "
                + "Use iml-api team.* commands (run `iml-api --help` for exact names). If you are not sure, ask the user, "
                + "then carry out their decision.\n"
                + $"(task id={f.Id})";
        }

        if (text != null)
        {
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "created", "team-background-wait-exhausted", chatId));
            EnqueueOrDeliver(chatId!, text, triggersClaudeTurn: true, projectPath: projectPath, notificationId: notifyId);
        }
    }

    internal static string BuildDoneText(BacklogFeature feature, string title, bool autoCommitResolved = false)
    {
        // Needs-attention outcomes get a headline-first report; clean ones the ✓ handoff.
        if (FeatureOutcomeClassifier.NeedsAttention(FeatureOutcomeClassifier.Classify(feature)))
            return BuildNeedsAttentionText(feature, title);

        var phases = feature.Phases ?? new List<BacklogPhase>();
        // With no phases the sum is 0, giving "0 review" plus the round word.
        var totalRounds = phases.Sum(p => p.ReviewerExecutions);
        // Max over nullable dates returns null when no phase has completed, which shows as "n/a".
        // Example: created 09:00 and last phase completed 10:25 gives "1h 25m".
        var lastPhaseCompletedAt = phases.Where(p => p.CompletedAt.HasValue).Max(p => p.CompletedAt);
        var wallClock = lastPhaseCompletedAt.HasValue ? FormatDuration(lastPhaseCompletedAt.Value - feature.CreatedAt) : "n/a";

        string resultLabel;
        var hash = feature.AutoCommitHash;
        if (!string.IsNullOrEmpty(hash))
        {
            // First seven characters of the hash; a 40-character hash shows 7, and a shorter one
            // is shown whole.
            var shortHash = hash.Length >= 7 ? hash[..7] : hash;
            resultLabel = $"commit {shortHash}";
        }
        else if (feature.AutoCommitPushOnDone && feature.AutoCommitCompletedAt is null && !autoCommitResolved)
        {
            // Only while the commit is still outstanding and the deferred wait has not ended.
            resultLabel = "commit pending";
        }
        else
        {
            // Counts the union of files changed across all phases.
            var changedCount = AutoCommitPushRunner.UnionChangedFiles(feature).Count;
            resultLabel = changedCount > 0
                ? $"uncommitted ({changedCount} files changed)"
                : "uncommitted (no file changes recorded)";
        }

        return HandoffInstructionRenderer.Append(
            $"✓ Team completed: «{title}» ({totalRounds} review {BacklogPhase.RoundWord(totalRounds)}, {wallClock}, {resultLabel})",
            feature.HandoffInstructions);
    }

    // Done-with-issues headline: leads with "⚠ Team finished" so a failed phase doesn't read
    // like a success.
    private static string BuildNeedsAttentionText(BacklogFeature feature, string title)
    {
        var projectLabel = FeatureOutcomeClassifier.ProjectLabel(feature);
        var projectSegment = string.IsNullOrEmpty(projectLabel) ? "" : projectLabel + " ";
        var outcome = FeatureOutcomeClassifier.Classify(feature);
        var phaseCount = feature.Phases?.Count ?? 0;
        List<(string Title, string Error, PhaseStatus CycleStatus)> attentionPhases = FeatureOutcomeClassifier.GetAttentionPhases(feature);
        // The withheld note applies only when the feature was set to auto-commit and the outcome
        // blocks it.
        var autoCommitNote = feature.AutoCommitPushOnDone && FeatureOutcomeClassifier.BlocksAutoCommit(outcome)
            ? " — auto commit & push withheld."
            : "";

        string headline;
        if (outcome == FeatureOutcome.PartiallyFailed)
        {
            var failed = attentionPhases.Where(a => a.CycleStatus == PhaseStatus.Failed).ToList();
            var names = FormatPhaseNames(failed.Select(a => a.Title));
            // Only the first failed phase's error is shown. Example: two of five phases failed
            // gives "2 of 5 phases FAILED: Build, Deploy (timeout)".
            var firstError = failed.Count > 0 ? failed[0].Error : "";
            var errorSuffix = string.IsNullOrEmpty(firstError) ? "" : $" ({firstError})";
            headline = $"⚠ Team finished «{title}» — {projectSegment}{failed.Count} of {phaseCount} phases FAILED: {names}{errorSuffix}";
        }
        else if (outcome == FeatureOutcome.ReviewCapReached)
        {
            var capped = attentionPhases.Where(a => a.CycleStatus == PhaseStatus.MaxReviewReached).ToList();
            var names = FormatPhaseNames(capped.Select(a => a.Title));
            var phaseWord = capped.Count == 1 ? "phase" : "phases";
            headline = $"⚠ Team finished «{title}» — {projectSegment}{capped.Count} {phaseWord} hit the review cap: {names}";
        }
        else
        {
            // Other attention outcomes with no listed phases get a fixed "(no phase detail)"
            // headline.
            if (attentionPhases.Count == 0)
                return HandoffInstructionRenderer.Append($"⚠ Team finished «{title}» with issues — {projectSegment}(no phase detail){autoCommitNote}", feature.HandoffInstructions);
            var (phaseTitle, error, _) = attentionPhases[0];
            headline = $"⚠ Team finished «{title}» with issues — {projectSegment}phase «{phaseTitle}»: {error}";
        }
        return HandoffInstructionRenderer.Append(headline + autoCommitNote, feature.HandoffInstructions);
    }

    private static string FormatPhaseNames(IEnumerable<string> titles)
    {
        var all = titles.ToList();
        if (all.Count == 0) return "(none)";
        // At most three names. Example: five titles give "A, B, C +2 more", and an empty list
        // gives "(none)".
        var named = all.Take(3).ToList();
        var text = string.Join(", ", named);
        if (all.Count > named.Count) text += $" +{all.Count - named.Count} more";
        return text;
    }

    private static string ResolveTitle(BacklogFeature f)
        => TeamTaskLimits.OneLineTitle(f);

    // Formats batched completed features into a single notification message.
    // Single feature: its own text. 2+ features: count + titles list.
    internal static string BuildBatchText(List<(BacklogFeature Feature, string Kind)> items)
    {
        // A one-item batch reuses the text BuildDoneText produced when the item was buffered (kept
        // in the Kind slot), so it reads the same as an individual done notification.
        if (items.Count == 1)
            return items[0].Kind;

        // One batch may span several projects — tag each title with its project label only then.
        bool multiProject = items.Select(i => i.Feature.ProjectPath).Where(p => !string.IsNullOrEmpty(p)).Distinct().Count() > 1;
        string TitleOf(BacklogFeature f)
        {
            var title = ResolveTitle(f);
            if (!multiProject) return "«" + title + "»";
            var projectLabel = FeatureOutcomeClassifier.ProjectLabel(f);
            return string.IsNullOrEmpty(projectLabel)
                ? "«" + title + "»"
                : $"«{title}» ({projectLabel})";
        }

        // Appends each distinct (normalised) handoff instruction once, with the titles it belongs to.
        string WithDistinctHandoffs(string message)
        {
            // Groups keep first-seen order. Identical normalised instructions from several
            // features become one line naming all of them, e.g. "«A», «B»: run tests".
            var groups = new List<(string Text, List<string> Names)>();
            var byNormalised = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var (item, _) in items)
            {
                var normalised = HandoffInstructionRenderer.Normalise(item.HandoffInstructions);
                // A feature whose instruction normalises to null contributes nothing.
                if (normalised is null) continue;
                if (!byNormalised.TryGetValue(normalised, out var index))
                {
                    index = groups.Count;
                    byNormalised[normalised] = index;
                    groups.Add((normalised, new List<string>()));
                }
                groups[index].Names.Add(TitleOf(item));
            }
            if (groups.Count == 0) return message;
            var handoffs = groups.Select(g => string.Join(", ", g.Names) + ": " + g.Text);
            return message + "\n\n📌 Finally (from the user): " + string.Join("\n", handoffs);
        }

        var needsAttention = items
            .Where(i => FeatureOutcomeClassifier.NeedsAttention(FeatureOutcomeClassifier.Classify(i.Feature)))
            .Select(i => i.Feature).ToList();
        // Clean features only. Example: five items with two needing attention gives "completed 3,
        // needs attention 2".
        var completedCount = items.Count - needsAttention.Count;
        var titleList = string.Join(", ", items.Select(i => TitleOf(i.Feature)));

        if (needsAttention.Count == 0)
        {
            return WithDistinctHandoffs($"✓ Team completed {items.Count} features: {titleList}");
        }

        // Up to three attention phases across the needs-attention features.
        var portions = new List<string>();
        foreach (var f in needsAttention)
        {
            List<(string Title, string Error, PhaseStatus CycleStatus)> attention = FeatureOutcomeClassifier.GetAttentionPhases(f);
            foreach (var (phaseTitle, error, status) in attention)
            {
                var statusLabel = status == PhaseStatus.Failed ? "FAILED" : "review cap";
                portions.Add($"phase «{phaseTitle}» {statusLabel}: {error}");
                // Detail is capped at three phases across all features. The inner break stops this
                // feature and the outer one stops the rest.
                if (portions.Count >= 3) break;
            }
            if (portions.Count >= 3) break;
        }
        var headline = $"⚠ Team: completed {completedCount}, needs attention {needsAttention.Count}"
            + (portions.Count > 0 ? " (" + string.Join("; ", portions) + ")" : "");
        return WithDistinctHandoffs($"{headline}. {titleList}");
    }

    private void FlushBatchBuffer()
    {
        // A debounce callback may still run after Dispose has drained _batchBuffer.
        if (Volatile.Read(ref _disposed) != 0) return;

        // Snapshot features BEFORE taking _lock.
        var features = _backlogService.GetFeatures();

        Dictionary<string, List<(BacklogFeature Feature, string Kind)>> toFlush;
        lock (_lock)
        {
            if (_batchBuffer.Count == 0)
            {
                _debounceTimer?.Dispose();
                _debounceTimer = null;
                return;
            }

            // Flush only chats with no other outstanding delegated task.
            toFlush = new Dictionary<string, List<(BacklogFeature Feature, string Kind)>>();
            foreach (var key in _batchBuffer.Keys.ToList())
            {
                // A chat that still owns a non-terminal delegated task keeps buffering, so its
                // completions arrive as one batch after its last task finishes.
                if (!HasOutstandingFeaturesForChatId(features, key))
                {
                    toFlush[key] = _batchBuffer[key];
                    _batchBuffer.Remove(key);
                }
            }

            // Re-arm debounce timer if buffer still has entries
            if (_batchBuffer.Count > 0)
                _debounceTimer?.Change(5000, Timeout.Infinite);
            else
            {
                // The timer stops only when no chat is left buffered. Otherwise it was re-armed
                // above and checks again every 5 seconds.
                _debounceTimer?.Dispose();
                _debounceTimer = null;
            }
        }

        foreach (var (chatId, items) in toFlush)
        {
            var flushNotifyId = Guid.NewGuid().ToString("N");
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(flushNotifyId, "created", "team-done-batch", chatId));
            var batchText = BuildBatchText(items);
            // The first non-empty project path in the batch is used for the whole delivery.
            var batchProjectPath = items.Select(i => i.Feature.ProjectPath).FirstOrDefault(p => !string.IsNullOrEmpty(p));
            EnqueueOrDeliver(chatId, batchText, triggersClaudeTurn: true, projectPath: batchProjectPath, notificationId: flushNotifyId);
        }
    }

    /// <summary>
    /// Attempts direct session notification, queues if session is closed.
    /// </summary>
    private void EnqueueOrDeliver(string chatId, string text, bool triggersClaudeTurn = false, string? projectPath = null, InboxCorrelation? correlation = null, string? notificationId = null, DateTime? createdAt = null, bool bypassLimitHold = false)
    {
        var notifyId = notificationId ?? Guid.NewGuid().ToString("N");
        var createdStamp = createdAt ?? DateTime.UtcNow;
        // Usage-window gate: turn-starters are held in the queue (keeping their original
        // createdAt) until the gate reopens.
        if (triggersClaudeTurn && !bypassLimitHold && LimitHoldClosed())
        {
            // Held rows carry LimitHeld so FlushLimitHeld releases them. Plain appends are never
            // held.
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "held-for-limit", "usage-window-exhausted", chatId));
            lock (_lock) EnqueuePendingLocked(new PendingNotification(chatId, text, createdStamp, triggersClaudeTurn, projectPath, correlation, notifyId, LimitHeld: true));
            return;
        }
        // No UI host: queue for the next drain.
        if (!_ui.IsAvailable)
        {
            // Queued without LimitHeld; it waits for FlushPendingForChat.
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "pending", "no-ui", chatId));
            lock (_lock)
            {
                EnqueuePendingLocked(new PendingNotification(chatId, text, createdStamp, triggersClaudeTurn, projectPath, correlation, notifyId));
            }
            return;
        }

        try
        {
            // Lookup and delivery run on the UI thread. Every failure inside the posted delegate
            // requeues with the same id and createdAt.
            _ui.Post(async () =>
            {
            try
            {
                var session = _sessionLookup?.Invoke(chatId);
                CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "target-resolved", NotificationDiagnostics.ResolveReason(session, chatId), chatId));
                if (session != null && !session.IsDisposed)
                {
                    if (triggersClaudeTurn)
                        await session.TriggerSystemMessageAsync(text, rethrowOnFailure: true, correlation, notificationId: notifyId, projectPath: projectPath);
                    else
                    {
                        session.AppendSystemNotification(text, correlation);
                        CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "delivered", "open-append", chatId));
                    }
                }
                else
                {
                    // Revive-then-deliver from persisted history; queue when that isn't possible.
                    if (await TryReviveAndDeliverAsync(chatId, text, triggersClaudeTurn, projectPath, correlation, notifyId))
                        return;

                    // Reached when revive is not wired, finds no history, or cannot produce a live
                    // session.
                    CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "pending", session == null ? "session-not-found" : "disposed", chatId));
                    lock (_lock)
                    {
                        EnqueuePendingLocked(new PendingNotification(chatId, text, createdStamp, triggersClaudeTurn, projectPath, correlation, notifyId));
                    }
                    CoreDiagnostics.Log("TEAM_NOTIFIER", $"Session not found for chatId={chatId}, queued pending notification");
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "pending", "dispatch-failed", chatId));
                lock (_lock)
                {
                    EnqueuePendingLocked(new PendingNotification(chatId, text, createdStamp, triggersClaudeTurn, projectPath, correlation, notifyId));
                }
                CoreDiagnostics.Log("TEAM_NOTIFIER", $"Dispatch failed for chatId={chatId}: {ex.Message}");
            }
            });
        }
        catch (Exception ex)
        {
            // Post itself threw, so nothing was dispatched.
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(notifyId, "pending", "dispatcher-shutdown", chatId));
            lock (_lock)
            {
                EnqueuePendingLocked(new PendingNotification(chatId, text, createdStamp, triggersClaudeTurn, projectPath, correlation, notifyId));
            }
            CoreDiagnostics.Log("TEAM_NOTIFIER", $"InvokeAsync failed (likely shutdown): {ex.Message}");
        }
    }

    private void LoadPendingQueue()
    {
        try
        {
            // No file leaves the in-memory queue as it is.
            if (!File.Exists(EffectivePendingFilePath)) return;

            var loaded = JsonSerializer.Deserialize<List<PendingNotification>>(File.ReadAllText(EffectivePendingFilePath), JsonDefaults.ReadOptions)
                ?? new List<PendingNotification>();

            // Enforce the total cap on load, dropping the oldest entries.
            bool trimmed = false;
            if (loaded.Count > MaxPendingTotal)
            {
                // Drops from the front, where the oldest rows sit. Example: 520 loaded rows keep
                // the last 500.
                loaded.RemoveRange(0, loaded.Count - MaxPendingTotal);
                trimmed = true;
            }

            // Backfill ids for rows persisted without one.
            bool idsAssigned = false;
            for (int i = 0; i < loaded.Count; i++)
            {
                if (loaded[i].Id == null)
                {
                    // Every row gets an id so RemoveByIds and the InboxItem handle can address it.
                    loaded[i] = loaded[i] with { Id = Guid.NewGuid().ToString("N") };
                    idsAssigned = true;
                }
            }

            lock (_lock)
            {
                _pendingQueue = loaded;
                // Rebuilds the latch so FlushLimitHeld does not skip held rows loaded from disk.
                if (loaded.Exists(p => p.LimitHeld)) _maybeLimitHeld = true;
                bool pruned = PruneUnaddressedLocked();
                // Writes back only when loading changed something.
                if (trimmed || idsAssigned || pruned) SavePendingQueue();
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEAM_NOTIFIER", $"Failed to load pending queue: {ex.Message}");
            // A failed load leaves an empty queue.
            lock (_lock) _pendingQueue = new List<PendingNotification>();
        }
    }

    // Callers MUST hold _lock.
    private void EnqueuePendingLocked(PendingNotification notification)
    {
        if (notification.Id == null)
            notification = notification with { Id = Guid.NewGuid().ToString("N") };
        if (notification.LimitHeld) _maybeLimitHeld = true;

        _pendingQueue.Add(notification);
        // Unaddressed pruning runs before the total cap, so expired or excess unaddressed rows are
        // removed before any other row is evicted.
        PruneUnaddressedLocked();

        // Evict the oldest entries past the total cap.
        if (_pendingQueue.Count > MaxPendingTotal)
        {
            // Example: 503 rows drop the three oldest.
            int excess = _pendingQueue.Count - MaxPendingTotal;
            for (int i = 0; i < excess; i++)
            {
                var evicted = _pendingQueue[i];
                CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(evicted.Id ?? "-", "dropped", "cap-evicted", evicted.ChatId));
            }
            _pendingQueue.RemoveRange(0, excess);
        }
        // Every enqueue rewrites the file unless PersistGate freezes it.
        SavePendingQueue();
    }

    // Drops Unaddressed items older than UnaddressedTtl, then the oldest ones past
    // MaxUnaddressedPending. Callers MUST hold _lock. Returns whether anything was removed.
    private bool PruneUnaddressedLocked()
    {
        bool changed = false;
        // Uses the clock seam. Example: with now at day 40, unaddressed items created before day
        // 10 are dropped.
        var cutoff = NowUtc() - UnaddressedTtl;
        // Walks backwards so RemoveAt does not skip the next item.
        for (int i = _pendingQueue.Count - 1; i >= 0; i--)
        {
            var item = _pendingQueue[i];
            if (item.Unaddressed && item.CreatedAt < cutoff)
            {
                CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(item.Id ?? "-", "dropped", "unaddressed-expired", null));
                _pendingQueue.RemoveAt(i);
                changed = true;
            }
        }

        // Example: 103 unaddressed rows give an overflow of 3.
        int overflow = _pendingQueue.Count(p => p.Unaddressed) - MaxUnaddressedPending;
        int index = 0;
        // Walks from the front so the oldest unaddressed rows are evicted. index stays put after a
        // removal because the next row shifts into it.
        while (overflow > 0 && index < _pendingQueue.Count)
        {
            if (!_pendingQueue[index].Unaddressed)
            {
                index++;
                continue;
            }
            CoreDiagnostics.Log("NOTIFY_TRACE", NotificationDiagnostics.Trace(_pendingQueue[index].Id ?? "-", "dropped", "unaddressed-cap-evicted", null));
            _pendingQueue.RemoveAt(index);
            overflow--;
            changed = true;
        }
        return changed;
    }

    private void SavePendingQueue()
    {
        // A frozen queue is never written to disk.
        if (!CanMutateQueue()) return;
        try
        {
            FileHelper.AtomicWrite(EffectivePendingFilePath, JsonSerializer.Serialize(_pendingQueue, JsonDefaults.Options));
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEAM_NOTIFIER", $"Failed to save pending queue: {ex.Message}");
        }
    }

    internal static string FormatDuration(TimeSpan span)
    {
        // Truncates rather than rounds: 90 seconds gives "1 min", 59.9 minutes "59 min" and 125
        // minutes "2h 5m". Spans over a day keep counting hours, e.g. "26h 0m".
        if (span.TotalMinutes < 1) return "<1 min";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min";
        return $"{(int)span.TotalHours}h {span.Minutes}m";
    }
}

using System.Text.Json;
using System.Linq;
using static QuaraLia.Core.Services.CoreDiagnostics;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pushes a system message into the originating chat (the chat that queued the
/// backlog idea) when one of its team features reaches a terminal outcome —
/// Done ("Team completed") or AwaitingUser ("Team needs your input"). Subscribes to
/// <see cref="BacklogService.OnChanged"/>, diffs the relevant status transitions
/// per tick, and dispatches through <see cref="IUiDispatcher"/> to the
/// owning session via <see cref="SetSessionLookup"/>. Headless-safe: <c>IsAvailable</c>
/// gates UI access; when no UI is available the notification is queued until drained.
/// Queued notifications are persisted to disk so they survive restarts and cross-process
/// boundaries (e.g. a health-watchdog restart replacing the process).
///
/// Lives in Core (not WPF) so the same behavior fires for the desktop app and any
/// future headless host. Every read/write of the mutable collections runs inside
/// a single <c>lock</c> block.
/// </summary>
public class TeamCompletionNotifierService : IDisposable
{
    private readonly BacklogService _backlogService;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Marked volatile because SetSessionLookup and SetTriageChatLauncher can be called from any
    /// thread without _lock, while timer and UI callbacks read these fields.
    /// </summary>
    private volatile Func<string, IChatNotificationTarget?>? _sessionLookup;

    /// <summary>
    /// Optional hook that spawns a manual triage chat (Windows triage-adoption
    /// path). Null on headless hosts — the automatic Done/AwaitingUser path
    /// does not need a launcher.
    /// </summary>
    private volatile Func<string, Task>? _triageChatLauncher;

    /// <summary>
    /// Caps the total depth of the persisted pending queue. A long-running
    /// project that accumulates many targets per chat won't grow unboundedly
    /// — older targets are evicted in favor of the newest.
    /// </summary>
    private const int MaxPendingTotal = 500;

    /// <summary>
    /// Optional override for the pending-queue file path. Null → the default
    /// shared location. Tests set this to a per-instance temp path so they
    /// don't cross-contaminate. Safe to leave null in production paths.
    /// </summary>
    internal string? PersistPathOverride;
    private string EffectivePendingFilePath => PersistPathOverride ?? DefaultPendingFilePath;

    private readonly Dictionary<string, FeatureStatus> _lastSeenStatus = new();
    private readonly object _lock = new();

    // All mutable collections are protected by _lock. _pendingQueue is reassigned
    // under the lock by LoadPendingQueue, so it is not readonly.
    private List<PendingNotification> _pendingQueue = new();
    private readonly Dictionary<string, List<(BacklogFeature feature, string kind)>> _batchBuffer = new();
    /// <summary>
    /// Cap on auto-route attempts for the SAME failed task. Once reached, the
    /// task is suppressed instead of re-routed — a bound against an automated
    /// retry/route feedback loop. FailureRouteCount is per-feature.
    /// </summary>
    private const int MaxFailureRoutes = 3;

    /// <summary>
    /// Maximum number of manual triage tabs opened per <see cref="Load"/> call.
    /// Prevents a cold-start flood when many authorless failed tasks exist at startup.
    /// </summary>
    private const int MaxTriageTabsPerLoad = 3;

    // Batch-flush timer for coalesced DONE notifications.
    // Fields are protected by _lock.
    private Timer? _debounceTimer;

    // Default pending-queue file location (so a host restart or test doesn't lose
    // queued notifications). Path.Combine(GetFolderPath(ApplicationData), "QuaraLia", ...)
    // keeps the file beside the other QuaraLia data instead of './.quaralia/'
    // (the leading '.' made ls/Finder/shell globs silently skip it).
    private static readonly string DefaultPendingFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuaraLia", "pending-team-notifications.json");

    // Terminal outcomes the notifier owns. Other feature statuses (Idea,
    // PendingValidation, Validated, Blocked, RunningAgent, ReadyForAgent, AwaitingApply) are
    // intentionally ignored — they're not user-actionable or are already covered
    // by other surfaces (queue, log panel, etc.).
    private static readonly HashSet<FeatureStatus> TerminalStatuses = new()
    {
        FeatureStatus.Done,
        FeatureStatus.PlanningFailed,
        FeatureStatus.Cancelled
    };

    /// <summary>
    /// Persisted shape: each entry is a target chat plus the literal text
    /// the user would have seen. Stored verbatim so a notification queued
    /// for one message-vocab (DONE vs NEEDS INPUT) replays as-is, not
    /// vocab-translated.
    /// </summary>
    internal record PendingNotification(
        string ChatId,
        string Text,
        DateTime CreatedAt,
        /// <summary>When true, deliver via TriggerSystemMessageAsync so Claude reacts;
        /// otherwise chat-bubble only (non-triggering AppendSystemNotification path).</summary>
        bool TriggersClaudeTurn = false);

    public TeamCompletionNotifierService(
        BacklogService backlogService,
        IUiDispatcher ui)
    {
        ArgumentNullException.ThrowIfNull(backlogService);
        ArgumentNullException.ThrowIfNull(ui);

        _backlogService = backlogService;
        _ui = ui;
    }

    /// <summary>
    /// Wire up the session lookup (Func&lt;chatId, session?&gt;). Without this the
    /// notifier can only log — never push. Windows calls
    /// <c>SetSessionLookup(id =&gt; sessions.TryGetValue(id, out var s) ? s : null)</c>
    /// after constructing the notifier. Pass null to detach.
    /// </summary>
    public void SetSessionLookup(Func<string, IChatNotificationTarget?>? lookup)
    {
        _sessionLookup = lookup;
    }

    /// <summary>
    /// Optional hook that spawns a manual triage chat for a failed authorless task
    /// (Windows triage-adoption path). Null on headless hosts — the automatic
    /// Done/AwaitingUser path does not need a launcher.
    /// </summary>
    public void SetTriageChatLauncher(Func<string, Task>? launcher)
    {
        _triageChatLauncher = launcher;
    }

    /// <summary>
    /// Snapshot of queued pending targets for the bridge endpoint
    /// <c>GET team.pending --json</c>. Lets the bridge route a queued
    /// notification to whichever window can actually consume it.
    /// Returned data is a fresh list per call so the caller can mutate
    /// freely without holding our lock. Includes target info only (chatId +
    /// content + queuedAt), not the feature ID/rawIdea — those belong to the
    /// regular feature listing path.
    /// </summary>
    public List<object> GetPendingItems()
    {
        lock (_lock)
        {
            return _pendingQueue
                .Select(p => (object)new
                {
                    chatId = p.ChatId,
                    content = p.Text,
                    queuedAt = p.CreatedAt.ToString("o")
                })
                .ToList();
        }
    }

    /// <summary>
    /// Snapshot of queued pending notifications for tests (same record the
    /// production path replays).
    /// </summary>
    internal List<PendingNotification> GetPendingSnapshotForTest()
    {
        lock (_lock)
        {
            return _pendingQueue.ToList();
        }
    }

    /// <summary>
    /// Test injection only: seed the persisted pending queue with one
    /// notification without exercising the failed-route path.
    /// </summary>
    internal void EnqueuePendingForTest(string chatId, string text, DateTime createdAt)
    {
        lock (_lock)
        {
            EnqueuePendingLocked(new PendingNotification(chatId, text, createdAt));
        }
    }

    /// <summary>
    /// Called during host startup. Re-attaches the pending queue from disk
    /// (so notifications queued while the host was down — e.g. before a
    /// health-watchdog-triggered process restart — still reach their session
    /// once the user is back). Missing/corrupt queue file is treated as
    /// "no pending notifications", not an error.
    ///
    /// Idempotent: calling <see cref="Load"/> a second time on the same instance
    /// unsubscribes before re-subscribing and re-snapshots the baseline rather
    /// than stacking listeners.
    ///
    /// Sets up the baseline of "what did this feature look like at startup" so
    /// the first incoming <see cref="BacklogService.OnChanged"/> tick has a
    /// prior status to diff against.
    /// </summary>
    public void Load()
    {
        // Re-load the persisted queue FIRST. Loading happens outside the lock
        // because LoadPendingQueue acquires it.
        LoadPendingQueue();

        // Snapshot the baseline under the lock — subsequent notification work
        // (delivery, persist) happens outside it to avoid holding the lock
        // across UI dispatch.
        lock (_lock)
        {
            // Rebuilding the baseline makes the first OnChanged tick after Load report only
            // changes made after startup, not every task that was already terminal.
            _lastSeenStatus.Clear();
            foreach (var f in _backlogService.GetFeatures())
                _lastSeenStatus[f.Id] = f.Status;
        }

        // Clear stale failure-route timestamps on features that recovered to
        // non-terminal status since last persist. A FailureRoutedAt left over
        // from the prior route must be cleared so a future re-failure routes.
        // Note: FailureRouteCount (the churn-bound) is persisted and NOT cleared
        // here, so a task that already burned its route cap stays suppressed.
        foreach (var feature in _backlogService.GetFeatures())
        {
            // Only non-terminal features are cleared here. Done, PlanningFailed and Cancelled
            // tasks keep their stamp, so a still-failed task is not re-routed by the backfill
            // below.
            if (feature.Status != FeatureStatus.Cancelled && !TerminalStatuses.Contains(feature.Status) && feature.FailureRoutedAt != null)
            {
                _backlogService.ModifyFeature(feature.Id, f => f.FailureRoutedAt = null);
            }
        }

        // Backfill-on-load: route failed tasks that don't yet have a
        // FailureRoutedAt. RouteFailed sets FailureRoutedAt as its claim step,
        // so an already-routed task is not re-routed on every Load. Authorless
        // tasks open a manual triage tab each; those are capped at
        // MaxTriageTabsPerLoad per Load() call and the rest are deferred.
        int backfillRoutedCount = 0;
        foreach (var feature in _backlogService.GetFeatures())
        {
            if (feature.Status != FeatureStatus.PlanningFailed)
                continue;
            if (feature.FailureRoutedAt != null)
                continue; // already routed.
            bool authorless = feature.CreatedByChatId == null;
            // Only authorless tasks count toward the cap, because each one opens a triage tab.
            // Authored failures are routed regardless of how many there are. For example, with 5
            // authorless failures, 3 reach RouteFailed and 2 are logged and left for the next
            // Load.
            if (authorless && backfillRoutedCount >= MaxTriageTabsPerLoad)
            {
                Log("TEAM_NOTIFIER", $"Backfill triage-tab cap ({MaxTriageTabsPerLoad}) reached — deferring authorless failed task {feature.Id} to next backfill");
                continue;
            }
            RouteFailed(feature);
            if (authorless)
                backfillRoutedCount++;
        }

        // Unsubscribe-then-subscribe so repeated Load calls never stack listeners.
        _backlogService.OnChanged -= HandleBacklogChanged;
        _backlogService.OnExternalChange -= HandleBacklogChanged;
        _backlogService.OnChanged += HandleBacklogChanged;
        _backlogService.OnExternalChange += HandleBacklogChanged;
    }

    /// <summary>
    /// Re-deliver any pending notifications targeted at the given chatId.
    /// Triggered by the UI on session register (HostWindow session opens) or
    /// via the iml-api `notifier.flush` command (useful for verification).
    /// Delivered entries are removed from the queue and the queue is persisted.
    ///
    /// Snapshot + remove happen inside a single critical section so concurrent
    /// EnqueueOrDeliver / Load calls can't double-drain or miss the just-flushed
    /// entries.
    /// </summary>
    public void FlushPendingForChat(string chatId)
    {
        List<PendingNotification> toDeliver;
        lock (_lock)
        {
            // Single atomic snapshot-and-remove. ToList materializes a
            // snapshot BEFORE RemoveAll mutates the source collection.
            toDeliver = _pendingQueue.Where(p => p.ChatId == chatId).ToList();
            // Returning early when nothing matches avoids rewriting the queue file for chats that
            // have no pending entries.
            if (toDeliver.Count == 0) return;
            // Removal happens in the same critical section as the snapshot, so two concurrent
            // flushes cannot both deliver the same entry.
            _pendingQueue.RemoveAll(p => p.ChatId == chatId);
        }

        // Deliver OUTSIDE the lock — UI dispatch can run arbitrarily long
        // and we don't want to hold _lock across it.
        var undelivered = new List<PendingNotification>();
        foreach (var notification in toDeliver)
        {
            try
            {
                var session = _sessionLookup?.Invoke(notification.ChatId);
                if (session != null && !session.IsDisposed)
                {
                    // If this notification came from the failed-route path, trigger Claude
                    // via TriggerSystemMessageAsync so Claude reacts to the system message.
                    // Otherwise use the non-triggering path (DONE/AWAITING INPUT).
                    if (notification.TriggersClaudeTurn)
                        _ = TriggerSystemMessageWithRequeueAsync(session, notification);
                    else
                        session.AppendSystemNotification(notification.Text);
                }
                else
                    undelivered.Add(notification);
            }
            catch (Exception ex)
            {
                undelivered.Add(notification);
                Log("TEAM_NOTIFIER", $"Delivery failed for chatId={notification.ChatId}: {ex.Message}");
            }
        }

        // Single persist-back: re-add undelivered entries + save the queue.
        lock (_lock)
        {
            // Undelivered entries are appended at the end, after anything queued while delivery
            // ran. The save always writes, even when every entry was delivered, so the file drops
            // the flushed entries.
            _pendingQueue.AddRange(undelivered);
            SavePendingQueue();
        }
    }

    /// <summary>
    /// Triggers Claude for a system message and handles delivery failures by
    /// re-queuing the notification.
    /// </summary>
    private async Task TriggerSystemMessageWithRequeueAsync(IChatNotificationTarget session, PendingNotification notification)
    {
        try
        {
            await session.TriggerSystemMessageAsync(notification.Text, true);
        }
        catch (Exception ex)
        {
            // Delivery failed: re-queue so the next drain (handshake/flush)
            // can retry.
            lock (_lock)
            {
                // EnqueuePendingLocked applies the MaxPendingTotal cap and writes the file, so a
                // failed retry is persisted for the next drain.
                EnqueuePendingLocked(notification);
            }
            Log("TEAM_NOTIFIER", $"Triggered delivery failed for chatId={notification.ChatId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Releases the event subscriptions and flushes the debounce buffer.
    /// Called by the host on shutdown.
    /// </summary>
    public void Dispose()
    {
        // CAS first to avoid TOCTOU; a second Dispose is a no-op.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        _backlogService.OnChanged -= HandleBacklogChanged;
        _backlogService.OnExternalChange -= HandleBacklogChanged;

        // 1. Stop the timer so no new ticks fire.
        Timer? timer;
        Dictionary<string, List<(BacklogFeature feature, string kind)>> snapshot;
        lock (_lock)
        {
            timer = _debounceTimer;
            _debounceTimer = null;
        }
        if (timer != null)
        {
            using var waitHandle = new ManualResetEvent(false);
            // Dispose(WaitHandle) returns true when the handle will be signalled after any
            // callback that is already running has finished. Waiting, capped at 5 s, keeps a
            // running flush from racing the drain below.
            if (timer.Dispose(waitHandle))
                waitHandle.WaitOne(TimeSpan.FromSeconds(5));
        }

        // 2. Synchronously drain the residual batch buffer into the pending
        // queue.
        lock (_lock)
        {
            // Copy and clear under the lock, then build the texts outside it. BuildBatchText calls
            // FeatureOutcomeClassifier, which does not need _lock.
            snapshot = new Dictionary<string, List<(BacklogFeature, string)>>(_batchBuffer);
            _batchBuffer.Clear();
        }
        foreach (var (chatId, items) in snapshot)
        {
            var text = BuildBatchText(items);
            // Always enqueue directly so the buffered notices are persisted
            // for the next host instead of being dispatched during shutdown.
            lock (_lock)
            {
                // Buffered DONE entries are persisted with TriggersClaudeTurn false, so a later
                // FlushPendingForChat shows them as a bubble without starting a Claude turn.
                EnqueuePendingLocked(new PendingNotification(chatId, text, DateTime.UtcNow));
            }
        }
    }

    // -------------------------------------------------------------------------
    // Internal
    // -------------------------------------------------------------------------

    // 0 = active, 1 = disposed. CAS in Dispose and check in HandleBacklogChanged
    // prevent double-dispose or use-after-dispose from the BacklogService
    // callback (subscriptions are removed).
    private volatile int _disposed;

    /// <summary>
    /// Called from <see cref="BacklogService.OnChanged"/>. Diffs feature
    /// transitions under the lock and dispatches a delivery per
    /// (feature × terminal status). Delivery runs outside the lock so
    /// concurrent BacklogService writes can't deadlock against it.
    /// </summary>
    private void HandleBacklogChanged()
    {
        // This covers a tick that was already in progress when Dispose removed the handlers.
        if (_disposed != 0)
        {
            return;
        }
        var features = _backlogService.GetFeatures();

        // Snapshot transitions under the lock so _lastSeenStatus stays coherent
        // with the diff. _lastSeenStatus is only mutated here.
        List<(BacklogFeature feature, string kind)> transitions;
        lock (_lock)
        {
            // ComputeTransitions updates _lastSeenStatus in place, so it must run under the lock,
            // the same lock Load uses to rebuild the baseline.
            transitions = ComputeTransitions(features, _lastSeenStatus);
        }

        foreach (var (feature, kind) in transitions)
        {
            // Delivery runs outside the lock, because RouteFailed and DeliverNotification take
            // _lock themselves.
            DeliverNotification(feature, kind);
        }
    }

    /// <summary>
    /// Pure helper — given the current snapshot and the prior status map,
    /// returns the terminal transitions to notify about. Updates the map
    /// in place so the next tick sees the current state as the prior.
    ///
    /// Internal (not private) so unit tests can hit it directly without
    /// spinning a BacklogService.
    /// </summary>
    internal static List<(BacklogFeature feature, string kind)> ComputeTransitions(
        IReadOnlyList<BacklogFeature> features,
        IDictionary<string, FeatureStatus> lastSeen)
    {
        var transitions = new List<(BacklogFeature feature, string kind)>();
        var seenIds = new HashSet<string>(features.Count);

        foreach (var f in features)
        {
            seenIds.Add(f.Id);
            if (lastSeen.TryGetValue(f.Id, out var prior))
            {
                if (prior != f.Status)
                {
                    // Recovered: PlanningFailed -> non-terminal. A task that failed
                    // and was recovered must clear its failure-route stamp, otherwise
                    // a later genuine failure would be silently swallowed.
                    if (prior == FeatureStatus.PlanningFailed && f.Status != FeatureStatus.PlanningFailed)
                        transitions.Add((f, "recovered"));
                    // AwaitingUser is reported here but is not in TerminalStatuses, so
                    // HasOutstandingFeaturesForChatId still counts it as outstanding. That keeps
                    // the chat's buffered DONE batch waiting.
                    if (f.Status == FeatureStatus.Done) transitions.Add((f, "done"));
                    else if (f.Status == FeatureStatus.AwaitingUser) transitions.Add((f, "awaiting"));
                    else if (f.Status == FeatureStatus.PlanningFailed) transitions.Add((f, "failed"));
                }
                // Always update the cached status (covers the transient states — RunningAgent, ReadyForAgent —
                // that aren't terminal but are still part of the diff).
                lastSeen[f.Id] = f.Status;
            }
            else
            {
                // First-seen feature (e.g. newly imported via the file watcher,
                // or a CLI/MCP `team queue` landing before the baseline was
                // built). Record its current status WITHOUT firing any
                // notification: a task we never observed starting must not
                // announce a completion or failure as a bare status stamp.
                // A feature that really ran transitions through other states
                // first, so its terminal flip is caught by the
                // prior != f.Status branch above. Same behavior as Load()'s
                // baseline.
                lastSeen[f.Id] = f.Status;
            }
        }

        // Prune entries for features that disappeared from the snapshot —
        // otherwise lastSeen grows unboundedly across the host session.
        var staleIds = lastSeen.Keys.Except(seenIds).ToList();
        foreach (var id in staleIds) lastSeen.Remove(id);

        return transitions;
    }

    /// <summary>
    /// True when at least one non-terminal backlog feature still references
    /// this chat as its origin (<see cref="BacklogFeature.CreatedByChatId"/>).
    /// </summary>
    internal static bool HasOutstandingFeaturesForChatId(IReadOnlyList<BacklogFeature> features, string chatId)
    {
        // Features with no CreatedByChatId never match a chat id, so they never hold back a batch.
        return features.Any(f =>
            f.CreatedByChatId == chatId
            && !TerminalStatuses.Contains(f.Status));
    }

    /// <summary>
    /// Buffers DONE notifications per chat rather than firing immediately; FAILED
    /// and NEEDS-INPUT bypass the buffer (user-actionable, time-sensitive). The
    /// debounce timer flushes a chat's buffered entries once that chat has no
    /// outstanding (non-terminal) features left.
    /// </summary>
    private void DeliverNotification(BacklogFeature feature, string kind)
    {
        if (kind == "failed")
        {
            RouteFailed(feature);
            return;
        }

        if (kind == "recovered")
        {
            // A failed task that was recovered: clear its stale route stamp
            // so a legitimate *future* failure routes again.
            var recoveredFeature = _backlogService.GetFeatureById(feature.Id);
            // The feature may have been removed since the snapshot, in which case there is nothing
            // to clear.
            if (recoveredFeature != null)
            {
                if (recoveredFeature.FailureRoutedAt != null && !TerminalStatuses.Contains(recoveredFeature.Status))
                {
                    _backlogService.ModifyFeature(recoveredFeature.Id, f => f.FailureRoutedAt = null);
                }
            }
            return;
        }

        // Skip notification if the task has no CreatedByChatId — it was created via CLI or MCP
        // without a chat context.
        if (feature.CreatedByChatId == null)
        {
            Log("TEAM_NOTIFIER",
                $"Skipping notification for feature {feature.Id} — no CreatedByChatId");
            return;
        }

        var chatId = feature.CreatedByChatId;
        // The title falls back to RawIdea and then to "(untitled)". Empty strings count as
        // missing.
        var title = !string.IsNullOrEmpty(feature.Title) ? feature.Title :
                    (!string.IsNullOrEmpty(feature.RawIdea) ? feature.RawIdea : "(untitled)");

        // After dispose: no buffering, hand the notice straight on.
        if (_disposed != 0)
        {
            // After Dispose the debounce timer is stopped and _batchBuffer is no longer drained,
            // so DONE notices skip buffering and go straight to EnqueueOrDeliver.
            var headlessText = kind == "done"
                ? BuildDoneText(feature, title)
                : $"⚠ Team needs your input on «{title}»: " +
                  (feature.PlannerQuestion ?? "(no question provided)");
            EnqueueOrDeliver(chatId, headlessText);
            return;
        }

        // DONE: buffer for coalesced delivery. AWAITING_USER: immediate.
        if (kind == "done")
        {
            var doneText = BuildDoneText(feature, title);
            lock (_lock)
            {
                // Re-check _disposed inside the lock so a concurrent Dispose
                // can't capture an empty buffer and then have us add to it.
                if (_disposed != 0)
                {
                    EnqueueOrDeliver(chatId, doneText);
                    return;
                }
                if (!_batchBuffer.TryGetValue(chatId, out var list))
                {
                    list = new List<(BacklogFeature, string)>();
                    _batchBuffer[chatId] = list;
                }
                // The second tuple item holds the prebuilt DONE text rather than a kind.
                // BuildBatchText relies on this when a chat has a single entry.
                list.Add((feature, doneText));

                if (_debounceTimer == null)
                {
                    // 5s debounce — coalesces all DONE notices that land within the
                    // window into a single delivery per chatId. Shorter windows
                    // split a single chain into several visible bursts.
                    _debounceTimer = new Timer(_ => FlushBatchBuffer(), null, 5000, Timeout.Infinite);
                }
                else
                {
                    _debounceTimer.Change(5000, Timeout.Infinite);
                }
            }
            return;
        }

        // AWAITING_USER: not DONE — use the existing immediate path.
        var text = $"⚠ Team needs your input on «{title}»: " +
                    (feature.PlannerQuestion ?? "(no question provided)");
        EnqueueOrDeliver(chatId, text);
    }

    private void RouteFailed(BacklogFeature feature)
    {
        // Route a failed card: an authored task is signalled in its origin chat,
        // an authorless one is handed to a manual triage chat. FailureRoutedAt
        // marks it routed so it is not routed again.
        string? originChatId = null;  // origin chat of an authored task
        string? text = null;          // message to inject into the origin chat
        string? triageText = null;    // full correction prompt for the triage chat
        string? triageRouteId = null; // route id owned by this triage reservation
        Func<string, Task>? triageLauncher = null;
        // The reserved FailureRoutedAt value is shared by the reservation and any
        // deferred rollback, so a rollback only releases the exact stamp it owns.
        var reservedStamp = default(DateTime);
        lock (_lock)
        {
            // Atomic single-winner claim under the lock: skip unless
            // FailureRoutedAt is null. Because the whole read + write happens while
            // holding _lock, exactly one delivery callback reserves a given task's
            // route; a concurrent one re-reads FailureRoutedAt != null and skips.
            var current = _backlogService.GetFeatureById(feature.Id) ?? feature;
            // A non-null FailureRoutedAt means another caller already claimed this failure, or it
            // was suppressed. The read here and the stamp further down happen under the same
            // _lock, so only one caller gets past this point per failure.
            if (current.FailureRoutedAt != null) return; // already routed — single winner done

            // Re-route cap. Without this the task could be re-routed on every tick
            // forever (flooding + retry churn). Suppress once and stop re-routing;
            // the failure is still logged.
            if (current.FailureRouteCount >= MaxFailureRoutes)
            {
                Log("TEAM_NOTIFIER", $"Failed task {current.Id} already routed {current.FailureRouteCount}× — suppressing re-route to avoid an automated churn loop");
                // Suppressed, not routed — no reservation; just mark it
                // terminal-seen so it is not re-evaluated next tick.
                _backlogService.ModifyFeature(current.Id,
                    f => f.FailureRoutedAt = DateTime.UtcNow);
                return;
            }

            var title = ResolveTitle(current);
            var reason = string.IsNullOrEmpty(current.RejectionReason) ? "(no reason provided)" : current.RejectionReason;

            if (current.CreatedByChatId != null)
            {
                // Signal the ORIGIN chat so the agent there decides how to proceed.
                originChatId = current.CreatedByChatId;
                text = "⚠ Planning failed for «" + title + "»: " + reason + ".\n"
                    + "This task was created by this chat. Decide whether to RECOVER it "
                    + "(fix the idea and retry planning) or CANCEL it (delete/archive). "
                    + "Use iml-api team.* commands (run `iml-api --help` for exact names). "
                    + "If you are not sure, ask the user, then carry out their decision.\n"
                    + "(task id=" + current.Id + ")";
            }
            else
            {
                // No real chat — hand the failure to a manual triage chat where
                // Claude counsels the user and acts via iml-api `team.*` commands.
                // Without a launcher (unit tests / CLI-only hosts) or a UI thread
                // the task is NOT routed: FailureRoutedAt stays null and the next
                // backfill pass tries again.
                var launcher = _triageChatLauncher;
                // Returning before the claim leaves FailureRoutedAt null and the count unchanged,
                // so the next Load backfill can route this task once a launcher is set.
                if (launcher == null)
                {
                    Log("TEAM_NOTIFIER", $"Failed task {current.Id} has no author and no triage launcher — deferring to next backfill");
                    return;
                }
                // The triage launch must be posted to the UI thread. Without one, the task stays
                // unclaimed here, the same as when there is no launcher.
                if (!_ui.IsAvailable)
                {
                    Log("TEAM_NOTIFIER", $"Failed task {current.Id} has a triage launcher but no UI thread — deferring to next backfill");
                    return;
                }

                var projectNote = string.IsNullOrEmpty(current.ProjectPath) ? "" : $", project {current.ProjectPath}";
                triageText =
                    "A team PLANNING task failed and has no originating chat, so it was routed to you for triage.\n" +
                    $"Task: «{title}» (id={current.Id}{projectNote})\n" +
                    "Original idea: " + current.RawIdea + "\n" +
                    "Failure reason: " + reason + "\n\n" +
                    "YOUR FIRST PRIORITY: decide whether this task should be RECOVERED (retry planning) or " +
                    "CANCELLED (deleted/archived). If you can decide confidently from the idea + failure " +
                    "reason, act now via iml-api team.* commands (run `iml-api --help` for exact names — e.g. retry planning, or delete the task). If you cannot decide, ask the user a single clear " +
                    "question (recover vs cancel), then carry out the consolidated decision. Do not leave the " +
                    "task in its failed state.";
                triageRouteId = current.Id;
                triageLauncher = launcher;
            }

            // Claim: stamp FailureRoutedAt now, INSIDE the lock, and count the
            // route attempt. The single-winner guard above guarantees exactly
            // one route stamp per task-failure.
            reservedStamp = DateTime.UtcNow;
            // Stamp and count in one ModifyFeature call so the claim and the budget are spent
            // together. FailureRouteCount persists across Load, so with MaxFailureRoutes = 3 the
            // fourth failure of the same task is suppressed.
            _backlogService.ModifyFeature(current.Id, f => { f.FailureRoutedAt = reservedStamp; f.FailureRouteCount++; });
        }

        if (text != null)
        {
            // Origin chat FAILED notice — triggers a Claude turn in that chat.
            EnqueueOrDeliver(originChatId!, text, triggersClaudeTurn: true);
            return;
        }

        if (triageText != null)
        {
            // Manual triage-chat launch. If the launch fails, the reservation
            // is released so the task is re-evaluated instead of silently dropped.
            var seedText = triageText;
            var routeId = triageRouteId!;
            // Copy the values into locals so the posted lambda and the rollback use exactly what
            // this call reserved, not fields that a later route could change.
            var ownedStamp = reservedStamp;
            var launcher = triageLauncher!;

            void ReleaseOwnedReservation(string why, Exception ex)
            {
                Log("TEAM_NOTIFIER", $"{why} for task {routeId}: {ex.Message}");
                _backlogService.ModifyFeature(routeId, f =>
                {
                    // Only release the exact reservation this route owns.
                    if (f.FailureRoutedAt != ownedStamp) return;
                    f.FailureRoutedAt = null;
                    // Refund the spent slot: a triage chat that never came up
                    // must not burn the route budget.
                    if (f.FailureRouteCount > 0) f.FailureRouteCount--;
                });
            }

            try
            {
                _ui.Post(async () =>
                {
                    try
                    {
                        await launcher(seedText);
                    }
                    catch (Exception ex)
                    {
                        // The launcher runs asynchronously on the UI thread. A failure there rolls
                        // back the claim so the task can be routed again, rather than staying
                        // stamped with no triage chat.
                        ReleaseOwnedReservation("Triage launcher failed", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                // If Post itself throws, the launcher never runs, so the reservation is released
                // immediately instead of waiting for a callback that will not come.
                ReleaseOwnedReservation("Triage Post failed (likely shutdown)", ex);
            }
        }
    }

    /// <summary>First notification for a chat in a flush. DONE vs operator-visible failure wording.</summary>
    internal static string BuildDoneText(BacklogFeature feature, string title)
    {
        if (FeatureOutcomeClassifier.Classify(feature) == FeatureOutcome.NeedsAttention)
            return BuildNeedsAttentionText(feature, title);

        var phases = feature.Phases ?? new List<BacklogPhase>();
        var reviewPasses = phases.Sum(p => p.ReviewerExecutions);
        // DefaultIfEmpty(default) keeps Max from throwing when no phase has completed. That
        // default value then shows as n/a for the duration.
        var lastCompleted = phases.Where(p => p.CompletedAt != null)
            .Select(p => p.CompletedAt!.Value).DefaultIfEmpty(default).Max();
        // The duration runs from the feature's CreatedAt to the latest phase completion. For
        // example, 90 minutes prints as "1h 30m".
        var duration = lastCompleted != default ? FormatDuration(lastCompleted - feature.CreatedAt) : "n/a";
        var lastCommit = phases.Where(p => p.CommitHash != null)
            .OrderByDescending(p => p.CompletedAt ?? DateTime.MinValue)
            .FirstOrDefault();
        // Hashes of 7 or more characters are cut to their first 7. Shorter ones are shown
        // unchanged, and a missing hash shows as n/a.
        var shortHash = lastCommit?.CommitHash is { Length: >= 7 } h ? h[..7] : lastCommit?.CommitHash ?? "n/a";
        return $"✓ Team completed: «{title}» ({reviewPasses} review {BacklogPhase.RoundWord(reviewPasses)}, {duration}, commit {shortHash})";
    }

    private static string BuildNeedsAttentionText(BacklogFeature feature, string title)
    {
        var proj = FeatureOutcomeClassifier.ProjectLabel(feature);
        var projPart = string.IsNullOrEmpty(proj) ? "" : $"{proj} ";
        var attention = FeatureOutcomeClassifier.GetAttentionPhases(feature);
        if (attention.Count == 0)
            return $"⚠ Team finished «{title}» with issues — {projPart}(no phase detail)";
        // Only the first attention phase is named, even when there are several.
        var (phaseName, detail) = attention[0];
        return $"⚠ Team finished «{title}» with issues — {projPart}phase «{phaseName}»: {detail}";
    }

    private static string ResolveTitle(BacklogFeature f)
        => string.IsNullOrEmpty(f.Title) ? (string.IsNullOrEmpty(f.RawIdea) ? "(untitled)" : f.RawIdea) : f.Title;

    /// <summary>
    /// Combine all items for a chat into one debounced delivery. Multi-project
    /// batches name each card with its project so the chat never guesses which
    /// repo an id belongs to.
    /// </summary>
    internal static string BuildBatchText(List<(BacklogFeature feature, string kind)> items)
    {
        // A single entry is returned as its prebuilt DONE or needs-attention text, not rewrapped
        // in the batch format.
        if (items.Count == 1)
            return items[0].kind;

        // Project labels are added only when at least two different non-empty project paths are
        // present. Entries without a path do not count.
        var multiProject = items.Select(i => i.feature.ProjectPath)
            .Where(p => !string.IsNullOrEmpty(p))
            .Distinct()
            .Count() > 1;

        static string CardLabel(BacklogFeature f, bool multiProject)
        {
            var title = ResolveTitle(f);
            if (multiProject)
            {
                var proj = FeatureOutcomeClassifier.ProjectLabel(f);
                if (!string.IsNullOrEmpty(proj)) return $"«{title}» ({proj})";
            }
            return $"«{title}»";
        }

        var okLabels = items
            .Select(i => CardLabel(i.feature, multiProject));
        // The label list covers every item, both successful ones and those needing attention.
        var detailList = string.Join(", ", okLabels);

        var attention = items
            .Select(i => i.feature)
            .Where(f => FeatureOutcomeClassifier.Classify(f) == FeatureOutcome.NeedsAttention)
            .ToList();
        // For example, 5 items with 2 needing attention give "completed 3, needs attention 2".
        var doneCount = items.Count - attention.Count;

        if (attention.Count == 0)
            return $"✓ Team completed {items.Count} features: {detailList}";

        var samples = new List<string>();
        foreach (var f in attention)
        {
            foreach (var (phaseName, detail) in FeatureOutcomeClassifier.GetAttentionPhases(f))
            {
                samples.Add($"phase «{phaseName}»: {detail}");
                // At most 3 phase samples are collected in total across all features, which keeps
                // the batch message short.
                if (samples.Count >= 3) break;
            }
            if (samples.Count >= 3) break;
        }
        var needsPart = $"completed {doneCount}, needs attention {attention.Count}";
        if (samples.Count > 0)
            needsPart += $" ({string.Join("; ", samples)})";
        return $"⚠ Team: {needsPart}. {detailList}";
    }

    /// <summary>
    /// Called by the debounce timer callback. Formats one notification per
    /// chatId group whose chat has no outstanding features and enqueues/delivers
    /// it. Other groups stay buffered and the timer is re-armed.
    /// </summary>
    private void FlushBatchBuffer()
    {
        if (_disposed != 0) return;

        var features = _backlogService.GetFeatures();

        Dictionary<string, List<(BacklogFeature feature, string kind)>> eligible;
        lock (_lock)
        {
            if (_batchBuffer.Count == 0)
            {
                // An empty buffer stops the timer so it does not keep firing. The next DONE notice
                // creates a new one.
                _debounceTimer?.Dispose();
                _debounceTimer = null;
                return;
            }

            eligible = new Dictionary<string, List<(BacklogFeature, string)>>();
            // ToList takes a copy of the keys, because the loop removes eligible chats from
            // _batchBuffer while iterating.
            foreach (var chatId in _batchBuffer.Keys.ToList())
            {
                // A chat with any feature still outside TerminalStatuses, including AwaitingUser,
                // keeps its buffered notices until a later tick.
                if (HasOutstandingFeaturesForChatId(features, chatId))
                    continue;
                eligible[chatId] = _batchBuffer[chatId];
                _batchBuffer.Remove(chatId);
            }

            if (_batchBuffer.Count == 0)
            {
                _debounceTimer?.Dispose();
                _debounceTimer = null;
            }
            else
            {
                // Chats left waiting re-arm the timer for another 5000 ms, so they are checked
                // again even if no further backlog change arrives.
                _debounceTimer?.Change(5000, Timeout.Infinite);
            }
        }

        foreach (var (chatId, group) in eligible)
            EnqueueOrDeliver(chatId, BuildBatchText(group));
    }

    /// <summary>
    /// Dispatches the delivery to the UI thread. If the dispatch fails or the
    /// target session can't be found, the notification is appended to the
    /// pending queue so it can be retried later (e.g. when the next
    /// session is created or the user reactivates a chat).
    ///
    /// <paramref name="triggersClaudeTurn"/> is passed to the session's
    /// trigger call and kept with any queued entry, so a later flush replays
    /// it the same way. Failure routes pass true; done notifications leave it false.
    /// </summary>
    private void EnqueueOrDeliver(string chatId, string text, bool triggersClaudeTurn = false)
    {
        // Headless mode: UI dispatcher is gone (Windows shut down).
        // All notifications queue indefinitely until the host returns.
        if (!_ui.IsAvailable)
        {
            // Without a UI there is nothing to dispatch to. The entry is written to disk so that a
            // later host can pick it up through FlushPendingForChat.
            lock (_lock)
            {
                EnqueuePendingLocked(new PendingNotification(chatId, text, DateTime.UtcNow, triggersClaudeTurn));
            }
            return;
        }

        // Dispatch the delivery work to the UI thread. Fire-and-forget is
        // intentional: the backlog change event is already on the UI thread
        // (TeamQueueManagerInitializer wires it), and we don't want to block
        // the publisher waiting for the bubble to render.
        try {
            _ui.Post(async () =>
            {
                try
                {
                    var session = _sessionLookup?.Invoke(chatId);
                    if (session != null && !session.IsDisposed)
                    {
                        // triggersClaudeTurn is false for DONE and AwaitingUser notices and true
                        // only for the failed-route message sent to the origin chat.
                        await session.TriggerSystemMessageAsync(text, triggersClaudeTurn);
                        return;
                    }
                    // Target session not yet bound — queue for next visit.
                    lock (_lock)
                    {
                        EnqueuePendingLocked(new PendingNotification(chatId, text, DateTime.UtcNow, triggersClaudeTurn));
                    }
                    Log("TEAM_NOTIFIER", $"Session not found for chatId={chatId}, queued pending notification");
                }
                catch (Exception ex)
                {
                    // Send failure: re-queue so the notification is not silently lost.
                    lock (_lock)
                    {
                        EnqueuePendingLocked(new PendingNotification(chatId, text, DateTime.UtcNow, triggersClaudeTurn));
                    }
                    Log("TEAM_NOTIFIER", $"Dispatch failed for chatId={chatId}: {ex.Message}");
                }
            });
        } catch (Exception ex) {
            // Post failed (no dispatcher, shutdown, etc.) — queue directly.
            lock (_lock)
            {
                EnqueuePendingLocked(new PendingNotification(chatId, text, DateTime.UtcNow, triggersClaudeTurn));
            }
            Log("TEAM_NOTIFIER", $"InvokeAsync failed (likely shutdown): {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the persisted pending queue from disk, trimming it to
    /// <see cref="MaxPendingTotal"/> entries. Called from the Load path.
    /// </summary>
    private void LoadPendingQueue()
    {
        try
        {
            // Use the per-instance override when set — matters for tests that
            // would otherwise inherit a stale queue from the default path.
            if (File.Exists(EffectivePendingFilePath))
            {
                var json = File.ReadAllText(EffectivePendingFilePath);
                // A file containing the JSON literal null deserializes to null, and is treated as
                // an empty queue.
                var list = JsonSerializer.Deserialize<List<PendingNotification>>(json, JsonDefaults.ReadOptions)
                           ?? new List<PendingNotification>();
                // Cap on load: trim the oldest if a busy session crashed with
                // hundreds parked — better to lose stale entries than to OOM.
                var wasTrimmed = false;
                if (list.Count > MaxPendingTotal)
                {
                    // Drop the oldest entries from the front. For example, 620 stored entries lose
                    // the first 120 and keep the newest 500.
                    list.RemoveRange(0, list.Count - MaxPendingTotal);
                    wasTrimmed = true;
                }
                lock (_lock)
                {
                    _pendingQueue = list;
                    // Rewrite the file only when it was trimmed, so the cap also holds on disk.
                    if (wasTrimmed) SavePendingQueue();
                }
            }
        }
        catch (Exception ex)
        {
            Log("TEAM_NOTIFIER", $"Failed to load pending queue: {ex.Message}");
            // Replace with an empty list so subsequent ops at least have a
            // usable reference.
            lock (_lock)
            {
                // A corrupt or unreadable file is treated as an empty queue. The file is not
                // rewritten until the next enqueue or flush saves the queue.
                _pendingQueue = new List<PendingNotification>();
            }
        }
    }

    /// <summary>
    /// Caller must hold <c>_lock</c>. Adds a notification to the pending queue
    /// and triggers a save, applying the <see cref="MaxPendingTotal"/> cap so
    /// the queue can't grow unboundedly across long-dormant chats.
    /// </summary>
    private void EnqueuePendingLocked(PendingNotification notification)
    {
        _pendingQueue.Add(notification);
        // Eviction is oldest-first by position in the list. Adding the 501st entry removes entry
        // 0.
        if (_pendingQueue.Count > MaxPendingTotal)
            _pendingQueue.RemoveRange(0, _pendingQueue.Count - MaxPendingTotal);
        SavePendingQueue();
    }

    private void SavePendingQueue()
    {
        try
        {
            // Caller holds _lock.
            FileHelper.AtomicWrite(EffectivePendingFilePath, JsonSerializer.Serialize(_pendingQueue, JsonDefaults.Options));
        }
        catch (Exception ex)
        {
            Log("TEAM_NOTIFIER", $"Failed to save pending queue: {ex.Message}");
        }
    }

    /// <summary>
    /// Human-readable duration: &lt;1 min, N min, or Nh Nm.
    /// </summary>
    internal static string FormatDuration(TimeSpan span)
    {
        if (span.TotalMinutes < 1)
            return "<1 min";
        // 59.9 minutes prints as "59 min", because the cast truncates.
        if (span.TotalMinutes < 60)
            return $"{(int)span.TotalMinutes} min";
        // Hours are truncated, and days are folded into them. For example, 25.5 hours prints as
        // "25h 30m".
        return $"{(int)span.TotalHours}h {span.Minutes}m";
    }
}

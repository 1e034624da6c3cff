/*
 * Sends sub-chat completion and escalation messages to a parent chat, or persists them to a JSON
 * file when they can't be delivered. NotifyCompletion and NotifyEscalation build the text and pass
 * it to EnqueueOrDeliver, which posts delivery to the UI dispatcher when it is available and
 * otherwise queues the entry. The queue is shared state guarded by _lock, capped at 500 entries
 * with the oldest dropped, and rewritten to disk on each enqueue. SetSessionLookup supplies the
 * mapping from chat IDs to live sessions. FlushPendingForChat later delivers a chat's queued
 * entries and re-queues any that still fail.
 */
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Services;

/// <summary>
/// Delivers sub-chat completion and escalation notifications into the parent chat.
/// If the parent is offline (closed/killed), queues to disk and delivers when
/// the parent reconnects via FlushPendingForChat.
/// </summary>
public class SubChatCompletionNotifierService : IDisposable
{
    /// <summary>
    /// Default location under the per-user application data folder; used only when
    /// PersistPathOverride is null.
    /// </summary>
    private static readonly string DefaultPendingFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuaraLia", "pending-subchat-notifications.json");

    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Volatile so that a lookup set after construction is seen by delivery code on other threads.
    /// Until SetSessionLookup is called, no session is ever found, so every notification is queued.
    /// </summary>
    private volatile Func<string, IChatNotificationTarget?>? _sessionLookup;
    /// <summary>
    /// Dispose swaps this to 1, so only the first call saves the queue.
    /// </summary>
    private volatile int _disposed; // MP-7: Interlocked guard (start 0 → 1 on Dispose)

    /// <summary>
    /// Example: with 500 entries queued, adding a 501st removes the single oldest entry.
    /// </summary>
    private const int MaxPendingTotal = 500; // MP-8: global cap to bound disk size and load time

    internal string? PersistPathOverride;
    private string EffectivePendingFilePath => PersistPathOverride ?? DefaultPendingFilePath;
    internal Action<string, string>? DeliveryOverrideForTest; // MP-9: test hook

    // Held under _lock; every read/write of _pendingQueue acquires it first so the
    // enqueue/save path never races with a concurrent flush/load.
    private List<PendingNotification> _pendingQueue = [];
    private readonly object _lock = new();

    /// <summary>
    /// Serialized as-is to the pending file. CreatedAt is UTC when set by EnqueueOrDeliver; the
    /// test hook may pass any time.
    /// </summary>
    internal record PendingNotification(string ChatId, string Text, DateTime CreatedAt);

    /// <summary>
    /// Returns a copy, so callers can inspect it without holding the lock.
    /// </summary>
    internal List<PendingNotification> GetPendingSnapshotForTest()
    {
        lock (_lock) return _pendingQueue.ToList();
    }

    internal void EnqueuePendingForTest(string chatId, string text, DateTime createdAt)
    {
        lock (_lock) EnqueuePendingLocked(new PendingNotification(chatId, text, createdAt));
    }

    public SubChatCompletionNotifierService(IUiDispatcher ui)
    {
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
    }

    public void SetSessionLookup(Func<string, IChatNotificationTarget?> lookup)
    {
        _sessionLookup = lookup;
    }

    public void Load()
    {
        // Call this before the first enqueue. Each enqueue rewrites the file from the in-memory
        // list, which starts empty.
        LoadPendingQueue();
    }

    public void NotifyCompletion(string? createdByChatId, string subChatTitle, int round, int filesChanged)
    {
        // A null parent id leaves no chat to notify, so nothing is queued either.
        if (createdByChatId == null)
        {
            DiagnosticLogger.Log("SUBCHAT_NOTIFIER", "Skipping completion notification — no CreatedByChatId");
            return;
        }

        var notificationText = $"✓ Review sub-chat completed: «{subChatTitle}» (round {round}, {filesChanged} file(s) changed). Please verify and accept the work.";
        EnqueueOrDeliver(createdByChatId, notificationText);
    }

    public void NotifyEscalation(string? createdByChatId, string subChatSessionId, string question)
    {
        if (createdByChatId == null)
        {
            DiagnosticLogger.Log("SUBCHAT_NOTIFIER", "Skipping escalation notification — no CreatedByChatId");
            return;
        }

        var notificationText =
            $"⚠ Reviewer escalation (sessionId={subChatSessionId}): «{question}»\n\n" +
            $"Use `iml-api escalation.getContext` to inspect the conversation, then reply with `iml-api escalation.respond`. " +
            $"If you cannot resolve it yourself, ask the user in this chat first and forward their answer the same way.";
        EnqueueOrDeliver(createdByChatId, notificationText);
    }

    public void FlushPendingForChat(string chatId)
    {
        List<PendingNotification> pending;
        lock (_lock)
        {
            // Only this chat's entries are taken; the others keep their order in the queue.
            pending = _pendingQueue.Where(p => p.ChatId == chatId).ToList();
            if (pending.Count == 0)
            {
                return;
            }

            // The copy and the removal happen under one lock. An entry enqueued for this chat
            // during delivery therefore stays queued and is not in this batch.
            _pendingQueue.RemoveAll(p => p.ChatId == chatId);
            // Disk write deferred until undelivered entries are re-queued below.
        }

        // Deliver outside the lock to avoid holding it across UI calls
        var remaining = new List<PendingNotification>();
        foreach (var p in pending)
        {
            try
            {
                // When the test hook is set, every entry counts as delivered and none is
                // re-queued.
                if (DeliveryOverrideForTest != null)
                {
                    DeliveryOverrideForTest(p.ChatId, p.Text);
                    continue;
                }
                var session = _sessionLookup?.Invoke(p.ChatId);
                // A missing or disposed session is not an error; the entry goes back to the queue
                // for a later flush.
                if (session != null && !session.IsDisposed)
                {
                    session.AppendSystemNotification(p.Text);
                }
                else
                {
                    remaining.Add(p);
                }
            }
            catch (Exception ex)
            {
                remaining.Add(p);
                DiagnosticLogger.Log("SUBCHAT_NOTIFIER", $"Delivery failed for chatId={p.ChatId}: {ex.Message}");
            }
        }

        // Re-queue anything that failed delivery
        lock (_lock)
        {
            // Undelivered entries are appended after anything enqueued during delivery. The save
            // also records the removals even when every entry was delivered.
            _pendingQueue.AddRange(remaining);
            SavePendingQueue();
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds; later calls return without writing again.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        lock (_lock)
        {
            SavePendingQueue();
        }
    }

    private void EnqueueOrDeliver(string chatId, string text)
    {
        // When the UI is unavailable, no post is attempted; the entry is queued and written to
        // disk right away.
        if (!_ui.IsAvailable)
        {
            lock (_lock)
            {
                EnqueuePendingLocked(new PendingNotification(chatId, text, DateTime.UtcNow));
            }
            return;
        }

        try
        {
            // Post returns before delivery runs. A missing session or an exception inside the
            // callback queues the notification from the dispatcher thread.
            _ui.Post(async () =>
            {
                try
                {
                    var session = _sessionLookup?.Invoke(chatId);
                    if (session != null && !session.IsDisposed)
                    {
                        await session.TriggerSystemMessageAsync(text, false);
                    }
                    else
                    {
                        lock (_lock)
                        {
                            EnqueuePendingLocked(new PendingNotification(chatId, text, DateTime.UtcNow));
                        }
                        DiagnosticLogger.Log("SUBCHAT_NOTIFIER", $"Session not found for chatId={chatId}, queued pending notification");
                    }
                }
                catch (Exception ex)
                {
                    lock (_lock)
                    {
                        EnqueuePendingLocked(new PendingNotification(chatId, text, DateTime.UtcNow));
                    }
                    DiagnosticLogger.Log("SUBCHAT_NOTIFIER", $"Dispatch failed for chatId={chatId}: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            // Posting can fail when the dispatcher is shutting down — queue the notification to disk.
            lock (_lock)
            {
                EnqueuePendingLocked(new PendingNotification(chatId, text, DateTime.UtcNow));
            }
            DiagnosticLogger.Log("SUBCHAT_NOTIFIER", $"InvokeAsync failed (likely shutdown): {ex.Message}");
        }
    }

    /// <summary>
    /// File reading and deserialization run outside the lock. The loaded list then replaces, under
    /// the lock, whatever was queued in memory.
    /// </summary>
    private void LoadPendingQueue()
    {
        try
        {
            if (!File.Exists(EffectivePendingFilePath))
            {
                return;
            }

            var json = File.ReadAllText(EffectivePendingFilePath);
            // A file containing JSON null yields an empty list.
            var loaded = JsonSerializer.Deserialize<List<PendingNotification>>(json, JsonDefaults.ReadOptions)
                         ?? [];
            var trimmed = false;
            if (loaded.Count > MaxPendingTotal)
            {
                // MP-8: bound load time and future writes — notifications are best-effort
                loaded.RemoveRange(0, loaded.Count - MaxPendingTotal);
                trimmed = true;
            }
            lock (_lock)
            {
                _pendingQueue = loaded;
                if (trimmed)
                {
                    // Rewrites the file only when trimming happened.
                    SavePendingQueue();
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("SUBCHAT_NOTIFIER", $"Failed to load pending queue: {ex.Message}");
            lock (_lock)
            {
                // An unreadable or malformed file leaves the queue empty. The file stays as it is
                // until the next save overwrites it.
                _pendingQueue = [];
            }
        }
    }

    private void EnqueuePendingLocked(PendingNotification notification)
    {
        // Caller must hold _lock. The cap is enforced on every add so SavePendingQueue
        // never writes more than MaxPendingTotal entries; the oldest entries are dropped.
        _pendingQueue.Add(notification);
        if (_pendingQueue.Count > MaxPendingTotal)
        {
            _pendingQueue.RemoveRange(0, _pendingQueue.Count - MaxPendingTotal);
        }
        // Every add rewrites the whole file.
        SavePendingQueue();
    }

    private void SavePendingQueue()
    {
        try
        {
            var json = JsonSerializer.Serialize(_pendingQueue, JsonDefaults.Options);
            // Every caller here holds _lock, so the list cannot change during serialization.
            FileHelper.AtomicWrite(EffectivePendingFilePath, json);
        }
        catch (Exception ex)
        {
            // Failures are only logged. The in-memory queue is kept and written on the next
            // successful save.
            DiagnosticLogger.Log("SUBCHAT_NOTIFIER", $"Failed to save pending queue: {ex.Message}");
        }
    }
}

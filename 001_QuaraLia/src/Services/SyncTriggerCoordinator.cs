using QuaraLia.Core.Abstractions;

namespace QuaraLia.Services;

/// <summary>
/// Coordinates sync triggers. The hot per-chunk signals
/// (<see cref="NotifyActiveChatActivity"/>) are debounced into a single targeted push of
/// the open chat; the coarser events (<see cref="RequestFullReconcile"/>) trigger a full
/// reconcile. Every push is followed by a presence push when one is configured.
/// </summary>
public sealed class SyncTriggerCoordinator : IDisposable
{
    /// <summary>
    /// Activity restarts this window, so a chat that stays busy is pushed only after 4 s pass with
    /// no further activity.
    /// </summary>
    private static readonly TimeSpan DefaultDebounceWindow = TimeSpan.FromSeconds(4);

    private readonly IPeriodicTimer _debounceTimer;
    private readonly Func<string, Task> _pushActiveChat;
    private readonly Func<string, Task> _fullReconcile;
    private readonly Func<Task>? _pushPresence;
    private readonly object _gate = new();
    private string? _pendingChatId;
    private int _disposed;

    public SyncTriggerCoordinator(
        IPeriodicTimerFactory timerFactory,
        Func<string, Task> pushActiveChat,
        Func<string, Task> fullReconcile,
        Func<Task>? pushPresence = null,
        TimeSpan? debounceWindow = null)
    {
        _pushActiveChat = pushActiveChat;
        _fullReconcile = fullReconcile;
        _pushPresence = pushPresence;
        _debounceTimer = timerFactory.Create(debounceWindow ?? DefaultDebounceWindow);
        _debounceTimer.Tick += OnDebounceTick;
    }

    /// <summary>
    /// Hot trigger (a chunk of busy traffic): restart the debounce window for this chat;
    /// the last chat wins inside the window, then one targeted push fires.
    /// </summary>
    public void NotifyActiveChatActivity(string chatId)
    {
        if (_disposed != 0 || string.IsNullOrEmpty(chatId))
        {
            return;
        }
        lock (_gate)
        {
            // The pending id is set before the timer restarts, so the tick that follows always
            // finds it.
            _pendingChatId = chatId;
        }
        // Stop before Start restarts the window on every call instead of keeping an earlier
        // deadline.
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    /// <summary>
    /// Coarse trigger: full reconcile + presence push, fire-and-forget so the caller
    /// never blocks.
    /// </summary>
    public void RequestFullReconcile(string reason)
    {
        if (_disposed != 0)
        {
            return;
        }
        FireAndForget(async () =>
        {
            // Both steps share one try in FireAndForget, so a throwing reconcile skips the
            // presence push.
            await _fullReconcile(reason).ConfigureAwait(false);
            await PushPresenceSafe().ConfigureAwait(false);
        });
    }

    private void OnDebounceTick()
    {
        // Stopping first makes the tick one-shot; only new activity re-arms it.
        _debounceTimer.Stop();
        string? chatId;
        lock (_gate)
        {
            // Take and clear under the lock: activity arriving after this sets a fresh id and
            // restarts the timer, so it is not lost.
            chatId = _pendingChatId;
            _pendingChatId = null;
        }
        if (string.IsNullOrEmpty(chatId))
        {
            return;
        }
        FireAndForget(async () =>
        {
            await _pushActiveChat(chatId).ConfigureAwait(false);
            await PushPresenceSafe().ConfigureAwait(false);
        });
    }

    private Task PushPresenceSafe()
        => _pushPresence?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// async void is tolerable only because every exception is caught inside; nothing reaches the
    /// caller or its context.
    /// </summary>
    private static async void FireAndForget(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch
        {
            // Best-effort: a failed push must never crash the caller. The next signal retries.
        }
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent: only the first call stops the timer and unhooks the
        // tick.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _debounceTimer.Stop();
        _debounceTimer.Tick -= OnDebounceTick;
    }
}

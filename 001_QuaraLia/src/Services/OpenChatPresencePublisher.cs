using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Services;

/// <summary>
/// Periodically publishes the set of chat IDs currently open in this app instance
/// into the <see cref="OpenChatPresenceStore"/>.
///
/// Ticks every <see cref="DefaultHeartbeat"/> via the <see cref="IPeriodicTimerFactory"/>
/// seam and clears its entry on dispose. The snapshot supplier is a <c>Func</c> to keep
/// this class UI-free.
/// </summary>
public sealed class OpenChatPresencePublisher : IDisposable
{
    /// <summary>
    /// Interval between presence publications: 10 s.
    /// </summary>
    public static readonly TimeSpan DefaultHeartbeat = TimeSpan.FromSeconds(10);

    private readonly OpenChatPresenceStore _store;
    private readonly IPeriodicTimer _timer;
    private readonly Func<IReadOnlyList<string>> _openChatIdsProvider;
    private int _disposed;

    public string OwnerId { get; }

    public OpenChatPresencePublisher(
        OpenChatPresenceStore store,
        IPeriodicTimerFactory timerFactory,
        Func<IReadOnlyList<string>> openChatIdsProvider,
        string? ownerId = null,
        TimeSpan? heartbeat = null)
    {
        _store = store;
        _openChatIdsProvider = openChatIdsProvider;
        // A null or empty owner gets a fresh 32-hex-digit GUID, so each instance writes its own
        // store entry.
        OwnerId = string.IsNullOrEmpty(ownerId) ? Guid.NewGuid().ToString("N") : ownerId!;
        _timer = timerFactory.Create(heartbeat ?? DefaultHeartbeat);
        _timer.Tick += OnTick;
    }

    /// <summary>
    /// Writes an immediate heartbeat, then arms the timer. Does nothing once disposed.
    /// </summary>
    public void Start()
    {
        if (_disposed != 0) return;
        PublishNow();
        _timer.Start();
    }

    private void OnTick() => PublishNow();

    public void PublishNow()
    {
        if (_disposed != 0) return;
        IReadOnlyList<string> ids;
        try
        {
            // A null from the provider counts as no open chats. If it throws, nothing is published
            // this tick.
            ids = _openChatIdsProvider() ?? Array.Empty<string>();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("PRESENCE", $"open-chat gather failed ({ex.GetType().Name}: {ex.Message}) — skipped this tick.");
            return;
        }
        // Checked again because Dispose may run while the provider is being called. Publishing
        // then would rewrite the entry Dispose just cleared.
        if (_disposed != 0) return;
        _store.Publish(OwnerId, ids);
    }

    /// <summary>
    /// Empty this instance's presence entry without disposing.
    /// </summary>
    public void Clear() => _store.Clear(OwnerId);

    public void Dispose()
    {
        // Exchange makes only the first Dispose call stop the timer and clear the entry, even when
        // calls overlap.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _timer.Stop();
        _timer.Tick -= OnTick;
        Clear();
    }
}

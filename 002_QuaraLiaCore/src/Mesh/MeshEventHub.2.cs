using System.Collections.Concurrent;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Fan-out of mesh event frames to every authenticated mesh connection (host or remote).
/// Each subscriber gets a bounded queue (§6.6 — 4096) and overflow terminates that
/// subscriber per §6.7 so a slow peer can never stall the publisher.
/// </summary>
public sealed class MeshEventHub
{
    public const int QueueCapacity = 4096;

    private sealed class Subscriber
    {
        public required MeshConnectionContext Connection { get; init; }
        public required System.Threading.Channels.Channel<MeshEventFrame> Queue { get; init; }
        public Action? OnOverflow { get; init; }
    }

    private readonly object _lock = new();
    private readonly List<Subscriber> _subscribers = [];

    /// <summary>Synchronous feed for non-mesh-protocol consumers, invoked for every published
    /// frame after mesh subscriber delivery. Exceptions are caught and logged.</summary>
    public event Action<MeshEventFrame>? FramePublished;

    /// <summary>
    /// Subscribe <paramref name="connection"/> to every published event frame. <paramref name="send"/>
    /// transmits one frame; non-authenticated connections are skipped. Dispose the returned handle
    /// when the connection goes away. If the per-subscriber queue overflows, the subscriber is
    /// removed and <paramref name="onOverflow"/> (if any) runs so the host can close the connection.
    /// </summary>
    public IDisposable Subscribe(
        MeshConnectionContext connection,
        Func<MeshEventFrame, Task> send,
        Action? onOverflow = null)
    {
        var subscriber = new Subscriber
        {
            Connection = connection,
            OnOverflow = onOverflow,
            // Fixed capacity per §6.6; Publish uses TryWrite, so a full queue is the
            // overflow signal that terminates the subscriber (§6.7).
            Queue = System.Threading.Channels.Channel.CreateBounded<MeshEventFrame>(new System.Threading.Channels.BoundedChannelOptions(QueueCapacity)
            {
                SingleReader = true,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait,
            }),
        };

        // Each subscriber gets its own pump, so a slow send only delays that subscriber's queue.
        // The pump ends when the writer is completed.
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var frame in subscriber.Queue.Reader.ReadAllAsync())
                {
                    await send(frame);
                }
            }
            catch (Exception ex)
            {
                // If send throws, the pump stops, but the subscriber stays registered until its
                // queue fills and it is dropped as overflow.
                CoreDiagnostics.Log("MESH", $"Event pump for {connection.ConnectionId} stopped: {ex.Message}");
            }
        });

        lock (_lock)
        {
            _subscribers.Add(subscriber);
        }

        return new Unsubscriber(this, subscriber);
    }

    /// <summary>
    /// Deliver one event frame to every subscribed, authenticated connection. A subscriber whose
    /// queue is full is removed, logged and reported through its <c>onOverflow</c> callback (§6.7).
    /// <see cref="FramePublished"/> is raised afterwards. Never throws for subscriber faults.
    /// </summary>
    public void Publish(MeshEventFrame frame)
    {
        List<Subscriber>? overflowed = null;
        lock (_lock)
        {
            // The loop runs backwards so RemoveAt leaves the indices of the remaining entries
            // valid.
            for (var i = _subscribers.Count - 1; i >= 0; i--)
            {
                var subscriber = _subscribers[i];
                // Unauthenticated connections stay subscribed but get none of these frames, so
                // they never overflow.
                if (!subscriber.Connection.IsAuthenticated)
                {
                    continue;
                }
                if (!subscriber.Queue.Writer.TryWrite(frame))
                {
                    subscriber.Queue.Writer.TryComplete();
                    _subscribers.RemoveAt(i);
                    (overflowed ??= []).Add(subscriber);
                    CoreDiagnostics.Log("MESH", $"Subscriber {subscriber.Connection.ConnectionId} dropped: event queue overflow (§6.7)");
                }
            }
        }

        if (overflowed != null)
        {
            foreach (var subscriber in overflowed)
            {
                try
                {
                    // Callbacks run outside the lock, so a handler that closes the connection and
                    // disposes its handle can take the lock again without deadlocking.
                    subscriber.OnOverflow?.Invoke();
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("MESH", $"onOverflow for {subscriber.Connection.ConnectionId} threw: {ex.Message}");
                }
            }
        }

        try
        {
            FramePublished?.Invoke(frame);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"FramePublished handler threw: {ex.Message}");
        }
    }

    private void Remove(Subscriber subscriber)
    {
        lock (_lock)
        {
            _subscribers.Remove(subscriber);
        }
        // Completing the writer ends the pump after it sends any frames already queued.
        subscriber.Queue.Writer.TryComplete();
    }

    private sealed class Unsubscriber : IDisposable
    {
        private readonly MeshEventHub _hub;
        private readonly Subscriber _subscriber;
        private int _disposed;

        public Unsubscriber(MeshEventHub hub, Subscriber subscriber)
        {
            _hub = hub;
            _subscriber = subscriber;
        }

        public void Dispose()
        {
            // Makes Dispose idempotent, so repeated or concurrent calls remove the subscriber only
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _hub.Remove(_subscriber);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Fan-out hub for <c>event</c> frames; every authenticated transport subscribes.
///
/// Each subscriber gets its own bounded queue and its own drain task rather than being sent
/// to inline. A wedged websocket therefore stalls only its own queue — never another
/// subscriber, and never the publishing thread. When a queue fills (a pathological
/// consumer), that subscriber is dropped and its overflow callback is invoked.
/// </summary>
public sealed class MeshEventHub
{
    /// <summary>Bounded per-subscriber event queue.</summary>
    public const int QueueCapacity = 4096;

    private readonly object _lock = new();
    private readonly List<Subscriber> _subscribers = new();

    /// <summary>
    /// Synchronous delivery point invoked on the publishing thread for every published frame,
    /// so the handler must return quickly and never block. Deliberately separate from the
    /// drop-on-overflow subscriber pool.
    /// </summary>
    public event Action<MeshEventFrame>? FramePublished;

    /// <summary>
    /// Registers a subscriber and starts its drain task. Dispose to unsubscribe.
    /// <paramref name="onOverflow"/> (if provided) is invoked when the subscriber's bounded
    /// queue overflows and the hub drops it, so the owning transport can close the
    /// wire rather than leaving a subscriber that silently stops receiving events.
    /// </summary>
    public IDisposable Subscribe(
        MeshConnectionContext connection,
        Func<MeshEventFrame, Task> send,
        Action? onOverflow = null)
    {
        // FullMode only affects WriteAsync. TryWrite returns false on a full queue, and Publish
        // treats that as overflow.
        var subscriber = new Subscriber
        {
            Connection = connection,
            OnOverflow = onOverflow,
            Queue = Channel.CreateBounded<MeshEventFrame>(new BoundedChannelOptions(QueueCapacity)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait
            })
        };
        // If send throws, only this pump stops. The subscriber stays registered, its queue fills,
        // and it is later dropped as an overflow.
        _ = Task.Run(async () =>
        {
            try
            {
                // The loop ends once the writer is completed, after the frames already queued have
                // been sent.
                await foreach (var frame in subscriber.Queue.Reader.ReadAllAsync().ConfigureAwait(false))
                    await send(frame).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("MESH",
                    $"Event pump for {connection.ConnectionId} stopped: {ex.Message}");
            }
        });

        lock (_lock) _subscribers.Add(subscriber);
        return new Unsubscriber(this, subscriber);
    }

    /// <summary>
    /// Queues a frame for every authenticated subscriber, drops subscribers whose queue is
    /// full, then raises <see cref="FramePublished"/>.
    /// </summary>
    public void Publish(MeshEventFrame frame)
    {
        List<Subscriber>? dropped = null;
        lock (_lock)
        {
            // Iterating backwards lets RemoveAt run without skipping the next subscriber.
            for (int i = _subscribers.Count - 1; i >= 0; i--)
            {
                var subscriber = _subscribers[i];
                // A subscriber whose connection has not authenticated must see nothing.
                if (!subscriber.Connection.IsAuthenticated) continue;

                if (!subscriber.Queue.Writer.TryWrite(frame))
                {
                    // Completing the writer lets the drain task send the frames already queued and
                    // then exit.
                    subscriber.Queue.Writer.TryComplete();
                    _subscribers.RemoveAt(i);
                    (dropped ??= new()).Add(subscriber);
                    CoreDiagnostics.Log("MESH",
                        $"Subscriber {subscriber.Connection.ConnectionId} dropped: event queue overflow (§6.7)");
                }
            }
        }
        // Overflow callbacks run outside the lock, so a slow callback does not block other
        // publishers or subscribe and dispose calls.
        if (dropped is not null)
        {
            foreach (var s in dropped)
            {
                try { s.OnOverflow?.Invoke(); }
                catch (Exception ex) { CoreDiagnostics.Log("MESH", $"onOverflow for {s.Connection.ConnectionId} threw: {ex.Message}"); }
            }
        }

        // Raised for every frame, even when there are no subscribers, after queueing and outside
        // the lock.
        try { FramePublished?.Invoke(frame); }
        catch (Exception ex) { CoreDiagnostics.Log("MESH", $"FramePublished handler threw: {ex.Message}"); }
    }

    private void Remove(Subscriber subscriber)
    {
        // After an overflow drop the subscriber is already gone from the list. Removing it and
        // completing the writer again change nothing.
        lock (_lock) _subscribers.Remove(subscriber);
        subscriber.Queue.Writer.TryComplete();
    }

    private sealed class Subscriber
    {
        public required MeshConnectionContext Connection { get; init; }
        public required Channel<MeshEventFrame> Queue { get; init; }
        /// <summary>Called when the hub drops this subscriber on queue overflow.</summary>
        public Action? OnOverflow { get; init; }
    }

    private sealed class Unsubscriber(MeshEventHub hub, Subscriber subscriber) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // The exchange makes repeated or concurrent Dispose calls remove the subscriber only
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) hub.Remove(subscriber);
        }
    }
}

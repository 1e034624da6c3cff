namespace QuaraLia.Services;
/// <summary>
/// Single source of truth for "is QuaraLia busy right now"
/// — chat run, sub-chats, pending tools, editor AI ops, agent waves,
/// orchestration pause, or a background task. Used by the CTA dot, the
/// close-confirmation dialog and the updater. Recomputes on a short timer
/// (≤1.5 s after any change) and raises OnChanged through the event bus.
/// Envelope: a read-only snapshot surface over existing services; no own
/// persistence.
/// </summary>
public interface IActivityAggregator
{
    /// <summary>
    /// A snapshot that may lag a change until the next timer recompute, so call Recompute when the
    /// answer must be current.
    /// </summary>
    bool IsAnythingBusy { get; }
    event Action? OnBusyChanged;

    /// <summary>Force an immediate recompute + change notification.</summary>
    void Recompute();
}

/*
 * Immutable record of notification counters, with drop counts keyed by reason.
 */
namespace QuaraLia.Core;

public sealed record NotificationCountersSnapshot(
    long Created,
    long Delivered,
    long QueuedTurn,
    long Pending,
    IReadOnlyDictionary<string, long> DroppedByReason);

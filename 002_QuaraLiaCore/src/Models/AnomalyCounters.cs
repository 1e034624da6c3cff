/*
 * Immutable snapshot of eight output-anomaly detector counters, with field-by-field arithmetic for
 * differencing, summing or bounding snapshots. Each operation returns a new record and leaves both
 * operands unchanged.
 */
namespace QuaraLia.Core.Models;

/// <summary>
/// Snapshot of the output-anomaly detector counters. Plain data, no runtime deps
/// (<c>System.Math</c> only).
/// </summary>
public record AnomalyCounters(long Ticks, long Hits, long Distinct,
    long UiHits, long ContextHits, long DiskHits,
    long ConfirmedHits, long UnconfirmedHits)
{
    /// <summary>All-zero baseline.</summary>
    public static AnomalyCounters Zero { get; } = new(0, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Field-wise difference: with an earlier snapshot as other, Hits 12 minus 9 gives 3 hits in
    /// between. A field goes negative when other holds the larger value.
    /// </summary>
    public AnomalyCounters Subtract(AnomalyCounters other) => new(
        Ticks - other.Ticks, Hits - other.Hits, Distinct - other.Distinct,
        UiHits - other.UiHits, ContextHits - other.ContextHits, DiskHits - other.DiskHits,
        ConfirmedHits - other.ConfirmedHits, UnconfirmedHits - other.UnconfirmedHits);

    /// <summary>
    /// Per-field maximum, chosen independently per field, so the result can mix values from both
    /// snapshots.
    /// </summary>
    public AnomalyCounters Max(AnomalyCounters other) => new(
        Math.Max(Ticks, other.Ticks), Math.Max(Hits, other.Hits), Math.Max(Distinct, other.Distinct),
        Math.Max(UiHits, other.UiHits), Math.Max(ContextHits, other.ContextHits), Math.Max(DiskHits, other.DiskHits),
        Math.Max(ConfirmedHits, other.ConfirmedHits), Math.Max(UnconfirmedHits, other.UnconfirmedHits));

    /// <summary>
    /// Per-field minimum, chosen field by field in the same way as Max.
    /// </summary>
    public AnomalyCounters Min(AnomalyCounters other) => new(
        Math.Min(Ticks, other.Ticks), Math.Min(Hits, other.Hits), Math.Min(Distinct, other.Distinct),
        Math.Min(UiHits, other.UiHits), Math.Min(ContextHits, other.ContextHits), Math.Min(DiskHits, other.DiskHits),
        Math.Min(ConfirmedHits, other.ConfirmedHits), Math.Min(UnconfirmedHits, other.UnconfirmedHits));

    /// <summary>
    /// Field-wise sum of all eight counters, for example totalling several deltas.
    /// </summary>
    public AnomalyCounters Add(AnomalyCounters other) => new(
        Ticks + other.Ticks, Hits + other.Hits, Distinct + other.Distinct,
        UiHits + other.UiHits, ContextHits + other.ContextHits, DiskHits + other.DiskHits,
        ConfirmedHits + other.ConfirmedHits, UnconfirmedHits + other.UnconfirmedHits);
}

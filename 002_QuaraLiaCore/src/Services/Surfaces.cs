using System;
using System.Collections.Generic;

namespace QuaraLia.Core.Services;

/// <summary>A certainty breakdown in lieu of a bare number: `confirmed` vs. `upper_bound`.
/// Counted adjacent to the observable; it alters nothing.</summary>
public sealed record CertaintyBreakdown(long Confirmed, long UpperBound);

/// <summary>The current recording run: the run id, recording start, the last checkpoint flush
/// and the live counters.</summary>
public sealed record CurrentRunView(
    string RunId, DateTime StartedUtc, DateTime LastFlushUtc,
    AnomalyCountersView Counters);

/// <summary>A distinct counter: the all-time sum and the current run's value, with a note.
/// Separately labeled, never merged into one number.</summary>
public sealed record DistinctView(long AllTimeSum, long CurrentRun, string Note);

/// <summary>One "since-marker" baseline — the counters at mark time plus the wall-clock
/// moment; `since` = current minus this.</summary>
public sealed record SinceMarkerView(
    DateTime AtUtc,
    string? Label,
    AnomalyCountersView Counters,
    IReadOnlyList<AnomalyKindDeltaView> EventKinds);

/// <summary>Per-kind distinct count as of a marker (for the since/all-time outputs).</summary>
public sealed record AnomalyKindDeltaView(string Kind, long Distinct);

/// <summary>One anomaly source's own distinct counters, kept separable per source.</summary>
public sealed record AnomalySourceView(string Source, AnomalyCountersView Counters);

/// <summary>One kind's distinct count, with the last-seen UTC and a one-line detail
/// of the latest occurrence.</summary>
public sealed record AnomalyKindCountView(
    string Kind, long Distinct, DateTime? LastUtc, string? LastDetail);

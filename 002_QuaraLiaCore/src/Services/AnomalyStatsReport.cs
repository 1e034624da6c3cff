/*
 * Builds the read-model for an anomaly stats document. The run with the latest flush becomes the
 * current run, and the latest marker becomes the baseline for "since" figures. Stored counters are
 * copied into view records through AnomalyCountersView.Of. Both per-kind lists first list every
 * enum kind in enum order, then append stored names the enum lacks, checked against the shared
 * KnownKindNames set.
 */
using QuaraLia.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraLia.Core.Services;

/// <summary>The read-model assembled from an <see cref="AnomalyStatsDocument"/> — what <c>imba bantay stats --json</c> emits.</summary>
public sealed record AnomalyStatsReport(
    AnomalyCountersView AllTime,
    CurrentRunView? CurrentRun,
    DateTime? FirstWriteUtc,
    DateTime? LastWriteUtc,
    DistinctView Distinct,
    SinceMarkerView? SinceLastMarker,
    IReadOnlyList<AnomalyKindCountView> EventKinds,
    IReadOnlyList<AnomalySourceView> BySource)
{
    public static AnomalyStatsReport From(AnomalyStatsDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        // A null Runs list makes the comparison false, so there is no current run. When flush
        // times tie, the stable sort keeps the first-listed run.
        var currentRun = doc.Runs?.Count > 0
            ? doc.Runs.OrderByDescending(r => r.LastFlushUtc).First()
            : null;
        var runView = currentRun is null
            ? null
            : new CurrentRunView(currentRun.RunId, currentRun.StartedUtc, currentRun.LastFlushUtc,
                AnomalyCountersView.Of(currentRun.Counters));

        // With no current run, the per-run distinct figure falls back to 0 rather than null, so
        // the view always carries both numbers.
        var distinct = new DistinctView(doc.AllTime.Distinct, currentRun?.Counters.Distinct ?? 0L, DistinctNote);

        var latest = doc.Markers?.Count > 0
            ? doc.Markers.OrderByDescending(m => m.AtUtc).First()
            : null;
        // The since-marker counters are all-time minus the snapshot taken at the mark: 120 hits
        // now and 100 at the mark give 20.
        var sinceMarker = latest is null
            ? null
            : new SinceMarkerView(latest.AtUtc, latest.Label,
                AnomalyCountersView.Of(doc.AllTime.Subtract(latest.AllTimeAtMark)),
                BuildEventKindsSinceMarker(doc, latest));

        return new AnomalyStatsReport(
            AnomalyCountersView.Of(doc.AllTime),
            runView,
            doc.FirstWriteUtc, doc.LastWriteUtc,
            distinct, sinceMarker,
            BuildEventKinds(doc),
            [.. doc.AllTimeBySource.Select(s => new AnomalySourceView(s.Source, AnomalyCountersView.Of(s.Counters)))]);
    }

    /// <summary>Every <see cref="AnomalyLedgerKind"/> appears (zeros for ones with no rows, the saner read of <c>--json</c> tally),
    /// then any store-recorded kind this binary predates — fail-soft beats silently dropping hits.</summary>
    private static IReadOnlyList<AnomalyKindCountView> BuildEventKinds(AnomalyStatsDocument doc)
    {
        var stored = new Dictionary<string, AnomalyKindTally>(StringComparer.Ordinal);
        foreach (var t in doc.EventKinds)
        {
            // If a kind name is stored more than once, the later tally overwrites the earlier one.
            stored[t.Kind] = t;
        }

        var result = new List<AnomalyKindCountView>();
        foreach (var kind in Enum.GetValues<AnomalyLedgerKind>())
        {
            var kindName = kind.ToString();
            // A kind with no stored tally still gets a line, with a count of 0 and no last time or
            // detail.
            result.Add(stored.TryGetValue(kindName, out var tally)
                ? new AnomalyKindCountView(kindName, tally.Distinct, tally.LastUtc, tally.LastDetail)
                : new AnomalyKindCountView(kindName, 0L, null, null));
        }

        foreach (var tally in stored.Values)
        {
            // Stored kinds the enum doesn't define are appended after all enum kinds, so known
            // kinds keep a fixed order at the head of the list.
            if (!KnownKindNames.Contains(tally.Kind))
            {
                result.Add(new AnomalyKindCountView(tally.Kind, tally.Distinct, tally.LastUtc, tally.LastDetail));
            }
        }

        return result;
    }

    private static IReadOnlyList<AnomalyKindDeltaView> BuildEventKindsSinceMarker(
        AnomalyStatsDocument doc, AnomalyStatsMarker marker)
    {
        // A marker without a per-kind snapshot yields no delta lines at all, instead of reporting
        // every count as new.
        if (marker.EventKindsAtMark is null) return Array.Empty<AnomalyKindDeltaView>();

        // A kind absent at mark time reads as 0 — "everything on it is new since the marker".
        var atMark = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var mark in marker.EventKindsAtMark)
        {
            atMark[mark.Kind] = mark.Distinct;
        }

        var now = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var tally in doc.EventKinds)
        {
            now[tally.Kind] = tally.Distinct;
        }

        var result = new List<AnomalyKindDeltaView>();
        foreach (var kind in Enum.GetValues<AnomalyLedgerKind>())
        {
            var kindName = kind.ToString();
            var nowCount = now.TryGetValue(kindName, out var nv) ? nv : 0L;
            var atCount = atMark.TryGetValue(kindName, out var av) ? av : 0L;
            // The delta is the current count minus the count at the mark: 7 now and 3 at the mark
            // give 4. If the count fell, the delta is negative.
            result.Add(new AnomalyKindDeltaView(kindName, nowCount - atCount));
        }

        // Same fail-soft as above — a kind the marker saw but this binary doesn't know still needs a delta line.
        foreach (var kindName in now.Keys.Concat(atMark.Keys).Distinct(StringComparer.Ordinal))
        {
            // Names are deduplicated across both maps, so each unknown kind gets one line. A kind
            // seen only at the mark yields a negative delta: 0 now minus 5 at the mark gives -5.
            if (!KnownKindNames.Contains(kindName))
            {
                var nowCount = now.TryGetValue(kindName, out var nv) ? nv : 0L;
                var atCount = atMark.TryGetValue(kindName, out var av) ? av : 0L;
                result.Add(new AnomalyKindDeltaView(kindName, nowCount - atCount));
            }
        }

        return result;
    }

    /// <summary>
    /// Attached to every DistinctView, because the all-time distinct count is summed across runs
    /// rather than deduplicated.
    /// </summary>
    private const string DistinctNote =
        "sum across runs — upper bound; KeyHash is process-scoped and not comparable across runs";

    /// <summary>All known <see cref="AnomalyLedgerKind"/> names — the union passes consult it to spot kinds the store knows but this binary doesn't.</summary>
    private static readonly HashSet<string> KnownKindNames = new(Enum.GetNames<AnomalyLedgerKind>(), StringComparer.Ordinal);
}

/// <summary>An <see cref="AnomalyCounters"/> snapshot, newtyped with its derived breakdowns.</summary>
public sealed record AnomalyCountersView(
    long Ticks, long Hits, long Distinct, long UiHits, long ContextHits, long DiskHits,
    long ConfirmedHits, long UnconfirmedHits, LayerBreakdown Layers, CertaintyBreakdown Certainty)
{
    /// <summary>
    /// The hit fields are copied both flat and into the breakdown records, so the two always hold
    /// the same numbers.
    /// </summary>
    public static AnomalyCountersView Of(AnomalyCounters c) =>
        new(c.Ticks, c.Hits, c.Distinct, c.UiHits, c.ContextHits, c.DiskHits, c.ConfirmedHits, c.UnconfirmedHits,
            new LayerBreakdown(c.UiHits, c.ContextHits, c.DiskHits),
            new CertaintyBreakdown(c.ConfirmedHits, c.UnconfirmedHits));
}

/// <summary>
/// Filled by AnomalyCountersView.Of from UiHits, ContextHits and DiskHits in that order.
/// </summary>
public sealed record LayerBreakdown(long Ui, long Context, long Disk);

/*
 * Data records for anomaly statistics: one document holds all-time counters, per-source totals,
 * per-run records, labelled snapshot markers and per-kind tallies, and the types carry no logic
 * beyond defaults.
 */
using System;
using System.Collections.Generic;

namespace QuaraLia.Core.Models;

/// <summary>
/// A freshly constructed document starts with AnomalyCounters.Zero and empty lists, so its
/// collections are non-null until a caller sets them.
/// </summary>
public record AnomalyStatsDocument
{
    public AnomalyCounters AllTime { get; set; } = AnomalyCounters.Zero;
    public List<AnomalySourceTotal> AllTimeBySource { get; set; } = [];
    public DateTime? FirstWriteUtc { get; set; }
    public DateTime? LastWriteUtc { get; set; }
    public List<AnomalyRunRecord> Runs { get; set; } = [];
    public List<AnomalyStatsMarker> Markers { get; set; } = [];
    public List<AnomalyKindTally> EventKinds { get; set; } = [];
    public List<string> SeenEventKeys { get; set; } = [];
}

public record AnomalyRunRecord(
    string RunId,
    DateTime StartedUtc,
    DateTime LastFlushUtc,
    AnomalyCounters Counters,
    string? Source = null)
{
    /// <summary>
    /// Replaces the positional Source with a non-null value: a null or empty argument becomes
    /// "desktop", so omitting it or passing "" both yield "desktop".
    /// </summary>
    public string Source { get; init; } = string.IsNullOrEmpty(Source) ? "desktop" : Source;
}

public record AnomalySourceTotal(string Source, AnomalyCounters Counters);

/// <summary>
/// EventKindsAtMark is optional and stays null when the constructor is called without it.
/// </summary>
public record AnomalyStatsMarker(
    DateTime AtUtc,
    string Label,
    AnomalyCounters AllTimeAtMark,
    List<AnomalyKindMark>? EventKindsAtMark = null);

public record AnomalyKindMark(string Kind, long Distinct);

public record AnomalyKindTally
{
    public string Kind { get; set; } = "";
    public long Distinct { get; set; }
    public DateTime? LastUtc { get; set; }
    public string? LastDetail { get; set; }
}

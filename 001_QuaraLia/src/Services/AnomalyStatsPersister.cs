using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using System;

namespace QuaraLia.Services;

/// <summary>
/// One process-wide, static persister — <see cref="ChatAnomalyStats"/> already holds
/// exactly one set of counters per process, so every caller feeds the same run.
/// The values last persisted for this run are tracked in <c>_lastMerged</c>.
///
/// <para>This class reads <c>ChatAnomalyStats.Snapshot()</c> strictly read-only.
/// <see cref="Flush"/>'s body is wrapped in a blanket <c>catch</c> — persistence
/// failure must never propagate out of this method.</para>
/// </summary>
internal static class AnomalyStatsPersister
{
    private static readonly object _gate = new();

    private static AnomalyStatsStore? _store;
    private static string? _runId;
    private static DateTime _startedUtc;
    private static AnomalyCounters _lastMerged = AnomalyCounters.Zero;
    private static string? _dirOverride;

    /// <summary>Test-only fault-injection hook — <c>null</c> normally.</summary>
    internal static Action? FaultHookForTests;

    /// <summary>
    /// Must be called while holding <see cref="_gate"/> — creates the store, run id
    /// and start time lazily on first use; idempotent.
    /// </summary>
    private static (AnomalyStatsStore Store, string RunId, DateTime StartedUtc) EnsureLocked()
    {
        _store ??= new AnomalyStatsStore(_dirOverride);
        // The first 12 hex digits of the dashless "N" GUID form. It stays fixed until a reset, so
        // every Flush merges into the same run.
        _runId ??= Guid.NewGuid().ToString("N")[..12];
        // default(DateTime) means unset, so the start time is taken at the first flush rather than
        // at process start.
        if (_startedUtc == default) _startedUtc = DateTime.UtcNow;
        return (_store, _runId, _startedUtc);
    }

    /// <summary>Merge the current <see cref="ChatAnomalyStats.Snapshot()"/> and
    /// persist. Never throws — any failure is logged and swallowed.</summary>
    internal static void Flush()
    {
        try
        {
            // This runs inside the try and before the lock, so an injected fault is logged and
            // swallowed like a real failure.
            FaultHookForTests?.Invoke();  // test-only; null outside tests

            // The lock keeps lazy init, the merge and the baseline update atomic across concurrent
            // flushes.
            lock (_gate)
            {
                var (store, runId, startedUtc) = EnsureLocked();

                var snapshot = ChatAnomalyStats.Snapshot();
                // The snapshot's nested tuple is flattened in order into the eight counter fields.
                // Reordering either side would put values in the wrong counters.
                var live = new AnomalyCounters(
                    snapshot.Item1, snapshot.Item2, snapshot.Item3,
                    snapshot.Item4.Item1, snapshot.Item4.Item2, snapshot.Item4.Item3,
                    snapshot.Item5.Item1, snapshot.Item5.Item2);

                // The baseline advances only when MergeRun returns true. After a false result, the
                // next flush passes the same _lastMerged again.
                if (store.MergeRun(runId, startedUtc, live, _lastMerged, "desktop"))
                {
                    _lastMerged = live;
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception's type name and message are logged.
            DiagnosticLogger.Log("ANOMALY-PERSIST", "Flush failed (swallowed): " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Test-only: point persistence at a throwaway dir and reset the
    /// in-memory run state and the fault hook.</summary>
    internal static void ConfigureForTests(string? dirOverride)
    {
        lock (_gate)
        {
            // Unlike ResetForTests, this also replaces the directory and clears the fault hook.
            _dirOverride = dirOverride;
            _store = null;
            _runId = null;
            _startedUtc = default;
            _lastMerged = AnomalyCounters.Zero;
            FaultHookForTests = null;
        }
    }

    /// <summary>Test-only reset — drops the current in-memory run state (so the
    /// next <see cref="Flush"/> opens a fresh one, from the current live counters)
    /// without dropping <see cref="ConfigureForTests"/>' directory override.</summary>
    internal static void ResetForTests()
    {
        lock (_gate)
        {
            // Nulling the store, run id and start time makes the next EnsureLocked open a new run
            // in the kept directory.
            _store = null;
            _runId = null;
            _startedUtc = default;
            _lastMerged = AnomalyCounters.Zero;
        }
    }
}

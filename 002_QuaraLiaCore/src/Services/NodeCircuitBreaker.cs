using System.Collections.Concurrent;

namespace QuaraLia.Core.Services;

/// <summary>
/// Per-endpoint (machine) circuit breaker for node calls.
///
/// When an endpoint fails <see cref="FailureThreshold"/> outcomes IN A ROW with
/// a TRANSPORT-class failure — the host never got an answer:
/// timeout, connection refused/reset, DNS, TLS — the breaker opens for that
/// endpoint. While open, every call to it is short-circuited
/// without any network attempt, so a dead endpoint is skipped on every
/// subsequent retry until <see cref="OpenDuration"/> has elapsed. After that
/// the breaker admits ONE half-open probe: success closes it, failure
/// re-opens it for another <see cref="OpenDuration"/>.
///
/// HTTP-level failures are not recorded here and do not trip the breaker —
/// the host was reachable and responded.
///
/// Keyed by machine id with ordinal comparison.
/// </summary>
public sealed class NodeCircuitBreaker
{
    /// <summary>
    /// Consecutive transport failures before the breaker opens. 2 = "retry
    /// once, then assume DOWN": a single connect-refused is still given
    /// one more chance (transports flake), a confirmed second is not retried
    /// again for the whole <see cref="OpenDuration"/> window.
    /// </summary>
    public const int FailureThreshold = 2;

    /// <summary>How long an open breaker short-circuits before a half-open probe.</summary>
    public static readonly TimeSpan OpenDuration = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Clock is injectable so the 60-second windows can be tested without waiting. Values are
    /// compared as UTC.
    /// </summary>
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Ordinal keys: "Node1" and "node1" are tracked as separate endpoints.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public NodeCircuitBreaker(Func<DateTime>? now = null)
    {
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Entries are created on first use and never removed, so an endpoint keeps its state for the
    /// life of this instance.
    /// </summary>
    private Entry Get(string machineId) =>
        _entries.GetOrAdd(machineId, _ => new Entry());

    /// <summary>
    /// Decide whether the next call to this endpoint may go out. Returns
    /// <c>true</c> when the breaker is OPEN (the call MUST be short-circuited
    /// without any network attempt). Returns <c>false</c> when the call is
    /// permitted: the breaker is closed, or it is open but the
    /// <see cref="OpenDuration"/> has elapsed and this call claims the single
    /// half-open probe slot (or, if a probe has been in flight for longer
    /// than <see cref="OpenDuration"/>, this call is let through as well).
    /// </summary>
    public bool ShouldShortCircuit(string machineId)
    {
        // Invariant: an unidentified endpoint is never subject to
        // breaker gating. Guarded at this boundary as defense in depth.
        if (string.IsNullOrEmpty(machineId))
            return false;
        var entry = Get(machineId);
        lock (entry.Gate)
        {
            switch (entry.State)
            {
                case BreakerState.Closed:
                    return false;
                case BreakerState.Open:
                    // Example: opened at 10:00:00, the first call at or after 10:01:00 may become
                    // the probe; earlier calls short-circuit.
                    if (_now() - entry.OpenedAt >= OpenDuration)
                    {
                        // Try to claim the single half-open probe slot. CAS
                        // makes the claim race-free: concurrent callers see
                        // 1 and short-circuit instead of all hammering the
                        // endpoint simultaneously after the window expires.
                        // The slot is released by the next outcome-recording
                        // path — RecordTransportFailure / RecordSuccess /
                        // RecordAbandoned / ForceClose.
                        if (Interlocked.CompareExchange(ref entry.ProbeInFlight, 1, 0) == 0)
                        {
                            // State flips to HalfOpen under the same lock as the claim, so later
                            // callers take the HalfOpen branch instead of racing for the slot
                            // again.
                            entry.State = BreakerState.HalfOpen;
                            entry.ProbeAdmittedAt = _now();
                            return false;
                        }
                        return true;
                    }
                    return true;
                case BreakerState.HalfOpen:
                {
                    // A probe is already in flight. Other callers are
                    // short-circuited until the probe has been out for
                    // OpenDuration; after that one caller is let through
                    // and ProbeAdmittedAt is refreshed, so a probe that never
                    // records an outcome can't trap later callers forever.
                    if (_now() - entry.ProbeAdmittedAt >= OpenDuration)
                    {
                        // Example: probe admitted at 10:01:00 with no outcome recorded; a caller
                        // at 10:02:00 goes out and the window restarts from 10:02:00.
                        // ProbeInFlight stays 1.
                        entry.ProbeAdmittedAt = _now();
                        return false;
                    }
                    return true;
                }
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Diagnostic-only view: would a call to this endpoint be short-circuited
    /// RIGHT NOW? Unlike <see cref="ShouldShortCircuit"/> this never claims
    /// the half-open probe slot, so the quick-path router can consult it
    /// without consuming the one probe another caller may be waiting on.
    /// Returns true + a short reason while the breaker is open (inside its
    /// OpenDuration) or half-open with a probe already in flight — i.e. every
    /// call to the endpoint would be served by the alternate provider.
    /// </summary>
    public (bool Open, string? Reason) Peek(string machineId)
    {
        // Invariant: an unidentified endpoint has no breaker entry;
        // never subject to breaker gating. Mirrors ShouldShortCircuit's guard.
        if (string.IsNullOrEmpty(machineId))
            return (false, null);
        // TryGetValue instead of Get, so looking up an unknown endpoint never creates an entry.
        if (!_entries.TryGetValue(machineId, out var entry))
            return (false, null);
        lock (entry.Gate)
        {
            // An Open entry is reported as open whether or not OpenDuration has elapsed, and Peek
            // never changes state.
            return entry.State switch
            {
                BreakerState.Open =>
                    (true, $"node {machineId} failed {FailureThreshold} consecutive transport attempts " +
                           $"— calls are served by Claude until the next probe"),
                BreakerState.HalfOpen =>
                    (true, $"node {machineId} is being re-probed after repeated transport failures " +
                           $"— other calls are served by Claude"),
                _ => (false, null),
            };
        }
    }

    /// <summary>
    /// Record a TRANSPORT-class outcome (the host never got an answer: timeout,
    /// connection failure, DNS, TLS). Counted towards <see cref="FailureThreshold"/>;
    /// opens the breaker when reached. A transport failure DURING a half-open
    /// probe re-opens the breaker immediately for another full window.
    /// </summary>
    public void RecordTransportFailure(string machineId)
    {
        // A nullOrEmpty machineId means "caller has no attribution
        // for this endpoint" — recording against it would poison the
        // breaker entry for the "" key. Guarded at the record boundary as
        // defense in depth — unknown identity is a no-op.
        if (string.IsNullOrEmpty(machineId))
            return;
        var entry = Get(machineId);
        lock (entry.Gate)
        {
            // Any transport failure on the probe reopens at once, without counting towards
            // FailureThreshold.
            if (entry.State == BreakerState.HalfOpen)
            {
                OpenLocked(entry);
                return;
            }
            if (entry.State == BreakerState.Open)
            {
                // Already open; another transport failure during the open
                // window should neither extend the window nor count again.
                return;
            }
            // The streak is cleared only by success, ForceClose or opening, so two failures hours
            // apart with no success in between still open the breaker.
            entry.ConsecutiveFailures++;
            if (entry.ConsecutiveFailures >= FailureThreshold)
                OpenLocked(entry);
        }
    }

    /// <summary>
    /// Release a half-open probe slot WITHOUT recording any outcome (the probe
    /// call unwound without a success or transport failure being recorded).
    /// The breaker goes back to Open with an already-elapsed
    /// <see cref="OpenDuration"/> window, so the next call into this endpoint
    /// may claim the probe slot right away.
    /// No-op when the breaker isn't in HalfOpen.
    /// </summary>
    public void RecordAbandoned(string machineId)
    {
        if (string.IsNullOrEmpty(machineId))
            return;
        var entry = Get(machineId);
        lock (entry.Gate)
        {
            if (entry.State != BreakerState.HalfOpen)
                return;
            entry.State = BreakerState.Open;
            // Backdating by exactly OpenDuration makes the elapsed check in ShouldShortCircuit
            // pass immediately.
            entry.OpenedAt = _now() - OpenDuration; // age = OpenDuration ⇒ ShouldShortCircuit returns false on next call.
            Interlocked.Exchange(ref entry.ProbeInFlight, 0);
        }
    }

    /// <summary>Record a successful call: clears the failure streak, closes the breaker.</summary>
    public void RecordSuccess(string machineId)
    {
        if (string.IsNullOrEmpty(machineId))
            return;
        var entry = Get(machineId);
        lock (entry.Gate)
        {
            // Closes from any state, including Open: a call admitted before the breaker opened
            // that then succeeds closes it early.
            CloseLocked(entry);
        }
    }

    /// <summary>
    /// Force-close the breaker for an endpoint, clearing its failure streak
    /// and any probe slot — e.g. to fully reset between measurement runs.
    /// </summary>
    public void ForceClose(string machineId)
    {
        if (string.IsNullOrEmpty(machineId))
            return;
        var entry = Get(machineId);
        lock (entry.Gate)
        {
            CloseLocked(entry);
        }
    }

    // Caller must hold entry.Gate.
    private void OpenLocked(Entry e)
    {
        e.State = BreakerState.Open;
        e.OpenedAt = _now();
        // Cleared on opening so that, after the next close, the streak starts again from zero.
        e.ConsecutiveFailures = 0;
        // Frees the probe slot so the next expired window can admit a new probe.
        Interlocked.Exchange(ref e.ProbeInFlight, 0);
    }

    // Caller must hold entry.Gate.
    private static void CloseLocked(Entry e)
    {
        e.State = BreakerState.Closed;
        e.ConsecutiveFailures = 0;
        Interlocked.Exchange(ref e.ProbeInFlight, 0);
    }

    private enum BreakerState { Closed, Open, HalfOpen }

    private sealed class Entry
    {
        public BreakerState State;
        public int ConsecutiveFailures;
        public DateTime OpenedAt;
        public DateTime ProbeAdmittedAt;
        /// <summary>
        /// CAS slot: 0 = free, 1 = the (single) half-open probe is in flight.
        /// Read/written with Interlocked under <see cref="Gate"/> so the
        /// half-open state has exactly one in-flight probe regardless of how
        /// many handlers reach <see cref="ShouldShortCircuit"/> simultaneously.
        /// </summary>
        public int ProbeInFlight;
        /// <summary>
        /// One lock per endpoint, so a slow or contested endpoint never blocks decisions for
        /// others.
        /// </summary>
        public readonly object Gate = new();
    }
}

// Process-wide anomaly tallies for the reconcile ticks: ticks, hits per worst layer,
// evidence level, and the distinct (chat, kind, key hash) findings.
using QuaraLia.ViewModels;

namespace QuaraLia.Services;

internal static class ChatAnomalyStats
{
    /// <summary>
    /// One lock guards every counter and both dedupe sets.
    /// </summary>
    private static readonly object _gate = new();

    // Summed across every open chat.
    private static long _ticksObserved;
    private static long _hitsObserved;

    // Cross-tick dedupe population: a hit is counted once per distinct
    // (chatId, kind, keyHash).
    private static readonly HashSet<(string ChatId, AnomalyKind Kind, int KeyHash)> _seen = [];
    /// <summary>
    /// Kept apart from _seen, so PathD reasons and anomaly kinds never share a dedupe entry.
    /// </summary>
    private static readonly HashSet<(string ChatId, ChatSessionViewModel.PathDInsertReason Reason, int KeyHash)> _pathDSeen = [];

    private static long _distinctObserved;
    private static long _uiHits, _contextHits, _diskHits;
    private static long _confirmedHits, _unconfirmedHits;

    /// <summary>A rollup is due on the first tick and every 500 ticks after.</summary>
    private const long RollupTickInterval = 500;

    /// <summary>Advance the shared tick and return whether THIS tick is a rollup tick.</summary>
    internal static bool RecordTick()
    {
        lock (_gate)
        {
            _ticksObserved++;
            // True on ticks 1, 500, 1000 and so on. The check happens under the same lock as the
            // increment, so exactly one caller sees each rollup tick.
            return _ticksObserved == 1 || _ticksObserved % RollupTickInterval == 0;
        }
    }

    internal static string FormatRollup()
    {
        // Read in one locked snapshot so that the numbers on the line agree with each other.
        var (ticks, hits, distinct, layers, evidence) = Snapshot();
        return hits != 0
            ? $"session summary: hit {hits}/{ticks} ticks (all chats, this process run) — {evidence.Confirmed} confirmed, {evidence.Unconfirmed} upper bound; {distinct} distinct; " +
              $"layers ui={layers.Ui} context={layers.Context} disk={layers.Disk}"
            : $"session summary: NO anomaly in {ticks} reconcile ticks (all chats, this process run)";
    }

    /// <summary>Count one tick that had anomalies, tallied under its worst layer.</summary>
    internal static void RecordHit(int tickAnomalyCount, AnomalyLayer? worstLayer, bool anyConfirmed = false)
    {
        lock (_gate)
        {
            // A tick with no anomalies or no worst layer adds to no tally, not even the
            // unconfirmed one.
            if (tickAnomalyCount < 1 || !worstLayer.HasValue)
            {
                return;
            }
            switch (worstLayer.Value)
            {
                case AnomalyLayer.Disk:
                    _diskHits++;
                    break;
                case AnomalyLayer.Context:
                    _contextHits++;
                    break;
                case AnomalyLayer.Ui:
                    _uiHits++;
                    break;
                default:
                    // A new layer needs its own counter here; the throw stops its hits from being
                    // dropped silently.
                    throw new ArgumentOutOfRangeException(nameof(worstLayer), worstLayer, "Unhandled AnomalyLayer — add its tally.");
            }
            // Every counted tick lands in exactly one of these, so confirmed + unconfirmed always
            // equals _hitsObserved.
            if (anyConfirmed)
            {
                _confirmedHits++;
            }
            else
            {
                _unconfirmedHits++;
            }
            _hitsObserved++;
        }
    }

    /// <summary>The cross-tick dedupe the adapter delegates to: returns the anomalies seen
    /// for the first time per <c>(chatId, kind, KeyHash)</c> in this process.</summary>
    internal static IReadOnlyList<StructuralAnomaly> RecordDistinct(string chatId, IReadOnlyList<StructuralAnomaly> anomalies)
    {
        if (anomalies.Count == 0)
        {
            // Empty input returns without taking the lock.
            return Array.Empty<StructuralAnomaly>();
        }
        lock (_gate)
        {
            List<StructuralAnomaly>? fresh = null;
            foreach (var anomaly in anomalies)
            {
                // The dedupe keys on KeyHash, not text, so two different keys with equal hashes
                // count once.
                if (_seen.Add((chatId, anomaly.Kind, anomaly.KeyHash)))
                {
                    _distinctObserved++;
                    fresh ??= [];
                    fresh.Add(anomaly);
                }
            }
            if (fresh == null)
            {
                return Array.Empty<StructuralAnomaly>();
            }
            return fresh;
        }
    }

    /// <summary>Current sums, one pass of the gate.</summary>
    internal static (long Ticks, long Hits, long Distinct, (long Ui, long Context, long Disk) Layers, (long Confirmed, long Unconfirmed) Evidence) Snapshot()
    {
        lock (_gate)
        {
            var snapshot = (_ticksObserved, _hitsObserved, _distinctObserved,
                (_uiHits, _contextHits, _diskHits),
                (_confirmedHits, _unconfirmedHits));
            return snapshot;
        }
    }

    /// <summary>True exactly once per <c>(chatId, reason, keyHash)</c> for the process
    /// lifetime.</summary>
    internal static bool RecordPathDInsertDistinct(string chatId, ChatSessionViewModel.PathDInsertReason reason, int keyHash)
    {
        lock (_gate) { return _pathDSeen.Add((chatId, reason, keyHash)); }
    }

    /// <summary>
    /// Clears every counter and both sets under one lock, so no reader sees a half-reset state.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (_gate)
        {
            _ticksObserved = 0;
            _hitsObserved = 0;
            _distinctObserved = 0;
            _uiHits = 0;
            _contextHits = 0;
            _diskHits = 0;
            _confirmedHits = 0;
            _unconfirmedHits = 0;
            _seen.Clear();
            _pathDSeen.Clear();
        }
    }
}

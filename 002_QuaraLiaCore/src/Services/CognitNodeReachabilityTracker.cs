using System.Collections.Concurrent;

namespace QuaraLia.Core.Services;

/// <summary>
/// Opt-in noise tracker for cognit node reachability. Emits CoreDiagnostics only on a state
/// TRANSITION (first observation, becomes-unreachable, becomes-reachable) — never per poll —
/// so a dead node cannot flood the diagnostics surface.
/// </summary>
public static class CognitNodeReachabilityTracker
{
    public const string Category = "COGNIT_NODE";

    /// <summary>
    /// Record the latest reachability observation for a node. Logs only when the state changes
    /// (or on a node's first observation). Thread-safe; concurrent callers see a consistent
    /// transition sequence.
    /// </summary>
    public static void Observe(string machineId, bool reachable, string? reason = null)
    {
        // Null or empty ids are ignored and never tracked.
        if (string.IsNullOrEmpty(machineId))
            return;

        // The ConcurrentDictionary alone would not make this check-then-set atomic. The lock
        // ensures each transition is logged exactly once.
        lock (Gate)
        {
            // A node with no entry always logs, so its first observation is reported even when it
            // is reachable.
            if (LastReachable.TryGetValue(machineId, out var previous) && previous == reachable)
                return; // No transition — stay silent (no spam on a steady state, reachable OR dead)

            LastReachable[machineId] = reachable;

            if (reachable)
                CoreDiagnostics.Log(Category, $"{machineId} became reachable");
            else
                CoreDiagnostics.Log(Category, $"{machineId} became UNREACHABLE: {(string.IsNullOrEmpty(reason) ? "unknown" : reason)}");
        }
    }

    /// <summary>Test hook — clears tracked state so each test starts from a clean slate.</summary>
    internal static void ResetForTests()
    {
        lock (Gate)
            LastReachable.Clear();
    }

    /// <summary>
    /// This state is process-wide, and entries are removed only by ResetForTests.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> LastReachable = new();
    private static readonly object Gate = new();
}

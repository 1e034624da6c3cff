namespace QuaraLia.Core.Services;

/// <summary>
/// The evaluator's verdict over one snapshot: whether to raise the milestone, whether to
/// auto-retire, the slice it was computed on, and the retire reason (empty unless
/// auto-retiring). It never demotes, promotes or routes by itself.
/// </summary>
internal readonly record struct CognitMilestoneDecision(
    bool RaiseMilestone,
    bool AutoRetire,
    CognitMetricsSlice Slice,
    string RetireReason);

/// <summary>
/// The pure decision seam, separated from the I/O wiring (ledger read, proposal raise,
/// durable-marker consumption) so it is unit-testable without constructing any of that.
/// </summary>
internal static class CognitMilestoneEvaluator
{
    /// <summary>Raise the milestone once this many calls have accumulated.</summary>
    internal const int MilestoneCallCount = 10;

    /// <summary>
    /// Floor below which auto-retire can never fire, regardless of ratio: a small bad sample is
    /// statistical noise, not a basis to auto-act.
    /// </summary>
    internal const int MinCallsForAutoRetire = 20;

    /// <summary>
    /// Fixed BAD-ratio evaluation point (bad fraction, not success/quality). Above =>
    /// bad-dominant => auto-retire candidate (still gated on <see cref="MinCallsForAutoRetire"/>).
    /// </summary>
    internal const double MaxBadRatio = 0.5;

    /// <summary>
    /// Pure decision core. <b>Milestone</b> once <see cref="MilestoneCallCount"/> calls are
    /// reached and not yet notified; <b>auto-retire</b> when bad-dominant past the
    /// <see cref="MinCallsForAutoRetire"/> floor and not yet retired.
    /// </summary>
    internal static CognitMilestoneDecision Evaluate(CognitMetricsSnapshot snapshot)
    {
        var totalCalls = snapshot.TotalCalls;
        var overruns = snapshot.OverrunCount;
        var claudeFallbacks = snapshot.ClaudeFallbackCount;
        var errors = snapshot.ErrorCount;

        // With 12 calls, 3 overruns, 2 fallbacks and 2 errors, the ratio is 7/12 ≈ 0.583. Zero
        // calls gives 0.0 rather than dividing by zero.
        var badRatio = totalCalls > 0
            ? (double)(overruns + claudeFallbacks + errors) / totalCalls
            : 0.0;
        var slice = new CognitMetricsSlice(totalCalls, overruns, claudeFallbacks, errors, badRatio);

        // This check uses `>=` and keeps returning true on every evaluation until the caller
        // consumes the marker through MarkMilestoneNotified.
        var raiseMilestone = totalCalls >= MilestoneCallCount && !snapshot.MilestoneAlreadyNotified;

        // The comparison is strict: 10 bad out of 20 does not retire, while 11 out of 20 (0.55)
        // does. With 19 calls, even all bad never retires.
        var autoRetire = totalCalls >= MinCallsForAutoRetire
                         && badRatio > MaxBadRatio
                         && !snapshot.AlreadyAutoRetired;
        // For 24 calls with 13 bad, the reason reads "bad-ratio 0.542 > 0.5 over 24 calls (...)".
        // The 0.### format drops trailing zeros.
        var reason = autoRetire
            ? $"bad-ratio {badRatio:0.###} > {MaxBadRatio:0.###} over {totalCalls} calls "
              + $"({overruns} overruns + {claudeFallbacks} claude-fallbacks + {errors} errors)"
            : string.Empty;

        return new CognitMilestoneDecision(raiseMilestone, autoRetire, slice, reason);
    }
}

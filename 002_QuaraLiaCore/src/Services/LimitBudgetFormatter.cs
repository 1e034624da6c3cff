using System;

namespace QuaraLia.Core.Services;

/// <summary>
/// Operator-visible rendering of the 5h budget split (Option C): the orchestrator's machine-wide cap
/// vs. the capacity held in reserve for the operator's interactive Claude.ai sessions. Pure
/// presentation — owns no policy.
/// </summary>
public static class LimitBudgetFormatter
{
    /// <summary>The gate's machine-wide ceiling — the <c>100 − reservePct</c> cap the orchestrator defends.</summary>
    public static string OrchestrationCeiling(int sessionCeiling, int weeklyCeiling)
        => $"Orchestration cap: {Clamp(sessionCeiling)}% session / {Clamp(weeklyCeiling)}% week";

    /// <summary>The carve-out — capacity carved out of the cap and exempt from orchestrator spend.</summary>
    public static string ReservedForInteractive(int reservedSessionPct, int reservedWeeklyPct)
        => $"Reserved for interactive: {Clamp(reservedSessionPct)}% session / {Clamp(reservedWeeklyPct)}% week";

    /// <summary>
    /// Display only: -5 renders as 0 and 130 as 100; the stored settings are left untouched.
    /// </summary>
    private static int Clamp(int pct) => Math.Clamp(pct, 0, 100);
}

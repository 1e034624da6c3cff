namespace QuaraLia.Core.Services;

/// <summary>
/// Shared display strings for the session/weekly budget reserve.
/// </summary>
public static class LimitBudgetFormatter
{
    /// <summary>Orchestration cap: 75% session / 84% week</summary>
    public static string OrchestrationCeiling(int sessionCeiling, int weeklyCeiling)
        => $"Orchestration cap: {Clamp(sessionCeiling)}% session / {Clamp(weeklyCeiling)}% week";

    /// <summary>Reserved for interactive: 25% session / 16% week</summary>
    public static string ReservedForInteractive(int reservedSessionPct, int reservedWeeklyPct)
        => $"Reserved for interactive: {Clamp(reservedSessionPct)}% session / {Clamp(reservedWeeklyPct)}% week";

    /// <summary>
    /// Keeps out-of-range settings from printing as, for example, -5% or 120%; reserved 25 gives a
    /// 75% cap.
    /// </summary>
    private static int Clamp(int pct) => Math.Clamp(pct, 0, 100);
}
